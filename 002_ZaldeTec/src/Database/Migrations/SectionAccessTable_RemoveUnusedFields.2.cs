using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250722140807_SectionAccessTable_RemoveUnusedFields")]
    public partial class SectionAccessTable_RemoveUnusedFields : Migration
    {
    }
}

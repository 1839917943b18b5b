using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250716135722_SectionAccessTable_RemoveOriginalDataSet")]
    public partial class SectionAccessTable_RemoveOriginalDataSet : Migration
    {
    }
}

using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250828132513_UniqueDataSetParameters")]
    public partial class UniqueDataSetParameters : Migration
    {
    }
}

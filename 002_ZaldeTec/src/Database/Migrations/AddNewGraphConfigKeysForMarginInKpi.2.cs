using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [MigrationAttribute("20260424124852_AddNewGraphConfigKeysForMarginInKpi")]
    public partial class AddNewGraphConfigKeysForMarginInKpi : Migration
    {
    }
}

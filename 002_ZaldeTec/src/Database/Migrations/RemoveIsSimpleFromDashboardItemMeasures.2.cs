namespace ZaldeTec.Database.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;
    using ZaldeTec.Database.DbContext;

    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250904224810_RemoveIsSimpleFromDashboardItemMeasures")]
    public partial class RemoveIsSimpleFromDashboardItemMeasures : Migration
    {
    }
}

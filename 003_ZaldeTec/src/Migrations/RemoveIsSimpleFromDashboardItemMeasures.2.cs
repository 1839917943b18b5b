using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250904224810_RemoveIsSimpleFromDashboardItemMeasures")]
    /// <inheritdoc />
    public partial class RemoveIsSimpleFromDashboardItemMeasures : Migration
    {
    }
}

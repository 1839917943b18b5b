using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250911133131_DeleteDublicateDashboardItemDrillState")]
    public partial class DeleteDublicateDashboardItemDrillState : Migration
    {
    }
}

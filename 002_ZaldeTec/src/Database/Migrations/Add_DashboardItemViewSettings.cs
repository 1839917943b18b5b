/*
 * Undoes the dashboard item view-settings schema by dropping eight tables: seven item-specific
 * ones and a shared base table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    public partial class Add_DashboardItemViewSettings : Migration
    {
        /// <summary>
        /// Runs on rollback, and each DropTable deletes its table with all rows, so the stored view
        /// settings are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DashboardItemButtonViewSettings");

            migrationBuilder.DropTable(
                name: "DashboardItemContainerViewSettings");

            migrationBuilder.DropTable(
                name: "DashboardItemGeoAnalViewSettings");

            migrationBuilder.DropTable(
                name: "DashboardItemImageViewSettings");

            migrationBuilder.DropTable(
                name: "DashboardItemPivotViewSettings");

            migrationBuilder.DropTable(
                name: "DashboardItemSliderVariableControlViewSettings");

            migrationBuilder.DropTable(
                name: "DashboardItemVariableControlViewSettings");

            // The base table goes last, so any item-specific table holding a foreign key to it is
            // already gone and cannot block this drop.
            migrationBuilder.DropTable(
                name: "DashboardItemBaseViewSettings");
        }
    }
}

/*
 * Makes deleting a dashboard also delete its DashboardItemAction rows, and Down puts back the
 * plain key. Each direction drops the DashboardId foreign key and re-adds it under the same name,
 * replacing the constraint rather than altering it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250515094559_NavigateAction_Cascade_delete_by_Dashboard")]
    public partial class NavigateAction_Cascade_delete_by_Dashboard : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The drop must run before the add, since both use one constraint name and the add
            // would otherwise clash.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_Dashboards_DashboardId",
                table: "DashboardItemAction");

            // With Cascade, deleting a Dashboards row removes every DashboardItemAction whose
            // DashboardId matches its Id.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_Dashboards_DashboardId",
                table: "DashboardItemAction",
                column: "DashboardId",
                principalTable: "Dashboards",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_Dashboards_DashboardId",
                table: "DashboardItemAction");

            // With onDelete omitted, the key falls back to NoAction, so the database refuses to
            // delete a dashboard that still has item actions.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_Dashboards_DashboardId",
                table: "DashboardItemAction",
                column: "DashboardId",
                principalTable: "Dashboards",
                principalColumn: "Id");
        }
    }
}

/*
 * EF Core migration that redefines the foreign key from DashboardItemAction.DashboardId to
 * Dashboards.Id so that deleting a dashboard cascades to its item actions, while Down restores the
 * key without cascading. Each direction drops the constraint and re-adds it under the same name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250515094559_NavigateAction_Cascade_delete_by_Dashboard")]
    public partial class NavigateAction_Cascade_delete_by_Dashboard : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint has to be removed first, since re-adding a key with the same name
            // would otherwise clash.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_Dashboards_DashboardId",
                table: "DashboardItemAction");

            // With Cascade, deleting a Dashboards row also deletes every DashboardItemAction row
            // whose DashboardId matches it.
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

            // No onDelete is given, so EF Core's NoAction default applies and the database rejects
            // deleting a dashboard that still has actions.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_Dashboards_DashboardId",
                table: "DashboardItemAction",
                column: "DashboardId",
                principalTable: "Dashboards",
                principalColumn: "Id");
        }
    }
}

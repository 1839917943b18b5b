/*
 * Changes what happens to the foreign key from FilterBookmarks.DashboardId to Dashboards.Id when a
 * dashboard is deleted. Up swaps it for a cascading key; Down puts back a key with no referential
 * action. Each direction drops the old key and then adds a new one under the same name.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250306072830_SetCascadeOnDeleteInFkFilterBookmarksToDashboards")]
    public partial class SetCascadeOnDeleteInFkFilterBookmarksToDashboards : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key must be dropped before it is re-added, because the new key reuses this name.
            migrationBuilder.DropForeignKey(
                name: "FK_FilterBookmarks_Dashboards_DashboardId",
                table: "FilterBookmarks");

            // With cascade, deleting a dashboard also deletes its bookmarks.
            migrationBuilder.AddForeignKey(
                name: "FK_FilterBookmarks_Dashboards_DashboardId",
                table: "FilterBookmarks",
                column: "DashboardId",
                principalTable: "Dashboards",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_FilterBookmarks_Dashboards_DashboardId",
                table: "FilterBookmarks");

            // With NoAction, the database refuses to delete a dashboard that bookmarks still
            // reference.
            migrationBuilder.AddForeignKey(
                name: "FK_FilterBookmarks_Dashboards_DashboardId",
                table: "FilterBookmarks",
                column: "DashboardId",
                principalTable: "Dashboards",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}

/*
 * Schema migration that makes deleting a row in FilterBookmarks also delete the
 * DashboardItemAction rows whose FilterBookmarkId points at it, while Down restores the earlier
 * no-action rule.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251006153148_AddCascadeDeleteDashboardItemBookmarkAction")]
    public partial class AddCascadeDeleteDashboardItemBookmarkAction : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // To change the delete rule of an existing foreign key, this migration drops the
            // constraint and re-adds it under the same name, so this drop has to run before the
            // add.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction");

            // With Cascade, removing a bookmark removes every action that references it.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction",
                column: "FilterBookmarkId",
                principalTable: "FilterBookmarks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up in the same drop-then-add order.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction");

            // With NoAction, the database refuses to delete a bookmark that actions still
            // reference.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction",
                column: "FilterBookmarkId",
                principalTable: "FilterBookmarks",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}

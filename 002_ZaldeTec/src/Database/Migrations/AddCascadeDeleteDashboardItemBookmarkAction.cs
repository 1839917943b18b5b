/*
 * Entity Framework Core migration that makes the foreign key from
 * DashboardItemAction.FilterBookmarkId to FilterBookmarks.Id cascade on delete. Up and Down both
 * drop the constraint and then re-create it under the same name, with and without the cascade
 * rule.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251006153148_AddCascadeDeleteDashboardItemBookmarkAction")]
    public partial class AddCascadeDeleteDashboardItemBookmarkAction : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint must be dropped before one with the same name can be re-created
            // with a new delete rule.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction");

            // With Cascade, deleting a FilterBookmarks row also deletes every DashboardItemAction
            // row whose FilterBookmarkId points to it.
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
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction");

            // No onDelete is given, so it defaults to NoAction and the database stops removing
            // dependent actions.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction",
                column: "FilterBookmarkId",
                principalTable: "FilterBookmarks",
                principalColumn: "Id");
        }
    }
}

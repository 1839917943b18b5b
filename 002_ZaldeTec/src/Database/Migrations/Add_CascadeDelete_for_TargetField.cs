/*
 * Switches the delete rule of the foreign key from DashboardItemSorts.TargetFieldId to
 * DashboardItemFields.Id. Up makes it cascade, and Down restores no-action. Each direction drops
 * the constraint and re-adds it with the same name and columns.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250617084047_Add_CascadeDelete_for_TargetField")]
    public partial class Add_CascadeDelete_for_TargetField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint must be dropped first, because adding one with the same name
            // would otherwise collide.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts");

            // Deleting a field now also deletes every sort row whose TargetFieldId points to it.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts");

            // The database rejects deleting a field that sort rows still reference.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}

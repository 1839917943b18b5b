/*
 * Entity Framework Core migration that makes deleting a DashboardItemFields row also delete the
 * DashboardItemConditionalFormats rows whose TargetFieldId points at it; Down puts back the
 * earlier constraint with no explicit delete action.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251110065141_SetCascadeDeleteForDashboardItemConditionalFromat")]
    /// <inheritdoc />
    public partial class SetCascadeDeleteForDashboardItemConditionalFromat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint's delete rule cannot be changed in place, so it is dropped first; the
            // name must match the existing constraint exactly, including its truncated ending.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_TargetF~",
                table: "DashboardItemConditionalFormats");

            // Re-created under the same name so Down can find it; Cascade is the only change.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_TargetF~",
                table: "DashboardItemConditionalFormats",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by dropping the cascading constraint before restoring the old one.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_TargetF~",
                table: "DashboardItemConditionalFormats");

            // With onDelete omitted, EF Core uses NoAction, so a field that still has conditional
            // formats cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_TargetF~",
                table: "DashboardItemConditionalFormats",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");
        }
    }
}

/*
 * Changes what happens to TotalModeDataSettings rows when the DashboardItemFields row named by
 * their DashboardItemFieldId is deleted. Up turns on cascade delete for that foreign key, and Down
 * returns it to the default rule.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#pragma warning disable CA1814

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251017091506_AddCascadeForTotalModeDataSettings")]
    public partial class AddCascadeForTotalModeDataSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint is dropped first because the new one reuses its name, so adding
            // it while the old one exists would collide.
            migrationBuilder.DropForeignKey(
                name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                table: "TotalModeDataSettings");

            // With Cascade, deleting a DashboardItemFields row also deletes every
            // TotalModeDataSettings row that references it.
            migrationBuilder.AddForeignKey(
                name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                table: "TotalModeDataSettings",
                column: "DashboardItemFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                table: "TotalModeDataSettings");

            // Leaving out onDelete gives the default action of AddForeignKey, so the database no
            // longer removes the dependent settings rows along with the field.
            migrationBuilder.AddForeignKey(
                name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                table: "TotalModeDataSettings",
                column: "DashboardItemFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");
        }
    }
}

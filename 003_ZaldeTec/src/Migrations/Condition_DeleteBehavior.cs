/*
 * An EF Core migration that changes the delete behavior of the two foreign keys linking Conditions
 * to its parent tables. Up drops each constraint and recreates it under the same name and column
 * with cascade delete. Down drops them again and recreates them with no delete action given, so
 * they fall back to the builder's default.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250214130914_Condition_DeleteBehavior")]
    public partial class Condition_DeleteBehavior : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A constraint's delete behavior is changed here by dropping the key and adding it
            // again. The name must match the existing constraint exactly, including the trailing
            // "~", or the drop fails.
            migrationBuilder.DropForeignKey(
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions");

            migrationBuilder.DropForeignKey(
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions");

            // Re-added with cascade delete. Deleting a ConditionalFormattingRules row now also
            // deletes every Conditions row whose ConditionalFormattingRuleId points to it.
            migrationBuilder.AddForeignKey(
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions",
                column: "ConditionalFormattingRuleId",
                principalTable: "ConditionalFormattingRules",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Same change for the dashboard key. Deleting a DashboardItemConditionalDisplays row
            // removes the Conditions rows that reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions",
                column: "DashboardItemConditionalDisplayId",
                principalTable: "DashboardItemConditionalDisplays",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up with the same drop-then-add order, using the same constraint names.
            migrationBuilder.DropForeignKey(
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions");

            migrationBuilder.DropForeignKey(
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions");

            // No onDelete is passed, so deleting a parent row is no longer cascaded to Conditions.
            migrationBuilder.AddForeignKey(
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions",
                column: "ConditionalFormattingRuleId",
                principalTable: "ConditionalFormattingRules",
                principalColumn: "Id");

            // The dashboard key likewise returns to the default delete action.
            migrationBuilder.AddForeignKey(
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions",
                column: "DashboardItemConditionalDisplayId",
                principalTable: "DashboardItemConditionalDisplays",
                principalColumn: "Id");
        }
    }
}

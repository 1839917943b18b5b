/*
 * Migration that switches both foreign keys on the Conditions table to cascade deletes, and
 * switches them back on rollback. Up and Down each drop the two constraints and then re-add them
 * under the same names, differing only in the delete action.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250214130914_Condition_DeleteBehavior")]
    public partial class Condition_DeleteBehavior : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A foreign key's delete rule is not changed in place, so each constraint is dropped
            // first and then re-added with the new rule.
            migrationBuilder.DropForeignKey(
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions");

            migrationBuilder.DropForeignKey(
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions");

            // With Cascade, deleting a ConditionalFormattingRules row also deletes every
            // Conditions row whose ConditionalFormattingRuleId holds that Id.
            migrationBuilder.AddForeignKey(
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions",
                column: "ConditionalFormattingRuleId",
                principalTable: "ConditionalFormattingRules",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Same change for DashboardItemConditionalDisplays, so deleting a display also removes
            // the conditions linked through DashboardItemConditionalDisplayId.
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
            // Down drops the cascading constraints by the names Up gave them, so these names must
            // stay in step with Up.
            migrationBuilder.DropForeignKey(
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions");

            migrationBuilder.DropForeignKey(
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions");

            // No onDelete is passed, so the key returns to AddForeignKey's default action and
            // deleting a rule no longer removes its conditions.
            migrationBuilder.AddForeignKey(
                name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                table: "Conditions",
                column: "ConditionalFormattingRuleId",
                principalTable: "ConditionalFormattingRules",
                principalColumn: "Id");

            // The display key likewise goes back to the default action, without cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                table: "Conditions",
                column: "DashboardItemConditionalDisplayId",
                principalTable: "DashboardItemConditionalDisplays",
                principalColumn: "Id");
        }
    }
}

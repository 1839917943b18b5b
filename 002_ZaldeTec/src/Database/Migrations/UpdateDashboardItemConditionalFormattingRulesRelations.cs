/*
 * Turns the MaxFieldId and MinFieldId columns of DashboardItemConditionalFormattingRules into
 * one-to-one links to DashboardItemFields, and makes deleting a field cascade to the rules that
 * point at it. Up drops both foreign keys and both indexes, recreates the indexes as unique, then
 * re-adds the keys with cascade delete. Down runs the same sequence but restores non-unique
 * indexes and NoAction keys.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250826055444_UpdateDashboardItemConditionalFormattingRulesRelations")]
    public partial class UpdateDashboardItemConditionalFormattingRulesRelations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both keys come off before any index is touched and go back on only after both
            // indexes are rebuilt, so no constraint exists while its column's index is being
            // replaced.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~1",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~2",
                table: "DashboardItemConditionalFormattingRules");

            // The index names stay the same in both directions; only the uniqueness flag changes,
            // so each must be dropped before it can be created again under that name.
            migrationBuilder.DropIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MaxFieldId",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MinFieldId",
                table: "DashboardItemConditionalFormattingRules");

            // With a unique index, a non-null MaxFieldId value may appear in at most one rule. If
            // two existing rules both hold MaxFieldId 7, creating this index fails and the upgrade
            // stops.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MaxFieldId",
                table: "DashboardItemConditionalFormattingRules",
                column: "MaxFieldId",
                unique: true);

            // This applies the same one-rule-per-field limit to MinFieldId, with the same failure
            // if existing rows share a value.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MinFieldId",
                table: "DashboardItemConditionalFormattingRules",
                column: "MinFieldId",
                unique: true);

            // With cascade delete, removing a DashboardItemFields row also deletes every rule
            // whose MaxFieldId refers to it.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~1",
                table: "DashboardItemConditionalFormattingRules",
                column: "MaxFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a field removes rules through either column, so a field used as MinFieldId
            // takes its rule with it too.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~2",
                table: "DashboardItemConditionalFormattingRules",
                column: "MinFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up step for step and touches no data; rows written after the upgrade
            // keep their values.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~1",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~2",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MaxFieldId",
                table: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MinFieldId",
                table: "DashboardItemConditionalFormattingRules");

            // As a plain index, several rules may again share one MaxFieldId or MinFieldId.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MaxFieldId",
                table: "DashboardItemConditionalFormattingRules",
                column: "MaxFieldId",
                unique: false);

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MinFieldId",
                table: "DashboardItemConditionalFormattingRules",
                column: "MinFieldId",
                unique: false);

            // With NoAction, deleting a DashboardItemFields row that some rule still references is
            // rejected instead of removing the rule.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~1",
                table: "DashboardItemConditionalFormattingRules",
                column: "MaxFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~2",
                table: "DashboardItemConditionalFormattingRules",
                column: "MinFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}

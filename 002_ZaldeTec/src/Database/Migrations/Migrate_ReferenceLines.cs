/*
 * An EF Core migration that reshapes the line-settings tables for reference lines. Up drops two
 * foreign keys and then changes the columns they cover. It also adds a nullable text Key column to
 * ReferenceLines. It then re-creates both keys with their delete behaviour swapped, and finally
 * runs a SQL script read from disk. Down first empties LineSettings and then undoes each schema
 * step in the same order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using System;
using System.IO;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250331124804_Migrate_ReferenceLines")]
    public partial class Migrate_ReferenceLines : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys are dropped before their columns are altered, and they are
            // re-added below once the column definitions are final.
            migrationBuilder.DropForeignKey(
                name: "FK_LineSettings_DashboardItemFields_ValueFieldId",
                table: "LineSettings");

            migrationBuilder.DropForeignKey(
                name: "FK_LineSettingsConditionalFormattingRuleConditions_LineSetting~",
                table: "LineSettingsConditionalFormattingRuleConditions");

            migrationBuilder.DropColumn(
                name: "LineSettingsConditionalFormattingRule",
                table: "LineSettingsConditionalFormattingRuleConditions");

            migrationBuilder.AddColumn<string>(
                name: "Key",
                table: "ReferenceLines",
                type: "text",
                nullable: true);

            // The rule id becomes required, with 0 supplied as the default for the non-nullable
            // column.
            migrationBuilder.AlterColumn<int>(
                name: "LineSettingsConditionalFormattingRuleId",
                table: "LineSettingsConditionalFormattingRuleConditions",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            migrationBuilder.AlterColumn<int>(
                name: "ValueFieldId",
                table: "LineSettings",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // Without onDelete, AddForeignKey uses NoAction. Deleting a DashboardItemFields row no
            // longer cascades, and the now-nullable ValueFieldId can hold rows with no field.
            migrationBuilder.AddForeignKey(
                name: "FK_LineSettings_DashboardItemFields_ValueFieldId",
                table: "LineSettings",
                column: "ValueFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");

            // With Cascade, deleting a formatting rule also deletes its conditions.
            migrationBuilder.AddForeignKey(
                name: "FK_LineSettingsConditionalFormattingRuleConditions_LineSetting~",
                table: "LineSettingsConditionalFormattingRuleConditions",
                column: "LineSettingsConditionalFormattingRuleId",
                principalTable: "LineSettingsConditionalFormattingRules",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The script path is built from AppContext.BaseDirectory, so the file must be present
            // next to the built output. File.ReadAllText throws while Up builds its operations if
            // the file is absent. The script runs after the schema steps, so it already sees the
            // new Key column.
            string addReferenceLinesSql = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_reference_lines.sql");
            migrationBuilder.Sql(File.ReadAllText(addReferenceLinesSql));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table is truncated before anything else, and CASCADE also empties every table
            // with a foreign key to LineSettings. This leaves no rows holding a null ValueFieldId
            // when that column is made non-nullable below. The false argument keeps the statement
            // inside the migration transaction.
            migrationBuilder.Sql("truncate table \"LineSettings\" cascade;", false);

            migrationBuilder.DropForeignKey(
                name: "FK_LineSettings_DashboardItemFields_ValueFieldId",
                table: "LineSettings");

            migrationBuilder.DropForeignKey(
                name: "FK_LineSettingsConditionalFormattingRuleConditions_LineSetting~",
                table: "LineSettingsConditionalFormattingRuleConditions");

            migrationBuilder.DropColumn(
                name: "Key",
                table: "ReferenceLines");

            migrationBuilder.AlterColumn<int>(
                name: "LineSettingsConditionalFormattingRuleId",
                table: "LineSettingsConditionalFormattingRuleConditions",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // The old integer column comes back with default 0, because values dropped in Up are
            // not kept.
            migrationBuilder.AddColumn<int>(
                name: "LineSettingsConditionalFormattingRule",
                table: "LineSettingsConditionalFormattingRuleConditions",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AlterColumn<int>(
                name: "ValueFieldId",
                table: "LineSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // The original delete behaviour is restored: cascade on ValueFieldId and no action on
            // rule conditions, the reverse of Up.
            migrationBuilder.AddForeignKey(
                name: "FK_LineSettings_DashboardItemFields_ValueFieldId",
                table: "LineSettings",
                column: "ValueFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_LineSettingsConditionalFormattingRuleConditions_LineSetting~",
                table: "LineSettingsConditionalFormattingRuleConditions",
                column: "LineSettingsConditionalFormattingRuleId",
                principalTable: "LineSettingsConditionalFormattingRules",
                principalColumn: "Id");
        }
    }
}

/*
 * Moves the source-field reference of conditional formatting from each format row down onto its
 * individual rules, for the dashboard item, mark settings and line settings families. For each
 * family, the rule tables get a SourceFieldId copied from their owning format, rules that point at
 * no DashboardItemFields row are deleted, and the column gets an index and a cascading foreign
 * key. External SQL scripts then normalize the rule tables and display expressions, and fill new
 * optional min/max field references on dashboard item rules. Only after that are the old
 * format-level columns, the condition tables and a sequence dropped. The copy has to run before
 * the drops, because it reads from the columns and tables that are removed at the end.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250731132031_RefactorConditionalFormatAndDisplayTables")]
    public partial class RefactorConditionalFormatAndDisplayTables : Migration
    {
        /// <summary>
        /// Operations are queued on migrationBuilder and run later in this same order, so every
        /// later step can rely on the data changed by the earlier ones.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is added as non-null with default 0, so existing rows are valid at once;
            // a rule with no matching format stays at 0 after the backfill.
            migrationBuilder.AddColumn<int>(
                name: "SourceFieldId",
                table: "DashboardItemConditionalFormattingRules",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // PostgreSQL UPDATE ... FROM join: each rule takes the SourceFieldId of the format it
            // belongs to. For example, a rule whose format Id is 7 gets 42 if that format's
            // SourceFieldId is 42.
            migrationBuilder.Sql(@"
                UPDATE ""DashboardItemConditionalFormattingRules"" AS dir
            SET ""SourceFieldId"" = dif.""SourceFieldId""
            FROM ""DashboardItemConditionalFormats"" AS dif
            WHERE dir.""DashboardItemConditionalFormatId"" = dif.""Id""
            ");
            
            // Removes rules whose copied field id matches no DashboardItemFields row, including
            // rows left at the default 0 when no field has Id 0. Without this, adding the foreign
            // key below would fail on the dangling values.
            migrationBuilder.Sql(@"
                delete from ""DashboardItemConditionalFormattingRules"" where ""Id"" in (
            select ""Id"" from ""DashboardItemConditionalFormattingRules"" 
            where not exists (select 1 from ""DashboardItemFields"" where ""Id"" = ""SourceFieldId""))
            ");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormattingRules_SourceFieldId",
                table: "DashboardItemConditionalFormattingRules",
                column: "SourceFieldId");

            // With Cascade, deleting a field also deletes every rule that uses it as its source.
            // The trailing ~ comes from EF shortening the name to PostgreSQL's identifier length
            // limit.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemFields~",
                table: "DashboardItemConditionalFormattingRules",
                column: "SourceFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
            
            // Repeats the same add, backfill, prune and constrain sequence for mark settings
            // rules, joined through MarkSettingsConditionalFormatId.
            migrationBuilder.AddColumn<int>(
                name: "SourceFieldId",
                table: "MarkSettingsConditionalFormattingRules",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.Sql(@"
                UPDATE ""MarkSettingsConditionalFormattingRules"" AS msr
            SET ""SourceFieldId"" = msf.""SourceFieldId""
            FROM ""MarkSettingsConditionalFormats"" AS msf
            WHERE msr.""MarkSettingsConditionalFormatId"" = msf.""Id""
            ");
            
            // Rules are checked against DashboardItemFields here as well, because that is the
            // principal table of this family's foreign key too.
            migrationBuilder.Sql(@"
                delete from ""MarkSettingsConditionalFormattingRules"" where ""Id"" in (
            select ""Id"" from ""MarkSettingsConditionalFormattingRules"" 
            where not exists (select 1 from ""DashboardItemFields"" where ""Id"" = ""SourceFieldId""))
            ");
            
            migrationBuilder.CreateIndex(
                name: "IX_MarkSettingsConditionalFormattingRules_SourceFieldId",
                table: "MarkSettingsConditionalFormattingRules",
                column: "SourceFieldId");

            migrationBuilder.AddForeignKey(
                name: "FK_MarkSettingsConditionalFormattingRules_DashboardItemFields_~",
                table: "MarkSettingsConditionalFormattingRules",
                column: "SourceFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
            
            // Third repetition of the sequence, for line settings rules joined through
            // LineSettingsConditionalFormatId.
            migrationBuilder.AddColumn<int>(
                name: "SourceFieldId",
                table: "LineSettingsConditionalFormattingRules",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.Sql(@"
                UPDATE ""LineSettingsConditionalFormattingRules"" AS lsr
            SET ""SourceFieldId"" = lsf.""SourceFieldId""
            FROM ""LineSettingsConditionalFormats"" AS lsf
            WHERE lsr.""LineSettingsConditionalFormatId"" = lsf.""Id""
            ");
            
            migrationBuilder.Sql(@"
                delete from ""LineSettingsConditionalFormattingRules"" where ""Id"" in (
            select ""Id"" from ""LineSettingsConditionalFormattingRules"" 
            where not exists (select 1 from ""DashboardItemFields"" where ""Id"" = ""SourceFieldId""))
            ");
            
            migrationBuilder.CreateIndex(
                name: "IX_LineSettingsConditionalFormattingRules_SourceFieldId",
                table: "LineSettingsConditionalFormattingRules",
                column: "SourceFieldId");

            migrationBuilder.AddForeignKey(
                name: "FK_LineSettingsConditionalFormattingRules_DashboardItemFields_~",
                table: "LineSettingsConditionalFormattingRules",
                column: "SourceFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
            
            // The script is read while Up builds its operations, so a missing file throws before
            // any queued SQL runs. The file must be present under the application's base directory
            // at that relative path.
            var normalizeRulesTablesSql = File.ReadAllText(Path.Combine(
                AppContext.BaseDirectory,
                "Migrations/Sql/DataConfigs/normalize_conditional_format_tables.sql"));

            // One entry per family, naming the rule, rule-condition and format tables and the
            // foreign-key columns that the template's placeholders stand for.
            var tables = new[]
            {
                (
                    RuleTable: "MarkSettingsConditionalFormattingRules",
                    RuleConditionTable: "MarkSettingsConditionalFormattingRuleConditions", RuleConditionId: "MarkSettingsConditionalFormattingRuleId",
                    FormatTable: "MarkSettingsConditionalFormats", FormatId: "MarkSettingsConditionalFormatId"
                ),

                (
                    RuleTable: "LineSettingsConditionalFormattingRules",
                    RuleConditionTable: "LineSettingsConditionalFormattingRuleConditions", RuleConditionId: "LineSettingsConditionalFormattingRuleId",
                    FormatTable: "LineSettingsConditionalFormats", FormatId: "LineSettingsConditionalFormatId"
                ),

                (
                    RuleTable: "DashboardItemConditionalFormattingRules",
                    RuleConditionTable: "DashboardItemConditionalFormattingRuleConditions", RuleConditionId: "DashboardItemConditionalFormattingRuleId",
                    FormatTable: "DashboardItemConditionalFormats", FormatId: "DashboardItemConditionalFormatId"
                ),
            };

            foreach (var t in tables)
            {
                // Plain text substitution, so the template is expanded into three separate SQL
                // operations, one per family, each bound to that family's table and column names.
                var sql = normalizeRulesTablesSql
                    .Replace("{RULE_TABLE}", t.RuleTable)
                    .Replace("{RULE_CONDITION_TABLE}", t.RuleConditionTable)
                    .Replace("{RULE_CONDITION_ID}", t.RuleConditionId)
                    .Replace("{FORMAT_TABLE}", t.FormatTable)
                    .Replace("{FORMAT_ID}", t.FormatId);

                migrationBuilder.Sql(sql);
            }

            var displayConditionsSqlPath = Path.Combine(AppContext.BaseDirectory,
                "Migrations/Sql/DataConfigs/normalize_conditional_display_expressions.sql");

            // Unlike the rule template, this script has no placeholders and runs once.
            migrationBuilder.Sql(File.ReadAllText(displayConditionsSqlPath));
            
            
            
            // Min and max references are nullable so that existing rules stay valid without
            // values; only dashboard item rules get them.
            migrationBuilder.AddColumn<int>(
                name: "MaxFieldId",
                table: "DashboardItemConditionalFormattingRules",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MinFieldId",
                table: "DashboardItemConditionalFormattingRules",
                type: "integer",
                nullable: true);

            var addMinMaxFieldsReferencesSqlPath = Path.Combine(AppContext.BaseDirectory,
                "Migrations/Sql/DataConfigs/add_min_max_fields_references_for_histogram.sql");

            // Runs after both columns exist and before their foreign keys are added, so any ids it
            // writes must exist in DashboardItemFields or the constraint creation below fails.
            migrationBuilder.Sql(File.ReadAllText(addMinMaxFieldsReferencesSqlPath));
            
            
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MaxFieldId",
                table: "DashboardItemConditionalFormattingRules",
                column: "MaxFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemConditionalFormattingRules_MinFieldId",
                table: "DashboardItemConditionalFormattingRules",
                column: "MinFieldId");

            // No onDelete is given, so EF uses NoAction: deleting a field still referenced as a
            // min or max is rejected, unlike the cascading SourceFieldId key. The ~1 and ~2
            // suffixes keep the shortened names distinct.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~1",
                table: "DashboardItemConditionalFormattingRules",
                column: "MaxFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormattingRules_DashboardItemField~2",
                table: "DashboardItemConditionalFormattingRules",
                column: "MinFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");

            
            
            // The format-level index, key and column go only now, after all three backfills above
            // have read SourceFieldId from the format tables.
            migrationBuilder.DropIndex(
                name: "IX_MarkSettingsConditionalFormats_SourceFieldId",
                table: "MarkSettingsConditionalFormats");
            
            migrationBuilder.DropIndex(
                name: "IX_LineSettingsConditionalFormats_SourceFieldId",
                table: "LineSettingsConditionalFormats");
            
            migrationBuilder.DropIndex(
                name: "IX_DashboardItemConditionalFormats_SourceFieldId",
                table: "DashboardItemConditionalFormats");
            
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_SourceF~",
                table: "DashboardItemConditionalFormats");

            migrationBuilder.DropForeignKey(
                name: "FK_LineSettingsConditionalFormats_DashboardItemFields_SourceFi~",
                table: "LineSettingsConditionalFormats");
            
            migrationBuilder.DropForeignKey(
                name: "FK_MarkSettingsConditionalFormats_DashboardItemFields_SourceFi~",
                table: "MarkSettingsConditionalFormats");
            
            // Dropping these columns is the step that cannot be undone from the data: the field
            // reference now exists only on the rules.
            migrationBuilder.DropColumn(
                name: "SourceFieldId",
                table: "MarkSettingsConditionalFormats");
            
            migrationBuilder.DropColumn(
                name: "SourceFieldId",
                table: "LineSettingsConditionalFormats");
            
            migrationBuilder.DropColumn(
                name: "SourceFieldId",
                table: "DashboardItemConditionalFormats");
            
            
            // The condition tables are dropped after the templated and display scripts, which were
            // given these table names and run earlier in the queue.
            migrationBuilder.DropTable(
                name: "DashboardItemConditionalDisplayConditions");

            migrationBuilder.DropTable(
                name: "DashboardItemConditionalFormattingRuleConditions");

            migrationBuilder.DropTable(
                name: "LineSettingsConditionalFormattingRuleConditions");

            migrationBuilder.DropTable(
                name: "MarkSettingsConditionalFormattingRuleConditions");

            migrationBuilder.DropTable(
                name: "ReferenceLineConditionalDisplayConditions");

            // Dropped after the tables. In PostgreSQL this step fails if any remaining column
            // default still depends on the sequence.
            migrationBuilder.DropSequence(
                name: "ConditionSequence");
        }
    }
}

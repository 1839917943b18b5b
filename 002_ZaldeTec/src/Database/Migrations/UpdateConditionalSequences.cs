/*
 * Moves four PostgreSQL sequences up to the largest Id already stored in the tables that take
 * their keys from each sequence, so new rows get Ids that match none of the existing ones. Each
 * statement gathers the Ids of the sharing tables with UNION ALL, takes the maximum and passes it
 * to setval with is_called true. Down is empty, so rolling back leaves the sequences where Up put
 * them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250423144142_UpdateConditionalSequences")]
    public partial class UpdateConditionalSequences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With is_called true the next nextval returns the given value plus one: if the
            // highest Id in the two display tables is 41, the next is 42. When both tables are
            // empty, COALESCE gives 1, so the first new Id is 2.
            migrationBuilder.Sql(
                """
                SELECT setval('"ConditionalDisplaySequence"', COALESCE(MAX(all_ids."Id"), 1), true)
                FROM (SELECT "Id"
                      FROM "DashboardItemConditionalDisplays"
                      UNION ALL
                      SELECT "Id"
                      FROM "ReferenceLineConditionalDisplays") as all_ids;
                """
            );

            // The three conditional format tables share one sequence, so the maximum is taken over
            // all of them at once.
            migrationBuilder.Sql(
                """
                SELECT setval('"ConditionalFormatSequence"', COALESCE(MAX(all_ids."Id"), 1), true)
                FROM (SELECT "Id"
                      FROM "LineSettingsConditionalFormats"
                      UNION ALL
                      SELECT "Id"
                      FROM "MarkSettingsConditionalFormats"
                      UNION ALL
                      SELECT "Id"
                      FROM "DashboardItemConditionalFormats") as all_ids;
                """
            );
            
            migrationBuilder.Sql(
                """
                SELECT setval('"ConditionalFormattingRuleSequence"', COALESCE(MAX(all_ids."Id"), 1), true)
                FROM (SELECT "Id"
                      FROM "LineSettingsConditionalFormattingRules"
                      UNION ALL
                      SELECT "Id"
                      FROM "MarkSettingsConditionalFormattingRules"
                      UNION ALL
                      SELECT "Id"
                      FROM "DashboardItemConditionalFormattingRules") as all_ids;
                """
            );
            
            // Conditions of both formatting rules and displays, five tables in all, draw from this
            // one sequence.
            migrationBuilder.Sql(
                """
                SELECT setval('"ConditionSequence"', COALESCE(MAX(all_ids."Id"), 1), true)
                FROM (SELECT "Id"
                      FROM "LineSettingsConditionalFormattingRuleConditions"
                      UNION ALL
                      SELECT "Id"
                      FROM "MarkSettingsConditionalFormattingRuleConditions"
                      UNION ALL
                      SELECT "Id"
                      FROM "DashboardItemConditionalFormattingRuleConditions"
                      UNION ALL
                      SELECT "Id"
                      FROM "DashboardItemConditionalDisplayConditions"
                      UNION ALL
                      SELECT "Id"
                      FROM "ReferenceLineConditionalDisplayConditions") as all_ids;
                """
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Repoints dashboard measures at the matching expression that their own dashboard's application
 * references, in one SQL update run by Up. A measure is found through any DashboardItemField that
 * uses it, then through its dashboard item and dashboard to the application.
 */
namespace ZaldeTec.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using ZaldeTec.Database.DbContext;

    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260227095521_FixExpressionReferenceInDashboardItemFields")]
    public partial class FixExpressionReferenceInDashboardItemFields : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A replacement must match the current expression on Title, FormulaText and IsSqlMode
            // and have a different Id. The current expression must itself appear in
            // ExpressionApplicationReferences for some application. For example, if a measure uses
            // expression 5, which some application references, and its dashboard's application
            // references expression 9 with the same three values, the measure is set to 9.
            migrationBuilder.Sql(
                """
                        -- Исправляем DashboardItemMeasures, ставим правильные ExpressionId
                           WITH measures_to_fix AS (
                SELECT DISTINCT
                    m."Id" as measure_id,
                    ea."ExpressionId" as correct_expression_id
                FROM "DashboardItemFields" f
                         JOIN "DashboardItemMeasures" m ON f."DashboardItemMeasureId" = m."Id"
                         JOIN "Expressions" e_current ON m."ExpressionId" = e_current."Id"
                         JOIN "DashboardItems" i ON f."DashboardItemId" = i."Id"
                         JOIN "Dashboards" d ON i."DashboardId" = d."Id"
                         JOIN "Applications" a ON d."ApplicationId" = a."Id"
                         JOIN "ExpressionApplicationReferences" ea ON ea."ApplicationId" = a."Id"
                         JOIN "Expressions" e_correct ON ea."ExpressionId" = e_correct."Id"
                WHERE e_current."Title" = e_correct."Title"
                  AND e_current."FormulaText" = e_correct."FormulaText"
                  AND e_current."IsSqlMode" = e_correct."IsSqlMode"
                  AND m."ExpressionId" != ea."ExpressionId"
                  --проверяем что заменяем Id публичной формулы, она должна быть в таблице ExpressionApplicationReferences
                  AND EXISTS (
                    SELECT 1
                    FROM "ExpressionApplicationReferences" ear
                    WHERE ear."ExpressionId" = e_current."Id"
                )
            )
            UPDATE "DashboardItemMeasures" m
            SET "ExpressionId" = mtf.correct_expression_id
            FROM measures_to_fix mtf
            WHERE m."Id" = mtf.measure_id;
            """);
        }

        /// <summary>
        /// Left empty, so rolling back does not restore the previous ExpressionId values.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Copies formula text from dashboard items' flatDataSort JSON into the matching system expressions
 * whose FormulaText is blank. It works in one SQL pass: a CTE collects sort entries, then an
 * UPDATE joins them to expressions through fields and measures.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260319111500_FixFlatDataSortEmptyOriginalFormula")]
    public partial class FixFlatDataSortEmptyOriginalFormula : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The CTE keeps only formula-type sort entries with a blank id, preferring a non-blank
            // OriginalFormula over formula. DISTINCT ON leaves one row per item and title. The
            // WHERE clause changes only expressions with null or whitespace-only text, so filled
            // formulas stay untouched and a rerun skips rows already set.
            migrationBuilder.Sql(@"WITH sort_formulas AS (
    SELECT DISTINCT ON (di.""Id"", sort.value -> 'properties' ->> 'title')
        di.""Id"" AS dashboard_item_id,
        sort.value -> 'properties' ->> 'title' AS title,
        COALESCE(
                NULLIF(TRIM(sort.value -> 'properties' ->> 'OriginalFormula'), ''),
                sort.value -> 'properties' ->> 'formula'
        ) AS formula
    FROM ""DashboardItems"" di
             CROSS JOIN LATERAL jsonb_each(di.""DataConfigsAdditionalTyped"" -> 'flatDataSort') AS sort
    WHERE di.""DataConfigsAdditionalTyped"" -> 'flatDataSort' IS NOT NULL
      AND (di.""DataConfigsAdditionalTyped"" -> 'flatDataSort') != '{}'::jsonb
      AND jsonb_typeof(di.""DataConfigsAdditionalTyped"" -> 'flatDataSort') = 'object'
      AND sort.value -> 'properties' ->> 'type' = 'formula'
      AND NULLIF(TRIM(sort.value -> 'properties' ->> 'id'), '') IS NULL
    ORDER BY di.""Id"", sort.value -> 'properties' ->> 'title'
)
UPDATE ""Expressions"" e
SET ""FormulaText"" = sf.formula
FROM sort_formulas sf
         LEFT JOIN ""DashboardItemFields"" dif ON dif.""DashboardItemId"" = sf.""dashboard_item_id""
         LEFT JOIN ""DashboardItemMeasures"" dim ON dif.""DashboardItemMeasureId"" = dim.""Id""
WHERE dim.""ExpressionId"" = e.""Id""
  AND e.""Title"" = sf.title
  AND dif.""IsSystem"" = true
  AND (e.""FormulaText"" IS NULL OR TRIM(e.""FormulaText"") = '')
  AND sf.formula IS NOT NULL;");
        }

        /// <summary>
        /// Restored formulas remain after rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Data migration - no rollback needed
        }
    }
}

/*
 * Rewrites the text templates of dashboard items whose GraphType is 25 in one PostgreSQL statement
 * run on upgrade. For each of the item's fields whose Title is null or empty, it replaces that
 * field's placeholder with one built from the formula text of the field's measure expression. Down
 * is empty, so rolling back leaves the rewritten templates in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251219132317_ReplacingMeasureNamesWithFormulasInTextVisualizationTemplates")]
    public partial class ReplacingMeasureNamesWithFormulasInTextVisualizationTemplates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // cte1 reads the field's config title from properties.title under its FlatDataKey, and
            // cte2 drops rows lacking a title or formula. For example, title Revenue and formula
            // SUM(x) turn {{Revenue}} into {{SUM(x)}}. The jsonb || merge then overwrites only
            // that template key and keeps the other keys in FlatGraphConfigs.
            migrationBuilder.Sql(@"WITH cte1 AS
(
	SELECT
		i.""Id"" AS ""ItemId"",
		i.""FlatDataConfigs"" -> f.""FlatDataKey"" #>> '{properties, title}' AS ""OriginalTitle"",
		i.""FlatGraphConfigs"" ->> '089200c101ba0c081b0e1805' AS ""OriginalTemplate"",
		e.""FormulaText"" AS ""Formula""
	FROM public.""DashboardItems"" i
	LEFT JOIN public.""DashboardItemFields"" f ON f.""DashboardItemId"" = i.""Id""
	LEFT JOIN public.""DashboardItemMeasures"" m ON m.""Id"" = f.""DashboardItemMeasureId""
	LEFT JOIN public.""Expressions"" e ON e.""Id"" = m.""ExpressionId""
	WHERE i.""GraphType"" = 25 AND (f.""Title"" = '' OR f.""Title"" IS NULL)
),
cte2 AS
(
	SELECT
		""ItemId"",
		replace(""OriginalTemplate"", '{{' || ""OriginalTitle"" || '}}', '{{' || ""Formula"" || '}}') AS ""NewTemplate""
	FROM cte1
	WHERE ""OriginalTitle"" IS NOT NULL AND ""Formula"" IS NOT NULL
)
UPDATE public.""DashboardItems"" i
SET ""FlatGraphConfigs"" = i.""FlatGraphConfigs"" || jsonb_build_object('089200c101ba0c081b0e1805', c.""NewTemplate"")
FROM cte2 c
WHERE i.""Id"" = c.""ItemId"";");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

/*
 * Rewrites stored JSON templates in dashboard items of graph type 25, swapping each untitled
 * field's placeholder from the title in the item's data config to the formula text behind the
 * field's measure. Down is empty, so rolling back leaves the rewritten templates in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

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
            // cte1 gets each field's title through its FlatDataKey and properties.title, and its
            // formula through measure and expression. cte2 drops rows where either is null,
            // because replace would then return null and wipe the template. For example, "Total
            // {{Sales}}" with formula "SUM(x)" becomes "Total {{SUM(x)}}". Merging with
            // jsonb_build_object overwrites only that template key and keeps the rest of
            // FlatGraphConfigs.
            migrationBuilder.Sql(
				"""
				WITH cte1 AS
				(
					SELECT
						i."Id" AS "ItemId",
						i."FlatDataConfigs" -> f."FlatDataKey" #>> '{properties, title}' AS "OriginalTitle",
						i."FlatGraphConfigs" ->> '089200c101ba0c081b0e1805' AS "OriginalTemplate",
						e."FormulaText" AS "Formula"
					FROM public."DashboardItems" i
					LEFT JOIN public."DashboardItemFields" f ON f."DashboardItemId" = i."Id"
					LEFT JOIN public."DashboardItemMeasures" m ON m."Id" = f."DashboardItemMeasureId"
					LEFT JOIN public."Expressions" e ON e."Id" = m."ExpressionId"
					WHERE i."GraphType" = 25 AND (f."Title" = '' OR f."Title" IS NULL)
				),
				cte2 AS
				(
					SELECT
						"ItemId",
						replace("OriginalTemplate", '{{' || "OriginalTitle" || '}}', '{{' || "Formula" || '}}') AS "NewTemplate"
					FROM cte1
					WHERE "OriginalTitle" IS NOT NULL AND "Formula" IS NOT NULL
				)
				UPDATE public."DashboardItems" i
				SET "FlatGraphConfigs" = i."FlatGraphConfigs" || jsonb_build_object('089200c101ba0c081b0e1805', c."NewTemplate")
				FROM cte2 c
				WHERE i."Id" = c."ItemId";
				""", suppressTransaction: false);
        }
        
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}

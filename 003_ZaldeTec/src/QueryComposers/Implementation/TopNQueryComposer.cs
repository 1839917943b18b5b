/*
 * Builds the SQL for a "top N" dashboard item by narrowing an already built base query to the N
 * best-ranked category values and, when asked, adding a single "Other" row that totals the rest.
 * With series configured, the top N category values are found by a separate ranking subquery that
 * feeds an IN filter on the base query; without series, the base query is simply ordered and
 * limited. It then either wraps that result as a plain subquery or stores it as a CTE and unions
 * it with a second query, built through the dashboard query service, that sums the remaining rows.
 * The base query is changed in place (WHERE, ORDER BY, limit and CTEs), so one composer should run
 * this method only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
namespace ZaldeTec.QueryComposers.Implementation
{
    using Database.Models.DashboardItem;
    using Database.Models.Enums;
    using DataHandlers;
    using DTOs.QueryComposersDTOs;
    using QueryBuilders;
    using SerializationTypes.QueryConstruction;
    using ViewModels.Dashboard.Item;

    public sealed class TopNQueryComposer : AbstractQueryComposer
    {
        /// <summary>
        /// Query produced by the normal composition; this composer edits its parts directly rather
        /// than copying it.
        /// </summary>
        private QueryBuilder BaseQuery { get; }

        public TopNQueryComposer(QueryComposerDataDTO inputData, QueryBuilder baseQuery) : base(inputData)
        {
            this.BaseQuery = baseQuery;
        }

        public async Task<QueryBuilder> ComposeCteQueryAsync()
        {
            using var logScope = this.TraceEventsLogger.DeriveTraceEventsLogScope(
                "Performing TopN Construction",
                $"Base query: {this.BaseQuery}");

            // Records whether the base query defines a CTE named "MainQuery"; this is passed on to
            // the base class when it builds the final ORDER BY text.
            var mainQueryCteExists = this.BaseQuery.CTEs.ContainsKey("MainQuery");

            var cteOrderPart
                = await this.GetCteOrderPartAsync(true, mainQueryCteExists);

            // Series count as present only when a "series" config exists and holds at least one
            // item; an empty series list takes the simpler branch below.
            var areSeriesPresent = this.DataConfigs.TryGetValue(
                "series",
                out var seriesConfig) && seriesConfig!.Data.Count > 0;
            if (areSeriesPresent)
            {
                this.DataConfigs.TryGetValue("categories", out var categoriesConfig);
                // Expects a "categories" config with at least one item; its first item is the
                // dimension whose values are ranked.
                var leafCategoryProperties = categoriesConfig!.Data.First().Properties;

                // The single measure is copied from the top-N settings, so ranking uses that
                // measure's formula and title rather than the chart's own value list.
                var dataConfigItemsForSelect = new List<DataConfigItem>
                {
                    new(this.DataConfigAdditional.DataTop!.Properties.Type!.Value,
                    new DataConfigItemProperties
                    {
                        Id = this.DataConfigAdditional.DataTop.Properties.Id,
                        Formula = this.DataConfigAdditional.DataTop.Properties.Formula,
                        OriginalFormula = this.DataConfigAdditional.DataTop.Properties.OriginalFormula,
                        FormulaExpressionPropertiesList = this.DataConfigAdditional.DataTop.Properties.FormulaExpressionPropertiesList,
                        Title = this.DataConfigAdditional.DataTop.Properties.Title,
                        FieldIds = this.DataConfigAdditional.DataTop.Properties.FieldIds,
                    })
                };

                // A reduced copy of the input keeps only the leaf category and the ranking measure
                // plus the filter groups, RLS filters and variable overrides, so ranking ignores
                // series splits but still honours the same row restrictions.
                var inputData = this.InputData with
                {
                    DataConfigs = new Dictionary<string, DataConfig>
                    {
                        {
                            "categories",
                            new DataConfig(GraphDataConfigSchemaType.dimensions,
                                new List<DataConfigItem>
                                {
                                    new(ConfigValueType.field,
                                        new DataConfigItemProperties {Id = leafCategoryProperties.Id, Title = leafCategoryProperties.Title})
                                })
                        },
                        {
                            "values",
                            new DataConfig(GraphDataConfigSchemaType.measures, dataConfigItemsForSelect)
                        }
                    },
                    DataConfigAdditional = new DataConfigAdditional
                    {
                        DataFilterGroups = this.DataConfigAdditional.DataFilterGroups,
                        RlsFilters = this.DataConfigAdditional.RlsFilters,
                        VariableOverrides = this.DataConfigAdditional.VariableOverrides,
                    },
                    FilterBySqlCode = null,
                    ColumnNames = null
                };

                var mainQuery = await this.DashboardQueryService.ConstructCteQueryAsync(inputData);

                // Sorting is by the quoted title of the ranking measure, which is the column alias
                // the ranking query exposes.
                var orderByPartInWhere = $"ORDER BY " +
                    $"{this.DatabaseQueryHandler.QuoteIdentifier(this.DataConfigAdditional.DataTop.Properties.Title)} " +
                    $"{this.DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(this.DataConfigAdditional.DataTop.Properties.SortType.GetValueOrDefault())}";

                // Selects only the category value from the ranking query, so the result can sit
                // inside an IN list.
                var subQueryInWhere = new QueryBuilder(this.DatabaseQueryHandler)
                {
                    SelectPart = $"SELECT {this.DatabaseQueryHandler.QuoteIdentifier(leafCategoryProperties.Title)} {"AS"} {this.DatabaseQueryHandler.QuoteIdentifier("ValueInWhere")}",
                    FromPart = this.DatabaseQueryHandler.ExpressionBuilder.GetStatementWithAliasSelectField($"({mainQuery})",
                        "innerTopNQuery"),
                    OrderByPart = orderByPartInWhere,
                };

                // Limiting to Count keeps only the first N ranked category values; with Count 5
                // and five or more categories, five values reach the IN list.
                subQueryInWhere.AddLimitOffset(this.DataConfigAdditional.DataTop.Properties.Count);

                // The column is qualified with "MainQuery" only when neither hide option is on and
                // that CTE exists; a null Options object passes both "is not" checks.
                var tableNamePart = this.Options is not {HideEmptyDimensions: true}
                                    && this.Options is not {HideZeroMeasures: true}
                                    && this.BaseQuery.CTEs
                                        .Any(a => a.Key == "MainQuery")
                    ? $"{this.DatabaseQueryHandler.QuoteIdentifier("MainQuery")}."
                    : "";

                // If no qualifier was chosen, the same option checks are retried against a CTE
                // named after the base query's dimension alias, matched without regard to case.
                tableNamePart =
                    string.IsNullOrEmpty(tableNamePart)
                    && this.Options is not {HideEmptyDimensions: true}
                    && this.Options is not {HideZeroMeasures: true}
                    && this.BaseQuery.CTEs
                        .Any(a => a.Key.Equals(this.BaseQuery.QueryDimensionAlias, StringComparison.OrdinalIgnoreCase))
                        ? $"{this.DatabaseQueryHandler.QuoteIdentifier(this.BaseQuery.QueryDimensionAlias)}."
                        : tableNamePart;

                // For a leaf category titled Region this yields a condition of the form
                // MainQuery.Region IN (ranking subquery), with quoting and limit syntax supplied
                // by the database handler.
                var isInWherePart = $"{tableNamePart}{this.DatabaseQueryHandler.QuoteIdentifier(leafCategoryProperties.Title)} IN ({subQueryInWhere})";

                // Assignment replaces any WHERE text the base query already had.
                this.BaseQuery.WherePart = isInWherePart;
            }
            else
            {
                // Without series each row is already one category value, so ordering and limiting
                // the base query by the ranking measure's select expression gives the top N rows
                // directly.
                this.BaseQuery.AddLimitOffset(this.DataConfigAdditional.DataTop.Properties.Count);
                this.BaseQuery.OrderByPart = $"ORDER BY "
                    + $"{this.BaseQuery.SelectElements[this.DataConfigAdditional.DataTop.Properties.Title]} "
                    + $"{this.DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(this.DataConfigAdditional.DataTop.Properties.SortType.GetValueOrDefault())}";
            }

            // True only when MergeOther is explicitly false; a true or null value goes to the
            // branch that builds the "Other" row.
            bool mergeOther = this.DataConfigAdditional.DataTop.Properties.MergeOther == false;
            QueryBuilder totalQueryBuilder;
            if (mergeOther)
            {
                // Wraps the base query as a subquery aliased TOP_{Count}_Query and re-selects
                // every select-element alias, so the final ordering applies after the limit.
                totalQueryBuilder = new QueryBuilder(this.DatabaseQueryHandler)
                {
                    FromPart = this.DatabaseQueryHandler.ExpressionBuilder.SubQuery(this.BaseQuery.OuterQuery,
                        $"TOP_{this.DataConfigAdditional.DataTop.Properties.Count}_Query"),
                    OrderByPart = cteOrderPart,
                    SelectPart = string.Join(",",
                        this.BaseQuery.SelectElements.Keys.Select(identifier =>
                            this.DatabaseQueryHandler.QuoteIdentifier(identifier))),
                };

                // The wrapper must carry the base query's CTEs, since the wrapped text still
                // references them.
                totalQueryBuilder.AddCtesFrom(this.BaseQuery);
            }
            else
            {
                // With Count 10 and postfix "x" the alias becomes TOP_10_Query_x; the postfix
                // keeps names distinct when several composed queries share one statement.
                var cteAlias = $"TOP_{this.DataConfigAdditional.DataTop.Properties.Count}_Query";

                if (!string.IsNullOrEmpty(this.SubQueriesPostfix))
                {
                    cteAlias += "_" + this.SubQueriesPostfix;
                }

                this.BaseQuery.AddCte(cteAlias, this.BaseQuery.OuterQuery);

                var dashboardItemOuterQuery = new QueryBuilder(this.DatabaseQueryHandler);

                dashboardItemOuterQuery.AddCtesFrom(this.BaseQuery);

                // Collects dimension items from every dimension-typed config, which covers both
                // categories and series.
                var dataConfigItems =
                    this.DataConfigs.Values.Where(w => w.Type is GraphDataConfigSchemaType.dimensions)
                        .SelectMany(s => s.Data).ToList();

                // Hands the category fields and a FROM clause over the top-N CTE to the second
                // construction, tying the "Other" totals to the rows already kept.
                var filterBySqlCode = new FilterBySqlCode
                {
                    Fields = this.DataConfigs["categories"].Data.Select(s =>
                        new FieldInfo
                        {
                            Alias = s.Properties.Title,
                            Id = s.Properties.Id
                        }).ToList(),
                    FromPart = $" FROM {this.DatabaseQueryHandler.QuoteIdentifier(cteAlias)}",
                };

                // The second query keeps all measure configs but no dimensions, except that series
                // items are re-added as its categories, so "Other" is totalled per series value
                // only.
                var restDataConfigs =
                    this.DataConfigs.Where(w => w.Value.Type is not GraphDataConfigSchemaType.dimensions)
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                if (areSeriesPresent)
                {
                    restDataConfigs["categories"] = new DataConfig(GraphDataConfigSchemaType.dimensions,
                        seriesConfig!.Data);
                }

                // HideZeroMeasures is forced on for the "Other" query while the other view options
                // are copied when present.
                var options = this.Options switch
                {
                    not null => new DashboardItemViewOptionsViewModel
                    {
                        Pager = this.Options.Pager,
                        Autodrill = this.Options.Autodrill,
                        Drill = this.Options.Drill,
                        Subtotals = this.Options.Subtotals,
                        HideEmptyDimensions = this.Options.HideEmptyDimensions,
                        HideZeroMeasures = true,
                    },
                    _ => new DashboardItemViewOptionsViewModel {HideZeroMeasures = true}
                };

                var otherCteAlias = "TOP_Other";

                if (!string.IsNullOrEmpty(this.SubQueriesPostfix))
                {
                    otherCteAlias += "_" + this.SubQueriesPostfix;
                }

                // TotalPart marks the copy as the totals query, and the "Other" alias doubles as
                // its subquery postfix so its inner names do not clash with the first query's.
                var dataDto = this.InputData with
                {
                    DataConfigs = restDataConfigs,
                    Options = options,
                    FilterBySqlCode = filterBySqlCode,
                    TotalPart = true,
                    SubQueriesPostfix = otherCteAlias
                };

                var dashboardItemQueryBuilder = await this.DashboardQueryService.ConstructCteQueryAsync(dataDto);

                // The ORDER BY is dropped because this query becomes a CTE inside a UNION ALL,
                // where the outer query handles sorting.
                dashboardItemQueryBuilder.OrderByPart = string.Empty;

                dashboardItemOuterQuery.AddCtesFrom(dashboardItemQueryBuilder);

                dashboardItemOuterQuery.AddCte(otherCteAlias, dashboardItemQueryBuilder.OuterQuery);

                var dimensionTitles
                    = dataConfigItems.Select(s => s.Properties.Title);
                // Dimension columns are cast to string so they can share a column with the quoted
                // "Other" label in the union.
                var selectElementsElements
                    = new List<string>(dataConfigItems.Select(s =>
                        $"{this.DatabaseQueryHandler.ExpressionBuilder.CastToString(this.DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title), false)} {"AS"} {this.DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title)}"));

                // Measure columns are the second query's select aliases minus the dimension
                // titles; both union branches append the same list in the same order so their
                // columns line up.
                selectElementsElements
                    .AddRange(dashboardItemQueryBuilder.SelectElements.Keys
                        .Where(w =>
                            !dimensionTitles
                                .Contains(w))
                        .Select(s =>
                            this.DatabaseQueryHandler.QuoteIdentifier(s) ?? ""));

                // In the "Other" branch series columns keep their values and category columns
                // become the OtherAlias literal with quotes doubled, so O'Brien becomes
                // 'O''Brien'; a null alias yields an empty string literal.
                var selectElementsOthers
                    = new List<string>(dataConfigItems.Select(s =>

                        areSeriesPresent && seriesConfig!.Data.Contains(s)
                            ? $"{this.DatabaseQueryHandler.ExpressionBuilder.CastToString(this.DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title), false)} {"AS"} {this.DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title)}"
                            : $"'{this.DataConfigAdditional.DataTop.Properties.OtherAlias?.Replace("'", "''")}'"));

                selectElementsOthers
                    .AddRange(dashboardItemQueryBuilder.SelectElements.Keys
                        .Where(w =>
                            !dimensionTitles
                                .Contains(w))
                        .Select(s =>
                            this.DatabaseQueryHandler.QuoteIdentifier(s) ?? ""));

                // Without an order clause the two branches are unioned directly; otherwise the
                // union is wrapped as resultWithOther so the ORDER BY covers both the top rows and
                // the "Other" row.
                if (string.IsNullOrEmpty(cteOrderPart))
                {
                    dashboardItemOuterQuery.OuterQuery
                        = $"{
                                $"SELECT {String.Join(",", selectElementsElements.Select(s => s ?? ""))} FROM {this.DatabaseQueryHandler.QuoteIdentifier(cteAlias)} UNION ALL"
                            }{
                                $" SELECT {String.Join(",", selectElementsOthers.Select(s => s ?? ""))}  FROM {this.DatabaseQueryHandler.QuoteIdentifier(otherCteAlias)}"
                            }";
                }
                else
                {
                    dashboardItemOuterQuery.OuterQuery
                        = $" {$"SELECT * FROM ( SELECT {String.Join(",", selectElementsElements.Select(s => s ?? ""))} FROM {this.DatabaseQueryHandler.QuoteIdentifier(cteAlias)} UNION ALL"}" +
                          $" SELECT {String.Join(",", selectElementsOthers.Select(s => s ?? ""))}  FROM {this.DatabaseQueryHandler.QuoteIdentifier(otherCteAlias)} ) AS {this.DatabaseQueryHandler.QuoteIdentifier("resultWithOther")}"
                          + $" {cteOrderPart}";
                }

                logScope.Log($"Result query: {dashboardItemOuterQuery}");

                totalQueryBuilder = dashboardItemOuterQuery;
            }

            // The returned builder carries every CTE needed by its outer query, either copied from
            // the base query or added above.
            return totalQueryBuilder;
        }
    }
}

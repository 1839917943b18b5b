/*
 * Limits a dashboard query to its top N categories, ranked by the DataTop measure, and can add one
 * "Other" row that totals the remaining rows. When series are configured, ranking runs in a
 * separate subquery over categories alone, and its result becomes a WHERE ... IN filter on the
 * base query. Without series, the base query itself is ordered and limited. The result is then
 * either wrapped in an outer select, or stored as a CTE and combined with UNION ALL with a second
 * totals query that DatabaseHandler composes from modified input data. BaseQuery is changed in
 * place along the way.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.QueryConstruction;
using ZaldeTec.DTOs.Accounts;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.QueryComposers.Implementation;

public sealed class TopNQueryComposer : AbstractQueryComposer
{
    /// <summary>
    /// The query being limited. Its WherePart, OrderByPart, limit and CTE list are changed by
    /// ComposeCteQueryAsync, so the caller's instance sees those changes.
    /// </summary>
    private QueryBuilder BaseQuery { get; }

    public TopNQueryComposer(QueryComposerDataDTO inputData, QueryBuilder baseQuery) : base(inputData)
    {
        BaseQuery = baseQuery;
    }

    /// <summary>
    /// Returns a new QueryBuilder that carries BaseQuery's CTEs. BaseQuery must already hold the
    /// full, unlimited result.
    /// </summary>
    public async Task<QueryBuilder> ComposeCteQueryAsync()
    {
        using var logScope = TraceEventsLogger
            .DeriveTraceEventsLogScope($"Performing TopN Construction", $"Base query: {BaseQuery}");

        var hasMainQuery = BaseQuery.CTEs.ContainsKey("MainQuery");
        // Computed before any changes, while the CTE list still reflects the incoming query.
        string cteOrderPart = await GetCteOrderPartAsync(generatingCteQuery: true, mainQueryExists: hasMainQuery);

        // Series count only when the "series" config exists and has at least one item.
        var areSeriesPresent = DataConfigs.TryGetValue("series", out var seriesConfig) && seriesConfig.Data.Count > 0;
        if (areSeriesPresent)
        {
            DataConfigs.TryGetValue("categories", out var categData);
            // Needs a "categories" config with at least one item. Only its first item is ranked.
            var bufDataConfig = categData.Data.First().Properties;

            // Despite its name, this list holds the single ranking measure: a copy of the DataTop
            // item's type, formula and field properties.
            List<DataConfigItem> dimensions = new()
            {
                new DataConfigItem(
                    DataConfigAdditional.DataTop.Properties.Type!.Value,
                    new DataConfigItemProperties()
                    {
                        Id = DataConfigAdditional.DataTop.Properties.Id,
                        Formula = DataConfigAdditional.DataTop.Properties.Formula,
                        OriginalFormula = DataConfigAdditional.DataTop.Properties.OriginalFormula,
                        FormulaExpressionPropertiesList = DataConfigAdditional.DataTop.Properties
                            .FormulaExpressionPropertiesList,
                        Title = DataConfigAdditional.DataTop.Properties.Title,
                        FieldIds = DataConfigAdditional.DataTop.Properties.FieldIds
                    })
            };

            // Ranking input with one dimension, the first category by id and title, and one
            // measure, the DataTop item. Series are left out, so totals are per category across
            // all series.
            var topNDataConfigs = new Dictionary<string, DataConfig>
            {
                {
                    "categories", new DataConfig(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem>
                    {
                        new DataConfigItem(
                            Core.Enums.ConfigValueType.Auto,
                            new DataConfigItemProperties()
                            {
                                Id = bufDataConfig.Id,
                                Title = bufDataConfig.Title
                            })
                    })
                },
                {
                    "values",
                    new DataConfig(GraphDataConfigSchemaType.measures, dimensions)
                }
            };

            // DataConfigAdditional is rebuilt without DataTop but keeps the filter groups, RLS
            // filters and variable overrides, so ranking sees the same row set as the base query.
            var inputData = InputData with
            {
                DataConfigs = topNDataConfigs,
                DataConfigAdditional = new DataConfigAdditional
                {
                    DataFilterGroups = DataConfigAdditional.DataFilterGroups,
                    RlsFilters = DataConfigAdditional.RlsFilters,
                    VariableOverrides = DataConfigAdditional.VariableOverrides
                },
                FilterBySqlCode = null,
                ColumnNames = null
            };

            var innerTopNQuery = await DatabaseHandler.ConstructCteQuery(inputData);
            var sortQuerySql =
                $"ORDER BY {DatabaseHandler.QuoteIdentifier(DataConfigAdditional.DataTop.Properties.Title)} " +
                $"{DatabaseHandler.ExpressionBuilder.GetSortOrderPart(DataConfigAdditional.DataTop.Properties.SortType.GetValueOrDefault())}";
            // Produces the ranked category values. For example, with Count 5 it yields at most
            // five titles, in DataTop sort order, in a column named ValueInWhere.
            var topQuery = new QueryBuilder(DatabaseHandler)
            {
                SelectPart = $"SELECT {DatabaseHandler.QuoteIdentifier(bufDataConfig.Title)} AS {DatabaseHandler.QuoteIdentifier("ValueInWhere")}",
                FromPart = $"{DatabaseHandler.ExpressionBuilder.GetStatementWithAliasSelectField($"({innerTopNQuery})",
                    "innerTopNQuery")}",
                OrderByPart = sortQuerySql
            };
            topQuery.AddLimitOffset(DataConfigAdditional.DataTop.Properties.Count);
            // The filtered column is prefixed with "MainQuery" only when neither hide option is
            // set and such a CTE exists. If either hide option is set, no prefix is used.
            var alias = !(Options?.HideEmptyDimensions == true || Options?.HideZeroMeasures == true) &&
                        BaseQuery.CTEs.Any(a => a.Key == "MainQuery")
                ? DatabaseHandler.QuoteIdentifier("MainQuery") + "."
                : "";
            if (string.IsNullOrEmpty(alias) &&
                !(Options?.HideEmptyDimensions == true || Options?.HideZeroMeasures == true))
            {
                // Falls back to a CTE named like QueryDimensionAlias, matched case-insensitively.
                alias = BaseQuery.CTEs.Any(a =>
                    a.Key.Equals(BaseQuery.QueryDimensionAlias, StringComparison.OrdinalIgnoreCase))
                    ? DatabaseHandler.QuoteIdentifier(BaseQuery.QueryDimensionAlias) + "."
                    : "";
            }

            var valueInWhere = alias + DatabaseHandler.QuoteIdentifier(bufDataConfig.Title);
            var where =
                $"{valueInWhere} IN ({topQuery})";

            // Replaces any WherePart already on BaseQuery.
            BaseQuery.WherePart = where;
        }
        else
        {
            // Without series, the limit applies to whole rows, ordered by the SELECT expression
            // stored under the DataTop title.
            BaseQuery.AddLimitOffset(DataConfigAdditional.DataTop.Properties.Count);
            BaseQuery.OrderByPart =
                $"ORDER BY {BaseQuery.SelectElements[DataConfigAdditional.DataTop.Properties.Title]} " +
                $"{DatabaseHandler.ExpressionBuilder.GetSortOrderPart(DataConfigAdditional.DataTop.Properties.SortType.GetValueOrDefault())}";
        }

        // Only an explicit false takes this branch. A null MergeOther goes to the Other-row path.
        if (DataConfigAdditional.DataTop.Properties.MergeOther == false)
        {
            // Reselects every output column by its alias from the limited query, so cteOrderPart
            // can order the outer result.
            var topOnlyQuery = new QueryBuilder(DatabaseHandler)
            {
                FromPart =
                    DatabaseHandler.ExpressionBuilder.SubQuery(BaseQuery.OuterQuery, $"TOP_{DataConfigAdditional.DataTop.Properties.Count}_Query"),
                OrderByPart = cteOrderPart,
                SelectPart = string.Join(",", BaseQuery.SelectElements.Keys.Select(DatabaseHandler.QuoteIdentifier))
            };
            topOnlyQuery.AddCtesFrom(BaseQuery);
            return topOnlyQuery;
        }
        else
        {
            // For example, Count 10 with postfix "a" gives TOP_10_Query_a. The postfix keeps names
            // distinct when several composed queries share one CTE list.
            var cteQueryName = $"TOP_{DataConfigAdditional.DataTop.Properties.Count}_Query";
            if (!string.IsNullOrEmpty(SubQueriesPostfix))
            {
                cteQueryName = $"{cteQueryName}_{SubQueriesPostfix}";
            }

            // The limited result becomes a CTE on BaseQuery, and AddCtesFrom then copies it into
            // the new query.
            BaseQuery.AddCte(cteQueryName, BaseQuery.OuterQuery);

            var query = new QueryBuilder(DatabaseHandler);
            query.AddCtesFrom(BaseQuery);

            // Despite the name, these are every dimension item, categories and series alike. They
            // become the text columns of the union.
            var measures = DataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                .SelectMany(s => s.Data).ToList();
            // Passed to the totals query with the top-N CTE as its source, keyed by category title
            // and id.
            var filterBySqlCode = new FilterBySqlCode
            {
                Fields = DataConfigs["categories"].Data
                    .Select(s => new FieldInfo { Alias = s.Properties.Title, Id = s.Properties.Id }).ToList(),
                FromPart = " FROM " + DatabaseHandler.QuoteIdentifier(cteQueryName)
            };

            // Only non-dimension configs are kept, so the totals query drops categories. With
            // series, categories is set back to the series items, giving one Other row per series
            // value.
            var oldConfigs = DataConfigs.Where(w => w.Value.Type != GraphDataConfigSchemaType.dimensions)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            if (areSeriesPresent)
            {
                oldConfigs["categories"] =
                    new DataConfig(GraphDataConfigSchemaType.dimensions, seriesConfig!.Data);
            }

            // HideZeroMeasures is forced on for the totals query, whether or not Options is null.
            var options = Options != null
                ? new DashboardItemViewOptionsViewModel
                {
                    Pager = Options.Pager,
                    Autodrill = Options.Autodrill,
                    Drill = Options.Drill,
                    Subtotals = Options.Subtotals,
                    HideEmptyDimensions = Options.HideEmptyDimensions,
                    HideZeroMeasures = true
                }
                : new DashboardItemViewOptionsViewModel
                {
                    HideZeroMeasures = true
                };

            var groupedName = "TOP_Other";
            if (!string.IsNullOrEmpty(SubQueriesPostfix))
            {
                groupedName = $"{groupedName}_{SubQueriesPostfix}";
            }

            var newInputData = InputData with
            {
                DataConfigs = oldConfigs,
                Options = options,
                FilterBySqlCode = filterBySqlCode,
                TotalPart = true,
                SubQueriesPostfix = groupedName
            };

            var groupedQuery = await DatabaseHandler.ConstructCteQuery(newInputData);
            // The totals query becomes a CTE inside a UNION, so its own ordering is dropped. Any
            // ordering is applied to the union as a whole below.
            groupedQuery.OrderByPart = string.Empty;

            query.AddCtesFrom(groupedQuery);
            query.AddCte(groupedName, groupedQuery.OuterQuery);

            var dimensionTitles = measures.Select(s => s.Properties.Title);
            // Dimensions are cast to text so their column matches the Other label literal on the
            // second branch of the union.
            var selectAllPart = new List<string>(measures.Select(s =>
                $"{DatabaseHandler.ExpressionBuilder.CastToString(DatabaseHandler.QuoteIdentifier(s.Properties.Title), false)} {"AS"} {DatabaseHandler.QuoteIdentifier(s.Properties.Title)}"));
            // Measure columns follow in the order of groupedQuery's select keys. Both select lists
            // use the same order, so the union columns line up.
            selectAllPart.AddRange(groupedQuery.SelectElements.Keys.Where(w => !dimensionTitles.Contains(w))
                .Select(s => DatabaseHandler.QuoteIdentifier(s) ?? ""));

            // Series dimensions keep their values, and every other dimension becomes the Other
            // label with single quotes doubled. For example, with Region as category, Year as
            // series and OtherAlias "Other", a row reads 'Other', CAST(Year), Sales. A null
            // OtherAlias gives ''.
            var selectIndicesPart = new List<string>(measures.Select(s =>
                areSeriesPresent && seriesConfig!.Data.Contains(s)
                    ? $"{DatabaseHandler.ExpressionBuilder.CastToString(DatabaseHandler.QuoteIdentifier(s.Properties.Title), false)} " +
                      $"{"AS"} {DatabaseHandler.QuoteIdentifier(s.Properties.Title)}"
                    : $"'{DataConfigAdditional.DataTop.Properties.OtherAlias?.Replace("'", "''")}'"));
            selectIndicesPart.AddRange(groupedQuery.SelectElements.Keys.Where(w => !dimensionTitles.Contains(w))
                .Select(s => DatabaseHandler.QuoteIdentifier(s) ?? ""));

            // With no ordering, the union is the whole outer query.
            if (string.IsNullOrEmpty(cteOrderPart))
            {
                query.OuterQuery = $"SELECT {string.Join(",", selectAllPart.Select(s => s ?? ""))} " +
                                   $"FROM {DatabaseHandler.QuoteIdentifier(cteQueryName)} " +
                                   $"UNION ALL" + // tail TOP Query + Other line
                                   $" SELECT {string.Join(",", selectIndicesPart.Select(s => s ?? ""))}" +
                                   $"  FROM {DatabaseHandler.QuoteIdentifier(groupedName)}";
            }
            else
            {
                // Otherwise the union is wrapped as resultWithOther, so cteOrderPart sorts top
                // rows and Other rows together.
                query.OuterQuery = $" SELECT * " +
                                   $"FROM ( SELECT {string.Join(",", selectAllPart.Select(s => s ?? ""))} " +
                                   $"FROM {DatabaseHandler.QuoteIdentifier(cteQueryName)} " + // tail TOP Query
                                   $"UNION ALL" + // tail TOP Query + Other line
                                   $" SELECT {string.Join(",", selectIndicesPart.Select(s => s ?? ""))}" +
                                   $"  FROM {DatabaseHandler.QuoteIdentifier(groupedName)} ) " +
                                   $"AS {DatabaseHandler.QuoteIdentifier("resultWithOther")}" +
                                   $" {cteOrderPart}";
            }

            logScope.Log($"Result query: {query}");

            return query;
        }
    }
}

/*
 * Builds the SQL for a chart that has both categories and series, as one query made of common
 * table expressions. ComposeCteQueryAsync first builds the formula subqueries, then a paged
 * "MainQuery" that lists the category values. Unless a single aggregate subquery is enough, it
 * also builds a "SeriesMainQuery" with every dimension combination. The outer query then
 * left-joins these pieces on the category titles and picks its select list, joins and ordering
 * from the same withoutSeriesMainQuery flag. GetCategoriesMainQueryAsync applies paging to
 * categories only, and wraps them in a join with a sorting query when the data is sorted by
 * measures.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.ExtensionMethods;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.ExpressionBuilder;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Dashboard.QueryComposers;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.QueryConstruction;
using System.Text;

namespace ZaldeTec.QueryComposers.Implementation;

/// <summary>
/// Composer for series charts. The three constants are CTE aliases that the select list, the FROM
/// part and the ORDER BY part must spell identically, because each part refers to the others by
/// these names.
/// </summary>
public class SeriesQueryComposer : AbstractFormulasQueryComposer
{
    private const string SUBQUERIES_ALIAS_PREFIX = "SeriesQueryComposerSubQuery";
    private const string SERIES_MAIN_QUERY_ALIAS = "SeriesMainQuery";
    private const string SORTING_QUERY_ALIAS = "CategoriesSortingQuery";

    public SeriesQueryComposer(QueryComposerDataDTO inputData) : base(inputData)
    {
    }

    /// <summary>
    /// Construct Cte query for series query
    /// </summary>
    /// <returns>QueryBuilder</returns>
    public async Task<QueryBuilder> ComposeCteQueryAsync()
    {
        using var mScopeConstructCteQuery = TraceEventsLogger.DeriveTraceEventsLogScope("Composing series CteQuery");
        // The subqueries are built from a copy with DataSort removed, so sorting is handled only
        // by the MainQuery and by GetCteOrderPart.
        var dataConfigAdditional = DataConfigAdditional with { DataSort = null };
        // Filter groups and RLS filters are passed as deep copies. The originals stay untouched
        // for the later ConstructAllDimensionsQueryAsync calls, which read DataConfigAdditional
        // directly.
        var cteBuilders = await ConstructFormulaSubqueriesAsync(dataConfigAdditional,
            "SqlModeSeriesMainQuery",
            SUBQUERIES_ALIAS_PREFIX,
            DataConfigAdditional.DataFilterGroups?.Select(s => s?.DeepCopy()).ToList(),
            DataConfigAdditional.RlsFilters?.Select(s => s?.DeepCopy()).ToList());
        // Category fields become the main dimension for SQL-code filtering, read from the
        // "MainQuery" CTE. An existing FilterBySqlCode keeps its other settings and gets only
        // these two members replaced.
        var categoriesFieldInfos = DataConfigs["categories"].Data.Select(s => new FieldInfo
        {
            Id = s.Properties.Id,
            Alias = s.Properties.Title
        }).ToList();
        if (FilterBySqlCode is null)
        {
            FilterBySqlCode = new FilterBySqlCode
            {
                MainDimensionFields = categoriesFieldInfos,
                MainDimensionFromPart = " FROM " + DatabaseHandler.QuoteIdentifier("MainQuery")
            };
        }
        else
        {
            FilterBySqlCode.MainDimensionFields = categoriesFieldInfos;
            FilterBySqlCode.MainDimensionFromPart = " FROM " + DatabaseHandler.QuoteIdentifier("MainQuery");
        }
        // Copy of the configs in which dimension groups keep their items and every other group is
        // emptied, so the dimension queries built from it select dimensions only.
        var mainDataConfigs = new Dictionary<string, DataConfig>(DataConfigs.Count);
        foreach (var dataConfig in DataConfigs)
        {
            if (dataConfig.Value.Type == GraphDataConfigSchemaType.dimensions)
            {
                var d = new DataConfig(dataConfig.Value.Type, dataConfig.Value.Data);
                mainDataConfigs.Add(dataConfig.Key, d);
            }
            else
            {
                var d = new DataConfig(dataConfig.Value.Type, []);
                mainDataConfigs.Add(dataConfig.Key, d);
            }
        }
        // The "MainQuery" CTE holds the paged list of category values, and everything else is
        // joined onto it.
        var mainQuery = await GetCategoriesMainQueryAsync(mainDataConfigs, cteBuilders);
        var formulasWithoutAggregation = cteBuilders.SelectMany(s => s.FormulaItemList).ToList();
        //QueryBuilder with all dimensions
        QueryBuilder seriesMainQuery;
        // The series dimensions can be read straight from the one subquery only when all of these
        // hold: exactly one subquery, only aggregation formulas, no SQL-mode formulas, no set
        // analysis with dimensions that also needs a full scan, every formula grouped by at least
        // one field, and no pivot table. Otherwise a separate SeriesMainQuery is needed.
        bool withoutSeriesMainQuery = cteBuilders.Count == 1 &&
                                      formulasWithoutAggregation.All(a => a.TypeFormula == TypeFormulas.Aggregation) &&
                                      !GetDataConfigWithSqlModeFormula().Any() &&
                                      (!IsSetAnalysisWithDimensions(mainDataConfigs, cteBuilders) || !IsFullScan(mainDataConfigs, DataConfigs, cteBuilders)) &&
                                      !formulasWithoutAggregation.Any(a => a.GroupByIdArray.Count == 0) &&
                                      UsedGraphType != GraphType.pivot_table;
        if (withoutSeriesMainQuery is false)
        {
            seriesMainQuery = await ConstructAllDimensionsQueryAsync(mainDataConfigs,
                DataConfigs,
                DataConfigAdditional.DataFilterGroups,
                DataConfigAdditional.RlsFilters,
                cteBuilders,
                false,
                UsedGraphType,
                SERIES_MAIN_QUERY_ALIAS);
        }
        else
        {
            // An empty builder is only a placeholder here; it is never added as a CTE when the
            // flag is true.
            seriesMainQuery = new QueryBuilder(DatabaseHandler);
        }
        var selectArguments = new Dictionary<string, string>();

        //dimensions fields
        foreach (var dataConfig in DataConfigs.Where(x => x.Value.Type is GraphDataConfigSchemaType.dimensions))
        {
            foreach (var configItem in dataConfig.Value.Data)
            {
                // Series dimensions come from the single subquery or from SeriesMainQuery,
                // depending on the flag. All other dimensions, such as categories, come from
                // MainQuery.
                var tableAlias = dataConfig.Key.Equals("series", StringComparison.Ordinal) &&
                                 withoutSeriesMainQuery
                    ? cteBuilders.First().CteAlias
                    : dataConfig.Key.Equals("series", StringComparison.Ordinal) &&
                      withoutSeriesMainQuery is false
                        ? SERIES_MAIN_QUERY_ALIAS
                        : "MainQuery";

                // Keys are column titles; Dictionary.Add throws if two dimension items share a
                // title.
                selectArguments.Add(configItem.Properties.Title,
                    $"{DatabaseHandler.QuoteIdentifier(tableAlias)}.{DatabaseHandler.QuoteIdentifier(configItem.Properties.Title)}");
            }
        }

        // Formula columns are added for conditional-format sources, extra hints and every measure
        // group, all resolved against the subquery CTEs.
        await GetFormulaSelectArgumentsAsync(selectArguments, cteBuilders, DataConfigAdditional.ConditionalFormatSourceFields);
        if (DataConfigAdditional.ExtraHints is not null)
        {
            await GetFormulaSelectArgumentsAsync(selectArguments,
                cteBuilders,
                DataConfigAdditional.ExtraHints.FlatDataConfigs.Values.ToList());
        }

        foreach (var dataConfig in DataConfigs.Where(x => x.Value.Type is GraphDataConfigSchemaType.measures))
        {
            await GetFormulaSelectArgumentsAsync(selectArguments,
                cteBuilders,
                dataConfig.Value.Data);
        }

        //SqlMode fields
        foreach (var dataItem in DataConfigs.GetSqlModeFormulas(DataConfigAdditional))
        {
            // SQL-mode formula values are referenced through the "SqlModeSeriesMainQuery" alias,
            // the same name passed to ConstructFormulaSubqueriesAsync above.
            selectArguments.Add(dataItem.Properties.Title,
                DatabaseHandler.QuoteIdentifier("SqlModeSeriesMainQuery") + "." + DatabaseHandler.QuoteIdentifier(dataItem.Properties.Title));
        }
        if (string.IsNullOrEmpty(AddToSelectArguments) is false)
        {
            // The extra argument is used as both the column name and its expression.
            selectArguments.Add(AddToSelectArguments, AddToSelectArguments);
        }
        if (DataConfigAdditional.DataSort is not null)
        {
            foreach (var sortItem in DataConfigAdditional.DataSort
                         .Where(w => w.Properties.Type is not ConfigValueType.dimensions)
                         .Select(s => new DataConfigItem(s.Properties.Type.GetValueOrDefault(), s.Properties))
                         .ToList())
            {
                    // Non-dimension sort fields are exposed from MainQuery, where
                    // GetCategoriesMainQueryAsync selects them. TryAdd skips a title that is
                    // already selected, for example a measure that is also a sort field.
                    selectArguments.TryAdd(sortItem.Properties.Title,
                    DatabaseHandler.QuoteIdentifier("MainQuery") + "." + DatabaseHandler.QuoteIdentifier(sortItem.Properties.Title));
            }
        }
        var fromPart = GetCteFromPart(cteBuilders, withoutSeriesMainQuery);
        var orderByPart = GetCteOrderPart(cteBuilders, withoutSeriesMainQuery);
        var queryBuilder = new QueryBuilder(DatabaseHandler)
        {
            FromPart = fromPart,
            OrderByPart = orderByPart
        };
        queryBuilder.AddSelectElements(selectArguments);
        // MainQuery is added first, then SeriesMainQuery if it was built, then the subquery CTEs,
        // matching the aliases used by the FROM part.
        queryBuilder.AddCte("MainQuery", mainQuery);
        if (withoutSeriesMainQuery is false)
        {
            queryBuilder.AddCte(SERIES_MAIN_QUERY_ALIAS, seriesMainQuery);
        }
        foreach (var subquery in cteBuilders.SelectMany(s=>s.CTEs))
        {
            queryBuilder.AddCte(subquery.Key, subquery.Value);
        }
        if (Options is not null)
        {
            var hideWhere = GetHideOptionsWherePart();
            if (string.IsNullOrEmpty(hideWhere) is false)
            {
                // When hide options produce a WHERE condition, the composed query is wrapped again
                // by GetHideOptionsQueryAsync.
                queryBuilder = await GetHideOptionsQueryAsync(queryBuilder, cteBuilders, hideWhere, false);
            }
        }
        mScopeConstructCteQuery.Log($"Resulting cte query: {queryBuilder}");
        return queryBuilder;
    }

    /// <summary>
    /// Returns the category query with paging. With no sort by a non-dimension field it is a plain
    /// dimensions query. Otherwise it is a join of that query with a StandardQueryComposer query
    /// computing the sort values per category, ordered by DataSort.
    /// </summary>
    private async Task<QueryBuilder> GetCategoriesMainQueryAsync(Dictionary<string, DataConfig> mainDataConfigs, List<CTEBuilder> subQueries)
    {
        bool categoriesSortingSuitable = DataConfigAdditional.DataSort?.Exists(a => a.Properties.Type != ConfigValueType.dimensions) == true;
        var dataConfigAdditional = GetMainDataConfigAdditional();
        var dataConfigsWithoutSeries = mainDataConfigs.Where(w => string.Equals(w.Key, "series", StringComparison.Ordinal) is false)
                                                      .ToDictionary(k => k.Key, v => v.Value);
        // Offset is Size × (Page − 1) only for a positive size. For example, Size 20 and Page 3
        // give offset 40; a missing pager or a size of 0 gives no offset.
        var page = Options?.Pager?.Size;
        var offset = Options?.Pager is not null && Options.Pager.Size > 0 ? Options.Pager.Size * (Options.Pager.Page - 1) : (int?)null;
        // The "series" group is left out, so rows are distinct category combinations and paging
        // counts categories, not category and series pairs.
        var result = await ConstructAllDimensionsQueryAsync(dataConfigsWithoutSeries,
            DataConfigs,
             dataConfigAdditional.DataFilterGroups?.ToList(),
             dataConfigAdditional.RlsFilters?.ToList(),
             subQueries,
             false,
             UsedGraphType);
        if (categoriesSortingSuitable is false)
        {
            result.AddLimitOffset(page, offset, isTotalPart: false, isTotalColumnPart: false);
            return result;
        }
        var valuesDataConfig = new Dictionary<string, DataConfig>();
        valuesDataConfig["categories"] = DataConfigs["categories"];
        // Sort items that are not plain dimensions become measure items of a "values" group. They
        // are computed per category by a separate standard query whose subqueries get the
        // SORTING_QUERY_ALIAS postfix.
        var dataSortFields = DataConfigAdditional.DataSort
            .Where(w => w.Properties.Type is not ConfigValueType.dimensions)
            .Select(s => new DataConfigItem(s.Properties.Type.GetValueOrDefault(), s.Properties))
            .ToList();
        valuesDataConfig["values"] = new DataConfig(GraphDataConfigSchemaType.measures, dataSortFields);
        var secondPartQuery = await new StandardQueryComposer(InputData with
        {
            DataConfigs = valuesDataConfig,
            DataConfigAdditional = dataConfigAdditional,
            FilterBySqlCode = null,
            TotalPart=false,
            SubQueriesPostfix = SORTING_QUERY_ALIAS
        }).ComposeCteQueryAsync();
        QueryBuilder queryBuilder = new(DatabaseHandler);
        queryBuilder.AddCte("CategoriesMainQuery", result);
        queryBuilder.AddCte(SORTING_QUERY_ALIAS, secondPartQuery);
        var selectFields = DataConfigs["categories"].Data.ToDictionary(k => k.Properties.Title, v => DatabaseHandler.QuoteIdentifier("CategoriesMainQuery") + "." + DatabaseHandler.QuoteIdentifier(v.Properties.Title));
        var sortSelectFields = valuesDataConfig["values"].Data.ToDictionary(k => k.Properties.Title, v => DatabaseHandler.QuoteIdentifier(SORTING_QUERY_ALIAS) + "." + DatabaseHandler.QuoteIdentifier(v.Properties.Title));
        queryBuilder.AddSelectElements(selectFields);
        queryBuilder.AddSelectElements(sortSelectFields);
        StringBuilder fromPart = new();
        fromPart.Append($" FROM {DatabaseHandler.QuoteIdentifier("CategoriesMainQuery")}");
        // A LEFT JOIN keeps categories that have no row in the sorting query.
        fromPart.Append($" LEFT JOIN {DatabaseHandler.QuoteIdentifier(SORTING_QUERY_ALIAS)}");
        var categoriesConfig = DataConfigs["categories"];
        List<string> selectedFieldsJoin = [];
        foreach (var configItem in categoriesConfig.Data)
        {
            var alias = configItem.Properties.Title;
            // Each category title is equated between the two CTEs, and the conditions are joined
            // with AND.
            selectedFieldsJoin.Add($"{DatabaseHandler.QuoteIdentifier("CategoriesMainQuery")}.{DatabaseHandler.QuoteIdentifier(alias)} = {DatabaseHandler.QuoteIdentifier(SORTING_QUERY_ALIAS)}.{DatabaseHandler.QuoteIdentifier(alias)}");
        }
        fromPart.Append($" ON {string.Join(" AND ", selectedFieldsJoin)}");
        queryBuilder.FromPart = fromPart.ToString();
        List<string> orderByArgs = [];
        foreach (var sortItem in DataConfigAdditional.DataSort)
        {
            var alias = sortItem.Properties.Title;
            var aliasTable = SORTING_QUERY_ALIAS;
            // Dimension sort items are resolved by Id to the title of the first matching config
            // item and sorted from the category CTE. All other items are sorted by their own title
            // from the sorting CTE. First throws if no item has that Id.
            if (sortItem.Properties.Type == ConfigValueType.dimensions)
            {
                alias = DataConfigs.Values.SelectMany(x => x.Data).First(x => x.Properties.Id == sortItem.Properties.Id).Properties.Title;
                aliasTable = "CategoriesMainQuery";
            }
            string sortOrderPart = DatabaseHandler.ExpressionBuilder.GetSortOrderPart(sortItem.Properties.SortType.GetValueOrDefault());
            string columnPart = DatabaseHandler.QuoteIdentifier(alias) + " " + sortOrderPart;
            orderByArgs.Add(DatabaseHandler.QuoteIdentifier(aliasTable) + "." + columnPart);
        }
        queryBuilder.OrderByPart = @$" ORDER BY {string.Join(", ", orderByArgs)}";
        // Limit and offset are applied after ORDER BY, so the page is taken from the sorted
        // categories.
        queryBuilder.AddLimitOffset(page, offset, isTotalPart: false, isTotalColumnPart: false);
        return queryBuilder;

    }

    /// <summary>
    /// Builds FROM MainQuery joined to the series source on the category columns. In the
    /// single-subquery case only that subquery is joined. Otherwise every subquery is joined to
    /// SeriesMainQuery, on the fields GetCteJoins returns for it.
    /// </summary>
    private string GetCteFromPart(IEnumerable<CTEBuilder> allSubQueries, bool withoutSeriesMainQuery)
    {
        StringBuilder fromPart = new();
        fromPart.Append($" FROM {DatabaseHandler.QuoteIdentifier("MainQuery")}");
        if (withoutSeriesMainQuery)
        {
            var categoriesJoinAlias = allSubQueries.First().CteAlias;
            fromPart.Append($" LEFT JOIN {DatabaseHandler.QuoteIdentifier(categoriesJoinAlias)}");
            fromPart.Append($" ON {string.Join(" AND ", GetJoinsToMainQuery(categoriesJoinAlias))}");
        }
        else
        {
            fromPart.Append($" LEFT JOIN {DatabaseHandler.QuoteIdentifier(SERIES_MAIN_QUERY_ALIAS)}");
            fromPart.Append($" ON {string.Join(" AND ", GetJoinsToMainQuery(SERIES_MAIN_QUERY_ALIAS))}");
            foreach (var subQuery in allSubQueries)
            {
                var joins = GetCteJoins(subQuery,
                                        DataConfigs,
                                        SERIES_MAIN_QUERY_ALIAS);
                if (joins == string.Empty)
                {
                    // A subquery with no join condition is cross joined, so its rows are combined
                    // with every row.
                    fromPart.Append($" CROSS JOIN {DatabaseHandler.QuoteIdentifier(subQuery.CteAlias)}");
                }
                else
                {
                    fromPart.Append($" LEFT JOIN {DatabaseHandler.QuoteIdentifier(subQuery.CteAlias)} ON {joins}");
                }
            }
        }
        return fromPart.ToString();
    }

    /// <summary>
    /// Produces one equality per category title between MainQuery and the given alias, meant to be
    /// joined with AND by the caller.
    /// </summary>
    private IEnumerable<string> GetJoinsToMainQuery(string joinedQueryAlias)
    {
        var categoriesConfig = DataConfigs["categories"];
        return categoriesConfig.Data.Select(configItem => configItem.Properties.Title)
            .Select(alias => $"{DatabaseHandler.QuoteIdentifier("MainQuery")}.{DatabaseHandler.QuoteIdentifier(alias)} = {DatabaseHandler.QuoteIdentifier(joinedQueryAlias)}.{DatabaseHandler.QuoteIdentifier(alias)}")
            .ToList();
    }

    /// <summary>
    /// Builds the outer ORDER BY from dimension and generated-dimension sort items only. Other sort
    /// items were already applied inside MainQuery. Returns empty when there is nothing to sort.
    /// </summary>
    private string GetCteOrderPart(IEnumerable<CTEBuilder> cteBuilders, bool withoutSeriesMainQuery)
    {
        if (DataConfigAdditional.DataSort is null)
        {
            return string.Empty;
        }
        if (DataConfigAdditional.DataSort.Count == 0)
        {
            return string.Empty;
        }
        List<string> orderByArgs = [];
        foreach (var item in DataConfigAdditional.DataSort)
        {
            if (item.Properties.Type is ConfigValueType.dimensions or ConfigValueType.generatedDimension)
            {
                var alias = item.Properties.Title;
                if (item.Properties.Type is ConfigValueType.dimensions)
                {
                    // Plain dimensions are looked up by Id across all configs to get their current
                    // title; generated dimensions keep the title on the sort item.
                    alias = DataConfigs.Values.SelectMany(x => x.Data).First(x => x.Properties.Id == item.Properties.Id).Properties.Title;
                }
                var sortOrderPart = DatabaseHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());
                // An item counts as a series field only when both its Id and its type match a
                // series config item. Series fields are sorted from the series source chosen by
                // the flag, and all others from MainQuery.
                var isMainQuery = DataConfigs["series"].Data.Select(x => new ValueTuple<int, ConfigValueType?>(x.Properties.Id, x.Type)).Contains(new ValueTuple<int, ConfigValueType?>(item.Properties.Id, item.Properties.Type));
                string cteAlias = isMainQuery && withoutSeriesMainQuery is false
                    ? SERIES_MAIN_QUERY_ALIAS
                    : isMainQuery && withoutSeriesMainQuery
                        ? cteBuilders.First().CteAlias
                        : "MainQuery";
                string orderByPart = $"{DatabaseHandler.QuoteIdentifier(cteAlias)}.{DatabaseHandler.QuoteIdentifier(alias)} {sortOrderPart}";
                orderByArgs.Add(orderByPart);
            }
        }
        return orderByArgs.Count > 0
            ? " ORDER BY " + string.Join(", ", orderByArgs)
            : string.Empty;
    }
}

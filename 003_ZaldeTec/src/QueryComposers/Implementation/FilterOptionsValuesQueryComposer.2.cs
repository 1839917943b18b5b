/*
 * Builds the SQL that lists the option values of one column for a filter control, with a flag
 * telling which values still match the report filters the user applied. The constructor reads the
 * target column and the filter and sort settings from the base class input. ComposeCteQueryAsync
 * may first append a not-empty filter, then adds an all_values CTE, an optional filtered_values
 * CTE and an optional sorting_values CTE, and joins them in the outer select. Both value CTEs come
 * from ConstructDistinctValuesByFieldIdQueryAsync, which keeps only the target column and always
 * passes the row-level security filters, while the sort CTE is built by StandardQueryComposer.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.DashboardItem;
using System.Text;

namespace ZaldeTec.QueryComposers.Implementation
{
    /// <summary>
    /// Query composer for filter options
    /// values
    /// </summary>
    public class FilterOptionsValuesQueryComposer : AbstractQueryComposer
    {
        /// <summary>
        /// Alias for all values CTE
        /// </summary>
        private const string ALL_VALUES_CTE_ALIAS = "all_values";
        /// <summary>
        /// Alias for filtered values CTE
        /// </summary>
        private const string FILTERED_VALUES_CTE_ALIAS = "filtered_values";
        /// <summary>
        /// Alias for sorting values CTE
        /// </summary>
        private const string SORTING_VALUES_CTE_ALIAS = "sorting_values";
        /// <summary>
        /// Data filters for total values
        /// </summary>
        private List<DataFilterGroup> TotalSetFilters { get; }
        /// <summary>
        /// Valid filters applied to report
        /// by user
        /// </summary>
        private List<DataFilterGroup> ApplicationFilters { get; }
        /// <summary>
        /// Valid filters derived from row-level
        /// security policies
        /// </summary>
        private List<DataFilterGroup> RlsFilters { get; }
        /// <summary>
        /// Sorting configuration data
        /// </summary>
        private List<Core.SerializationTypes.DashboardItem.DataConfigItem> SortConfigData { get; }
        /// <summary>
        /// Key-value pair with field data required
        /// to fetch distinct values form target column
        /// </summary>
        private KeyValuePair<int, string> TargetDataSetFieldData { get; }
        /// <summary>
        /// Initializes query composer data with <see cref="QueryComposerDataDTO"/>
        /// object as inputted data
        /// </summary>
        /// <param name="inputData">
        /// Initialized <see cref="QueryComposerDataDTO"/>
        /// object
        /// </param>
        public FilterOptionsValuesQueryComposer(QueryComposerDataDTO inputData) : base(inputData)
        {
            // The original filter groups feed all_values and the current groups feed
            // filtered_values, while the RLS groups are added to both; GetValidFilters runs on
            // each list once, here in the constructor.
            TotalSetFilters = GetValidFilters(DataConfigAdditional.OriginalDataFilterGroups);
            ApplicationFilters = GetValidFilters(DataConfigAdditional.DataFilterGroups);
            RlsFilters = GetValidFilters(DataConfigAdditional.RlsFilters);
            SortConfigData = DataConfigAdditional.DataSort;
            // The target column is the first item under the categories key; First throws if that
            // list is empty, so the input must carry at least one category.
            var targetColumnConfig = DataConfigs["categories"].Data
                .First();
            var (targetColumnId, targetColumnTitle) = (targetColumnConfig.Properties.Id,
                targetColumnConfig.Properties.Title);
            // Key holds the column ID and Value its title; the title is used as the column name in
            // every generated SQL part.
            TargetDataSetFieldData = new(targetColumnId, targetColumnTitle);
        }
        /// <summary>
        /// Composes database query from inputted query composer
        /// data for common table expression
        /// </summary>
        /// <returns>
        /// A query built from CTE part instantiated
        /// with inputted data
        /// </returns>
        public async Task<QueryBuilder> ComposeCteQueryAsync()
        {
            // Must run before the CTEs are built, since it may append a not-empty group to both
            // filter lists; the lists are fields, so each call of this method appends another
            // group.
            PrepareDataFilters();
            // A sorting CTE is needed only when some sort item targets a column other than the
            // filter column; for example, sorting solely by the target column ID leaves this
            // false, and the else branch below orders by the column itself.
            var sortDataIsNotEmpty = SortConfigData is { Count: > 0 } && !SortConfigData
                .All(a => a.Properties.Id == TargetDataSetFieldData.Key);
            var query = new QueryBuilder(DatabaseHandler);
            var allValuesQuery = await ConstructDistinctValuesByFieldIdQueryAsync(TotalSetFilters,
                ALL_VALUES_CTE_ALIAS);
            query.AddCte(ALL_VALUES_CTE_ALIAS, allValuesQuery);
            // Only filters of category REPORT_FILTER trigger the filtered_values CTE; if there are
            // none, every value is marked active.
            var isFilterNotEmpty = ApplicationFilters
                .Any(a => a.DataFilters
                    .Any(x => x.Properties.FilterCategory == FilterCategory.REPORT_FILTER));
            if (isFilterNotEmpty)
            {
                var filteredValuesQuery = await ConstructDistinctValuesByFieldIdQueryAsync(
                    ApplicationFilters, FILTERED_VALUES_CTE_ALIAS);
                query.AddCte(FILTERED_VALUES_CTE_ALIAS, filteredValuesQuery);
            }
            if (sortDataIsNotEmpty)
            {
                var dataConfigs = new Dictionary<string, DataConfig>();
                dataConfigs["categories"] = DataConfigs["categories"];
                // Dimension sort items are dropped because the sort query's categories hold only
                // the target column; the remaining items become measures under the values key.
                var filteredSortData = DataConfigAdditional.DataSort
                    .Where(w => w.Properties.Type != ConfigValueType.DIMENSION)
                    .Select(s => new Core.SerializationTypes.DashboardItem
                        .DataConfigItem(s.Properties.Type.GetValueOrDefault(), s.Properties))
                    .ToList();
                dataConfigs["values"] = new DataConfig(Models.Enums.GraphDataConfigSchemaType.measures,
                    filteredSortData);
                var dataConfigAdditional = GetMainDataConfigAdditional();
                // The copy of InputData replaces the configs and clears the SQL filter code and
                // the total part, so the sort CTE carries the target column title that the join
                // below matches on.
                var sortDataQueryComposer = new StandardQueryComposer(InputData
                        with
                        {
                            DataConfigs = dataConfigs,
                            DataConfigAdditional = dataConfigAdditional,
                            FilterBySqlCode = null,
                            TotalPart = false
                        });
                var sortDataQuery = await sortDataQueryComposer.ComposeCteQueryAsync();
                query.AddCte(SORTING_VALUES_CTE_ALIAS, sortDataQuery);
            }
            var quotedColumnTitle = DatabaseHandler.QuoteIdentifier(TargetDataSetFieldData.Value);
            var quotedDataRelevancerAlias = DatabaseHandler.QuoteIdentifier("active");
            var selectParts = new List<string>
            {
                $"{DatabaseHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)}.{quotedColumnTitle}"
            };
            if (isFilterNotEmpty)
            {
                // active is 1 when the left join found the value in filtered_values and 0
                // otherwise; for example, with values A, B and C and a filter leaving only B, the
                // rows come out as A 0, B 1, C 0.
                var caseSqlPart = $"CASE WHEN {DatabaseHandler.QuoteIdentifier(FILTERED_VALUES_CTE_ALIAS)}" +
                    $".{quotedColumnTitle} IS NOT NULL THEN 1 ELSE 0 END AS {quotedDataRelevancerAlias}";
                selectParts.Add(caseSqlPart);
            }
            else
            {
                selectParts.Add($"1 AS {quotedDataRelevancerAlias}");
            }
            query.SelectPart = string.Join(", ", selectParts);
            var fromPart = new StringBuilder();
            // Left joins keep every value from all_values even when it is missing from the
            // filtered or sorting CTE.
            fromPart.Append($"FROM {DatabaseHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)} ");
            if (isFilterNotEmpty)
            {
                fromPart.Append($"LEFT JOIN {DatabaseHandler.QuoteIdentifier(FILTERED_VALUES_CTE_ALIAS)} ");
                fromPart.Append($"ON {DatabaseHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)}." +
                    $"{quotedColumnTitle} = " +
                    $"{DatabaseHandler.QuoteIdentifier(FILTERED_VALUES_CTE_ALIAS)}.{quotedColumnTitle} ");
            }
            if (sortDataIsNotEmpty)
            {
                fromPart.Append($"LEFT JOIN {DatabaseHandler.QuoteIdentifier(SORTING_VALUES_CTE_ALIAS)} ");
                fromPart.Append($"ON {DatabaseHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)}." +
                    $"{quotedColumnTitle} = " +
                    $"{DatabaseHandler.QuoteIdentifier(SORTING_VALUES_CTE_ALIAS)}.{quotedColumnTitle} ");
            }
            query.FromPart = fromPart.ToString();
            // Active values sort first, so options that still match the user's filters head the
            // list, and the remaining order keys follow.
            var orderByParts = new List<string>
            {
                $"{DatabaseHandler.QuoteIdentifier(quotedDataRelevancerAlias)} DESC"
            };
            if (sortDataIsNotEmpty)
            {
                // Each sort item orders by its title column in the sorting CTE, in the order of
                // the sort list.
                orderByParts.AddRange(SortConfigData
                    .Select(s => $"{DatabaseHandler.QuoteIdentifier(SORTING_VALUES_CTE_ALIAS)}" +
                        $".{DatabaseHandler.QuoteIdentifier(s.Properties.Title)} " +
                        DatabaseHandler.GetSortOrderPart(s.Properties.SortType.GetValueOrDefault())));
            }
            else
            {
                if (SortConfigData is { Count: > 0 })
                {
                    // Only the first item's direction is used here; a missing SortType falls back
                    // to the enum default.
                    var sortType = SortConfigData.First().Properties.SortType.GetValueOrDefault();
                    orderByParts.Add($"{quotedColumnTitle} " +
                        DatabaseHandler.GetSortOrderPart(sortType));
                }
                else
                {
                    // Without any sort settings, values are ascending by the target column.
                    orderByParts.Add($"{quotedColumnTitle} ASC");
                }
            }
            query.OrderByPart = string.Join(", ", orderByParts);
            if (Options is { Pager: not null })
            {
                var queryLimit = Options.Pager.Size;
                // Page is one-based: Size 20 and Page 3 give a limit of 20 and an offset of 40.
                var queryOffset = Options.Pager.Size * (Options.Pager.Page - 1);
                query.AddLimitOffset(queryLimit, queryOffset);
            }
            return query;
        }
        /// <summary>
        /// This method processes data filters and
        /// adds additional filter to filter
        /// all values for target column if
        /// it is required
        /// </summary>
        private void PrepareDataFilters()
        {
            if (Options is
                {
                    HideEmptyDimensions: true
                })
            {
                // The added group holds one NOT_EMPTY filter on the target column, joined with
                // AND, asking for non-empty values in both all_values and filtered_values.
                var dataFilterConfig = new Core.SerializationTypes.DashboardItem.DataConfigItem(ConfigValueType.DIMENSION,
                    new()
                    {
                        FilterType = Core.Enums.FilterType.NOT_EMPTY,
                        Title = TargetDataSetFieldData.Value,
                        Id = TargetDataSetFieldData.Key,
                        Values = new()
                    });
                var dataFilter = new DataFilterGroup
                {
                    DataFilters = new List<Core.SerializationTypes.DashboardItem
                        .DataConfigItem>{ dataFilterConfig },
                    JoinType = Core.Enums.JoinType.AND
                };
                // The same group instance is shared by both lists.
                TotalSetFilters.Add(dataFilter);
                ApplicationFilters.Add(dataFilter);
            }
        }
        /// <summary>
        /// Constructs query for fetching distinct values
        /// by target column ID
        /// </summary>
        /// <param name="dataFilters">
        /// Data filters to apply
        /// </param>
        /// <param name="resultCteAlias">
        /// Alias for resulting CTE
        /// </param>
        private async Task<QueryBuilder> ConstructDistinctValuesByFieldIdQueryAsync(List<DataFilterGroup> dataFilters,
            string resultCteAlias)
        {
            using (var traceEventsScope = TraceEventsLogger.DeriveTraceEventsLogScope(
                "ConstructDistinctValuesByFieldIdQueryAsync query"))
            {
                // Only the given groups and the RLS filters travel with this query; no sort,
                // options or limit are passed, so ordering and paging happen in the outer query.
                var dataConfigAdditional = new DataConfigAdditional
                {
                    DataFilterGroups = dataFilters,
                    RlsFilters = RlsFilters
                };
                // The target column is the only config item.
                var dataConfigs = new Dictionary<string, DataConfig>
                {
                    ["categories"] = new DataConfig(Models.Enums.GraphDataConfigSchemaType.dimensions,
                        new()
                        {
                            new(ConfigValueType.DIMENSION, new()
                            {
                                Id = TargetDataSetFieldData.Key,
                                Title = TargetDataSetFieldData.Value
                            })
                        })
                };
                var queryComposerData = new CommonQueryDataDTO
                {
                    ApplicationId = ApplicationId,
                    DataConfigs = dataConfigs,
                    DataConfigAdditional = dataConfigAdditional,
                    Options = null,
                    Limit = null,
                    CteAlias = resultCteAlias,
                    CancellationToken = CancellationToken
                };
                // The resulting builder is logged inside the trace scope before being returned for
                // use as a CTE under resultCteAlias.
                var query = await DatabaseHandler.ConstructCommonQuery(queryComposerData);
                traceEventsScope.Log($"Result query: {query}");
                return query;
            }
        }
    }
}

/*
 * Builds the SQL that lists the distinct values of one dimension field as options for a filter,
 * marking each value as active or not and ordering and paging the list. The constructor captures
 * three sets of filter groups and the target field, taken from the first "categories" item.
 * ComposeCteQueryAsync first lets PrepareDataFilters add not-null groups to the filter lists. It
 * then builds an "all_values" CTE and, when needed, "filtered_values" and "sorting_values" CTEs.
 * It left-joins these on the field column and writes the select, order and limit parts into one
 * QueryBuilder.
 */
using System.Text;
using Cronos;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.QueryBuilders;
using DataConfigItem = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem;
using ZaldeTec.SerializationTypes.DashboardItem;

#nullable enable

namespace ZaldeTec.QueryComposers.Implementation
{
    /// <inheritdoc />
    public class FilterOptionsValuesQueryComposer : AbstractQueryComposer
    {
        /// <summary>
        /// Filter groups from the original configuration; they define the full set of values the
        /// "all_values" CTE offers.
        /// </summary>
        private List<DataFilterGroup> TotalSetFilters { get; }
        /// <summary>
        /// Filter groups from the current application state; values that survive them are flagged
        /// active.
        /// </summary>
        private List<DataFilterGroup> ApplicationFilters { get; }
        /// <summary>
        /// Row-level filters passed unchanged into both distinct-value queries.
        /// </summary>
        private List<DataFilterGroup> RlsFilters { get; }
        private List<DataConfigItem>? SortConfigData { get; }
        /// <summary>
        /// Key is the target field's id, compared with sort item ids; value is its title, used as
        /// the column name in every CTE.
        /// </summary>
        private KeyValuePair<int, string> TargetDataSetFieldData { get; }
        private const string ALL_VALUES_CTE_ALIAS = "all_values";
        private const string FILTERED_VALUES_CTE_ALIAS = "filtered_values";
        private const string SORTING_VALUES_CTE_ALIAS = "sorting_values";

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOptionsValuesQueryComposer"/> class.
        /// </summary>
        /// <param name="inputData">Input data.</param>
        public FilterOptionsValuesQueryComposer(QueryComposerDataDTO inputData)
            : base(inputData)
        {
            TotalSetFilters = GetValidFilters(DataConfigAdditional.OriginalDataFilterGroups);
            ApplicationFilters = GetValidFilters(DataConfigAdditional.DataFilterGroups);
            RlsFilters = GetValidFilters(DataConfigAdditional.RlsFilters);
            SortConfigData = DataConfigAdditional.DataSort;

            // Indexing throws if there is no "categories" entry or its data list is empty.
            var fieldConfig = DataConfigs["categories"].Data[0];
            var fieldConfigId = fieldConfig.Properties.Id;
            var fieldConfigDbFieldName = fieldConfig.Properties.Title;
            TargetDataSetFieldData = new KeyValuePair<int, string>(fieldConfigId, fieldConfigDbFieldName);
        }

        /// <inheritdoc />
        public async Task<QueryBuilder> ComposeCteQueryAsync()
        {
            // Must run before the CTEs are built, because it appends groups to the lists they
            // read; each call appends another group.
            PrepareDataFilters();

            // A sorting CTE is needed only when some sort item refers to a field other than the
            // target, because sorting by the target itself can use the value column directly.
            var withSortConfigItems = SortConfigData != null && SortConfigData.Count > 0 &&
                                      SortConfigData.Exists(s => s.Properties.Id != TargetDataSetFieldData.Key);
            var filterQueryBuilder = new QueryBuilder(DatabaseQueryHandler);
            var allValuesQueryBuilder =
                await ConstructDistinctValuesByFieldIdQueryAsync(TotalSetFilters, ALL_VALUES_CTE_ALIAS);
            filterQueryBuilder.AddCte(ALL_VALUES_CTE_ALIAS, allValuesQueryBuilder);

            // Despite its name this is a bool: true when any application group holds a filter of
            // category Application. Otherwise every value counts as active and no second CTE is
            // built.
            var filterValuesQueryBuilder = ApplicationFilters
                .Exists(group =>
                    group.DataFilters != null &&
                    group.DataFilters.Exists(x => x.Properties.FilterCategory == FilterCategory.Application));
            if (filterValuesQueryBuilder)
            {
                var filteredValuesQueryBuilder =
                    await ConstructDistinctValuesByFieldIdQueryAsync(ApplicationFilters,
                        FILTERED_VALUES_CTE_ALIAS);
                filterQueryBuilder.AddCte(FILTERED_VALUES_CTE_ALIAS, filteredValuesQueryBuilder);
            }

            if (withSortConfigItems)
            {
                // Non-field sort items become measures keyed by the same category. An item with a
                // null Type passes the filter and is then given the field type by the null
                // fallback.
                var dataConfigs = new Dictionary<string, DataConfig>
                {
                    ["categories"] = DataConfigs["categories"],
                    ["values"] = new(GraphDataConfigSchemaType.measures,
                        DataConfigAdditional.DataSort.Where(w =>
                                w.Properties.Type is not ConfigValueType.field)
                            .Select(s => new DataConfigItem(s.Properties.Type ?? ConfigValueType.field, s.Properties))
                            .ToList())
                };

                var allValuesRequestedFilters = GetMainDataConfigAdditional();

                // Reuses the input with the new configs, no SQL-code filter and no total part, so
                // the sorting CTE yields one row of sort measures per category value.
                var allValuesSortingQueryBuilder = await new StandardQueryComposer(InputData with
                {
                    DataConfigs = dataConfigs,
                    DataConfigAdditional = allValuesRequestedFilters,
                    FilterBySqlCode = null,
                    TotalPart = false
                }).ComposeCteQueryAsync();
                filterQueryBuilder.AddCte(SORTING_VALUES_CTE_ALIAS, allValuesSortingQueryBuilder);
            }

            // Every CTE exposes the field under this same quoted title, so it serves as the join
            // and select column for all of them.
            var fieldDbName = DatabaseQueryHandler.QuoteIdentifier(TargetDataSetFieldData.Value);
            // Generate active records set with a CASE statement
            var quotedActiveAlias = DatabaseQueryHandler.QuoteIdentifier("active");
            var selectPart = new List<string> { $"{DatabaseQueryHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)}.{fieldDbName}" };
            if (filterValuesQueryBuilder)
            {
                // After the left join, values missing from the filtered set have a null there and
                // get 0, so only values that pass the application filters get 1.
                selectPart.Add($"CASE WHEN {DatabaseQueryHandler.QuoteIdentifier(FILTERED_VALUES_CTE_ALIAS)}.{fieldDbName} " +
                               $"IS NOT NULL THEN 1 ELSE 0 END AS {quotedActiveAlias}");
            }
            else
            {
                selectPart.Add($"1 AS {quotedActiveAlias}");
            }
            filterQueryBuilder.SelectPart = string.Join(", ", selectPart);

            var fromPart = new StringBuilder();
            fromPart.Append($"FROM {DatabaseQueryHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)} ");
            if (filterValuesQueryBuilder)
            {
                fromPart.Append($"LEFT JOIN {DatabaseQueryHandler.QuoteIdentifier(FILTERED_VALUES_CTE_ALIAS)} ");
                fromPart.Append($"ON {DatabaseQueryHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)}.{fieldDbName} = " +
                                $"{DatabaseQueryHandler.QuoteIdentifier(FILTERED_VALUES_CTE_ALIAS)}.{fieldDbName} ");
            }

            if (withSortConfigItems)
            {
                fromPart.Append($"LEFT JOIN {DatabaseQueryHandler.QuoteIdentifier(SORTING_VALUES_CTE_ALIAS)} ");
                fromPart.Append($"ON {DatabaseQueryHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)}.{fieldDbName} = " +
                                $"{DatabaseQueryHandler.QuoteIdentifier(SORTING_VALUES_CTE_ALIAS)}.{fieldDbName} ");
            }
            filterQueryBuilder.FromPart = fromPart.ToString();

            // Define order by part: 1-Active 2-Sorted 3-Unsorted remaining
            var orderByPart = new List<string> { $"{DatabaseQueryHandler.QuoteIdentifier(quotedActiveAlias)} DESC" };
            if (withSortConfigItems)
            {
                // Each sort item is referenced through the sorting CTE by its title, keeping the
                // configured order of items.
                orderByPart.AddRange(SortConfigData!
                    .Select(s => $"{DatabaseQueryHandler.QuoteIdentifier(SORTING_VALUES_CTE_ALIAS)}." +
                                 $"{DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title)} " +
                                 $"{GetSortOrderPart(s.Properties.SortType)}"));

                // When the target field is not among the sort items, sorting ascending by the
                // value makes the order of ties deterministic.
                if (SortConfigData!.TrueForAll(s => s.Properties.Id != TargetDataSetFieldData.Key))
                {
                    orderByPart.Add($"{DatabaseQueryHandler.QuoteIdentifier(ALL_VALUES_CTE_ALIAS)}.{fieldDbName} " +
                                    $"{GetSortOrderPart(ConfigSortType.Asc)}");
                }
            }
            else if (SortConfigData != null && SortConfigData.Count > 0)
            {
                // Reached when sort items exist but none refers to another field, so all target
                // the field itself; only the first item's direction is used.
                var sortConfigItem = SortConfigData[0];
                var sortOrder = sortConfigItem.Properties.SortType;
                orderByPart.Add($"{fieldDbName} {GetSortOrderPart(sortOrder)}");
            }
            else
            {
                // With no sort configuration, values sort ascending.
                orderByPart.Add($"{fieldDbName} {GetSortOrderPart(ConfigSortType.Asc )}");
            }

            filterQueryBuilder.OrderByPart = string.Join(", ", orderByPart);

            if (Options?.Pager is not null)
            {
                var quantity = Options.Pager.Size;
                // Pages are 1-based: Size 20 and Page 3 give offset 20 × 2 = 40.
                var offset = Options.Pager.Size * (Options.Pager.Page - 1);
                filterQueryBuilder.AddLimitOffset(quantity, offset);
            }

            return filterQueryBuilder;
        }

        /// <summary>
        /// A missing sort type falls back to ascending.
        /// </summary>
        private string GetSortOrderPart(ConfigSortType? sortType)
            => DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(sortType ?? ConfigSortType.Asc);

        private void PrepareDataFilters()
        {
            if (Options != null)
            {
                // Compared with true so that a null setting counts as not hiding.
                if (Options.HideEmptyDimensions == true)
                {
                    var fieldNotNullFilter = DataConfigItemHelper.GetDimensionNotNullFilter(TargetDataSetFieldData);
                    var fieldNotNullDataFilterGroup = new DataFilterGroup
                    {
                        DataFilters = new(1) { fieldNotNullFilter },
                        JoinType = JoinType.AND
                    };
                    // The same group instance goes into both lists, so the all-values and
                    // filtered-values sets both exclude nulls.
                    TotalSetFilters.Add(fieldNotNullDataFilterGroup);
                    ApplicationFilters.Add(fieldNotNullDataFilterGroup);
                }
            }
        }

        /// <summary>
        /// Builds a query returning the distinct values of the target field under the given filter
        /// groups plus the row-level filters, using the field as its only dimension.
        /// </summary>
        private async Task<QueryBuilder> ConstructDistinctValuesByFieldIdQueryAsync(
            List<DataFilterGroup> dataFilters, string cteAlias)
        {
            using var scope = TraceEventsLogger.DeriveTraceEventsLogScope(
                "ConstructDistinctValuesByFieldIdQueryAsync query");


            var dataConfigAdditional = new DataConfigAdditional { DataFilterGroups = dataFilters, RlsFilters = RlsFilters };
            var dataConfigItem = new DataConfigItem(ConfigValueType.field,
                new DataConfigItemProperties { Id = TargetDataSetFieldData.Key, Title = TargetDataSetFieldData.Value });
            var dataConfig = new DataConfig(GraphDataConfigSchemaType.dimensions,
                new List<DataConfigItem> { dataConfigItem });
            var configs = new Dictionary<string, DataConfig> { { "categories", dataConfig } };
            // Options and Limit are null so that paging applies only to the outer query, not
            // inside the CTE.
            var queryData = new CommonQueryDataDTO
            {
                ApplicationId = ApplicationId,
                DataConfigs = configs,
                DataConfigAdditional = dataConfigAdditional,
                Options = null,
                Limit = null,
                CteAlias = cteAlias,
                CancellationToken = CancellationToken
            };
            var queryBuilder = await DashboardQueryService.ConstructCommonQueryAsync(queryData);
            // When the built query consists of exactly one CTE, that CTE's own query replaces it,
            // so the caller can register it directly under its alias.
            if (queryBuilder.CTEs.Count == 1)
            {
                queryBuilder = queryBuilder.CTEs.First().Value.ToQueryBuilder();
            }

            scope.Log($"Result query: {queryBuilder}");
            return queryBuilder;
        }
    }
}

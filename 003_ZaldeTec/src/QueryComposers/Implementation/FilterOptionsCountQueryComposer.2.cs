/*
 * Counts the values of one category field at four levels and returns them as a single query: every
 * value under the original filters, the values still active under the application filters, the
 * selected values, and the selected values that are also active. Each set is built as a CTE
 * through `ConstructDistinctValuesByFieldIdQueryAsync`, which hands a filter list to
 * `DatabaseHandler.ConstructCommonQuery`. `ComposeCteQueryAsync` decides which CTEs are needed
 * from two flags: whether standard application filters exist and whether any values are selected.
 * The outer query then left-joins those CTEs onto the full set and sums the matches.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.ExpressionsBuilder;
using ZaldeTec.QueryComposers.Interfaces.ForSpecificEndpoint.ForFilters;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Filters;
using ZaldeTec.DataHandlers.Constants;
using System.Text;
using ZaldeTec.DTOs.QueryConstructorsDTOs;

namespace ZaldeTec.QueryComposers.Implementation
{
    public sealed class FilterOptionsCountQueryComposer : AbstractQueryComposer
    {

        /// <summary>
        /// The plain aliases name the CTEs. The `_FINAL` aliases name the derived tables in the
        /// outer query that re-select each CTE's category column through the string cast helper.
        /// </summary>
        private const string ALL_VALUES_CTE_ALIAS = "all_values";
        private const string ACTIVE_VALUES_CTE_ALIAS = "active_values";
        private const string SELECTED_ACTIVE_VALUES_CTE_ALIAS = "selected_active_values";
        private const string SELECTED_VALUES_CTE_ALIAS = "selected_values";
        private const string ALL_VALUES_CTE_ALIAS_FINAL = "all_values_final";
        private const string ACTIVE_VALUES_CTE_ALIAS_FINAL = "active_values_final";
        private const string SELECTED_ACTIVE_VALUES_CTE_ALIAS_FINAL = "selected_active_values_final";
        private const string SELECTED_VALUES_CTE_ALIAS_FINAL = "selected_values_final";

        /// <summary>
        /// `TotalSetFilters` comes from the original filter groups and defines the full set.
        /// `ApplicationFilters` comes from the current filter groups and defines the active set.
        /// </summary>
        private List<DataFilterGroup> TotalSetFilters { get; }
        private List<DataFilterGroup> ApplicationFilters { get; }
        private List<DataFilterGroup> RlsFilters { get; }
        private FilterType? FilterType { get; }
        private List<string> SelectedFilterValues { get; }

        /// <summary>
        /// `selectedFilterValues` may be null. The null-conditional count check in
        /// `ComposeCteQueryAsync` treats null the same as an empty list.
        /// </summary>
        public FilterOptionsCountQueryComposer(QueryComposerDataDTO inputData, FilterType? filterType, List<string> selectedFilterValues) : base(inputData)
        {
            TotalSetFilters = GetValidFilters(DataConfigAdditional.OriginalDataFilterGroups);
            ApplicationFilters = GetValidFilters(DataConfigAdditional.DataFilterGroups);
            RlsFilters = GetValidFilters(DataConfigAdditional.RlsFilters);
            FilterType = filterType;
            SelectedFilterValues = selectedFilterValues;
        }

        public async Task<QueryBuilder> ComposeCteQueryAsync()
        {
            QuoteIdentifier(ALL_VALUES_CTE_ALIAS_FINAL);

            // Only the first entry of the "categories" config is used. Its `Id` and `Title` must
            // be set, because `.Value` on a null `Id` throws.
            var categoryConfig = DataConfigs["categories"].Data[0];
            int categoryId = categoryConfig.Properties.Id!.Value;
            string categoryAlias = categoryConfig.Properties.Title!;

            var finalQueryBuilder = new QueryBuilder(DatabaseHandler);

            //total set distinct values
            QueryBuilder totalSetDistinctFieldIdValuesQueryBuilder = await ConstructDistinctValuesByFieldIdQueryAsync(TotalSetFilters, ALL_VALUES_CTE_ALIAS);
            // The full set is always added as a CTE, because the outer query always selects from
            // it.
            finalQueryBuilder.AddCte(ALL_VALUES_CTE_ALIAS, totalSetDistinctFieldIdValuesQueryBuilder);

            // Only filters with the `Standard` category trigger the active CTE. Groups holding
            // only other categories leave the active count equal to the total.
            bool areApplicationFiltersPresent = ApplicationFilters.Any(a => a.DataFilters.Any(x => x.Properties.FilterCategory == Core.Enums.FilterCategory.Standard));

            string activeValuesArgumentCteAlias;
            string selectedActiveValuesArgumentCteAlias;
            // Each argument alias names the derived table whose non-null column is summed. When a
            // CTE is not built, the alias falls back to one that does exist, so the SUM still
            // resolves.
            if (areApplicationFiltersPresent)
            {
                //active set distinct - application, e.g. without quickfilters
                QueryBuilder activeSetDistinctFieldIdValuesQueryBuilder = await ConstructDistinctValuesByFieldIdQueryAsync(ApplicationFilters, ACTIVE_VALUES_CTE_ALIAS);
                finalQueryBuilder.AddCte(ACTIVE_VALUES_CTE_ALIAS, activeSetDistinctFieldIdValuesQueryBuilder);
                activeValuesArgumentCteAlias = ACTIVE_VALUES_CTE_ALIAS_FINAL;
            }
            else
            {
                activeValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS_FINAL;
                selectedActiveValuesArgumentCteAlias = SELECTED_VALUES_CTE_ALIAS_FINAL;
            }

            string selectedValuesArgumentCteAlias;
            // The `?.` yields null on a null list, and `null > 0` is false, so no selection
            // follows that path.
            bool areSelectedValuesPresent = SelectedFilterValues?.Count > 0;

            if (areSelectedValuesPresent)
            {
                // The selected values become a single `FieldIds` filter on the category. It
                // carries the composer's filter type and is used both alone and combined with the
                // application filters.
                DataFilterGroup valuesFilter = new()
                {
                    DataFilters = new List<Core.SerializationTypes.DashboardItem.DataConfigItem>()
                {
                    new Core.SerializationTypes.DashboardItem.DataConfigItem(ConfigValueType.FieldIds,
                        new DataConfigItemProperties
                        {
                            Id = categoryId,
                            FilterType = FilterType,
                            Title = categoryAlias,
                            Values = SelectedFilterValues
                        })
                },
                    JoinType = JoinType.And
                };

                //selected distinct
                var filtersForSelectedValuesDistinct = new List<DataFilterGroup>();
                string titleDataConfigProperty = NamingHelper.GetTitleDataConfigPropertyForSearchByText(categoryId);
                // An application filter group whose title matches the category's search-by-text
                // property is kept for the selected set. `Find` takes the first such group. Other
                // application filters are left out, so the selected set ignores them.
                DataFilterGroup? titleFilterGroup = ApplicationFilters.Find(x => x.DataFilters.Exists(a => string.Equals(a.Properties.Title, titleDataConfigProperty, StringComparison.Ordinal)));
                if (titleFilterGroup is not null)
                {
                    filtersForSelectedValuesDistinct.Add(titleFilterGroup);
                }
                if (valuesFilter is not null)
                {
                    filtersForSelectedValuesDistinct.Add(valuesFilter);
                }

                QueryBuilder selectedValuesDistinctFieldIdValuesQueryBuilder = await ConstructDistinctValuesByFieldIdQueryAsync(filtersForSelectedValuesDistinct, SELECTED_VALUES_CTE_ALIAS);
                finalQueryBuilder.AddCte(SELECTED_VALUES_CTE_ALIAS, selectedValuesDistinctFieldIdValuesQueryBuilder);
                selectedValuesArgumentCteAlias = SELECTED_VALUES_CTE_ALIAS_FINAL;

                if (areApplicationFiltersPresent)
                {
                    var filtersForSelectedActiveValuesDistinct = new List<DataFilterGroup>();
                    // The selected-active set uses every application filter group, including
                    // non-standard ones, plus the values filter. These groups are combined
                    // according to `ConstructCommonQuery`'s rules.
                    filtersForSelectedActiveValuesDistinct.AddRange(ApplicationFilters);
                    filtersForSelectedActiveValuesDistinct.Add(valuesFilter);

                    //selectedActive distinct
                    QueryBuilder selectedActualValuesDistinctFieldIdValuesQueryBuilder = await ConstructDistinctValuesByFieldIdQueryAsync(filtersForSelectedActiveValuesDistinct, SELECTED_ACTIVE_VALUES_CTE_ALIAS);
                    finalQueryBuilder.AddCte(SELECTED_ACTIVE_VALUES_CTE_ALIAS, selectedActualValuesDistinctFieldIdValuesQueryBuilder);
                    selectedActiveValuesArgumentCteAlias = SELECTED_ACTIVE_VALUES_CTE_ALIAS_FINAL;
                }
                else
                {
                    selectedActiveValuesArgumentCteAlias = SELECTED_VALUES_CTE_ALIAS_FINAL;
                }
            }
            else
            {
                // With nothing selected, "selected" counts every value and "selected active"
                // equals "active". No selected CTE is built in this case.
                selectedValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS_FINAL;
                selectedActiveValuesArgumentCteAlias = ACTIVE_VALUES_CTE_ALIAS_FINAL;
            }

            // With neither flag set, all three sums point at the full set, so each equals the
            // total count. No join is appended below.
            if (!areApplicationFiltersPresent && !areSelectedValuesPresent)
            {
                activeValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS_FINAL;
                selectedValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS_FINAL;
                selectedActiveValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS_FINAL;
            }

            string active = DatabaseHandler.QuoteIdentifier("active");
            string selectedActive = DatabaseHandler.QuoteIdentifier("selectedActive");
            string selected = DatabaseHandler.QuoteIdentifier("selected");

            StringBuilder finalQuerySB = new();
            // Every row of the full set that has a non-null value is counted once, and each SUM
            // adds 1 where its joined alias matched. For example, a full set {A, B, C}, an active
            // set {A, B} and a selection of [B] give 3, active 2, selected active 1 and selected
            // 1.
            finalQuerySB.Append($"SELECT COUNT({QuoteIdentifier(ALL_VALUES_CTE_ALIAS_FINAL)}.{QuoteIdentifier(categoryAlias)}), " +
                $"SUM(CASE WHEN {QuoteIdentifier(activeValuesArgumentCteAlias)}.{QuoteIdentifier(categoryAlias)} IS NOT NULL THEN 1 ELSE 0 END) AS {active}, " +
                $"SUM(CASE WHEN {QuoteIdentifier(selectedActiveValuesArgumentCteAlias)}.{QuoteIdentifier(categoryAlias)} IS NOT NULL THEN 1 ELSE 0 END) AS {selectedActive}, " +
                $"SUM(CASE WHEN {QuoteIdentifier(selectedValuesArgumentCteAlias)}.{QuoteIdentifier(categoryAlias)} IS NOT NULL THEN 1 ELSE 0 END) AS {selected} " +
                $"FROM (SELECT {ExpressionBuilder.GetCastToStringRepresentation(QuoteIdentifier(categoryAlias), true)} " +
                $"FROM {QuoteIdentifier(ALL_VALUES_CTE_ALIAS)} " +
                $"WHERE {QuoteIdentifier(categoryAlias)} IS NOT NULL" +
                $") AS {ALL_VALUES_CTE_ALIAS_FINAL} ");

            // The joins are appended in the same combinations the CTEs were added in. This means
            // an alias referenced in a SUM or an ON clause is only joined when its CTE exists.
            if (areApplicationFiltersPresent)
            {
                finalQuerySB.Append($"LEFT JOIN (SELECT {ExpressionBuilder.GetCastToStringRepresentation(QuoteIdentifier(categoryAlias), true)} FROM {QuoteIdentifier(ACTIVE_VALUES_CTE_ALIAS)}) AS {ACTIVE_VALUES_CTE_ALIAS_FINAL} " +
                    $"ON {QuoteIdentifier(ALL_VALUES_CTE_ALIAS_FINAL)}.{QuoteIdentifier(categoryAlias)} = {QuoteIdentifier(activeValuesArgumentCteAlias)}.{QuoteIdentifier(categoryAlias)} ");
            }

            if (areSelectedValuesPresent)
            {
                finalQuerySB.Append($"LEFT JOIN (SELECT {ExpressionBuilder.GetCastToStringRepresentation(QuoteIdentifier(categoryAlias), true)} FROM {QuoteIdentifier(SELECTED_VALUES_CTE_ALIAS)}) AS {SELECTED_VALUES_CTE_ALIAS_FINAL} " +
                    $"ON {QuoteIdentifier(ALL_VALUES_CTE_ALIAS_FINAL)}.{QuoteIdentifier(categoryAlias)} = {QuoteIdentifier(selectedValuesArgumentCteAlias)}.{QuoteIdentifier(categoryAlias)}");
            }

            if (areApplicationFiltersPresent && areSelectedValuesPresent)
            {
                finalQuerySB.Append($"LEFT JOIN (SELECT {ExpressionBuilder.GetCastToStringRepresentation(QuoteIdentifier(categoryAlias), true)} FROM {QuoteIdentifier(SELECTED_ACTIVE_VALUES_CTE_ALIAS)}) AS {SELECTED_ACTIVE_VALUES_CTE_ALIAS_FINAL} " +
                    $"ON {QuoteIdentifier(ALL_VALUES_CTE_ALIAS_FINAL)}.{QuoteIdentifier(categoryAlias)} = {QuoteIdentifier(selectedActiveValuesArgumentCteAlias)}.{QuoteIdentifier(categoryAlias)} ");
            }

            // The CTEs were registered on `finalQueryBuilder` above. `OuterQuery` holds the
            // statement that reads from them.
            finalQueryBuilder.OuterQuery = finalQuerySB.ToString();
            return finalQueryBuilder;
        }


        private string QuoteIdentifier(string identifier)
        {
            return DatabaseHandler.QuoteIdentifier(identifier);
        }

        /// <summary>
        /// Returns a builder for one filtered set, tagged with `cteAlias` so it can be attached
        /// through `AddCte`. Each call opens its own trace scope and logs the resulting SQL. The
        /// scope is disposed when the method returns.
        /// </summary>
        private async Task<QueryBuilder> ConstructDistinctValuesByFieldIdQueryAsync(List<DataFilterGroup> usedFilters, string? cteAlias = null)
        {
            using var traceEventsLog = TraceEventsLogger.DeriveTraceEventsLogScope("Construct GetDistinctValuesByFieldIdAsync query");
            // Row-level filters are applied to every set whatever `usedFilters` contains, so all
            // four counts respect them. `Options` and `Limit` are left at their defaults, so no
            // limit is requested.
            var commonQueryData = new CommonQueryDataDTO
            {
                ApplicationId = ApplicationId,
                DataConfigs = DataConfigs,
                DataConfigAdditional = new DataConfigAdditional
                {
                    DataFilterGroups = usedFilters,
                    RlsFilters = RlsFilters,
                },
                Options = default,
                Limit = default,
                CteAlias = cteAlias,
                CancellationToken = CancellationToken
            };
            // The shared cancellation token is passed inside `commonQueryData`, so cancelling
            // stops whichever CTE is being built.
            var queryBuilder = await DatabaseHandler.ConstructCommonQuery(commonQueryData);
            traceEventsLog.Log("Result query: " + queryBuilder.ToString());

            return queryBuilder;
        }
    }
}

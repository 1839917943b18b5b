/*
 * Builds one query that counts the distinct values of a dashboard's first category field under
 * four filter sets: the total set, the active application filters, the selected values, and the
 * selected values combined with the active filters. Each count is composed as its own CTE through
 * ConstructDistinctValuesByFieldIdQueryAsync. ComposeCteQueryAsync adds only the CTEs that the
 * present filters and selections call for. It then writes an outer SELECT that cross joins them
 * and reads one column from each. Columns whose CTE was not built fall back to a broader CTE that
 * was.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using System.Text;
using ZaldeTec.DataHandlers;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers.Implementation
{
    public sealed class FilterOptionsCountQueryComposer : AbstractQueryComposer
    {
        #region Fields   

        /// <summary>
        /// CTE names; they double as the table qualifiers in the outer SELECT, so each name must
        /// match the alias passed to AddCte.
        /// </summary>
        private const string ALL_VALUES_CTE_ALIAS = "all_values";
        private const string ACTIVE_VALUES_CTE_ALIAS = "active_values";
        private const string SELECTED_ACTIVE_VALUES_CTE_ALIAS = "selected_active_values";
        private const string SELECTED_VALUES_CTE_ALIAS = "selected_values";

        /// <summary>
        /// Built from OriginalDataFilterGroups; it is the base filter set for all_values and
        /// selected_values.
        /// </summary>
        private List<DataFilterGroup> TotalSetFilters { get; }
        /// <summary>
        /// Built from DataFilterGroups; it feeds active_values and selected_active_values.
        /// </summary>
        private List<DataFilterGroup> ApplicationFilters { get; }
        /// <summary>
        /// Added as RlsFilters to every CTE built by ConstructDistinctValuesByFieldIdQueryAsync,
        /// whichever filter set that CTE uses.
        /// </summary>
        private List<DataFilterGroup> RlsFilters { get; }
        private FilterType? FilterType { get; }
        /// <summary>
        /// May be null; ComposeCteQueryAsync treats null and empty alike as "nothing selected".
        /// </summary>
        private List<string> SelectedFilterValues { get; }
        private DataHandlerSettings Settings { get; }

        #endregion

        #region Constructors

        public FilterOptionsCountQueryComposer(
            QueryComposerDataDTO inputData,
            FilterType? filterType,
            List<string> selectedFilterValues,
            DataHandlerSettings settings) : base(inputData)
        {
            TotalSetFilters = GetValidFilters(DataConfigAdditional.OriginalDataFilterGroups);
            ApplicationFilters = GetValidFilters(DataConfigAdditional.DataFilterGroups);
            RlsFilters = GetValidFilters(DataConfigAdditional.RlsFilters);
            FilterType = filterType;
            SelectedFilterValues = selectedFilterValues;
            Settings = settings;
        }

        #endregion

        #region Public Methods 

        public async Task<QueryBuilder> ComposeCteQueryAsync()
        {
            QuoteIdentifier(ALL_VALUES_CTE_ALIAS);

            // Requires a "categories" config with at least one item; indexing throws otherwise,
            // and only the first category is counted.
            var firstCategory = DataConfigs["categories"].Data[0];
            int categoryId = firstCategory.Properties.Id;

            string categoryAlias = firstCategory!.Properties!.Title!;
            // First throws if no data set field has the category's Id.
            var categoryField = ApplicationDataContainer.DataSetFields.First(dsf => dsf.Id == categoryId);

            var finalQueryBuilder = new QueryBuilder(DatabaseQueryHandler);

            // all_values is always built, so every fallback below can point at it.
            var allValuesCteQueryBuilder = await ConstructDistinctValuesByFieldIdQueryAsync(TotalSetFilters, categoryField, categoryAlias, ALL_VALUES_CTE_ALIAS);
            finalQueryBuilder.AddCte(ALL_VALUES_CTE_ALIAS, allValuesCteQueryBuilder);

            // Only filters with FilterCategory.Application count as active application filters. If there
            // are none, no active_values CTE is added.
            bool areApplicationFiltersPresent = ApplicationFilters.Any(a => a.DataFilters.Any(x => x.Properties.FilterCategory == FilterCategory.Application));
            bool areSelectedValuesPresent = SelectedFilterValues is { Count: > 0 };
            string activeValuesArgumentCteAlias;
            if (areApplicationFiltersPresent)
            {
                var activeValuesCteQueryBuilder = await ConstructDistinctValuesByFieldIdQueryAsync(ApplicationFilters, categoryField, categoryAlias, ACTIVE_VALUES_CTE_ALIAS);
                finalQueryBuilder.AddCte(ACTIVE_VALUES_CTE_ALIAS, activeValuesCteQueryBuilder);
                activeValuesArgumentCteAlias = ACTIVE_VALUES_CTE_ALIAS;
            }
            else
            {
                // With no active application filters, the unfiltered total already is the active
                // count.
                activeValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS;
            }

            string selectedValuesArgumentCteAlias;
            string selectedActiveValuesArgumentCteAlias;
            if (areSelectedValuesPresent)
            {
                // A single AND group that restricts the category field to the selected values,
                // using the caller's FilterType.
                var valuesFilter = new DataFilterGroup
                {
                    DataFilters =
                    [
                        new DataConfigItem(
                            ConfigValueType.filter,
                            new DataConfigItemProperties
                            {
                                Id = categoryId,
                                FilterType = FilterType,
                                Title = categoryAlias,
                                Values = SelectedFilterValues
                            })
                    ],
                    JoinType = JoinType.AND
                };

                // selected_values starts from the total-set filters rather than the application
                // filters, so other active filters do not narrow it.
                List<DataFilterGroup> filtersForValueOptionAggregation = [];
                filtersForValueOptionAggregation.AddRange(TotalSetFilters);

                var titleDataConfigProperty = NamingHelper.GetTitleDataConfigPropertyForSearchByText(categoryId);

                // Adds at most one application group: the first whose filters include an item
                // titled with the search-by-text title for this category. The titles are compared
                // ordinally.
                var rlsFilterForNoneFilter = ApplicationFilters.Find(x => x.DataFilters.Exists(a => string.Equals(a.Properties.Title, titleDataConfigProperty, StringComparison.Ordinal)));
                if (rlsFilterForNoneFilter != null)
                {
                    filtersForValueOptionAggregation.Add(rlsFilterForNoneFilter);
                }

                if (valuesFilter != null)
                {
                    filtersForValueOptionAggregation.Add(valuesFilter);
                }

                var selectedValueCteQueryBuilder = await ConstructDistinctValuesByFieldIdQueryAsync(filtersForValueOptionAggregation, categoryField, categoryAlias, SELECTED_VALUES_CTE_ALIAS);

                finalQueryBuilder.AddCte(SELECTED_VALUES_CTE_ALIAS, selectedValueCteQueryBuilder);
                selectedValuesArgumentCteAlias = SELECTED_VALUES_CTE_ALIAS;

                if (areApplicationFiltersPresent)
                {
                    List<DataFilterGroup> applicationFiltersWithSelectedValues = [];
                    applicationFiltersWithSelectedValues.AddRange(ApplicationFilters);
                    // Here the selection is combined with the full application filter set, giving
                    // the selected count under the active filters.
                    applicationFiltersWithSelectedValues.Add(valuesFilter);

                    var selectedActiveValueCteQueryBuilder = await
                        ConstructDistinctValuesByFieldIdQueryAsync(applicationFiltersWithSelectedValues, categoryField, categoryAlias, SELECTED_ACTIVE_VALUES_CTE_ALIAS);
                    finalQueryBuilder.AddCte(SELECTED_ACTIVE_VALUES_CTE_ALIAS, selectedActiveValueCteQueryBuilder);

                    selectedActiveValuesArgumentCteAlias = SELECTED_ACTIVE_VALUES_CTE_ALIAS;
                }
                else
                {
                    // Without application filters, selected-and-active is the same set as
                    // selected.
                    selectedActiveValuesArgumentCteAlias = SELECTED_VALUES_CTE_ALIAS;
                }
            }
            else
            {
                selectedValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS;
                // With selections absent, selectedActive reads active_values. The override below
                // handles the case where that CTE was not added either.
                selectedActiveValuesArgumentCteAlias = ACTIVE_VALUES_CTE_ALIAS;
            }

            // With neither condition, only all_values exists. All three derived columns are
            // pointed at it so the outer query names no missing CTE.
            if (areApplicationFiltersPresent == false && areSelectedValuesPresent == false)
            {
                activeValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS;
                selectedValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS;
                selectedActiveValuesArgumentCteAlias = ALL_VALUES_CTE_ALIAS;
            }

            string quotedActiveFilterOption = DatabaseQueryHandler.QuoteIdentifier("active");
            string quotedSelectedActiveFilterOption = DatabaseQueryHandler.QuoteIdentifier("selectedActive");
            string quotedSelectedFilterOption = DatabaseQueryHandler.QuoteIdentifier("selected");

            StringBuilder queryBuilder = new();

            string quotedCategoryAlias = QuoteIdentifier(categoryAlias);
            // Each CTE's measure is titled with the category alias, so the column is addressed as
            // "<cte>"."<category title>".
            string QuoteTableColumn(string subqueryAlias) => QuoteIdentifier(subqueryAlias) + "." + quotedCategoryAlias;

            // The first column keeps the category title as its name, while the other three take
            // the fixed names active, selectedActive and selected.
            queryBuilder.Append($"SELECT {QuoteTableColumn(ALL_VALUES_CTE_ALIAS)}, ");
            queryBuilder.Append($"{QuoteTableColumn(activeValuesArgumentCteAlias)} AS {quotedActiveFilterOption}, ");
            queryBuilder.Append($"{QuoteTableColumn(selectedActiveValuesArgumentCteAlias)} AS {quotedSelectedActiveFilterOption}, ");
            queryBuilder.Append($"{QuoteTableColumn(selectedValuesArgumentCteAlias)} AS {quotedSelectedFilterOption} ");

            queryBuilder.Append($"FROM {QuoteIdentifier(ALL_VALUES_CTE_ALIAS)} ");

            // Join clauses mirror exactly the AddCte calls above. A CTE is referenced in FROM only
            // when it was added, and unused aliases were redirected to all_values.
            if (areApplicationFiltersPresent)
            {
                queryBuilder.Append($"CROSS JOIN {QuoteIdentifier(ACTIVE_VALUES_CTE_ALIAS)} ");
            }

            if (areSelectedValuesPresent)
            {
                queryBuilder.Append($"CROSS JOIN {QuoteIdentifier(SELECTED_VALUES_CTE_ALIAS)} ");
            }

            if (areApplicationFiltersPresent && areSelectedValuesPresent)
            {
                queryBuilder.Append($"CROSS JOIN  {QuoteIdentifier(SELECTED_ACTIVE_VALUES_CTE_ALIAS)} ");
            }

            finalQueryBuilder.OuterQuery = queryBuilder.ToString();
            return finalQueryBuilder;
        }


        #endregion

        #region Private Methods 

        /// <summary>
        /// Quoting is delegated to the database handler so identifiers follow the target dialect.
        /// </summary>
        private string QuoteIdentifier(string identifier)
        {
            return DatabaseQueryHandler.QuoteIdentifier(identifier);
        }

        /// <summary>
        /// Wraps one filter set into a measures-only request, holding a single COUNT DISTINCT item
        /// under "values" with RlsFilters always attached. It then lets DashboardQueryService build
        /// the SQL. Options and Limit are null, and cteAlias names the resulting subquery.
        /// </summary>
        private async Task<QueryBuilder> ConstructDistinctValuesByFieldIdQueryAsync(List<DataFilterGroup> usedFilters, DataSetFieldDTO categoryField, string valueTitle, string? cteAlias = null)
        {
            // The trace scope is disposed when the method returns, after the composed query text
            // has been logged.
            using var traceEventsScope = TraceEventsLogger.DeriveTraceEventsLogScope<TraceEventsLog>("Construct GetDistinctValuesByFieldIdAsync query");

            DataConfigAdditional dataConfigAdditionalForCountDistinctQuery = new()
            {
                DataFilterGroups = usedFilters,
                RlsFilters = RlsFilters
            };

            var countDistinct = CreateCountDistinctFormulaItem(categoryField, valueTitle);

            Dictionary<string, DataConfig> dataConfigs = new()
            {
                ["values"] = new DataConfig(GraphDataConfigSchemaType.measures, [countDistinct])
            };

            var commonQueryData = new CommonQueryDataDTO
            {
                ApplicationId = ApplicationId,
                DataConfigs = dataConfigs,
                DataConfigAdditional = dataConfigAdditionalForCountDistinctQuery,
                Options = null,
                Limit = null,
                CteAlias = cteAlias,
                CancellationToken = CancellationToken
            };

            var queryBuilder = await DashboardQueryService.ConstructCommonQueryAsync(commonQueryData);
            traceEventsScope.Log("Result query: " + queryBuilder.ToString());
            return queryBuilder;
        }

        private DataConfigItem CreateCountDistinctFormulaItem(DataSetFieldDTO categoryField, string valueTitle)
        {
            // The formula names the field as '<data set display name>'[<column alias>]. For a
            // display name Sales and column alias Region it reads
            // COUNT(DISTINCT('Sales'[Region])).
            string formula = $"COUNT(DISTINCT('{NamingHelper.GetDataSetDisplayName(categoryField.DataSetName, categoryField.EtlTableType)}'[{categoryField.ColumnAlias}]))";

            var enumType = ConfigValueType.formula;
            // OriginalFormula keeps the readable text, while Formula holds the id-based form from
            // FormulaFieldsService. Title is the valueTitle that the outer query selects as the
            // column name.
            var properties = new DataConfigItemProperties
            {
                OriginalFormula = formula,
                Formula = FormulaFieldsService.GetFormulaWithIds(formula, ApplicationId),
                FieldIds = [categoryField.Id],
                Title = valueTitle
            };

            return new DataConfigItem(enumType, properties);
        }

        #endregion
    }
}

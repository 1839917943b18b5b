/*
 * Builds the main query for a dashboard item with formulas and wraps it as a CTE. It also picks
 * which filter groups that query should use. The data configs are deep-copied first. Dimensions
 * that formulas reference but the configs lack are added to the copy as categories, so the common
 * query selects them. Those columns are then wrapped in singleValueOrNull, and GROUP BY is rebuilt
 * from the caller's configs alone, so the added dimensions are never grouping keys.
 * GetDimensionFilter runs before the query is built, and its result is stored on both the query
 * DTO and the returned CTEBuilder.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Formulas.Models;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using System.Security.Cryptography;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.CloneExtensions;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers
{
    public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
    {
        /// <summary>
        /// Returns an empty CTEBuilder only when mainDataConfigs has no entries and no formula
        /// dimension is missing. Otherwise it returns a builder around the composed query, whose
        /// GroupByIdArrayCTE maps each main data item's Id to its Title. The items are
        /// de-duplicated by Id first, so repeated ids do not make ToDictionary throw.
        /// </summary>
        protected async Task<CTEBuilder> ConstructAllDimensionsQueryAsync(
            Dictionary<string, DataConfig> mainDataConfigs,
            Dictionary<string, DataConfig> originalDataConfigs,
            List<DataFilterGroup> dataFilterGroups,
            List<DataFilterGroup> dataRlsFilterGroups,
            List<CTEBuilder> cteBuilders,
            bool isDataTop,
            GraphType? graphType,
            string cteAliasPostfix = null
        )
        {
            // Later steps add items to this copy, while mainDataConfigs stays unchanged for the
            // GROUP BY rebuild and the id map below.
            Dictionary<string, DataConfig> queryDataConfigs = CloneDataConfigs(mainDataConfigs);

            var missingFormulaDimensions = GetMissingFormulaDimensions(queryDataConfigs, originalDataConfigs);

            // The list counts configs, not items, so any entry in mainDataConfigs, even one with
            // empty Data, goes past this check.
            if (mainDataConfigs.Values.Select(s => s.Data).ToList() is not { Count: > 0 } && missingFormulaDimensions is { Count: 0 })
            {
                return new CTEBuilder(DatabaseQueryHandler);
            }

            AddMissingFormulaDimensionsAsCategories(queryDataConfigs, missingFormulaDimensions);

            // Null filter lists become empty lists, so the DTO and the CTEBuilder never hold null
            // here.
            dataFilterGroups = dataFilterGroups ?? [];
            dataRlsFilterGroups = dataRlsFilterGroups ?? [];
            // The filters are chosen from originalDataConfigs, not from the copy that holds the
            // added categories.
            var localDataFilterGroups = GetDimensionFilter(originalDataConfigs, dataFilterGroups, cteBuilders).ToList();

            var commonQueryDataDTO = new CommonQueryDataDTO
            {
                ApplicationId = ApplicationId,
                GraphType = graphType,
                DataConfigs = queryDataConfigs,
                DataConfigAdditional = new DataConfigAdditional
                {
                    DataFilterGroups = localDataFilterGroups,
                    RlsFilters = dataRlsFilterGroups,
                    DataTop = null
                },
                Options = Options,
                Limit = null,
                QueryConstructorOptions = null,
                ColumnNames = ColumnNames,
                CteAlias = $"MainQuery{cteAliasPostfix}",
                CancellationToken = CancellationToken
            };

            QueryBuilder query = await DashboardQueryService.ConstructCommonQueryAsync(commonQueryDataDTO);
            // The wrap must come before the rebuild, because the rebuild reads the select
            // expressions as they then stand.
            if (missingFormulaDimensions.Count > 0)
            {
                ReplaceMissingFormulaDimensionsWithSingleValueOrNull(query, missingFormulaDimensions);
                RebuildGroupByForMainDimensions(query, mainDataConfigs, graphType);
            }

            // Создаём CTEBuilder с полным основным запросом
            var cteBuilder = new CTEBuilder(query, DatabaseQueryHandler)
            {
                DataFilterGroupsCTE = localDataFilterGroups,
                RlsDataFilterGroupsCTE = dataRlsFilterGroups,
                GroupByIdArrayCTE = mainDataConfigs.Values.SelectMany(s => s.Data).DistinctBy(d => d.Properties.Id).ToDictionary(key => key.Properties.Id, value => value.Properties.Title)
            };

            return cteBuilder;
        }

        /// <summary>
        /// Keys and config types are kept; each item is deep-copied into a new list, so adding to a
        /// copy's Data leaves the source list untouched.
        /// </summary>
        private Dictionary<string, DataConfig> CloneDataConfigs(Dictionary<string, DataConfig> sourceDataConfigs)
        {
            Dictionary<string, DataConfig> queryDataConfigs = sourceDataConfigs.ToDictionary(
                pair => pair.Key,
                pair => new DataConfig(pair.Value.Type,
                    pair.Value.Data.Select(item => item.DeepCopy()).ToList()
                )
            );
            return queryDataConfigs;
        }
        /// <summary>
        /// Field ids are gathered from every config, whatever its schema type. Formula dimensions
        /// are de-duplicated by Id before the filter. Example: main fields {5, 7} and formulas that
        /// reference dimensions 5, 9 and 9 give a single dimension, 9.
        /// </summary>
        public List<DimensionExpressionProperties> GetMissingFormulaDimensions(Dictionary<string, DataConfig> mainDataConfigs, Dictionary<string, DataConfig> originalDataConfigs)
        {
            HashSet<int> mainFieldIds = mainDataConfigs.Values
                .SelectMany(config => config.Data)
                .Where(item => item.Type == ConfigValueType.field)
                .Select(item => item.Properties.Id)
                .ToHashSet();

            var missingFormulaDimensions = originalDataConfigs.
                GetFormulas(DataConfigAdditional)
                .SelectMany(formula => formula.Properties.FormulaExpressionPropertiesList)
                .OfType<DimensionExpressionProperties>()
                .DistinctBy(dimension => dimension.Id)
                .Where(dimension => !mainFieldIds.Contains(dimension.Id))
                .ToList();

            return missingFormulaDimensions;
        }

        private void AddMissingFormulaDimensionsAsCategories(Dictionary<string, DataConfig> queryDataConfigs, List<DimensionExpressionProperties> missingFormulaDimensions)
        {
            if (missingFormulaDimensions.Count == 0)
            {
                return;
            }

            // The "categories" entry is used only if its type is dimensions; otherwise the first
            // dimensions config in the dictionary is taken.
            var categoriesConfig = queryDataConfigs
                .TryGetValue("categories", out var existing) && existing.Type == GraphDataConfigSchemaType.dimensions ? existing : queryDataConfigs.Values
                .FirstOrDefault(config => config.Type == GraphDataConfigSchemaType.dimensions);

            // Ids from every dimensions config count as present, so a dimension that is already a
            // category in another config is not added again.
            var existingCategoryFieldIds = queryDataConfigs.Values
                .Where(config => config.Type == GraphDataConfigSchemaType.dimensions)
                .SelectMany(config => config.Data)
                .Where(item => item.Type == ConfigValueType.field)
                .Select(item => item.Properties.Id)
                .ToHashSet();

            foreach (var dimension in missingFormulaDimensions)
            {
                if (existingCategoryFieldIds.Contains(dimension.Id))
                {
                    continue;
                }

                var categoryItem = new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
                {
                    Id = dimension.Id,
                    Title = dimension.Title,
                    // Формулы уже обработанны на уровне графика, исправляем только реляционные поля.
                    SkipPivotTableCategoryStringCast = true
                });
                // With an empty dictionary, the first dimension creates the "categories" config.
                // After that the count is 1, so later dimensions go to its Data.
                if (queryDataConfigs?.Count == 0)
                {
                    categoriesConfig = new DataConfig(GraphDataConfigSchemaType.dimensions, [categoryItem]);
                    queryDataConfigs.Add("categories", categoriesConfig);
                }
                else
                {
                    categoriesConfig.Data.Add(categoryItem);
                }

                // Recording the id guards against adding the same id twice within this loop.
                existingCategoryFieldIds.Add(dimension.Id);
            }
        }

        private void ReplaceMissingFormulaDimensionsWithSingleValueOrNull(QueryBuilder query, List<DimensionExpressionProperties> missingFormulaDimensions)
        {
            // Пересборка групп для категорий
            // Проблема в том что основным запросом не все запрашивается оно требуется только для того чтобы выполнить пересборку групп,
            // Поэтому нужно заменить singleValueOrNull выражения на эти выражения в AST. 
            foreach (var dimension in missingFormulaDimensions)
            {
                // Lookup is by the dimension's Title used as the select alias; a dimension not
                // selected under that alias is left alone.
                if (query.SelectElements.TryGetValue(dimension.Title, out var expression))
                {
                    query.RemoveSelectElement(dimension.Title);
                    query.AddSelectElement($"singleValueOrNull({expression})", dimension.Title);
                }
            }
        }

        private void RebuildGroupByForMainDimensions(QueryBuilder query, Dictionary<string, DataConfig> mainDataConfigs, GraphType? graphType)
        {
            // A null expression is replaced by the quoted alias itself, so the group-part builder
            // gets a usable expression for every column.
            Dictionary<string, string> selectedExpressions = query.SelectElements.ToDictionary(pair => pair.Key, pair => pair.Value ?? DatabaseQueryHandler.QuoteIdentifier(pair.Key));

            // Only the main configs are passed, so the dimensions added as categories stay out of
            // GROUP BY.
            string groupByPart = DatabaseQueryHandler.GetQueryGroupPart(mainDataConfigs, selectedExpressions, graphType);

            query.GroupByPart = groupByPart;
        }

        /// <summary>
        /// Without set analysis over dimensions, deep copies of every group are returned. Otherwise
        /// one of three rules picks the groups: drilldown not-null filters, full-total formulas, or
        /// filters taken from the drilldown CTEs.
        /// </summary>
        protected IEnumerable<DataFilterGroup> GetDimensionFilter(Dictionary<string, DataConfig> originalDataConfigs, List<DataFilterGroup> dataFilterGroups, List<CTEBuilder> cteBuilders)
        {
            List<DataFilterGroup> localDataFilterGroups = [];

            if (!IsSetAnalysisWithDimensions(originalDataConfigs, cteBuilders))
            {
                return dataFilterGroups.Select(s => s.DeepCopy()).ToList();
            }

            // Drilldown CTEs are those that do not ignore the main query.
            List<CTEBuilder> drilldownCte = cteBuilders.Where(x => !x.IgnoreMainQuery()).ToList();

            // Проверяет есть ли CTE с ненулевым GroupByPart и фильтр
            if (drilldownCte.Exists(x =>
                x.GetDataFilterGroups()?
                .SelectMany(y => y.DataFilters) is { } set &&
                set.Any() &&
                set.All(y => y.Properties.NotNullSwitch is true) &&
                !string.IsNullOrEmpty(x.GroupByPart)))
            {
                // Only the caller's groups whose filters all have NotNullSwitch set to true are
                // kept.
                localDataFilterGroups = dataFilterGroups?
                    .Where(x =>
                        x.DataFilters.All(y =>
                            y.Properties.NotNullSwitch is true))
                    .ToList();
            }
            else if (HasOnlyFullTotalFormulas(originalDataConfigs))
            {
                // The caller's list is returned as is, not copied.
                localDataFilterGroups = dataFilterGroups;
            }
            else
            {
                // True when any measure's formula contains an expression that applies the
                // application filter.
                var isAnyApplicationFilter = originalDataConfigs.Values
                    .Where(w => w.Type == GraphDataConfigSchemaType.measures)
                    .SelectMany(s => s.Data)
                    .Any(a => a.Properties.FormulaExpressionPropertiesList.Exists(expression => expression.IsApplyApplicationFilter()));

                if (isAnyApplicationFilter)
                {
                    localDataFilterGroups = dataFilterGroups.Select(s => s.DeepCopy()).ToList();
                }

                // The block runs when there is no application filter, or when the copied list has
                // groups. An application filter with no groups keeps the list empty.
                if (localDataFilterGroups is not { Count: 0 } || !isAnyApplicationFilter)
                {
                    // Only drilldown CTEs with a non-empty group-by id array take part.
                    var set = drilldownCte.Where(x => x.GetGroupByIdArray().Count != 0);

                    // All() is true on an empty sequence, so a CTE whose groups hold no filters
                    // also clears the result.
                    if (set.Any(subquery => subquery.GetDataFilterGroups() is not { Count: > 0 }) ||
                        set.Any(subquery => subquery.GetDataFilterGroups().SelectMany(filter => filter.DataFilters).All(filter => filter.Properties.IsDeleted is true)))
                    {
                        localDataFilterGroups = [];
                    }
                    else
                    {
                        // With an application filter, the CTE groups are appended after the copies
                        // of the caller's groups; without one, they start an empty list.
                        foreach (CTEBuilder subquery in set)
                        {
                            var predicates = subquery
                                .GetDataFilterGroups()
                                .Where(x => x.DataFilters.Exists(y => y.Properties.IsDeleted is not true))
                                .ToList();

                            if (predicates.Count == 0)
                            {
                                continue;
                            }

                            // This sets OR on the CTE's own first group object, so each CTE's
                            // block joins the earlier ones with OR.
                            predicates.First().JoinType = JoinType.OR;
                            foreach (DataFilterGroup v in predicates)
                            {
                                // The first group in an empty list gets a null join type. Each new
                                // group shares its DataFilters list with the CTE's group.
                                localDataFilterGroups.Add(new DataFilterGroup { DataFilters = v.DataFilters, JoinType = localDataFilterGroups.Count == 0 ? null : v.JoinType });
                            }
                        }
                    }
                }
            }

            return localDataFilterGroups;
        }
    }
}

/*
 * Turns a list of formula items into one CTE per distinct combination of data sets, filter groups,
 * group-by fields and sort weight, so that formulas sharing that context are computed in a single
 * subquery. The first pass groups the items into CTEBuilder instances keyed by AggregationCteKey.
 * The second pass builds each builder's SQL through DashboardQueryService, names it and attaches
 * it. Items with a sort weight get a two-level query: an ungrouped, sorted inner query wrapped by
 * an outer aggregating one. Other items get a single grouped query.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers {
    public partial class AbstractFormulasQueryComposer : AbstractQueryComposer {
        /// <summary>
        /// Returns the builders in the order the dictionary enumerates them. The optional prefix is
        /// only used to build the CTE aliases.
        /// </summary>
        private async Task<List<CTEBuilder>> ConstructCTEForMeasuresWithAggregationAsync(List<FormulaItem> formulaItemList, string? cteAliasPrefix = null) {
            using var scope = TraceEventsLogger.DeriveTraceEventsLogScope($"Construct CTE for measures with aggregation");

            // The logged values are the composer's shared state (column names, application, graph
            // type, data configs), which the query construction below reads.
            scope.Log(DataConfigAdditional);
            // logger
            scope.Log("Column names: " + (ColumnNames != null ? $"[{ string.Join(' ', ColumnNames.Select(x => $"'{x}'"))}]" : "<null>"));
            scope.Log($"Application id: {ApplicationId}");
            scope.Log($"Graph type: {UsedGraphType?.ToString() ?? "<null>"}");
            scope.Log($"Calculation index count: {formulaItemList?.Count.ToString() ?? "<null>"}");
            scope.Log($"Data configs count: {DataConfigs?.Count.ToString() ?? "<null>"}");

            // Items whose keys compare equal share one builder. The counter numbers the resulting
            // CTEs in the second pass.
            var cteDict = new Dictionary<AggregationCteKey, CTEBuilder>();
            var subQueryCounter = 0;

            foreach (var calculationItem in formulaItemList) {
                var dataSetIds = calculationItem.FieldUsedInGardeBex.DataSetIds.ToList();
                var groupByIds = calculationItem.GroupByIdArray.Select(x => x.Key).ToList();
                // The filter groups are deep-copied, so the key holds its own copies rather than
                // the item's filter group objects. A null list becomes an empty list.
                var filterGroups = calculationItem.DataFilterGroups?.Select(group => group.DeepCopy()).ToList() ?? new List<DataFilterGroup>();
                // The sort weight is reduced to its sort type and field id, so field id 12 gives
                // "<type>_12". Items with no sort weight all use the literal "null".
                var sortWeightKey = calculationItem.SortWeight != null
                    ? $"{calculationItem.SortWeight.SortType}_{calculationItem.SortWeight.DataSortWeightField.Id}"
                    : "null";
                var key = new AggregationCteKey(dataSetIds, filterGroups, groupByIds, sortWeightKey);

                // A matching key adds this item to the existing builder. The UIds map to the alias
                // of the item's first expression; Dictionary.Add throws if the same UIds appears
                // twice within one group.
                if (cteDict.TryGetValue(key, out var cte)) {
                    cte.FormulaItemList.Add(calculationItem);
                    cte.UidSelectArguments.Add(calculationItem.UIds, ((IAliasableExpression)calculationItem.FormulaItemValue.First()).AliasExpression);
                } else {
                    var cteBuilder = new CTEBuilder(DatabaseQueryHandler) {
                        UidSelectArguments = new Dictionary<ulong, string> { [calculationItem.UIds] = ((IAliasableExpression)calculationItem.FormulaItemValue.First()).AliasExpression },
                        FormulaItemList = new List<FormulaItem>(1) { calculationItem },
                        SortWeight = calculationItem.SortWeight
                    };
                    cteDict.Add(key, cteBuilder);
                }
            }

            // Each distinct key becomes one CTE. The shared formula list and sort weight come from
            // the item that first created the builder.
            foreach (var (key, cte) in cteDict) {
                using var cteScope = TraceEventsLogger.DeriveTraceEventsLogScope($"Constructing CTE for a formula");

                // With prefix "P", successive aliases are "P_SubQuery_0", "P_SubQuery_1" and so
                // on. Without a prefix they are "SubQuery_0" and onward.
                var cteAlias = $"SubQuery_{subQueryCounter++}";
                if (!string.IsNullOrEmpty(cteAliasPrefix)) {
                    cteAlias = $"{cteAliasPrefix}_{cteAlias}";
                }
                cteScope.Log($"CTE name: {cteAlias}");

                QueryBuilder? query = null;
                if (cte.SortWeight != null) {
                    // If sort weight is set we need to construct the query with all data config items including the needed field in formula or filter
                    var fieldIdToAlias = new Dictionary<int, string>();

                    // Collects the id and column alias of every dataset field referenced by any
                    // formula in this group. TryAdd keeps the first alias seen for a repeated id.
                    foreach (var fieldUsedInGardeBex in cte.FormulaItemList.Select(x => x.FieldUsedInGardeBex)) {
                        var dataSetFieldsIdToAlias =
                            ApplicationDataContainer.DataSetFields
                            .Where(x => fieldUsedInGardeBex.FieldIds.Contains(x.Id))
                            .ToDictionary(x => x.Id, x => x.ColumnAlias);

                        foreach (var dataSetField in dataSetFieldsIdToAlias) {
                            fieldIdToAlias.TryAdd(dataSetField.Key, dataSetField.Value);
                        }
                    }

                    // Group-by fields and the sort-weight field are merged in, so the inner query
                    // exposes every column the outer query selects, groups or sorts on.
                    foreach (var groupByItem in cte.GetGroupByIdArray()) {
                        fieldIdToAlias.TryAdd(groupByItem.Key, groupByItem.Value);
                    }

                    fieldIdToAlias.TryAdd(cte.SortWeight.DataSortWeightField.Id, cte.SortWeight.DataSortWeightField.ColumnAlias);

                    var dataConfigsWithAllNedeedFields = GetDefaultGroupByDataConfig(fieldIdToAlias);

                    // The inner query carries the sort on the weight field, the group's filters
                    // and its RLS filters, with grouping disabled.
                    var query1 = await DashboardQueryService.ConstructCommonQueryAsync(new CommonQueryDataDTO {
                        ApplicationId = ApplicationId,
                        // GraphType is null because when sort weight is set we need to construct the query with all data config items including the needed field in formula or filter
                        GraphType = null,
                        DataConfigs = dataConfigsWithAllNedeedFields,
                        DataConfigAdditional = new DataConfigAdditional() {
                            DataSort = [
                            new(ConfigValueType.field, new DataConfigItemProperties() { Id = cte.SortWeight.DataSortWeightField.Id, Title = cte.SortWeight.DataSortWeightField.ColumnAlias, SortType = cte.SortWeight.SortType })
                            ],
                            DataFilterGroups = cte.GetDataFilterGroups(),
                            RlsFilters = cte.GetRlsDataFilterGroups()
                        },
                        Options = UsedGraphType == GraphType.pivot_table ? this.Options : null,
                        Limit = null,
                        QueryConstructorOptions = new QueryConstructorOptionsDTO {
                            FilterBySqlCode = FilterBySqlCode,
                            DisableGroupingInDimensionQuery = true,
                        },
                        ColumnNames = ColumnNames,
                        CteAlias = cteAlias,
                        CancellationToken = CancellationToken
                    });

                    // The group-by clause is cleared so the inner query returns raw rows. All
                    // aggregation happens in the outer query built next.
                    query1.GroupByPart = string.Empty;

                    var query2 = new QueryBuilder(this.DatabaseQueryHandler);
                    // The outer query first selects the group-by columns. Each alias maps to
                    // whatever QuoteGroupByAlias returns for that id/alias pair.
                    query2.AddSelectElements(cte.GetGroupByIdArray().ToDictionary(kvp => kvp.Value, QuoteGroupByAlias));
                    foreach (var fieldUsedInGardeBex in cte.FormulaItemList) {
                        var dataSetFieldsIdToAlias =
                            ApplicationDataContainer.DataSetFields
                            .Where(x => fieldUsedInGardeBex.FieldUsedInGardeBex.FieldIds.Contains(x.Id))
                            .ToDictionary(x => x.Id, x => x.ColumnAlias);

                        // Only the first expression of each formula item is used, read both as a
                        // value expression and as an aliasable one.
                        var formulaItem = fieldUsedInGardeBex.FormulaItemValue[0] as IValueExpression;
                        var extensionExpression = formulaItem as IAliasableExpression;

                        // Within the expression text, the placeholder pattern for the first
                        // matching field id is replaced by that field's quoted column alias. This
                        // way the formula refers to the inner query's column names.
                        query2.AddSelectElement(formulaItem.Expression.Replace(NamingHelper.GetFieldIdInFormulaPattern(dataSetFieldsIdToAlias.Keys.First()) ?? "", DatabaseQueryHandler.QuoteIdentifier(dataSetFieldsIdToAlias.Values.First() ?? "")), extensionExpression.AliasExpression);
                    }
                    // The outer group-by clause is derived from the group-by data config and from
                    // the outer select aliases passed through QuoteAlias.
                    query2.GroupByPart = DatabaseQueryHandler.GetQueryGroupPart(GetGroupByDataConfig(DataConfigs, cte.GetGroupByIdArray()), query2.SelectElements.ToDictionary(kvp => kvp.Key, QuoteAlias), this.UsedGraphType);
                    // The inner query's string form becomes a derived table in the outer FROM
                    // clause.
                    query2.FromPart = $"({query1})";

                    query = query2;
                } else {
                    // Without a sort weight, one grouped query is built from the group-by data
                    // config, with the formulas added as measures.
                    var dataConfigs = GetGroupByDataConfig(DataConfigs, cte.GetGroupByIdArray());
                    List<DataConfigItem>? dataSort = null;

                    // The report's own sort is passed on only for pivot tables, and only if every
                    // sort item has an id that is one of this CTE's group-by ids. For example,
                    // with group-by ids [3, 5], a sort on [5] is kept, but a sort on [5, 9] leaves
                    // dataSort null.
                    if (UsedGraphType == GraphType.pivot_table) {
                        if (this.DataConfigAdditional.DataSort?.Count > 0) {
                            if (this.DataConfigAdditional.DataSort.TrueForAll(x => x.Properties.Id != null)) {
                                List<int>? allFieldInDataConfig = cte.GetGroupByIdArray().Select(x => x.Key).ToList();

                                if (allFieldInDataConfig?.Count > 0) {
                                    if (this.DataConfigAdditional.DataSort.Select(x => x.Properties.Id).All(x => allFieldInDataConfig.Contains(x))) {
                                        dataSort = this.DataConfigAdditional.DataSort;
                                    }
                                }
                            }
                        }
                    }

                    // Each formula's first expression and field ids are added to dataConfigs, so
                    // the common query selects them alongside the group-by columns.
                    foreach (var calculationItem in cte.FormulaItemList) {
                        this.AddFormulaInDataConfig(dataConfigs, calculationItem.FormulaItemValue.First(), this.ApplicationId, calculationItem.FieldUsedInGardeBex.FieldIds);
                    }

                    var query1 = await DashboardQueryService.ConstructCommonQueryAsync(new CommonQueryDataDTO {
                        ApplicationId = ApplicationId,
                        GraphType = UsedGraphType,
                        DataConfigs = dataConfigs,
                        DataConfigAdditional = new DataConfigAdditional() {
                            DataFilterGroups = cte.GetDataFilterGroups(),
                            RlsFilters = cte.GetRlsDataFilterGroups(),
                            DataSort = dataSort
                        },
                        Options = UsedGraphType == GraphType.pivot_table ? this.Options : null,
                        Limit = null,
                        QueryConstructorOptions = new QueryConstructorOptionsDTO {
                            FilterBySqlCode = FilterBySqlCode,
                        },
                        ColumnNames = ColumnNames,
                        CteAlias = cteAlias,
                        CancellationToken = CancellationToken
                    });
                    query = query1;
                }

                // The alias is stored on the builder and also registered together with the built
                // query as its CTE.
                cte.CteAlias = cteAlias;
                cte.AddCte(cteAlias, query);
            }

            // One builder per distinct key. Each builder already holds its named CTE and the
            // formula items and UIds it serves.
            return cteDict.Values.ToList();
        }
    }
}

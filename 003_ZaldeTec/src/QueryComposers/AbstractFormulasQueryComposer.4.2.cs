/*
 * Turns the aggregation blocks inside each formula into CTE builders, one per block, that other
 * code joins into the final SQL. Blocks are opened by a start marker and closed by an end marker
 * in the formula's expression list. While a block is scanned, each SQL aggregate inside it becomes
 * its own nested subquery, grouped by the block's group-by fields plus the formula's group-by. At
 * the end marker, those subqueries are joined into a FROM part, the outer aggregate is applied
 * over them, and the result is wrapped in a CTE builder. Filters on fields the subqueries cannot
 * join on are turned into IN-subquery conditions on the outer query. The formula item is modified
 * along the way: the outer aggregate's alias, its filter groups and its group-by are changed.
 */
using System.Runtime.CompilerServices;
using System.Text;

using Microsoft.Extensions.Localization;

using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers;

public partial class AbstractFormulasQueryComposer
{
    /// <summary>
    /// We will create a subquery for all StartAggrMeta - EndAggrMeta functions. If there is a Total aggregate, we wil have to use it as oter query
    /// We will join all these subqueries. If there are no subqueries to join and there are dimensions, we will use alldimensions query
    /// </summary>
    /// <param name="formulaItemList"></param>
    /// <param name="dataFilterGroups"></param>
    /// <param name="dataRlsFilterGroups"></param>
    /// <param name="readOnlyDataConfigs"></param>
    /// <returns></returns>
    private async Task<List<CTEBuilder>> ConstructAggrAsync(List<FormulaItem> formulaItemList, List<DataFilterGroup> dataFilterGroups, List<DataFilterGroup> dataRlsFilterGroups, Dictionary<string, DataConfig> readOnlyDataConfigs, string cteAliasPrefix = null)
    {
        // The scope is disposed when the method returns, so the summary log at the end is written
        // inside it.
        using var traceEventsScope = TraceEventsLogger.DeriveTraceEventsLogScope("Constructing Aggr subqueries");

        // Method-wide counter, not reset per formula item, so every outer CTE alias gets a
        // distinct numeric suffix across all formulas in the call.
        int countAggrAlias = 0;

        // One outer CTE builder per closed aggregation block, in the order the end markers are
        // met.
        var result = new List<CTEBuilder>();

        foreach (var formulaItem in formulaItemList)
        {
            // Goes up at a start marker and down after an end marker, so 0 means the scan is
            // outside any block.
            int aggrCounter = 0;
            // Numbers the nested subqueries Subquery_Aggr_0, Subquery_Aggr_1 and so on; it is
            // reset only per formula item, so aliases stay unique within a formula even across
            // several blocks.
            int subqueryAggrCounterAlias = 0;
            // Group-by fields of the current block, taken from its start marker and possibly
            // narrowed later by a total expression.
            List<AggrGroupByField> aggrGroupByFields = new List<AggrGroupByField>();
            // Inner aggregate subqueries of the current block; a new list is started at each start
            // marker.
            List<CTEBuilder> aggrNestedCteBuilders = new List<CTEBuilder>();
            // The aggregate that wraps the block, located by the helper from the start marker's
            // position; it is cast to several expression interfaces at the end marker.
            IBaseExpressionProperties outerAggregateExpressionProperties = null;
            // Collects every expression in the block between the markers; it becomes the formula
            // of the outer field and is emptied after each end marker.
            List<IBaseExpressionProperties> aggrExpressionProperties = new List<IBaseExpressionProperties>();
            // Counts total aggregates inside the current block; a non-zero count forces the
            // all-dimensions FROM part unless the graph is a pivot table.
            int totalCounter = 0;

            for (int i = 0; i < formulaItem.FormulaItemValue.Count; i++)
            {
                var expressionProperties = formulaItem.FormulaItemValue[i];
                // A start marker opens a new block: the group-by fields and the nested list are
                // replaced, and the marker itself is not processed further.
                if (expressionProperties is StartAggrGardeBexExpressionProperties properties)
                {
                    aggrCounter++;
                    aggrGroupByFields = properties.AggrGroupByFields;
                    aggrNestedCteBuilders = new List<CTEBuilder>();
                    // The outer aggregate has to be known before the end marker, because its alias
                    // and its aggregate function are only used there.
                    outerAggregateExpressionProperties = FormulaHelper.GetOuterAggregateForAggrGardeBex(formulaItem.FormulaItemValue, i);
                    continue;
                }

                // Expressions before the first start marker, or after all blocks have closed, are
                // not part of any aggregation and are ignored here.
                if (aggrCounter == 0)
                    continue;

                // The end marker is excluded so that only the real expressions of the block make
                // up the outer formula.
                if (expressionProperties is not EndAggrGardeBexExpressionProperties)
                {
                    aggrExpressionProperties.Add(expressionProperties);
                }

                //// Joined condition
                if (aggrCounter > 0 && expressionProperties is EndAggrGardeBexExpressionProperties endAggrGardeBexExpressionProperties)
                {
                    // The outer aggregate's alias is changed in place by appending the counter;
                    // for example, alias "A" with the counter at 0 becomes "A0" and the counter
                    // moves to 1. The changed alias is read back from the object on the next
                    // lines.
                    string outerAlias = $"{((IAliasableExpression)outerAggregateExpressionProperties).AliasExpression}{countAggrAlias++}";
                    ((IAliasableExpression)outerAggregateExpressionProperties).AliasExpression = outerAlias;
                    outerAlias = ((IAliasableExpression)outerAggregateExpressionProperties).AliasExpression;
                    var configItemAlias = outerAlias;
                    // The prefix only affects the CTE alias; the field title keeps the unprefixed
                    // value, so with prefix "P" the CTE is "P_A0" and the column is "A0".
                    if (!string.IsNullOrEmpty(cteAliasPrefix))
                    {
                        outerAlias = $"{cteAliasPrefix}_{outerAlias}";
                    }

                    // The outer group-by starts as a copy of the formula's own group-by, so
                    // changes made for a total do not touch the formula item until it is
                    // reassigned near the end.
                    var outerAggrGroupBy = new Dictionary<int, string>();
                    outerAggrGroupBy.AddRange(formulaItem.GroupByIdArray);

                    // When the outer aggregate is itself a total, its grouping replaces or adjusts
                    // the outer group-by through the helper.
                    if (outerAggregateExpressionProperties is ITotalExpression totalExpression)
                        outerAggrGroupBy = GetGroupByWithTotal(totalExpression, outerAggrGroupBy);

                    var totalGroupBy = new Dictionary<int, string>();
                    // The block's fields go in first, so for a shared id the block's column alias
                    // wins. For example, block {5:"shop"} plus outer {5:"s", 7:"channel"} gives
                    // {5:"shop", 7:"channel"}.
                    totalGroupBy.AddRange(aggrGroupByFields.ToDictionary(k => k.Id, v => v.ColumnAlias));

                    //order for pivot table. Some hack
                    foreach (var kvp in outerAggrGroupBy)
                    {
                        totalGroupBy.TryAdd(kvp.Key, kvp.Value);
                    }

                    // Data configs for every field the subqueries are grouped by; they drive both
                    // the join conditions and the all-dimensions query.
                    var joinDataConfigs = GetGroupByDataConfig(readOnlyDataConfigs, totalGroupBy);

                    // Ids of all fields present in the join configs; filters on these fields can
                    // be applied inside the subqueries, and all other filters are handled
                    // separately.
                    var listContainsField = joinDataConfigs.Values.SelectMany(s => s.Data.Select(innerSelect => innerSelect.Properties.Id)).ToList();

                    // Filter groups that the subqueries cannot apply; they are later turned into
                    // IN conditions on the outer query.
                    List<DataFilterGroup> filterSelectInWhere = new();

                    var outerFilterGroups = formulaItem.DataFilterGroups;

                    //pivot table. Filters.
                    if (outerAggregateExpressionProperties is ISetAnalysisExpression setAnalysisExpression)
                    {
                        // Set analysis on the outer aggregate replaces the formula's filter groups
                        // with the adjusted groups returned by the helper.
                        outerFilterGroups = GetDataFiltersWithSetAnalysis(formulaItem.DataFilterGroups, setAnalysisExpression);
                    }

                    foreach (var dataFilter in outerFilterGroups)
                    {
                        List<DataConfigItem> dataFiltersInWhere = new();
                        foreach (var df in dataFilter.DataFilters)
                        {
                            // A filter on a field outside the join configs is copied as a fresh
                            // filter item (not deleted, values copied into a new list) and the
                            // original is switched off.
                            if (!listContainsField.Contains(df.Properties.Id))
                            {
                                dataFiltersInWhere.Add(new DataConfigItem(ConfigValueType.filter,
                                    new DataConfigItemProperties
                                    {
                                        Id = df.Properties.Id,
                                        Title = df.Properties.Title,
                                        IsDeleted = false,
                                        Join = df.Properties.Join,
                                        FilterType = df.Properties.FilterType,
                                        Values = df.Properties.Values.ToList()
                                    }));
                                // The original filter stays switched off while the FROM part and
                                // outer query are built, and is switched back on after the CTE is
                                // created.
                                df.Properties.IsDeleted = true;
                            }
                        }

                        // For pivot tables the removed filters are not collected, so no IN
                        // conditions are added to the outer query.
                        if (dataFiltersInWhere.Count > 0)
                            if (UsedGraphType != GraphType.pivot_table)
                            {
                                filterSelectInWhere.Add(new DataFilterGroup
                                {
                                    DataFilters = dataFiltersInWhere,
                                    JoinType = JoinTypeHelper.FromFiltersCountAnd(filterSelectInWhere.Count)
                                });
                            }
                    }

                    var fromPartBuilder = new StringBuilder();

                    // All-dimensions mode is used either when the block contained a total (outside
                    // pivot tables) or when the block produced no subqueries but the configs have
                    // dimensions.
                    bool useDimensionsQuery = (totalCounter > 0 && UsedGraphType != GraphType.pivot_table) || (aggrNestedCteBuilders is null or {Count: 0} && readOnlyDataConfigs.Values.Any(a => a.Type == GraphDataConfigSchemaType.dimensions));

                    if (useDimensionsQuery)
                    {
                        // The all-dimensions query becomes the base of the FROM part under the
                        // fixed alias Subquery_Aggr_AllDimensions, and each subquery is joined to
                        // it.
                        var allDimensionsSubqueryString = await ConstructAllDimensionsQueryAsync(joinDataConfigs, DataConfigs, dataFilterGroups, dataRlsFilterGroups, aggrNestedCteBuilders, false, UsedGraphType);
                        fromPartBuilder.AppendFormat("({0}) {1} {2}", allDimensionsSubqueryString, "AS", DatabaseQueryHandler.QuoteIdentifier("Subquery_Aggr_AllDimensions"));
                        for (int j = 0; j < aggrNestedCteBuilders.Count; j++)
                        {
                            var nestedCteBuilder = aggrNestedCteBuilders[j];
                            var condition = GetCteJoins(nestedCteBuilder, joinDataConfigs, "Subquery_Aggr_AllDimensions");
                            // With no shared field to join on, the subquery is cross joined, so
                            // every row of the base is paired with every row of the subquery.
                            if (string.IsNullOrEmpty(condition))
                            {
                                fromPartBuilder.AppendFormat(" CROSS JOIN({0}) {1} {2} ", nestedCteBuilder, "AS", DatabaseQueryHandler.QuoteIdentifier(nestedCteBuilder.CteAlias));
                            }
                            else
                            {
                                fromPartBuilder.AppendFormat(" LEFT JOIN  ({0}) {1} {2} ON {3}", nestedCteBuilder, "AS", DatabaseQueryHandler.QuoteIdentifier(nestedCteBuilder.CteAlias), condition);
                            }
                        }
                    }
                    else
                    {
                        // Without the dimensions query, the first subquery is the base and every
                        // later one is left joined to it. If the block produced no subqueries and
                        // there are no dimensions, the FROM part stays empty.
                        for (int j = 0; j < aggrNestedCteBuilders.Count; j++)
                        {
                            var nestedCteBuilder = aggrNestedCteBuilders[j];
                            if (j == 0)
                            {
                                fromPartBuilder.AppendFormat("({0}) {1} {2}", nestedCteBuilder, "AS", DatabaseQueryHandler.QuoteIdentifier(nestedCteBuilder.CteAlias));
                            }
                            else
                            {
                                // The join condition is built against the first subquery's alias,
                                // because that subquery is the base of the FROM part in this mode.
                                var condition = GetCteJoins(nestedCteBuilder, joinDataConfigs, aggrNestedCteBuilders[0].CteAlias);
                                fromPartBuilder.AppendFormat(" LEFT JOIN  ({0}) {1} {2} ON {3}", nestedCteBuilder, "AS", DatabaseQueryHandler.QuoteIdentifier(nestedCteBuilder.CteAlias), condition);
                            }
                        }
                    }

                    //outer query
                    var outerDataConfig = new Dictionary<string, DataConfig>();
                    // The outer data config starts with only the outer aggregate's formula;
                    // dimensions are added below. The alias used to qualify outer columns is
                    // Subquery_Aggr_AllDimensions when that base is used or when there are no
                    // subqueries, otherwise the first subquery's alias.
                    AddFormulaInDataConfig(outerDataConfig, outerAggregateExpressionProperties, this.ApplicationId, null);

                    //Subquery_Default or Subquery_Aggr_AllDimensions

                    string subQueryAlias = useDimensionsQuery || aggrNestedCteBuilders is null or { Count: 0 }
                        ? "Subquery_Aggr_AllDimensions"
                        : aggrNestedCteBuilders.First().CteAlias;

                    // Maps each outer group-by field to a qualified column. The key is the title
                    // of the matching dimension, and the column is the block's alias for that
                    // field when present, otherwise the outer group-by alias. For example, id 7
                    // titled "Channel" with no block field gives the alias "channel".
                    var groupByKeys = outerAggrGroupBy.ToDictionary(k => readOnlyDataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions).SelectMany(s => s.Data).FirstOrDefault(f => f.Properties.Id == k.Key)?.Properties.Title,
                        v => DatabaseQueryHandler.QuoteIdentifier(subQueryAlias) + "." +
                             DatabaseQueryHandler.QuoteIdentifier(aggrGroupByFields.FirstOrDefault(f => f.Id == v.Key)?.ColumnAlias ?? v.Value));

                    // The outer query selects the group-by columns and the outer aggregate from
                    // the joined subqueries.
                    var outerQuery = new QueryBuilder(DatabaseQueryHandler);

                    foreach (var dc in readOnlyDataConfigs)
                    {
                        //#4515. We only need dimensions in outer query
                        if (dc.Value.Type == GraphDataConfigSchemaType.dimensions)
                        {
                            foreach (var df in dc.Value.Data)
                            {
                                // Only dimension fields that are part of the outer group-by go
                                // into the outer config, under the same config key as in the
                                // input.
                                if (outerAggrGroupBy.ContainsKey(df.Properties.Id))
                                {
                                    // Fields that share a config key are appended to one dimension
                                    // config instead of creating a second entry.
                                    if (outerDataConfig.TryGetValue(dc.Key, out var dataConfig))
                                    {
                                        dataConfig.Data.Add(new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
                                        {
                                            Id = df.Properties.Id,
                                            Title = df.Properties.Title
                                        }));
                                    }
                                    else
                                    {
                                        outerDataConfig.Add(dc.Key, new DataConfig(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem>
                                        {
                                            new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
                                            {
                                                Id = df.Properties.Id,
                                                Title = df.Properties.Title
                                            })
                                        }));
                                    }
                                }
                            }
                        }
                    }

                    // The group-by columns are selected first; the aggregate column is added after
                    // the FROM part is set.
                    outerQuery.AddSelectElements(groupByKeys!);
                    // Pivot tables pass no graph type to the group-by builder; all other graph
                    // types pass their own.
                    outerQuery.GroupByPart = DatabaseQueryHandler.GetQueryGroupPart(outerDataConfig, groupByKeys, UsedGraphType is not GraphType.pivot_table ? UsedGraphType : null);

                    List<int> fieldIds = outerAggrGroupBy.Select(s => s.Key).ToList();
                    fieldIds.AddRange(outerFilterGroups.SelectMany(s => s.DataFilters).Select(s => s.Properties.Id));
                    fieldIds.AddRange(joinDataConfigs.GetAllFieldIds(null, true));

                    if (UsedGraphType == GraphType.pivot_table)
                    {
                        // Top in #¹9815, #¹9808, we add a totalGroupBy and group by them
                        var inWhere = endAggrGardeBexExpressionProperties.AggrGroupByFields.Where(w => !fieldIds.Contains(w.Id)).Select(s => s.Id);
                        fieldIds.AddRange(inWhere);
                    }

                    // The FROM part is fixed here; the formula SQL below refers to the subquery
                    // aliases it declares.
                    outerQuery.FromPart = $"{fromPartBuilder}";

                    // The outer field's formula is the block's inner expressions, and its title is
                    // the unprefixed alias, so the selected column is named like "A0".
                    var outerField = new DataConfigItem(ConfigValueType.formula, new DataConfigItemProperties
                    {
                        FormulaExpressionPropertiesList = aggrExpressionProperties,
                        Title = configItemAlias
                    });

                    // Outer expressions are the whole formula without the markers and without the
                    // outer aggregate, because that aggregate's function is applied around the
                    // converted SQL.
                    var outerExpressionProperties = formulaItem.FormulaItemValue.Where(w =>
                        w is not StartAggrGardeBexExpressionProperties and not EndAggrGardeBexExpressionProperties).ToList();
                    outerExpressionProperties.Remove(outerAggregateExpressionProperties);

                    //typeof(StartAggrGardeBexExpressionProperties), typeof(EndAggrGardeBexExpressionProperties) aggr functions has, do not apply in secondary query
                    //typeof(ExtensionTotalAggregateExpressionProperties) do not apply in secondary query

                    var groupValue = await DatabaseFormulaHandler.ConvertExpressionPropertiesToSqlAsync(outerExpressionProperties, outerField, outerDataConfig, this.TotalPart, aggrNestedCteBuilders, subQueryAlias, CancellationToken);
                    // The aggregate function of the outer expression wraps the converted SQL; for
                    // example a function value SUM and converted text x gives SUM(x).
                    var aggregate = $"{((IAggregateValueExpression)outerAggregateExpressionProperties).AggregateExpression.AggregateExpressionValue}({groupValue})";
                    // When the expression is coalescable, a missing aggregate becomes 0 through
                    // COALESCE; the column is aliased with the quoted outer field title.
                    outerQuery.AddSelectElement(((ICoalescableExpression)outerAggregateExpressionProperties).Coalescable ? $"COALESCE({aggregate}, 0)" : aggregate, DatabaseQueryHandler.QuoteIdentifier(outerField.Properties.Title) ?? "");

                    // Filters moved out of the subqueries are applied here as IN conditions, one
                    // per dimension of the outer query, or one per block group-by field when there
                    // is no dimension.
                    if (filterSelectInWhere.Count > 0)
                    {
                        List<string> wherePart = new List<string>();
                        var dimensionAggrs = outerDataConfig.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions).SelectMany(s => s.Data).ToList();
                        if (dimensionAggrs.Count > 0)
                        {
                            // one or more dimensions
                            foreach (var dimension in dimensionAggrs)
                            {
                                // A one-column query for this dimension, filtered by the collected
                                // groups, gives the allowed values for the IN condition.
                                var rlsQueryDataDTO = new CommonQueryDataDTO
                                {
                                    ApplicationId = ApplicationId,
                                    DataConfigs = new Dictionary<string, DataConfig> { { "categories", new DataConfig(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem> { new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties { Title = dimension.Properties.Title, Id = dimension.Properties.Id }) }) } },
                                    DataConfigAdditional = new DataConfigAdditional { DataFilterGroups = filterSelectInWhere },
                                    Options = Options,
                                    Limit = null,
                                    ColumnNames = ColumnNames,
                                    CancellationToken = CancellationToken
                                };

                                var rlsQueryBuilder = await DashboardQueryService.ConstructCommonQueryAsync(rlsQueryDataDTO);
                                // The dimension is matched by its title, without a table
                                // qualifier.
                                wherePart.Add($"{DatabaseQueryHandler.QuoteIdentifier(dimension.Properties.Title)} IN ({rlsQueryBuilder})");
                            }
                        }
                        else
                        {
                            // Total
                            foreach (var item in aggrGroupByFields)
                            {
                                // With no dimensions, each block group-by field is checked against
                                // its own filtered list of values.
                                var rlsQueryDataDTO = new CommonQueryDataDTO
                                {
                                    ApplicationId = ApplicationId,
                                    DataConfigs = new Dictionary<string, DataConfig> { { "categories", new DataConfig(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem> { new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties { Title = item.ColumnAlias, Id = item.Id }) }) } },
                                    DataConfigAdditional = new DataConfigAdditional { DataFilterGroups = filterSelectInWhere },
                                    Options = Options,
                                    Limit = null,
                                    ColumnNames = ColumnNames,
                                    CancellationToken = CancellationToken
                                };

                                var rlsQueryBuilder = await DashboardQueryService.ConstructCommonQueryAsync(rlsQueryDataDTO);
                                // Here the column is qualified with the subquery alias, because
                                // these columns come from the subqueries and not from a dimension
                                // in the outer query.
                                wherePart.Add($"{DatabaseQueryHandler.QuoteIdentifier(subQueryAlias)}.{DatabaseQueryHandler.QuoteIdentifier(item.ColumnAlias)} IN ({rlsQueryBuilder})");
                            }
                        }

                        // Conditions are joined with the separator "AND"; an existing where part
                        // is kept and wrapped in parentheses.
                        outerQuery.WherePart = string.IsNullOrEmpty(outerQuery.WherePart) ? string.Join("AND", wherePart) : $" ({outerQuery.WherePart}) {"AND"} {string.Join("AND", wherePart)}";
                    }

                    //#21770
                    formulaItem.DataFilterGroups = outerFilterGroups;
                    // The formula item now carries the outer filters and group-by, so later
                    // processing of this item sees the values used by the outer query.
                    formulaItem.GroupByIdArray = outerAggrGroupBy;
                    // The outer CTE maps the outer aggregate's UId to its changed alias, so later
                    // code can find the selected column by UId.
                    var cteOuterBuilder = new CTEBuilder(this.DatabaseQueryHandler)
                    {
                        UidSelectArguments = new Dictionary<ulong, string> { { ((IUIdExpression)outerAggregateExpressionProperties).UId, ((IAliasableExpression)outerAggregateExpressionProperties).AliasExpression } },
                        FormulaItemList = new List<FormulaItem>
                            {
                                formulaItem
                            },
                        CteAlias = outerAlias,
                    };

                    // The CTE is registered under the possibly prefixed alias, the same value
                    // stored as CteAlias.
                    cteOuterBuilder.AddCte(outerAlias, outerQuery);
                    result.Add(cteOuterBuilder);
                    // Resetting the counters and the expression list lets a later block in the
                    // same formula start clean.
                    totalCounter = 0;
                    aggrCounter--;
                    aggrExpressionProperties = new List<IBaseExpressionProperties>();

                    //we need to turn off new data filters
                    foreach (var dataFilter in outerFilterGroups)
                    {
                        foreach (var df in dataFilter.DataFilters)
                        {
                            // Only filters that were switched off above are switched back on,
                            // using the same field-id list.
                            if (!listContainsField.Contains(df.Properties.Id))
                                df.Properties.IsDeleted = false;
                        }
                    }

                    // The end marker needs no further handling as an aggregate.
                    continue;

                }

                // Inside a block, only expressions that are SQL aggregates get their own subquery;
                // other expressions are only collected for the outer formula.
                if (aggrCounter <= 0 || !expressionProperties.IsSqlAggregate())
                    continue;

                if (expressionProperties is ITotalExpression)
                    totalCounter++;

                var groupBy = new Dictionary<int, string>();
                // The subquery groups by the block's fields, keyed by field id with the block's
                // column alias as value.
                groupBy.AddRange(aggrGroupByFields.ToDictionary(key => key.Id, value => value.ColumnAlias));
                if (expressionProperties is ITotalExpression totalExpr)
                {
                    // A total changes the grouping and narrows the block's fields to those in its
                    // total grouping; the narrowed list stays in effect for later aggregates and
                    // for the end marker.
                    groupBy = GetGroupByWithTotal(totalExpr, groupBy);
                    aggrGroupByFields = aggrGroupByFields.Where(w => totalExpr.TotalGrouping.Any(a => a.Key == w.Id)).ToList();
                }

                // The formula's own group-by is added without replacing block fields with the same
                // id.
                foreach (var kvp in formulaItem.GroupByIdArray)
                {
                    groupBy.TryAdd(kvp.Key, kvp.Value);
                }

                List<DataConfigItem> pivotTableGroupBys = null;

                if (UsedGraphType is { } graphType && graphType == GraphType.pivot_table)
                {
                    // For pivot tables the block fields are also passed as extra group-bys, titled
                    // with their original column alias.
                    pivotTableGroupBys = aggrGroupByFields.Select(s => new DataConfigItem(ConfigValueType.field,
                        new DataConfigItemProperties
                        {
                            Id = s.Id,
                            Title = s.OrigColumnAlias,
                        })).ToList();
                }

                // The subquery's config holds the group-by fields, and the aggregate's own formula
                // is added next, so it selects groups plus the aggregate value.
                var dataConfigsNested = GetGroupByDataConfig(readOnlyDataConfigs, groupBy, pivotTableGroupBys);

                AddFormulaInDataConfig(dataConfigsNested, expressionProperties, ApplicationId, null);

                //#4396, You would need to add all GroupBy and the formula (in this example, it is the FormulaAggregates attribute) to the aggregate subquery
                //WorkingView = [Dimension touched by Set Analysis¹1]
                //Link Sales
                //Formula Measure Aggregates Sum(total<chanel_idx,¹1>(sum(Amount [shop_idx, product_idx]) * max([PURCHASE_APRU Post Paid])))
                //Inside the subquery, it has to be grouped by Dimension [shop_idx, product_idx] Even though it isn't the GroupBy (GroupBy chanel_idx)
                //If we don't need it, we must remove the filter ChanelID

                var dataFilters = formulaItem.DataFilterGroups;

                // Set analysis on this aggregate replaces the formula's filter groups for this
                // subquery only.
                if (expressionProperties is ISetAnalysisExpression set)
                {
                    dataFilters = GetDataFiltersWithSetAnalysis(formulaItem.DataFilterGroups, set);
                }

                // The subquery gets the formula's RLS filters and no row limit, so every group is
                // returned.
                var commonQueryDataDTO = new CommonQueryDataDTO
                {
                    ApplicationId = ApplicationId,
                    GraphType = UsedGraphType,
                    DataConfigs = dataConfigsNested,
                    DataConfigAdditional = new DataConfigAdditional { DataFilterGroups = dataFilters, RlsFilters = formulaItem.RlsDataFilterGroups },
                    Options = Options,
                    Limit = null,
                    QueryConstructorOptions = new QueryConstructorOptionsDTO { FilterBySqlCode = FilterBySqlCode },
                    ColumnNames = ColumnNames,
                    CancellationToken = CancellationToken
                };

                // The common query service builds the full SQL of the subquery; only its string
                // form is kept.
                var queryBuilder = await DashboardQueryService.ConstructCommonQueryAsync(commonQueryDataDTO)!;
                // The counter moves on each time, so each subquery of the formula gets its own
                // alias.
                var cteAlias = $"Subquery_Aggr_{subqueryAggrCounterAlias++}";

                // A formula item for the subquery with its own group-by, the method's filter
                // groups and only this aggregate as its expression.
                var formulaItemAOuter = new FormulaItem
                {
                    GroupByIdArray = groupBy,
                    DataFilterGroups = dataFilterGroups,
                    UIds = ((IUIdExpression)expressionProperties).UId,
                    FormulaItemValue = new List<IBaseExpressionProperties>
                            {
                                expressionProperties
                            },
                };
                // The subquery's UId maps to its alias so the outer formula conversion can refer
                // to the subquery's column.
                var cteAggrBuilder = new CTEBuilder(this.DatabaseQueryHandler)
                {
                    UidSelectArguments = new Dictionary<ulong, string> { { ((IUIdExpression)expressionProperties).UId, ((IAliasableExpression)expressionProperties).AliasExpression } },
                    FormulaItemList = new List<FormulaItem>
                            {
                                formulaItemAOuter
                            },
                    CteAlias = cteAlias,
                };
                // The built SQL is stored as text on the builder; the FROM part above inserts the
                // builder into the SQL text.
                cteAggrBuilder.OuterQuery = queryBuilder.StringRepresentation;
                // The subquery waits in the nested list until the block's end marker joins it into
                // the outer query.
                aggrNestedCteBuilders.Add(cteAggrBuilder);
            }

            outerAggregateExpressionProperties = null;
        }

        // Logs how many outer CTEs were built and their aliases.
        traceEventsScope.Log($"Total subqueries {result.Count}: " +
                          $"[{string.Join(",", result.Select(sqm => sqm.CteAlias))}]");
        return result;
    }
}

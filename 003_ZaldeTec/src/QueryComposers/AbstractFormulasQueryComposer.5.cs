/*
 * Turns each aggregation block in the class's formula items into a CTE builder for the enclosing
 * query. Tokens are scanned in order. A start marker sets the block's group-by fields and outer
 * aggregate, and each SQL aggregate inside the block is built into a standalone subquery through
 * DashboardQueryService. The end marker then assembles the outer CTE from those subqueries,
 * applying the outer aggregate with group-by, filter conditions and aliasing. The method reads
 * class state such as the formula item list, graph type, alias prefix and handlers, and writes
 * adjusted group-by ids and filters back onto each formula item.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using ZaldeTec.Infrastructure;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Interfaces.Formulas;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers;

public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
    /// <summary>
    /// Builds one CTE per aggregation block in each formula item. A block is the run of tokens
    /// between a StartAggrGardeBex and an EndAggrGardeBex marker. Each inner SQL aggregate inside a
    /// block becomes its own subquery, and those subqueries are joined in the block's FROM. The
    /// block's outer aggregate is then applied over the joined rows, grouped by the formula's
    /// dimensions.
    /// </summary>
    internal async Task<List<CTEBuilder>> ConstructAggrSubqueriesAsync(Dictionary<string, DataConfig> readOnlyDataConfigs)
    {
        // Opens a trace scope that stays open until the method returns; the closing summary is
        // logged through it.
        using var traceEventsLogScope = TraceEventsLogger.DeriveTraceEventsLogScope("Constructing Aggr subqueries");

        // Numbers the outer CTE aliases and is shared by all formula items, so aliases stay
        // distinct across them: two blocks whose outer aggregate alias is "Total" become "Total0"
        // and "Total1".
        var cteCounter = 0;

        // Collects one builder per closed block across all formula items; this list is the
        // method's result.
        var cte = new List<CTEBuilder>();

        #region Foreach every FormulaItem object. Construct CTEBuilder for every items

        foreach (var formulaItem in formulaItemList)
        {
            // Per-formula state. startCounter rises at each start marker and falls at each end
            // marker, so tokens are handled only while it is above zero. aggrSubqueryCounter
            // numbers the inner subqueries and restarts for each formula item.
            var startCounter = 0;
            var aggrSubqueryCounter = 0;
            // The block's group-by fields, inner subquery builders and outer aggregate are set at
            // a start marker, then read by both the inner-aggregate branch and the end-marker
            // branch.
            List<AggrGroupByField> aggrGroupByFields = new();
            List<CTEBuilder> innerCTEBuilders = new();
            IBaseExpressionProperties? aggregateItem = null;

            // Tokens seen inside the current block, excluding the end marker; they become the
            // formula column of the outer CTE and are reset after each end marker.
            var innerExp = new List<IBaseExpressionProperties>();

            // Counts inner total aggregates in the current block; a non-zero count on a non-table
            // graph makes the block use the all-dimensions base subquery.
            var totalCounter = 0;

            // Foreach evry ExpressionPropertiesList then construct CTEBuilder.
            for (var expressionValueCounter = 0; expressionValueCounter < formulaItem.FormulaItemValue.Count; expressionValueCounter++)
            {
                var expressionValue = formulaItem.FormulaItemValue[expressionValueCounter];

                // A start marker opens a block. Its group-by fields apply to every inner
                // aggregate, the inner builder list is replaced with an empty one, and the outer
                // aggregate is looked up from the token list at this position.
                if (expressionValue is StartAggrGardeBexExpressionProperties startAggrGardeBex)
                {
                    startCounter++;
                    aggrGroupByFields = startAggrGardeBex.AggrGroupByFields;
                    innerCTEBuilders = [];
                    aggregateItem = FormulaHelper.GetOuterAggregateForAggrGardeBex(formulaItem.FormulaItemValue, expressionValueCounter);
                    continue;
                }

                // Tokens before the first start marker take no part in any CTE.
                if (startCounter == 0)
                    continue;

                // Inner SQL aggregates are added here as well as handled by the branch below, so
                // the outer formula column still contains them.
                if (expressionValue is not EndAggrGardeBexExpressionProperties)
                {
                    innerExp.Add(expressionValue);
                }

                // At the end marker the block's outer CTE is assembled from everything gathered
                // since its start marker.
                if (startCounter > 0 && expressionValue is EndAggrGardeBexExpressionProperties endAggrGardeBex)
                {
                    // The outer aggregate's alias plus the shared counter names the formula
                    // column. The prefixed form names the CTE itself; for example, prefix "p" and
                    // alias "Avg0" give "p_Avg0".
                    var selectArgument = ((IAliasableExpression)aggregateItem!).AliasExpression;
                    var alias = $"{selectArgument}{cteCounter++}";
                    var cteAlias = alias;
                    if (!string.IsNullOrEmpty(cteAliasPrefix))
                    {
                        cteAlias = $"{cteAliasPrefix}_{cteAlias}";
                    }
                    // Built as a new dictionary from the formula's group-by ids, so the total
                    // adjustment works on it before it is written back to the formula item near
                    // the end of this branch.
                    var groupByIdArray = new Dictionary<int, string>();
                    groupByIdArray.AddRange(formulaItem.GroupByIdArray, DuplicateKeyBehavior.IGNORE);

                    // A total outer aggregate changes which group-by ids remain, through
                    // GetGroupByWithTotal.
                    if (aggregateItem is ITotalExpression totalAggregate)
                    {
                        groupByIdArray = GetGroupByWithTotal(totalAggregate, groupByIdArray);
                    }

                    // Block group-by fields are added first and the formula's ids only fill in
                    // missing keys, so where both use an id, the block's column alias is kept.
                    var allGroupByIdArray = new Dictionary<int, string>();
                    allGroupByIdArray.AddRange(
                        aggrGroupByFields.ToDictionary(k => k.Id, v => v.ColumnAlias),
                        DuplicateKeyBehavior.IGNORE);
                    foreach (var (key, value) in groupByIdArray)
                    {
                        allGroupByIdArray.TryAdd(key, value);
                    }

                    // The data configs built here feed the all-dimensions subquery, the join
                    // conditions for inner builders and the field-id list below.
                    var pivotAggrDataConfigItems = GetPivotAggrDataConfigItems(
                        readOnlyDataConfigs,
                        aggrGroupByFields);

                    var dataConfigs = GetGroupByDataConfig(
                        readOnlyDataConfigs,
                        allGroupByIdArray,
                        pivotAggrDataConfigItems
                    );


                    // Filters are copied into fresh groups with deleted filters left out. A group
                    // left empty is dropped, and each kept group's join type comes from how many
                    // groups were kept before it.
                    var localDataFilterGroups = new List<DataFilterGroup>();

                    var sourceDataFilterGroups = formulaItem.DataFilterGroups;

                    // A set-analysis outer aggregate replaces the formula's filters with ones
                    // adjusted by GetDataFiltersWithSetAnalysis; these are also written back to
                    // the formula item later.
                    if (aggregateItem is ISetAnalysisExpression aggregateWithSetAnalysis)
                    {
                        sourceDataFilterGroups = GetDataFiltersWithSetAnalysis(formulaItem.DataFilterGroups, aggregateWithSetAnalysis);
                    }

                    foreach (var dataFilterGroup in sourceDataFilterGroups)
                    {
                        var localDataConfigItems = new List<DataConfigItem>();

                        foreach (var dataConfigItem in dataFilterGroup.DataFilters.Where(w => w.Properties.IsDeleted != true))
                        {
                            localDataConfigItems.Add(
                                new DataConfigItem(
                                    ConfigValueType.DATA,
                                    new DataConfigItemProperties()
                                    {
                                        Id = dataConfigItem.Properties.Id,
                                        Title = dataConfigItem.Properties.Title,
                                        IsDeleted = dataConfigItem.Properties.IsDeleted,
                                        Join = dataConfigItem.Properties.Join,
                                        FilterType = dataConfigItem.Properties.FilterType,
                                        Values = dataConfigItem.Properties.Values.ToList(),
                                    }
                                )
                            );
                        }

                        // JoinTypeHelper receives the count before the add, so it is passed zero
                        // for the first kept group.
                        if (localDataConfigItems.Count > 0)
                        {
                            localDataFilterGroups.Add(
                                new DataFilterGroup()
                                {
                                    DataFilters = localDataConfigItems,
                                    JoinType = JoinTypeHelper.FromFiltersCountAnd(localDataFilterGroups.Count)
                                }
                            );
                        }
                    }

                    var fromStringBuilder = new StringBuilder();

                    // isPivot holds when at least one inner aggregate in this block was a total
                    // and the graph is not a table.
                    var isPivot = totalCounter > 0 && UsedGraphType != GraphType.table;

                    // The all-dimensions base is used for pivots, and also when the block has no
                    // inner subqueries but the request has a dimensions config, so the outer
                    // aggregate still has rows to group.
                    var isClickhouseTimeSeriesGraphAndAggrGardeBexHasOuterTotalAggr = isPivot || ((innerCTEBuilders is null || innerCTEBuilders.Count == 0) && readOnlyDataConfigs.Values.Any(a => a.Type == GraphDataConfigSchemaType.dimensions));

                    if (isClickhouseTimeSeriesGraphAndAggrGardeBexHasOuterTotalAggr)
                    {
                        // The base subquery gets the block's group-by configs, the request's data
                        // configs, filters and row-level filters, and the inner builders.
                        var subQuery = await ConstructAllDimensionsQueryAsync(dataConfigs, DataConfigs, dataFilterGroups, dataRlsFilterGroups, innerCTEBuilders);

                        fromStringBuilder.AppendFormat(
                            "({0}) {1} {2}",
                            subQuery,
                            "AS",
                            DatabaseQueryHandler.QuoteIdentifier("Subquery_Aggr_AllDimensions")
                        );

                        for (var index = 0; index < innerCTEBuilders.Count; index++)
                        {
                            var queryDeclaration = innerCTEBuilders[index];
                            var joins = GetCteJoins(queryDeclaration, dataConfigs, "Subquery_Aggr_AllDimensions");

                            // When GetCteJoins returns no condition, the inner subquery is cross
                            // joined, pairing each of its rows with every base row. Otherwise it
                            // is left joined, so base rows without a match remain.
                            if (string.IsNullOrEmpty(joins))
                            {
                                fromStringBuilder.AppendFormat(
                                    " CROSS JOIN({0}) {1} {2} ",
                                    queryDeclaration,
                                    "AS",
                                    DatabaseQueryHandler.QuoteIdentifier(queryDeclaration.CteAlias)
                                );
                            }
                            else
                            {
                                fromStringBuilder.AppendFormat(
                                    " LEFT JOIN  ({0}) {1} {2} ON {3}",
                                    queryDeclaration,
                                    "AS",
                                    DatabaseQueryHandler.QuoteIdentifier(queryDeclaration.CteAlias),
                                    joins
                                );
                            }
                        }
                    }
                    else
                    {
                        // Without the all-dimensions base, the first inner subquery heads the FROM
                        // and each later one is left joined to it on conditions built against its
                        // alias.
                        for (var index = 0; index < innerCTEBuilders.Count; index++)
                        {
                            var queryDeclaration = innerCTEBuilders[index];

                            if (index == 0)
                            {
                                fromStringBuilder.AppendFormat(
                                    "({0}) {1} {2}",
                                    queryDeclaration,
                                    "AS",
                                    DatabaseQueryHandler.QuoteIdentifier(queryDeclaration.CteAlias)
                                );
                            }
                            else
                            {
                                var joins = GetCteJoins(queryDeclaration, dataConfigs, innerCTEBuilders[0].CteAlias);

                                fromStringBuilder.AppendFormat(
                                    " LEFT JOIN  ({0}) {1} {2} ON {3}",
                                    queryDeclaration,
                                    "AS",
                                    DatabaseQueryHandler.QuoteIdentifier(queryDeclaration.CteAlias),
                                    joins
                                );
                            }
                        }
                    }

                    // Constructing CTE.
                    Dictionary<string, DataConfig> newDataConfigs = new();
                    // The outer CTE's data configs start with only the outer aggregate; dimension
                    // fields are added below.
                    AddFormulaInDataConfig(newDataConfigs, aggregateItem, ApplicationId);

                    // Group-by columns are read from the alias that heads the FROM: the
                    // all-dimensions subquery or, otherwise, the first inner subquery.
                    var subQueryAlias =
                        isClickhouseTimeSeriesGraphAndAggrGardeBexHasOuterTotalAggr || innerCTEBuilders is null || innerCTEBuilders.Count == 0
                            ? "Subquery_Aggr_AllDimensions"
                            : innerCTEBuilders.First().CteAlias;

                    // Each group-by column is qualified with that alias, and the integer ids
                    // become string keys.
                    var updatedGroupByIdArray = groupByIdArray.ToDictionary(
                        kvp => kvp.Key.ToString(),
                            kvp => QuoteSubQueryAlias(subQueryAlias, kvp.Value.ToString())
                        );

                    var innerCteQueryBuilder = new QueryBuilder(DatabaseQueryHandler);

                    // Copies each of the request's dimension fields whose id is still in the
                    // group-by ids into the new configs, under the same key. The first match for a
                    // key creates a dimensions config; later matches are appended to it.
                    foreach (var (dataConfigKey, pivotAggrDataConfigItem) in readOnlyDataConfigs)
                    {
                        if (pivotAggrDataConfigItem.Type == GraphDataConfigSchemaType.dimensions)
                        {
                            foreach (var dcItem in pivotAggrDataConfigItem.Data)
                            {
                                if (groupByIdArray.ContainsKey(dcItem.Properties.Id))
                                {
                                    if (newDataConfigs.TryGetValue(dataConfigKey, out var last))
                                    {
                                        last.Data.Add(new DataConfigItem(
                                            ConfigValueType.field,
                                            new()
                                            {
                                                Id = dcItem.Properties.Id,
                                                Title = dcItem.Properties.Title,
                                            }
                                        ));
                                    }
                                    else
                                    {
                                        newDataConfigs.Add(dataConfigKey, new(
                                            GraphDataConfigSchemaType.dimensions,
                                            [
                                                new(
                                                    ConfigValueType.field,
                                                    new()
                                                    {
                                                        Id = dcItem.Properties.Id,
                                                        Title = dcItem.Properties.Title,
                                                    }
                                                ),
                                            ]
                                        ));
                                    }
                                }
                            }
                        }
                    }

                    // Group-by columns are selected first and then grouped by the clause the
                    // handler builds from the new configs, the qualified columns and the graph
                    // type.
                    innerCteQueryBuilder.AddSelectElements(updatedGroupByIdArray);

                    innerCteQueryBuilder.GroupByPart = DatabaseQueryHandler.GetQueryGroupPart(
                        newDataConfigs,
                        updatedGroupByIdArray,
                        UsedGraphType);

                    // Get general filter`s fieldIds.
                    var fieldIds = groupByIdArray.Select(s => s.Key).ToList();
                    fieldIds.AddRange(sourceDataFilterGroups.SelectMany(s => s.DataFilters).Select(s => s.Properties.Id));
                    fieldIds.AddRange(dataConfigs.GetAllFieldIds());

                    // Not pivot filter constructing
                    if (UsedGraphType == GraphType.table)
                    {
                        // For tables, the end marker's group-by fields that are not aggregate
                        // expressions are added to the id list as well.
                        var dimensionsIds = endAggrGardeBex.AggrGroupByFields
                            .Where(x => SqlAggregates.IsNotAggregate(x.AggregateExpression))
                            .Select(s => s.Id);
                        fieldIds.AddRange(dimensionsIds);
                    }

                    // The FROM text is fixed here; a WHERE part may be added to the same builder
                    // further down.
                    innerCteQueryBuilder.FromPart = fromStringBuilder.ToString();

                    // Formula column
                    var formulaConfigItem = new DataConfigItem(
                        ConfigValueType.formula,
                        new DataConfigItemProperties()
                        {
                            FormulaExpressionPropertiesList = innerExp,
                            Title = alias,
                        }
                    );

                    // Clear and remove "gardeBex".
                    var x = formulaItem.FormulaItemValue.Where(w => w is not StartAggrGardeBexExpressionProperties && w is not EndAggrGardeBexExpressionProperties).ToList();
                    // Every token except the markers and the outer aggregate is handed to the
                    // converter; Remove takes out the first match of the outer aggregate.
                    x.Remove(aggregateItem);

                    // The converter gets the remaining tokens, the formula column config, the new
                    // data configs, TotalPart, the inner builders and the base alias, and returns
                    // the SQL placed inside the outer aggregate.
                    var subExpression = await DatabaseFormulaHandler.ConvertExpressionPropertiesToSqlAsync(
                        x,
                        formulaConfigItem,
                        newDataConfigs,
                        TotalPart,
                        innerCTEBuilders,
                        subQueryAlias,
                        CancellationToken);

                    // İnner aggregation handling.
                    var aggregateExpression = ((IAggregateValueExpression)aggregateItem).AggregateExpression;
                    // The outer aggregate's function wraps the converted SQL: with function SUM
                    // and converted text x this gives SUM(x). A median is instead given whole to
                    // the median helper.
                    var query = aggregateExpression.AggregateExpressionValue;
                    var expression = ClickHouseMedianSqlHelper.IsMedian(query)
                        ? ClickHouseMedianSqlHelper.GetValueExpression(subExpression)
                        : $"{query}({subExpression})";

                    // A coalescable aggregate yields COALESCE(expression, 0), so a NULL aggregate
                    // becomes zero; the column is named by the quoted alias.
                    innerCteQueryBuilder.AddSelectElement(
                        ((ICoalescableExpression)aggregateItem).Coalescable
                            ? $"COALESCE({expression}, 0)"
                            : expression,
                        DatabaseQueryHandler.QuoteIdentifier(formulaConfigItem.Properties.Title) ?? "");

                    // Local filters become IN conditions, each restricting one column to the
                    // values returned by a separate filtered query over that column alone.
                    if (localDataFilterGroups.Count > 0)
                    {
                        var generalFilter = new List<string>();

                        // One condition is built per dimension field now in the new configs,
                        // comparing the quoted title without a table qualifier.
                        var categories = newDataConfigs
                            .Where(
                                w =>
                                    w.Value.Type == GraphDataConfigSchemaType.dimensions
                            ).Select(s => s.Value);

                        var dimensionsConfig = categories
                            .SelectMany(s => s.Data)
                            .ToList();

                        if (dimensionsConfig.Count > 0)
                        {
                            foreach (var dimensionConfig in dimensionsConfig)
                            {
                                var dimensionsFilterQuery =
                                    await DashboardQueryService.ConstructCommonQueryAsync(
                                        new CommonQueryDataDTO()
                                        {
                                            ApplicationId = ApplicationId,
                                            DataConfigs = new Dictionary<string, DataConfig>()
                                            {
                                                {
                                                    "categories",
                                                    new DataConfig(GraphDataConfigSchemaType.dimensions, [
                                                        new(
                                                            ConfigValueType.field,
                                                            new()
                                                            {
                                                                Title = dimensionConfig.Properties.Title,
                                                                Id = dimensionConfig.Properties.Id,
                                                            })
                                                    ])
                                                }
                                            },
                                            DataConfigAdditional = new DataConfigAdditional()
                                            {
                                                DataFilterGroups = localDataFilterGroups,
                                            },
                                            Options = Options,
                                            Limit = null,
                                            ColumnNames = ColumnNames,
                                            CancellationToken = CancellationToken
                                        }
                                    );

                                generalFilter.Add(
                                    $"{DatabaseQueryHandler.QuoteIdentifier(dimensionConfig.Properties.Title)} IN ({dimensionsFilterQuery})");
                            }
                        }

                        // Block group-by fields that are already dimensions are skipped, so no
                        // column gets a second condition here.
                        var dimensionsIds = dimensionsConfig.Select(s => s.Properties.Id).ToList();

                        var aggrGroupByColumns = aggrGroupByFields!
                            .Where(w => !dimensionsIds.Contains(w.Id));

                        foreach (var aggrGroupByColumn in aggrGroupByColumns)
                        {
                            // The parent inner subquery is the one whose alias expression equals
                            // the field's ParentAggrDimensionTitle, ignoring case.
                            var parentCte = innerCTEBuilders!.Find(x => aggrGroupByColumn.ParentAggrDimensionTitle!.Equals(x.AliasExpression, StringComparison.OrdinalIgnoreCase));

                            // In tables, a field is skipped when its parent subquery's SQL text
                            // does not contain the field's column alias.
                            if (UsedGraphType == GraphType.table && parentCte is not null && !parentCte.OuterQuery.Contains(aggrGroupByColumn.ColumnAlias, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var dimensionsFilterQuery =
                                await DashboardQueryService.ConstructCommonQueryAsync(
                                    new CommonQueryDataDTO()
                                    {
                                        ApplicationId = ApplicationId,
                                        DataConfigs = new Dictionary<string, DataConfig>()
                                        {
                                            {
                                                "categories",
                                                new DataConfig(GraphDataConfigSchemaType.dimensions, [
                                                    new(
                                                        ConfigValueType.field,
                                                        new()
                                                        {
                                                            Title = aggrGroupByColumn.ColumnAlias,
                                                            Id = aggrGroupByColumn.Id,
                                                        })
                                                ])
                                            }
                                        },
                                        DataConfigAdditional = new DataConfigAdditional()
                                        {
                                            DataFilterGroups = localDataFilterGroups,
                                        },
                                        Options = Options,
                                        Limit = null,
                                        ColumnNames = ColumnNames,
                                        CancellationToken = CancellationToken
                                    }
                                );

                            // These conditions qualify the column with the base alias, unlike the
                            // dimension conditions above.
                            generalFilter.Add(
                                    $"{DatabaseQueryHandler.QuoteIdentifier(subQueryAlias)}.{DatabaseQueryHandler.QuoteIdentifier(aggrGroupByColumn.ColumnAlias)} IN ({dimensionsFilterQuery})");
                        }

                        // Existing WHERE text is kept in parentheses and joined with AND; if no
                        // condition was built, string.Join yields an empty string.
                        innerCteQueryBuilder.WherePart = !String.IsNullOrEmpty(innerCteQueryBuilder.WherePart) ? $" ({innerCteQueryBuilder.WherePart}) {"AND"} {string.Join("AND", generalFilter)}" : (string.Join("AND", generalFilter) ?? "");
                    }

                    // The formula item receives the set-analysis filters and total-adjusted
                    // group-by ids. Later blocks of the same formula item read these fields, so
                    // they see the updated values.
                    formulaItem.DataFilterGroups = sourceDataFilterGroups;
                    formulaItem.GroupByIdArray = groupByIdArray;

                    // The outer CTE maps the outer aggregate's UId to the numbered alias and holds
                    // this same formula item instance.
                    var cteBuilder = new CTEBuilder(DatabaseQueryHandler)
                    {
                        UidSelectArguments = new Dictionary<ulong, string>()
                        {
                            { ((IUIdExpression)aggregateItem).UId, alias }
                        },
                        FormulaItemList = new List<FormulaItem>() { formulaItem },
                        CteAlias = cteAlias
                    };
                    cteBuilder.AddCte(cteAlias, innerCteQueryBuilder);

                    cte.Add(cteBuilder);

                    // Closing the block resets the total count and inner tokens; the group-by
                    // fields, inner builders and outer aggregate stay until the next start marker.
                    totalCounter = 0;
                    startCounter--;
                    innerExp = new List<IBaseExpressionProperties>();
                }
                else if (startCounter > 0 && FormulaHelper.IsSqlAggregate(expressionValue))
                {
                    // An SQL aggregate inside a block becomes its own subquery here; totals are
                    // counted for the pivot choice made at the block's end.
                    if (expressionValue is ITotalExpression)
                    {
                        totalCounter++;
                    }

                    // The group-by for this subquery starts from the block's fields.
                    var aggrGroupBy = new Dictionary<int, string>();
                    aggrGroupBy.AddRange(
                        aggrGroupByFields.ToDictionary(k => k.Id, v => v.ColumnAlias),
                        DuplicateKeyBehavior.IGNORE);

                    // A total narrows the group-by ids and also the block's field list, which
                    // later inner aggregates and the block's end then use.
                    if (expressionValue is ITotalExpression innerTotalAggregate)
                    {
                        aggrGroupBy = GetGroupByWithTotal(innerTotalAggregate, aggrGroupBy);
                        aggrGroupByFields = aggrGroupByFields.Where(w => aggrGroupBy.ContainsKey(w.Id)).ToList();
                    }

                    // The formula's group-by ids fill in only keys not yet present.
                    foreach (var (key, value) in formulaItem.GroupByIdArray)
                    {
                        aggrGroupBy.TryAdd(key, value);
                    }

                    // For tables, the block's fields are passed as pivot items titled by their
                    // column aliases; other graphs pass null.
                    var pivotDataConfigItems = UsedGraphType == GraphType.table
                        ? aggrGroupByFields
                            .Select(field => new DataConfigItem(
                                ConfigValueType.field,
                                new DataConfigItemProperties()
                                {
                                    Id = field.Id,
                                    Title = field.ColumnAlias,
                                }))
                            .ToList()
                        : null;

                    var innerDataConfigs = GetGroupByDataConfig(
                        readOnlyDataConfigs,
                        aggrGroupBy,
                        pivotDataConfigItems);

                    // The inner aggregate itself is added as the measure of this subquery.
                    AddFormulaInDataConfig(innerDataConfigs, expressionValue, ApplicationId);

                    var innerDataFilterGroups = formulaItem.DataFilterGroups;

                    // Set analysis on the inner aggregate adjusts only this subquery's filters.
                    if (expressionValue is ISetAnalysisExpression innerSetAnalysis)
                    {
                        innerDataFilterGroups = GetDataFiltersWithSetAnalysis(formulaItem.DataFilterGroups, innerSetAnalysis);
                    }

                    // The subquery is built as a full common query with the request's options,
                    // row-level filters and SQL-code filter flag, and no limit; table graphs pass
                    // no graph type.
                    var innerQuery = await DashboardQueryService.ConstructCommonQueryAsync(
                        new CommonQueryDataDTO()
                        {
                            ApplicationId = ApplicationId,
                            GraphType = UsedGraphType != GraphType.table ? UsedGraphType : null,
                            DataConfigs = innerDataConfigs,
                            DataConfigAdditional = new DataConfigAdditional()
                            {
                                DataFilterGroups = innerDataFilterGroups,
                                RlsFilters = formulaItem.RlsDataFilterGroups,
                            },
                            Options = Options,
                            Limit = null,
                            QueryConstructorOptions = new QueryConstructorOptionsDTO()
                            {
                                FilterBySqlCode = FilterBySqlCode,
                            },
                            ColumnNames = ColumnNames,
                            CancellationToken = CancellationToken
                        }
                    );

                    // Inner aliases run Subquery_Aggr_0, Subquery_Aggr_1 and so on within one
                    // formula item.
                    var innerCteAlias = $"Subquery_Aggr_{aggrSubqueryCounter++}";
                    var uid = ((IUIdExpression)expressionValue).UId;

                    var innerGroupByIdArray = aggrGroupBy;

                    // For tables outside a many-to-many model, the group-by ids are rebuilt from
                    // the subquery's dimension configs, keeping the first title for each id.
                    if (UsedGraphType == GraphType.table && ApplicationDataContainer.UsedRelationshipType != RelationshipTypeUsedInModel.ManyToMany)
                    {
                        innerGroupByIdArray = innerDataConfigs.Values
                            .Where(config => config.Type == GraphDataConfigSchemaType.dimensions)
                            .SelectMany(config => config.Data)
                            .GroupBy(item => item.Properties.Id)
                            .ToDictionary(group => group.Key, group => group.First().Properties.Title);
                    }

                    // A single-token formula item describes the subquery, with its own group-by
                    // ids, filters and UId.
                    var innerFormulaItem = new FormulaItem()
                    {
                        GroupByIdArray = innerGroupByIdArray,
                        DataFilterGroups = innerDataFilterGroups,
                        UIds = uid,
                        FormulaItemValue = new List<IBaseExpressionProperties>() { expressionValue }
                    };

                    var innerCteBuilder = new CTEBuilder(DatabaseQueryHandler)
                    {
                        UidSelectArguments = new Dictionary<ulong, string>()
                        {
                            { uid, ((IAliasableExpression)expressionValue).AliasExpression }
                        },
                        FormulaItemList = new List<FormulaItem>() { innerFormulaItem },
                        CteAlias = innerCteAlias
                    };
                    // The built SQL text is stored as the outer query; the block's end places it
                    // in the FROM and, for tables, searches it for column aliases.
                    innerCteBuilder.OuterQuery = innerQuery.StringRepresentation;

                    innerCTEBuilders.Add(innerCteBuilder);
                }
            }
        }

        #endregion

        // Logs how many CTEs were built and their aliases before returning them.
        traceEventsLogScope.Log($"Total subqueries {cte.Count}: [{string.Join(",", cte.Select(sqm => sqm.CteAlias))}]");
        return cte;
    }
}

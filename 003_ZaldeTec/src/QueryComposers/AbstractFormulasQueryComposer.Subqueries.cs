/*
 * Builds the CTE subqueries that formula measures need and the helpers that wire those CTEs into
 * the main query. ConstructFormulaSubqueriesAsync collects GardeBex CTEs, grouped by formula type,
 * and then adds an optional SQL-mode CTE. The SQL-mode CTE comes from a reduced data config that
 * holds the dimensions plus the SQL-mode formulas, and it is composed by DashboardQueryService.
 * Other helpers turn formula items into SELECT expressions and build the AND-joined match
 * conditions between a CTE and the outer query. They also gather pivot aggr groupings and count
 * SQL aggregates inside one aggr block. All of them read shared composer state such as
 * DataConfigs, DataConfigAdditional, UsedGraphType and CancellationToken.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using System.Collections;
using System.Text.Encodings.Web;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers;

#pragma warning disable VSTHRD105
#pragma warning disable CS0168
public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
    public AbstractFormulasQueryComposer(QueryComposerDataDTO inputData) : base(inputData)
    {
    }

    /// <summary>
    /// Returns the GardeBex CTEs first, with at most one SQL-mode CTE appended last. The list
    /// itself is never null.
    /// </summary>
    protected async Task<List<CTEBuilder>?> ConstructFormulaSubqueriesAsync(DataConfigAdditional subQueriesDataConfigAdditional, string sqlModeCteAliasPrefix, // SQL mode
                                                                     string cteAliasPrefix, // GardeBex
                                                                     List<DataFilterGroup>? dataFilterCteBuilders, List<DataFilterGroup>? rlsFilterCteBuilder)
    {
        var cteBuilders = new List<CTEBuilder>();
        cteBuilders.AddRange(await ConstructGardeBexSubqueriesAsync(subQueriesDataConfigAdditional, cteAliasPrefix, dataFilterCteBuilders, rlsFilterCteBuilder));

        // Null means there are no SQL-mode formulas, because the reduced config is empty only in
        // that case.
        var sqlModeCte = await ConstructSqlModeSubqueriesAsync(sqlModeCteAliasPrefix);
        if (sqlModeCte is not null)
            cteBuilders.Add(sqlModeCte);

        return cteBuilders;
    }

    /// <summary>
    /// Deduplicates the formula items, then builds CTEs in a fixed order: GetCountSelected,
    /// GetFieldSelection, Aggregation, GardeBexAggr. Each group is logged by how much it grew the
    /// list.
    /// </summary>
    private async Task<List<CTEBuilder>?> ConstructGardeBexSubqueriesAsync(DataConfigAdditional subQueriesDataConfigAdditional, string cteAliasPrefix,
                                                                    List<DataFilterGroup>? dataFilterCteBuilders, List<DataFilterGroup>? rlsFilterCteBuilder)
    {
        var cteBuilders = new List<CTEBuilder>();

        dataFilterCteBuilders ??= new List<DataFilterGroup>();
        subQueriesDataConfigAdditional.DataFilterGroups ??= new List<DataFilterGroup>();
        rlsFilterCteBuilder ??= new List<DataFilterGroup>();

        var formulaItemList = FormulaExpressionsService.GetAllFormulasItem(DataConfigs, subQueriesDataConfigAdditional, ApplicationId, CancellationToken);
        // Keeps only the first item for each UIds key, in the order the keys first appear. For
        // example, items with UIds A, B, A reduce to A, B.
        formulaItemList = formulaItemList.GroupBy(g => g.UIds).Select(s => s.First()).ToList();

        using var tScopeSubqueries = TraceEventsLogger.DeriveTraceEventsLogScope("Construction subqueries");
        {
            // This logs the composer's own DataConfigAdditional, not the
            // subQueriesDataConfigAdditional parameter.
            tScopeSubqueries.Log(DataConfigAdditional);
            tScopeSubqueries.Log($"Formulas list count: {formulaItemList.Count}");

            foreach (var formulaItem in formulaItemList)
            {
                // Each formula gets its RLS filters from the composer's
                // DataConfigAdditional.RlsFilters, not from the rlsFilterCteBuilder argument.
                formulaItem.RlsDataFilterGroups = DataConfigAdditional.RlsFilters;
            }

            int prevLen = 0;
            cteBuilders.AddRange(await BuildGetSelectedCountIfNecessaryAsync(formulaItemList.Where(w => w.TypeFormula == TypeFormulas.GetCountSelected).ToList()));

            // Before this line the list held only GetCountSelected CTEs, so prevLen is their
            // count. Later logs report differences: with 2 count-selected CTEs and then 3
            // field-selection CTEs, Count is 5 and 5 - 2 = 3 is logged.
            prevLen = cteBuilders.Count;
            tScopeSubqueries.Log($"GetCountSelected count: {prevLen}");

            cteBuilders.AddRange(await BuildGetFieldSelectionIfNecessaryAsync(formulaItemList.Where(w => w.TypeFormula == TypeFormulas.GetFieldSelection).ToList()));

            tScopeSubqueries.Log($"GetFieldSelection count: {cteBuilders.Count - prevLen}");

            prevLen = cteBuilders.Count;
            cteBuilders.AddRange(await ConstructCTEForMeasuresWithAggregationAsync(formulaItemList.Where(w => w.TypeFormula == TypeFormulas.Aggregation).ToList(), cteAliasPrefix));

            tScopeSubqueries.Log($"Aggregation count: {cteBuilders.Count - prevLen}");

            prevLen = cteBuilders.Count;
            // Only the GardeBexAggr builder receives the data-filter and RLS groups and the full
            // DataConfigs.
            cteBuilders.AddRange(await ConstructAggrAsync(formulaItemList.Where(w => w.TypeFormula == TypeFormulas.GardeBexAggr).ToList(), dataFilterCteBuilders, rlsFilterCteBuilder,
                                                          DataConfigs, cteAliasPrefix));

            tScopeSubqueries.Log($"GardeBexAggr count: {cteBuilders.Count - prevLen}");
            tScopeSubqueries.Log($"Total subqueries {cteBuilders.Count}");
        }

        return cteBuilders;
    }

    private async Task<CTEBuilder?> ConstructSqlModeSubqueriesAsync(string sqlModeCteAliasPrefix)
    {
        // Whenever any SQL-mode formula exists, the result holds a "values" entry, so a zero count
        // means there are no SQL-mode formulas at all.
        var dataConfigWithSqlMode = GetDataConfigWithSqlModeFormula();
        if (dataConfigWithSqlMode.Count != 0)
        {
            var sqlModeDataConfigAdditional = GetMainDataConfigAdditional();
            return await GetSqlModeCteBuilderAsync(dataConfigWithSqlMode, sqlModeDataConfigAdditional, sqlModeCteAliasPrefix);
        }

        return null;
    }

    /// <summary>
    /// Builds a config holding every dimensions-type entry under its original key, plus the
    /// SQL-mode formulas as formula items flagged IsSqlMode. It returns an empty dictionary when
    /// there are no SQL-mode formulas.
    /// </summary>
    protected Dictionary<string, DataConfig> GetDataConfigWithSqlModeFormula()
    {
        // The capacity is only a sizing hint; the result may hold fewer entries than DataConfigs.
        var resultDataConfigs = new Dictionary<string, DataConfig>(DataConfigs.Count);
        var sqlModeFormulaValueItems = DataConfigs.GetSqlModeFormulas(DataConfigAdditional);
        if (sqlModeFormulaValueItems.Any())
        {
            foreach ((var key, DataConfig? dataConfig) in DataConfigs)
            {
                if (dataConfig.Type == GraphDataConfigSchemaType.dimensions)
                {
                    var dataConfigForSqlMode = new DataConfig(dataConfig.Type, dataConfig.Data);
                    resultDataConfigs.Add(key, dataConfigForSqlMode);
                }
            }

            foreach (var sqlModeFormulaValueItem in sqlModeFormulaValueItems)
            {
                // The first formula creates "values" as a measures config and later ones append to
                // it. If a dimension was already stored under the "values" key, the formulas are
                // appended to that entry's Data instead. Example: dimensions under "rows" and two
                // formulas give { rows, values: 2 formula items }.
                if (resultDataConfigs.TryGetValue("values", out var valuesDataConfigForSqlMode))
                {
                    resultDataConfigs["values"].Data.Add(new DataConfigItem(ConfigValueType.formula, new DataConfigItemProperties()
                    {
                        Title = sqlModeFormulaValueItem.Properties.Title,
                        Formula = sqlModeFormulaValueItem.Properties.Formula,
                        FieldIds = sqlModeFormulaValueItem.Properties.FieldIds,
                        IsSqlMode = true
                    }));
                }
                else
                {
                    resultDataConfigs.Add("values", new DataConfig(GraphDataConfigSchemaType.measures, new List<DataConfigItem>()
                    {
                        new(ConfigValueType.formula, new DataConfigItemProperties()
                        {
                            Title = sqlModeFormulaValueItem.Properties.Title,
                            Formula = sqlModeFormulaValueItem.Properties.Formula,
                            FieldIds = sqlModeFormulaValueItem.Properties.FieldIds,
                            IsSqlMode = true
                        })
                    }));
                }
            }
        }

        return resultDataConfigs;
    }

    /// <summary>
    /// Converts each item's expression properties to SQL and adds it under the item's Title. A null
    /// list does nothing, and empty SQL results are skipped.
    /// </summary>
    protected async Task GetFormulaSelectArgumentsAsync(Dictionary<string, string> selectArguments, List<CTEBuilder> subQueries,
                                                  List<DataConfigItem>? items, string? dimensionSubQueryAlias = null)
    {
        if (items is not null)
        {
            foreach (var dataConfigItem in items)
            {
                var formulaResultValue = await DatabaseFormulaHandler.ConvertExpressionPropertiesToSqlAsync(dataConfigItem.Properties.FormulaExpressionPropertiesList,
                                                                                                            dataConfigItem, DataConfigs, TotalPart,
                                                                                                            subQueries, dimensionSubQueryAlias, CancellationToken);
                if (!string.IsNullOrEmpty(formulaResultValue))
                {
                    // TryAdd keeps the first expression for a Title, so a later item with the same
                    // title is dropped and the existing argument is never overwritten.
                    _ = selectArguments.TryAdd(dataConfigItem.Properties.Title, formulaResultValue);
                }
            }
        }
    }

    /// <summary>
    /// Only the first formula item of each CTE is checked, so every CTE must have at least one item
    /// or First() throws. The result is true only when set analysis appears and at least one
    /// dimension item exists.
    /// </summary>
    protected bool IsSetAnalysisWithDimensions(Dictionary<string, DataConfig> mainDataConfigs, List<CTEBuilder> cteBuilders)
    {
        var containsSetAnalysis = FormulaHelper
                                  .ContainsSetAnalysis(cteBuilders.Select(s => s.FormulaItemList.First())
                                                                  .Where(w => w.FormulaItemValue is not null)
                                                                  .SelectMany(s => s.FormulaItemValue!));
        var existsDimensions = mainDataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                                              .SelectMany(s => s.Data)
                                              .Any();
        return containsSetAnalysis && existsDimensions;
    }

    /// <summary>
    /// Produces the condition that matches CTE rows to outer rows. Every dimension whose Id appears
    /// in the CTE's group-by map contributes one expression through CoalesceCast.
    /// </summary>
    protected string GetCteJoins(CTEBuilder cte, Dictionary<string, DataConfig> dataConfigs, string queryName)
    {
        var whereList = new List<string>();

        // Dimensions
        // example: FIRST_VALUE(TRIM(table_0_0.Report_Year)) OVER (ORDER BY (CASE WHEN TRIM(table_0_0.Report_Year) = TRIM(base_data.Report_Year) THEN 1 ELSE 0 END))
        var dimensionArray = dataConfigs
                            .Where(x => x.Value.Type == GraphDataConfigSchemaType.dimensions && x.Key != "aggr_pivot_groupings")
                            .SelectMany(x => x.Value.Data)
                            .ToArray();
        // Pivot groupings are taken from their own key and added only where a main dimension does
        // not already cover them.
        var pivotGroupings = dataConfigs.TryGetValue("aggr_pivot_groupings", out var aggrGroupings)
                                 ? aggrGroupings.Data.ToArray()
                                 : Array.Empty<DataConfigItem>();

        var dimensionIds = dimensionArray.Select(d => d.Properties.Id).ToHashSet();

        // Example: main dimension Ids 1, 2, 2 and pivot grouping Ids 2, 3 give 1, 2, 3, where 3 is
        // the pivot grouping item.
        dimensionArray =
            dimensionArray.DistinctBy(d => d.Properties.Id)
                          .Concat(pivotGroupings.Where(grouping => !dimensionIds.Contains(grouping.Properties.Id)))
                          .ToArray();

        foreach (var dimensions in dimensionArray)
        {
            // Every dimension is compared with every group-by entry of the CTE, and each matching
            // Id adds one condition.
            foreach (var dataConfigsMetadataKeyValue in cte.GetGroupByIdArray())
            {
                if (dataConfigsMetadataKeyValue.Key == dimensions.Properties.Id)
                {
                    // if the dimension is a pivotgrouping, but is selected at the root of pivot
                    // the default alias of this pivotgrouping (ColumnAlias) cannot be inserted when searching for a record in the data in typed_values but the title of this dimension
                    var cteTitleMapping = pivotGroupings.Contains(dimensions)
                                              ? new KeyValuePair<int, string>(dataConfigsMetadataKeyValue.Key, dimensions.Properties.Title)
                                              : dataConfigsMetadataKeyValue;

                    // CoalesceCast appends the condition for this dimension to whereList.
                    DatabaseQueryHandler.CoalesceCast(cte, cteTitleMapping, dimensions, whereList, UsedGraphType, queryName);
                }
            }
        }

        // Returns an empty string when no dimension matched any group-by Id.
        return string.Join(" AND ", whereList);
    }

    /// <summary>
    /// Returns null for graph types other than pivot tables. Otherwise it returns the existing
    /// aggr_pivot_groupings items plus new field items for group-by fields that are not main
    /// dimensions, titled with their ColumnAlias.
    /// </summary>
    private List<DataConfigItem>? GetPivotAggrDataConfigItems(IReadOnlyDictionary<string, DataConfig> dataConfigs,
                                                            IEnumerable<AggrGroupByField> aggrGroupByFields)
    {
        if (UsedGraphType != GraphType.pivot_table)
            return null;

        // ToList creates a new list, so the additions below do not change the stored config's
        // Data.
        var aggrDataConfigs = dataConfigs.TryGetValue("aggr_pivot_groupings", out var dataConfig)
                                  ? dataConfig.Data.ToList()
                                  : new List<DataConfigItem>();

        var existIdsInMain = dataConfigs
                             .Where(x => x.Value.Type == GraphDataConfigSchemaType.dimensions && x.Key != "aggr_pivot_groupings")
                             .SelectMany(x => x.Value.Data)
                             .Select(x => x.Properties.Id)
                             .ToHashSet();

        var existIdsInAggr = aggrDataConfigs.Select(x => x.Properties.Id).ToHashSet();

        foreach (var grouping in aggrGroupByFields)
        {
            // HashSet.Add returns false for Ids already present, so repeated group-by fields
            // produce one item each.
            if (!existIdsInMain.Contains(grouping.Id) && existIdsInAggr.Add(grouping.Id))
            {
                aggrDataConfigs.Add(new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties { Id = grouping.Id, Title = grouping.ColumnAlias }));
            }
        }

        // An empty result becomes null rather than an empty list.
        return aggrDataConfigs.Count > 0 ? aggrDataConfigs : null;
    }

    /// <summary>
    /// Counts SQL aggregates at the top level of the aggr block that opens at startAggrIndex.
    /// Nested aggr blocks are skipped, and the count stops at the End that closes this block.
    /// Example: [Start, SUM, Start, COUNT, End, AVG, End] from index 0 gives 2, because SUM and AVG
    /// count and the nested COUNT does not.
    /// </summary>
    private static int CountSqlAggregateExpressionsInCurrentAggr(IReadOnlyList<IBaseExpressionProperties> expressionProperties, int startAggrIndex)
    {
        var aggrNestingLevel = 0;
        var sqlAggrExpressionCount = 0;

        for (var i = startAggrIndex + 1; i < expressionProperties.Count; i++)
        {
            var currentExpressionProp = expressionProperties[i];

            if (currentExpressionProp is StartAggrGardeBexExpressionProperties)
            {
                aggrNestingLevel++;
            }
            else if (currentExpressionProp is EndAggrGardeBexExpressionProperties)
            {
                // An End at level zero closes the block being counted, so later expressions belong
                // to other blocks.
                if (aggrNestingLevel == 0)
                    break;
                aggrNestingLevel--;
            }
            else if (aggrNestingLevel == 0 && FormulaHelper.IsSqlAggregate(currentExpressionProp))
            {
                sqlAggrExpressionCount++;
            }
        }

        return sqlAggrExpressionCount;
    }

    /// <summary>
    /// Composes a full query from the reduced SQL-mode configs and wraps it in a CTEBuilder under
    /// cteAlias. The builder carries one formula item that maps dimension Ids to titles, which is
    /// what GetCteJoins later matches against.
    /// </summary>
    protected async Task<CTEBuilder> GetSqlModeCteBuilderAsync(Dictionary<string, DataConfig> sqlModeDataConfigs, DataConfigAdditional sqlModeDataConfigAdditional, string cteAlias)
    {
        var commonQueryDataDto = new CommonQueryDataDTO()
        {
            ApplicationId = ApplicationId,
            GraphType = UsedGraphType,
            DataConfigs = sqlModeDataConfigs,
            DataConfigAdditional = sqlModeDataConfigAdditional,
            Options = Options,
            QueryConstructorOptions = new QueryConstructorOptionsDTO { FilterBySqlCode = FilterBySqlCode },
            ColumnNames = ColumnNames,
            CteAlias = cteAlias,
            CancellationToken = CancellationToken
        };
        // FilterBySqlCode is passed through the options, so the SQL-mode query can honour the
        // composer's SQL-code filtering.
        var queryBuilder = await DashboardQueryService.ConstructCommonQueryAsync(commonQueryDataDto);

        var cteBuilder = new CTEBuilder(this.DatabaseQueryHandler) { CteAlias = cteAlias };
        cteBuilder.FormulaItemList = new List<FormulaItem>
                            {
                                new()
                                {
                                    // ToDictionary throws if two dimension items share an Id.
                                    GroupByIdArray = sqlModeDataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                                                                       .SelectMany(s => s.Data)
                                                                       .ToDictionary(k => k.Properties.Id, v => v.Properties.Title)
                                }
                            };
        // Null filter lists are stored as empty lists so later consumers can iterate them.
        cteBuilder.DataFilterGroupsCTE = sqlModeDataConfigAdditional.DataFilterGroups ?? new List<DataFilterGroup>();
        cteBuilder.RlsDataFilterGroupsCTE = sqlModeDataConfigAdditional.RlsFilters ?? new List<DataFilterGroup>();
        cteBuilder.AddCte(cteAlias, queryBuilder);

        return cteBuilder;
    }
}
#pragma warning restore CS0168
#pragma warning restore VSTHRD105

/*
 * Builds the common table expressions (CTEs) that formula measures need, and the checks and join
 * text the main query uses to combine them. ConstructFormulaSubqueriesAsync is the entry point. It
 * gets formula items from DatabaseHandler, drops items with a repeated UIds value, and sends each
 * item to the constructor for its formula type. It then appends one SqlMode CTE built from
 * GetDataConfigWithSqlModeFormula when any SqlMode formulas exist. IsSetAnalysisWithDimensions,
 * IsFullScan and GetCteJoins read the finished CTEs together with the data configs. All methods
 * share the instance's DataConfigs, DataConfigAdditional, DatabaseHandler and CancellationToken.
 */
using Hangfire.Common;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.SerializationTypes.Ordering;
using System.Data;

namespace ZaldeTec.QueryComposers;
/// <summary>
/// Abstract class creates the main query for EVVIVIO-QE to the stage of the query
/// and generates the CTE,
/// which are then integrated into the query in its full form
/// </summary>
public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
    public AbstractFormulasQueryComposer(QueryComposerDataDTO inputData) : base(inputData)
    {
    }

    /// <summary>
    /// Returns the type-specific CTEs first and the single SqlMode CTE last. The SqlMode CTE uses
    /// its own alias prefix, and it is left out entirely when there are no SqlMode formulas.
    /// </summary>
    protected async Task<List<CTEBuilder>> ConstructFormulaSubqueriesAsync(DataConfigAdditional subQueriesDataConfigAdditional, string sqlModeCteAliasPrefix, string cteAliasPrefix, List<DataFilterGroup>? dataFilterCteBuilders, List<DataFilterGroup>? rlsFilterCteBuilder)
    {
        List<CTEBuilder> cteBuilders = [];
        cteBuilders.AddRange(await ConstructGardeBexSubqueriesAsync(subQueriesDataConfigAdditional, cteAliasPrefix, dataFilterCteBuilders, rlsFilterCteBuilder));

        CTEBuilder? sqlModeCteBuilder = await ConstructSqlModeSubqueriesAsync(sqlModeCteAliasPrefix);
        if (sqlModeCteBuilder is not null)
        {
            cteBuilders.Add(sqlModeCteBuilder);
        }

        return cteBuilders;
    }

    /// <summary>
    /// Turns formula items into CTEs in a fixed order: GetCountSelected, then GetFieldSelection,
    /// then Aggregation, then GardeBexAggr. Items of any other formula type produce no CTE here.
    /// </summary>
    private async Task<List<CTEBuilder>> ConstructGardeBexSubqueriesAsync(DataConfigAdditional subQueriesDataConfigAdditional, string cteAliasPrefix, List<DataFilterGroup>? dataFilterCteBuilders, List<DataFilterGroup>? rlsFilterCteBuilder)
    {
        List<CTEBuilder> cteBuilders = [];

        // Null filter lists become empty lists, so the constructors never receive null. The second
        // assignment writes back into the caller's object, so the caller sees an empty
        // DataFilterGroups list afterwards.
        dataFilterCteBuilders ??= [];
        subQueriesDataConfigAdditional.DataFilterGroups ??= [];
        rlsFilterCteBuilder ??= [];

        List<FormulaItem> formulaItemList = DatabaseHandler.GetAllFormulasItem(DataConfigs, subQueriesDataConfigAdditional, ApplicationId, CancellationToken);
        // Keeps only the first item for each UIds value. For example, two items with equal UIds
        // give one CTE, built from the item that came first.
        formulaItemList = formulaItemList.GroupBy(g => g.UIds).Select(s => s.First()).ToList();
        using TraceEventsLogScope<TraceEventsLog> tScopeSubqueries = TraceEventsLogger.DeriveTraceEventsLogScope("Construction subqueries");
        // This logs the instance's DataConfigAdditional, not the subQueriesDataConfigAdditional
        // parameter.
        tScopeSubqueries.Log(DataConfigAdditional);
        tScopeSubqueries.Log($"Formulas list count: {formulaItemList.Count}");

        foreach (var f in formulaItemList)
        {
            // The RLS filter groups come from the instance-level DataConfigAdditional. They are
            // set on every item before any constructor runs, so each constructor can read them.
            f.RlsDataFilterGroups = DataConfigAdditional.RlsFilters;
        }

        // prevLen holds the list size before each stage, so each log line reports only that
        // stage's CTEs. For example, 2 GetCountSelected CTEs plus 3 GetFieldSelection CTEs give a
        // Count of 5, and the log shows 5 - 2 = 3.
        var prevLen = 0;
        // Create subqueries with GetCountSelected type
        cteBuilders.AddRange(await ConstructGetSelectedCount(formulaItemList.Where(w => w.TypeFormula == TypeFormulas.GetCountSelected).ToList()));
        // The list is empty before the first stage, so prevLen equals the GetCountSelected count
        // here.
        prevLen = cteBuilders.Count;
        tScopeSubqueries.Log($"GetCountSelected count: {prevLen}");

        // Create subqueries with GetFieldSelection type
        cteBuilders.AddRange(await ConstructGetFieldSelectionAsync(formulaItemList.Where(w => w.TypeFormula == TypeFormulas.GetFieldSelection).ToList()));
        tScopeSubqueries.Log($"GetFieldSelection count: {cteBuilders.Count - prevLen}");
        prevLen = cteBuilders.Count;

        // Create subqueries with Aggregation type
        cteBuilders.AddRange(await ConstructAggregationAsync(formulaItemList.Where(w => w.TypeFormula == TypeFormulas.Aggregation).ToList(), cteAliasPrefix));
        tScopeSubqueries.Log($"Aggregation count: {cteBuilders.Count - prevLen}");
        prevLen = cteBuilders.Count;
        
        // Create subqueries with GardeBexAggr type
        cteBuilders.AddRange(await ConstructAggrAsync(formulaItemList.Where(w => w.TypeFormula == TypeFormulas.GardeBexAggr).ToList(), dataFilterCteBuilders, rlsFilterCteBuilder, DataConfigs, cteAliasPrefix));
        tScopeSubqueries.Log($"GardeBexAggr count: {cteBuilders.Count - prevLen}");

        tScopeSubqueries.Log($"Total subqueries {cteBuilders.Count}");
        return cteBuilders;
    }

    /// <summary>
    /// Returns null when GetDataConfigWithSqlModeFormula finds no SqlMode formulas. Otherwise it
    /// builds one CTE from all of them together with the main additional configuration.
    /// </summary>
    private async Task<CTEBuilder?> ConstructSqlModeSubqueriesAsync(string sqlModeCteAliasPrefix)
    {
        var dataConfigs = GetDataConfigWithSqlModeFormula();
        if (dataConfigs.Count > 0)
        {
            var mainDataConfigAdditional = GetMainDataConfigAdditional();
            return await GetSqlModeCteBuilderAsync(dataConfigs, mainDataConfigAdditional, sqlModeCteAliasPrefix);
        }

        return null;
    }

    /// <summary>
    /// Generates data configurations for SqlMode formulas.
    /// </summary>
    /// <remarks>This method filters data configurations based on the SqlMode formula type. If the filtered
    /// configurations are not empty, it processes the data configurations to separate dimensions and measures. It adds
    /// dimensions to the new dictionary and updates the measures with either existing properties or newly created data
    /// configurations.</remarks>
    /// <returns>A dictionary of data configurations filtered for SqlMode formulas, or an empty dictionary if no such formulas
    /// are found.</returns>
    protected Dictionary<string, DataConfig> GetDataConfigWithSqlModeFormula()
    {
        Dictionary<string, DataConfig> dataConfigsDictionary = new(DataConfigs.Count);
        var filteredDataConfigs = DataConfigs.GetSqlModeFormulas(DataConfigAdditional);
        // With no SqlMode formulas, the dictionary stays empty, and
        // ConstructSqlModeSubqueriesAsync uses that emptiness to skip the SqlMode CTE.
        if (filteredDataConfigs.Any())
        {
            foreach (var item in DataConfigs)
            {
                // Only dimension entries are carried over under their original keys. Measure
                // entries are not copied and are replaced by the single "values" entry built
                // below.
                if (item.Value.Type == GraphDataConfigSchemaType.dimensions)
                {
                    DataConfig dataConfig = new(item.Value.Type, item.Value.Data);
                    dataConfigsDictionary.Add(item.Key, dataConfig);
                }
            }
            foreach (var item in filteredDataConfigs)
            {
                // All SqlMode formulas go into one measures entry under the key "values". The
                // first formula creates it and later ones are appended, so three SqlMode formulas
                // give one entry with three items, each flagged IsSqlMode.
                if (dataConfigsDictionary.TryGetValue("values", out DataConfig? oldData))
                {
                    dataConfigsDictionary["values"].Data.Add(new(Core.Enums.ConfigValueType.Field, new()
                    {
                        Title = item.Properties.Title,
                        Formula = item.Properties.Formula,
                        FieldIds = item.Properties.FieldIds,
                        IsSqlMode = true
                    }));
                }
                else
                {
                    dataConfigsDictionary.Add("values", new DataConfig(GraphDataConfigSchemaType.measures,
                        [
                            new DataConfigItem (Core.Enums.ConfigValueType.Field, new()
                        {
                            Title = item.Properties.Title,
                            Formula = item.Properties.Formula,
                            FieldIds = item.Properties.FieldIds,
                            IsSqlMode = true
                        })
                        ]
                    ));
                }
            }
        }

        return dataConfigsDictionary;
    }

    /// <summary>
    /// Converts each item's expression list to SQL and adds it to selectArguments, keyed by the
    /// item's Title. The dictionary is changed in place. A null items list does nothing, and an
    /// empty SQL result is skipped.
    /// </summary>
    protected async Task GetFormulaSelectArgumentsAsync(Dictionary<string, string> selectArguments, List<CTEBuilder> subQueries, List<DataConfigItem>? items, string? dimensionSubQueryAlias = null)
    {
        if (items is not null)
        {
            foreach (var item in items)
            {
                var queryConstruction = await DatabaseHandler.ConvertExpressionPropertiesToSqlAsync(item.Properties.FormulaExpressionPropertiesList, item, DataConfigs, TotalPart, subQueries, dimensionSubQueryAlias, CancellationToken);
                if (!string.IsNullOrEmpty(queryConstruction))
                {
                    // TryAdd keeps the first SQL for a repeated Title and silently ignores later
                    // ones.
                    selectArguments.TryAdd(item.Properties.Title, queryConstruction);
                }
            }
        }
    }

    /// <summary>
    /// Determines whether the provided data has both a 'SetAnalysis' and a 'dimensions' section.
    /// </summary>
    /// <param name="mainDataConfigs">The main dictionary object containing configurations for the data.</param>
    /// <param name="cteBuilders">A list of CTEBuilder, each containing a list of FormulaItems which can contain 'SetAnalysis'.</param>
    /// <returns>True if the data has both a 'SetAnalysis' and a 'dimensions' section, False otherwise.</returns>
    protected bool IsSetAnalysisWithDimensions(Dictionary<string, DataConfig> mainDataConfigs, List<CTEBuilder> cteBuilders)
    {
        // Only the first FormulaItem of each CTE is checked for set analysis, so every CTE must
        // hold at least one item, or First throws.
        bool isExistSetAnalysis = cteBuilders.Select(s => s.FormulaItemList.First())
                    .Where(w => w.FormulaItemValue is not null)
                    .SelectMany(s => s.FormulaItemValue)
                    .ContainsSetAnalysis();

        // A dimensions section counts only when it holds at least one data item.
        bool hasDimensions = mainDataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions).SelectMany(s => s.Data).Any();

        return isExistSetAnalysis && hasDimensions;
    }

    /// <summary>
    /// Reports a full scan in either of two cases. The first is when some CTE that takes part in
    /// the main query, is not a SqlMode CTE, groups by something and has no active filter. The
    /// second is a set-analysis filter on a field that is also a dimension, when some measure has
    /// an IF with a constant in its THEN or ELSE branch.
    /// </summary>
    protected bool IsFullScan(Dictionary<string, DataConfig> mainDataConfigs, Dictionary<string, DataConfig> originalDataConfigs, List<CTEBuilder> cteBuilders)
    {
        bool isFullScan = cteBuilders
            .Where(x => !x.IgnoreMainQuery())
            .ToList()
            .Where(w => !w.CteAlias.StartsWith("SqlMode"))
            .Where(x =>
                x.GetGroupByIdArray().Count != 0
                && (x.GetDataFilterGroups() == null
                    || !x.GetDataFilterGroups().Any(a => a.DataFilters.Any(f => f.Properties.IsDeleted != true)))
            ).Any();
        if (!isFullScan)
        {
            // The second check runs only if the first found nothing, and only when some measure
            // uses a StartIf expression with a constant branch.
            if (originalDataConfigs.Values
                .Where(x => x.Type == GraphDataConfigSchemaType.measures)
                .SelectMany(x => x.Data)
                .SelectMany(x => x.Properties.FormulaExpressionPropertiesList)
                .OfType<StartIfExpressionProperties>()
                .Where(x => x.IsConstantInThenOrElse)
                .Any())
            {
                var dimensions = mainDataConfigs.Values.Where(x => x.Type == GraphDataConfigSchemaType.dimensions)
                .SelectMany(x => x.Data)
                .Select(x => x.Properties.Id);

                List<int> blockedFilters = [];
                var setAnalyzes = originalDataConfigs.Values
                .Where(x => x.Type == GraphDataConfigSchemaType.measures)
                .SelectMany(x => x.Data)
                .SelectMany(x => x.Properties.FormulaExpressionPropertiesList)
                .OfType<ISetAnalysisExpression>();
                // Gathers the field Ids that set analysis touches, both its explicit
                // BlockedFilters and the fields of its expression filters.
                foreach (var setAnalysis in setAnalyzes)
                {
                    if (setAnalysis.BlockedFilters is not null && setAnalysis.BlockedFilters.Count > 0)
                    {
                        blockedFilters.AddRange(setAnalysis.BlockedFilters);
                    }
                    blockedFilters.AddRange(setAnalysis.ExpressionFilters.SelectMany(x => x).Select(x => x.Properties.Id));
                }

                // For example, with a dimension of Id 7 and a set analysis whose BlockedFilters
                // are [7], the intersection is not empty and the result is true.
                if (blockedFilters.Intersect(dimensions).Any())
                {
                    isFullScan = true;
                }
            }
        }
        return isFullScan;
    }

    /// <summary>
    /// Builds the join condition between a CTE and the dimensions. For each distinct dimension Id,
    /// every group-by entry of the CTE with the same key lets CoalesceCast append one condition to
    /// joins. For example, with dimensions 3 and 5 and a CTE grouped by 5, there is one condition
    /// and no AND. With no match at all, the result is an empty string.
    /// </summary>
    protected string GetCteJoins(CTEBuilder cte, Dictionary<string, DataConfig> dataConfigs, string queryName)
    {
        List<string> joins = [];
        foreach (var dim in dataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.dimensions).SelectMany(x => x.Value.Data).ToArray().DistinctBy(d => d.Properties.Id).ToArray())
        {
            foreach (var groupBy in cte.GetGroupByIdArray())
            {
                if (groupBy.Key == dim.Properties.Id)
                {
                    DatabaseHandler.CoalesceCast(cte, groupBy, dim, joins, UsedGraphType, queryName);
                }
            }
        }
        return string.Join(" AND ", joins);
    }
}

/*
 * Builds one SQL query for a dashboard item whose fields come from several related data sets.
 * Measures are aggregated on a single root data set, and category and sort data sets are joined
 * onto that result. PrepareDataAndCheckApplicabilityAsync must run first. It returns false when
 * this construction does not fit. Otherwise it picks the root, computes shortest paths from it to
 * the other data sets, and fills the state properties that ConstructCommonQueryAsync reads.
 * ConstructCommonQueryAsync then builds a grouped "PreparingMeasure" CTE, joins grouped subqueries
 * and order CTEs along those paths, and re-aggregates the measures in the outer SELECT.
 * DataSetQueryAliases is shared by both join builders, so a data set already joined is referenced
 * by its alias instead of being joined again.
 */
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.DataSetParameter;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.Enums;


namespace ZaldeTec.QueryConstructors.Implementation;

/// <summary>
/// Works on a graph of data-set nodes whose directed edges come from model relationships. Joins
/// always follow edges from the left data set to the right data set, starting at the root node.
/// </summary>
public sealed class RootMeasureQueryConstructor : AbstractCascadeFilterQueryConstructor
{
    /// <summary>
    /// Only the pager settings are read here; they become the OFFSET of the final query.
    /// </summary>
    private DashboardItemViewOptionsViewModel Options { get; }
    private int? Limit { get; }
    /// <summary>
    /// When non-empty, this is appended to the measure CTE name, as in
    /// "PreparingMeasure_{CteAlias}".
    /// </summary>
    private string CteAlias { get; }

    public RootMeasureQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
    {
        Options = queryConstructorData.Options;
        Limit = queryConstructorData.Limit;
        CteAlias = queryConstructorData.CteAlias;
    }

    /// <summary>
    /// Set to Relationship when the selected fields span more than one data set. OneDataSet makes
    /// PrepareDataAndCheckApplicabilityAsync return false.
    /// </summary>
    private QueryConstructionMode QueryConstructionMode { get; set; }
    private DataSetFieldGraphData[] OrderFields { get; set; }
    private DataSetGraphNode[] CategoryNodes { get; set; }
    /// <summary>
    /// Deferred LINQ query over PathsBetweenNodes, so it is re-filtered each time it is enumerated.
    /// It keeps the shortest-first order of that list.
    /// </summary>
    private IEnumerable<List<int>> CategoryPaths { get; set; }
    /// <summary>
    /// Measure fields that belong to the root node. The measure CTE and the outer SELECT both
    /// iterate these to produce matching column names.
    /// </summary>
    private DataSetFieldGraphData[] RootMeasureFieldDataRecords { get; set; }
    /// <summary>
    /// Maps a data set id to the alias it was joined under in the FROM part. Prepare creates it
    /// empty, and the category and order join builders fill it.
    /// </summary>
    private Dictionary<int, string> DataSetQueryAliases { get; set; }
    /// <summary>
    /// Shortest data-set-id paths from the root to every other used data set that is reachable,
    /// sorted by length. Lookups below select a path by first element equal to the root and last
    /// element equal to the target.
    /// </summary>
    private List<List<int>> PathsBetweenNodes { get; set; }
    private DataSetGraphNode FirstNode { get; set; }

    /// <summary>
    /// Decides whether this constructor can build the query and, if so, computes all state used
    /// later. When it returns false, the state properties may be left only partly set, so the query
    /// methods must not be called.
    /// </summary>
    public async Task<bool> PrepareDataAndCheckApplicabilityAsync()
    {
        // Collects field ids from the main data configs and from the additional config.
        var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional);

        var relatedDataSetFields = ApplicationDataContainer.DataSetFields
            .Where(w => fieldIds.Contains(w.Id));

        // Counting distinct DataSetIds among the selected fields decides between a multi-data-set
        // build and a single-data-set build.
        QueryConstructionMode = relatedDataSetFields.Select(s => s.DataSetId).Distinct().Count() > 1
            ? QueryConstructionMode.Relationship
            : QueryConstructionMode.OneDataSet;

        var valueConfigKeys = GetValueConfigKeys();
        var valueConfigs = GetValueConfigs();
        var groupDataTypes = GetGroupDataTypes();
        // Config keys allowed to carry data are the group data-type keys plus the value config
        // keys. Any other key with at least one item makes the check below fail.
        var allowedDataTypes = new List<string>();
        allowedDataTypes.AddRange(groupDataTypes);
        allowedDataTypes.AddRange(valueConfigKeys);

        var categoryConfigs = GetCategoryConfigs();

        var isSqlAny = DataConfigs.GetFormulas(DataConfigAdditional).Any(a => a.Properties.IsSqlMode ?? false);

        // Because && binds tighter than ||, the last two tests form one condition: a distinct
        // expression is rejected only when category configs also exist. The other conditions
        // reject on their own: a single data set, a disallowed config key, MergeOther on the top-N
        // config, or any SQL-mode formula.
        if (QueryConstructionMode == QueryConstructionMode.OneDataSet ||
            DataConfigs.Any(a => a.Value.Data.Count > 0 && !allowedDataTypes.Contains(a.Key)) ||
            (DataConfigAdditional?.DataTop?.Properties?.MergeOther ?? false) ||
            isSqlAny ||
            DataConfigs.SelectMany(s => s.Value.Data.SelectMany(select => select.Properties.FormulaExpressionPropertiesList))
                    .Any(a => a is IDistinctExpression) &&
            categoryConfigs.Any())
        {
            return false;
        }

        // Both sides of every model relationship are added, so join key columns are available in
        // UsedDataSetFields even when the user did not select them.
        var relationshipFields = ApplicationDataContainer.ModelRelationships.Select(x => x.LeftFieldId).ToList();
        relationshipFields.AddRange(ApplicationDataContainer.ModelRelationships.Select(x => x.RightFieldId));

        UsedDataSetFields = new List<DataSetFieldDTO>();
        UsedDataSetFields.AddRange(relatedDataSetFields);
        UsedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields
            .Where(x => relationshipFields.Distinct().Contains(x.Id)));

        AddSqlFilterFieldsToUsedDataSetFields();

        // Relationship fields can repeat selected fields or each other, so duplicates are removed
        // by id, keeping the first occurrence.
        UsedDataSetFields = UsedDataSetFields.DistinctBy(x => x.Id).ToList();

        // Loads the DataSet rows of all used data sets without change tracking. Their base queries
        // are built from these rows later.
        UsedDataSets = await DatabaseContext.DataSets.Where(x => UsedDataSetFields.Select(y => y.DataSetId).Distinct().Contains(x.Id))
            .AsNoTracking().ToListAsync(CancellationToken);

        var dataSetIds = UsedDataSetFields.Select(x => x.DataSetId).Distinct().ToList();

        // QueryStructure holds one node per data set, with its fields and outgoing edges. AllEdges
        // flattens the edges of every node.
        QueryStructure = GetModelQueryStructure(ApplicationDataContainer.ModelRelationships);
        AllEdges = QueryStructure.SelectMany(s => s.AdjacentEdges);

        var modelDsFields =
            QueryStructure.SelectMany(s => s.Fields);

        // isNoJoin marks cases where everything can be read from one data set, so the
        // edge-direction connectivity check is skipped. In that case the root is the data set of
        // the first dimension or measure field.
        var isNoJoin = false;
        // First case: exactly one dimension and no measures. It is joinless only if no order field
        // lives in a different data set than that dimension.
        if (modelDsFields.Count(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension) == 1
            && modelDsFields.Count(w => (w.FieldType & FieldType.Measure) == FieldType.Measure) == 0)
        {
            var categoryField = modelDsFields.First(f => (f.FieldType & FieldType.Dimension) == FieldType.Dimension);

            isNoJoin = modelDsFields.Count(w => (w.FieldType & FieldType.Order) == FieldType.Order &&
                                                w.ParentNode.DataSetId !=
                                                categoryField.ParentNode.DataSetId) == 0;
        }

        // Second case: exactly one distinct expression and no category configs. It is joinless
        // when no dimension or order field exists anywhere in the structure.
        if (DataConfigs.SelectMany(s => s.Value.Data.SelectMany(select => select.Properties.FormulaExpressionPropertiesList))
                    .Count(s => s is IDistinctExpression) == 1 && categoryConfigs.Length == 0)
        {
            var measureFieldId = DataConfigs.SelectMany(s => s.Value.Data).SelectMany(s => s.Properties.FieldIds).First();
            var field = QueryStructure.SelectMany(s => s.Fields).First(f => f.DataSetFieldId == measureFieldId);
            isNoJoin = QueryStructure.SelectMany(s => s.Fields).Count(w =>
                (w.FieldType & FieldType.Dimension) == FieldType.Dimension
                || (w.FieldType & FieldType.Order) == FieldType.Order) == 0;
        }

        // Root candidates are data sets that are the left side of some edge and not the right side
        // of any non-Dense edge. With edges A->B (not Dense) and B->C (Dense), only A qualifies: B
        // is the target of a non-Dense edge, and C is never a left side.
        var rootDataSetIds = dataSetIds
            .Where(w => AllEdges.Any(a => a.LeftDataSetId == w) &&
                        !AllEdges.Any(a => a.RightDataSetId == w && a.ModelRelationshipType != ModelRelationshipType.Dense))
            .ToArray();

        int rootDataSetId;
        if (isNoJoin)
        {
            var s = modelDsFields.First(f => (f.FieldType & FieldType.Dimension) == FieldType.Dimension
                                             || (f.FieldType & FieldType.Measure) == FieldType.Measure);
            rootDataSetId = s.ParentNode.DataSetId;
        }
        else if (rootDataSetIds.Any(a => relatedDataSetFields.Any(r => r.DataSetId == a)))
        {
            rootDataSetId = rootDataSetIds.First(f => relatedDataSetFields.Any(r => r.DataSetId == f));
        }
        else if (rootDataSetIds.Any())
        {
            rootDataSetId = rootDataSetIds.First();
        }
        else
        {
            return false;
        }

        var adjacencyDictionary = ApplicationDataContainer.ModelRelationships.GetDataSetsAdjacencyDictionary();
        // Data sets with no path from the root produce an empty path and are dropped. The sort by
        // length makes shorter paths come first, which the join builders depend on to reuse
        // aliases of intermediate data sets.
        PathsBetweenNodes = dataSetIds.Where(id => id != rootDataSetId)
            .Select(id => GetShortestPath(adjacencyDictionary, rootDataSetId, id)).Where(path => path.Any())
            .OrderBy(path => path.Count).ToList();
        var pathNodes = PathsBetweenNodes.SelectMany(x => x).Distinct().ToList();
        // Keeps only fields of data sets that lie on some path. If no other data set is reachable,
        // pathNodes is empty and so is the resulting list.
        UsedDataSetFields = UsedDataSetFields.Where(w => pathNodes.Contains(w.DataSetId)).ToList();

        FirstNode = QueryStructure.First(f => f.DataSetId == rootDataSetId);

        var measureQueryNodeFieldData = QueryStructure.SelectMany(s => s.Fields)
            .Where(w => (w.FieldType & FieldType.Measure) == FieldType.Measure).ToArray();

        // Fails when measures exist but the root holds none of them, or when any measure sits
        // outside the root. It also fails when a join is needed and some selected field cannot be
        // reached by following edges forward from the root.
        if (measureQueryNodeFieldData.Length != 0 && (FirstNode.Fields.All(a => !((a.FieldType & FieldType.Measure) == FieldType.Measure)) || !measureQueryNodeFieldData.All(FirstNode.Fields.Contains)) || !isNoJoin && !CheckFieldsLeftConnectivity(relatedDataSetFields))
        {
            return false;
        }

        OrderFields = QueryStructure
            .SelectMany(s => s.Fields)
            .Where(w => (w.FieldType & FieldType.Order) == FieldType.Order)
            .ToArray();
        // Category nodes are the data sets owning at least one dimension field.
        CategoryNodes = QueryStructure
            .Where(w => w.Fields.Any(a => (a.FieldType & FieldType.Dimension) == FieldType.Dimension))
            .Distinct()
            .ToArray();

        // Only paths that end at a category data set are joined for categories. Paths to data sets
        // that hold only order fields are handled separately.
        CategoryPaths = PathsBetweenNodes.Where(w => w.First() == FirstNode.DataSetId && CategoryNodes.Any(a => a.DataSetId == w.Last()));

        // Loads only the "QueryString" parameters of data sets on the paths. Every
        // GetDataSetBaseQueryAsync call below receives this array.
        DataSetQueryParameters = await DatabaseContext.DataSetParameters
            .Where(w => w.Name == "QueryString" && pathNodes.Contains(w.EtlTableId)).ToArrayAsync(CancellationToken);

        RootMeasureFieldDataRecords = FirstNode.Fields.Where(w => (w.FieldType & FieldType.Measure) == FieldType.Measure).ToArray();
        // Starts empty on every preparation, so aliases from an earlier build are not reused.
        DataSetQueryAliases = new Dictionary<int, string>();

        return true;
    }
    /// <summary>
    /// Verifies that each selected field's data set can be reached by stepping along outgoing edges
    /// from node to node on its shortest path. It returns false when some hop exists only in the
    /// opposite direction.
    /// </summary>
    private bool CheckFieldsLeftConnectivity(IEnumerable<DataSetFieldDTO> relatedDataSetFields)
    {
        foreach (var node in relatedDataSetFields.Where(w => w.DataSetId != FirstNode.DataSetId))
        {
            // Fields of the same data set repeat this walk; the result is the same each time.
            List<int> path = PathsBetweenNodes.First(f => f.First() == FirstNode.DataSetId && f.Last() == node.DataSetId);

            DataSetGraphNode nodeObj = FirstNode;
            // Starts at index 1 because path[0] is the root itself. Each step moves nodeObj to the
            // right end of the matching edge.
            for (int i = 1; i < path.Count; i++)
            {
                DataSetGraphEdge edgeToNextNode =
                    nodeObj.AdjacentEdges.FirstOrDefault(f => f.RightDataSetId == path[i]);
                if (edgeToNextNode == null)
                {
                    return false;
                }
                nodeObj = QueryStructure.First(f => f.DataSetId == edgeToNextNode.RightDataSetId);
            }
        }

        return true;
    }

    /// <summary>
    /// The step order matters. Category joins fill DataSetQueryAliases and categoryQueryNames
    /// first. Order expressions then use categoryQueryNames to sort by joined category columns.
    /// Order joins last reuse aliases created for category paths.
    /// </summary>
    public async Task<QueryBuilder> ConstructCommonQueryAsync()
    {
        QueryBuilder preparingMeasureQuery = await ConstructPreparingMeasureQueryAsync();
        string measureQueryName = string.IsNullOrEmpty(CteAlias) ? "PreparingMeasure" : $"PreparingMeasure_{CteAlias}";
        Dictionary<string, QueryBuilder> cteSubQueries = new Dictionary<string, QueryBuilder>
        {
            [measureQueryName] = preparingMeasureQuery,
        };

        // The FROM part starts from the measure CTE. Each join builder appends its JOIN clauses to
        // this string and returns it.
        string fromPart = $"\"{measureQueryName}\"";

        Dictionary<int, string> categoryQueryNames = new Dictionary<int, string>();
        fromPart = await GetFromPartWithJoinedCategoryTablesAsync(categoryQueryNames, measureQueryName, fromPart);

        var orderExpressions = new List<string>();
        var orderDataSetIds = new List<int>();
        var orderCteNames = new Dictionary<int, string>();

        // Fills orderExpressions, adds one CTE per order data set outside the root and category
        // nodes, and records those data sets with their CTE names for the following join step.
        await ConstructOrderExpressionsAndCtesAsync(categoryQueryNames, orderDataSetIds, orderCteNames, orderExpressions, cteSubQueries);

        fromPart = await GetFromPartWithJoinedOrderTablesAsync(orderDataSetIds, orderCteNames, measureQueryName, fromPart);

        var finalQueryFieldAliases = new Dictionary<string, string>();

        // Some graph type and database combinations need an extra constant aggregate column in the
        // result.
        if (GraphTypeHandlerHelper.NeedDummyField(UsedGraphType, DatabaseHandler.Type))
        {
            finalQueryFieldAliases.TryAdd("dummy_field__6c7e9265", "COUNT(NULL)");
        }

        // Measures are added before the category columns. Because TryAdd keeps the first entry, a
        // category whose title equals a measure title is not selected under that title.
        AppendMeasureAliasesToFinalQuery(finalQueryFieldAliases);

        var categoryFieldNodeFieldData = CategoryNodes
            .SelectMany(s => s.Fields)
            .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension).ToArray();

        var groupByPartList = new List<string>();

        foreach (var field in categoryFieldNodeFieldData)
        {
            foreach (var categoryFieldConfigItem in field.DataConfigItems.Where(w => w.Type == ConfigValueType.Field))
            {
                // Category columns of a joined data set are qualified with its join alias.
                // Dimensions on the root itself are qualified with the measure CTE, where they
                // were selected and grouped.
                var leftPart = categoryQueryNames.TryGetValue(field.ParentNode.DataSetId, out var joinQueryName)
                    ? $"\"{joinQueryName}\".\"{field.ColumnAlias}\""
                    : $"\"{measureQueryName}\".\"{field.ColumnAlias}\"";

                // For pivot tables, the selected expression is wrapped according to the field's
                // data type. The GROUP BY still uses the plain column reference.
                var columnName = UsedGraphType switch
                {
                    GraphType.pivot_table => ExpressionBuilder.GetSelectElementForPivotTableCategory(leftPart,
                        ApplicationDataContainer.DataSetFields.First(f => f.Id == categoryFieldConfigItem.Properties.Id).DataType),
                    _ => leftPart
                };

                finalQueryFieldAliases.TryAdd(categoryFieldConfigItem.Properties.Title, columnName);
                groupByPartList.Add(leftPart);
            }
        }

        var queryResult = new QueryBuilder(DatabaseHandler)
        {
            FromPart = fromPart
        };
        queryResult.AddSelectElements(finalQueryFieldAliases);

        foreach (var cte in cteSubQueries)
        {
            queryResult.AddCte(cte.Key, cte.Value);
        }

        if (groupByPartList.Count > 0)
        {
            if (UsedGraphType == GraphType.pivot_table)
            {
                // Pivot tables require "columns" and "rows" configs; the dictionary indexer throws
                // KeyNotFoundException when either is missing. "aggr_pivot_groupings" is optional
                // and defaults to empty.
                var columnFieldIds = DataConfigs["columns"].Data.Select(s => s.Properties.Id).ToList();
                var rowFieldIds = DataConfigs["rows"].Data.Select(s => s.Properties.Id).ToList();
                var aggrPivotGroupingIds = DataConfigs.ContainsKey("aggr_pivot_groupings")
                    ? DataConfigs["aggr_pivot_groupings"].Data.Select(s => s.Properties.Id).ToList()
                    : new List<int>();

                // ToDictionary throws if the same field id appears twice within one config.
                var columnFields = DataConfigs["columns"].Data
                    .ToDictionary(item => item.Properties.Id, item => item.Properties.Title);
                var rowFields = DataConfigs["rows"].Data
                    .ToDictionary(item => item.Properties.Id, item => item.Properties.Title);
                var aggrPivotGroupingFields = DataConfigs.ContainsKey("aggr_pivot_groupings")
                    ? DataConfigs["aggr_pivot_groupings"].Data.ToDictionary(item => item.Properties.Id, item => item.Properties.Title)
                    : new Dictionary<int, string>();

                // Turns each list of configured field ids into their titles, in config order. Only
                // fields still in UsedDataSetFields are included.
                var tableColumnNames = UsedDataSetFields
                    .Where(dataSetField => columnFields.ContainsKey(dataSetField.Id))
                    .OrderBy(dataSetField => columnFieldIds.IndexOf(dataSetField.Id))
                    .Select(dataSetField => columnFields[dataSetField.Id])
                    .ToList();
                var tableRowNames = UsedDataSetFields
                    .Where(dataSetField => rowFields.ContainsKey(dataSetField.Id))
                    .OrderBy(dataSetField => rowFieldIds.IndexOf(dataSetField.Id))
                    .Select(dataSetField => rowFields[dataSetField.Id])
                    .ToList();
                var aggrPivotGroupingNames = UsedDataSetFields
                    .Where(dataSetField => aggrPivotGroupingFields.ContainsKey(dataSetField.Id))
                    .OrderBy(dataSetField => aggrPivotGroupingIds.IndexOf(dataSetField.Id))
                    .Select(dataSetField => aggrPivotGroupingFields[dataSetField.Id])
                    .ToList();

                // Looks up the SELECT expression for each title, keeping the same order. These
                // expressions, not the plain column references, are what the grouping sets
                // contain.
                var columnGroupElements = finalQueryFieldAliases
                    .Where(kvp => tableColumnNames.Contains(kvp.Key))
                    .OrderBy(kvp => tableColumnNames.IndexOf(kvp.Key))
                    .Select(kvp => kvp.Value)
                    .ToList();
                var rowGroupElements = finalQueryFieldAliases
                    .Where(kvp => tableRowNames.Contains(kvp.Key))
                    .OrderBy(kvp => tableRowNames.IndexOf(kvp.Key))
                    .Select(kvp => kvp.Value)
                    .ToList();
                var aggrPivotGroupElements = finalQueryFieldAliases
                    .Where(kvp => aggrPivotGroupingNames.Contains(kvp.Key))
                    .OrderBy(kvp => aggrPivotGroupingNames.IndexOf(kvp.Key))
                    .Select(kvp => kvp.Value)
                    .ToList();

                // Each combination from the database handler becomes one parenthesised set. For
                // example, combinations [a, b] and [a] give " GROUP BY GROUPING SETS ((a, b),
                // (a))".
                var groupingCombinations = DatabaseHandler.GetPivotTableGroupingCombinations(
                    columnGroupElements, rowGroupElements, aggrPivotGroupElements);

                var groupingSets = new List<string>();
                foreach (var combination in groupingCombinations)
                {
                    groupingSets.Add("(" + string.Join(", ", combination) + ")");
                }

                queryResult.GroupByPart = $" GROUP BY GROUPING SETS ({string.Join(", ", groupingSets)})";
            }
            else
            {
                // Outside pivot tables, the result groups by every category column reference, in
                // the order the loops produced them.
                queryResult.GroupByPart = " GROUP BY " + string.Join(", ", groupByPartList);
            }
        }

        if (orderExpressions.Count > 0)
        {
            queryResult.OrderByPart = string.Join(", ", orderExpressions);
        }

        int? startPosition = null;
        // The page number is treated as 1-based. Page 3 with size 20 gives an offset of 20 * (3 -
        // 1) = 40. Without a positive page size, only Limit applies.
        if (Options?.Pager is { Size: > 0 })
        {
            startPosition = Options.Pager.Size * (Options.Pager.Page - 1);
        }

        queryResult.AddLimitOffset(Limit, startPosition);

        return queryResult;
    }

    /// <summary>
    /// Builds the root data set query that pre-aggregates measures per group. It selects the
    /// measure columns, the root's dimension columns, the join keys toward category and order data
    /// sets, and root order columns, then groups by the dimension and join-key columns. The column
    /// names here must match those that AppendMeasureAliasesToFinalQuery reads.
    /// </summary>
    private async Task<QueryBuilder> ConstructPreparingMeasureQueryAsync()
    {
        var fields = new List<KeyValuePair<string, string>>();

        var dataSet = UsedDataSets.First(f => f.Id == FirstNode.DataSetId);

        foreach (var measureBaseField in RootMeasureFieldDataRecords)
        {
            var measureConfigItems = measureBaseField.DataConfigItems.Where(f => f.Type == ConfigValueType.Measure);
            foreach (var configItem in measureConfigItems)
            {
                var formula = configItem.Properties.Formula;
                // A formula over several fields is emitted only once, while processing the record
                // of its first field id. The other records skip it, so the column is not
                // duplicated.
                if (configItem.Properties.FieldIds.Length > 1)
                {
                    if (configItem.Properties.FieldIds[0] != measureBaseField.DataSetFieldId)
                    {
                        continue;
                    }

                    var formulaSum = formula;
                    var formulaCount = formula;
                    var formulaComplete = formula;
                    var fieldNameCountAvg = string.Empty;
                    var fieldNameSumAvg = string.Empty;
                    var fieldNameComplete = string.Empty;
                    // Each field's placeholder in the formula is replaced with its quoted column
                    // alias, and the per-field names are concatenated. FieldIds [5, 7] with an AVG
                    // formula yield the names "Measure_5_AVG_SUMMeasure_7_AVG_SUM" and
                    // "Measure_5_AVG_COUNTMeasure_7_AVG_COUNT".
                    foreach (int fieldId in configItem.Properties.FieldIds)
                    {
                        // Every field of the formula must be a root measure field; First throws
                        // otherwise.
                        var columnAlias = RootMeasureFieldDataRecords.First(f => f.DataSetFieldId == fieldId).ColumnAlias;
                        // AVG is split into a SUM column and a COUNT column. The outer query
                        // divides summed SUMs by summed COUNTs, which gives the true overall
                        // average rather than an average of group averages.
                        if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                        {
                            fieldNameCountAvg += $"Measure_{fieldId}_AVG_SUM";
                            formulaSum = Regex.Replace(formulaSum, "AVG", "SUM", RegexOptions.IgnoreCase);
                            formulaSum = formulaSum.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                DatabaseHandler.QuoteIdentifier(columnAlias) ?? "");
                            formulaCount = Regex.Replace(formulaCount, "AVG", "COUNT", RegexOptions.IgnoreCase);
                            fieldNameSumAvg += $"Measure_{fieldId}_AVG_COUNT";
                            formulaCount = formulaCount.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                DatabaseHandler.QuoteIdentifier(columnAlias) ?? "");
                        }
                        else
                        {
                            // Non-AVG columns embed the whole formula text in their name. The
                            // outer query rebuilds the same string to find the column.
                            fieldNameComplete += $"Measure_{fieldId}_{configItem.Properties.Formula}";
                            formulaComplete = formulaComplete.Replace(
                                NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                DatabaseHandler.QuoteIdentifier(columnAlias) ?? "");
                        }
                    }

                    if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                    {
                        fields.Add(new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier(fieldNameCountAvg),
                            formulaSum));
                        fields.Add(new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier(fieldNameSumAvg),
                            formulaCount));
                    }
                    else
                    {
                        fields.Add(new KeyValuePair<string, string>(
                            DatabaseHandler.QuoteIdentifier(fieldNameComplete), formulaComplete));
                    }
                }
                else if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                {
                    var columnAliasSum = $"Measure_{measureBaseField.DataSetFieldId}_AVG_SUM";
                    var expressionSum = formula.ToUpper().Replace("AVG", "SUM").Replace(
                        NamingHelper.GetFieldIdInFormulaPattern(measureBaseField.DataSetFieldId).ToUpper(),
                        DatabaseHandler.QuoteIdentifier(measureBaseField.ColumnAlias) ?? "");
                    fields.Add(new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier(columnAliasSum),
                        expressionSum));
                    var columnAliasCount = $"Measure_{measureBaseField.DataSetFieldId}_AVG_COUNT";
                    var expressionCount = formula.Replace("AVG", "COUNT").Replace(
                        NamingHelper.GetFieldIdInFormulaPattern(measureBaseField.DataSetFieldId),
                        DatabaseHandler.QuoteIdentifier(measureBaseField.ColumnAlias) ?? "");
                    fields.Add(new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier(columnAliasCount),
                        expressionCount));
                }
                else
                {
                    // Any other single-field formula is kept as written with its placeholder
                    // replaced, and the formula text becomes part of the column name.
                    var columnAliasComplete = $"Measure_{measureBaseField.DataSetFieldId}_{configItem.Properties.Formula}";
                    var expressionComplete = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(measureBaseField.DataSetFieldId),
                        DatabaseHandler.QuoteIdentifier(measureBaseField.ColumnAlias) ?? "");
                    fields.Add(new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier(columnAliasComplete),
                        expressionComplete));
                }
            }
        }

        // a[1] is the first hop of each category path. These are the root's left-side join keys
        // toward category data sets, so they must be selected and grouped for the category joins
        // to work.
        List<int> groupFieldIds = AllEdges
            .Where(w => CategoryPaths.Any(a => a[1] == w.RightDataSetId))
            .Select(s => s.LeftFieldId)
            .ToList();

        groupFieldIds.AddRange(FirstNode.Fields
            .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
            .Select(s => s.DataSetFieldId));

        // Only fields of the root data set are kept, each selected under its own quoted alias.
        var dimensionFields = UsedDataSetFields.Where(w => groupFieldIds.Contains(w.Id) &&
            w.DataSetId == FirstNode.DataSetId).Select(s =>
                new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier(s.ColumnAlias),
                    DatabaseHandler.QuoteIdentifier(s.ColumnAlias))).ToArray();
        fields.AddRange(dimensionFields);

        var measureQueryGroupFields = dimensionFields.Select(s => s.Key).ToList();

        // An order field on another data set needs the root's join key for the first edge of its
        // path, selected and grouped. A root order field that is neither a measure nor a group
        // field is selected as "orderField_{id}", matching the name used in
        // ConstructOrderExpressionsAndCtesAsync.
        foreach (var orderField in OrderFields)
        {
            if (orderField.ParentNode.DataSetId != FirstNode.DataSetId)
            {
                List<int> orderPath = PathsBetweenNodes.First(f => f.First() == FirstNode.DataSetId && f.Last() == orderField.ParentNode.DataSetId);
                DataSetGraphEdge edge = AllEdges.First(f => f.LeftDataSetId == orderPath[0] && f.RightDataSetId == orderPath[1]);
                DataSetFieldDTO edgeDataSetField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);

                fields.Add(new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias),
                    DatabaseHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias)));
                measureQueryGroupFields.Add(DatabaseHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias));
            }
            else if (!RootMeasureFieldDataRecords.Any(a => a.DataSetFieldId == orderField.DataSetFieldId) &&
                     !groupFieldIds.Any(a => a == orderField.DataSetFieldId))
            {
                DataConfigAdditional.DataSort.First(f => f.Properties.Id == orderField.DataSetFieldId);
                fields.Add(new KeyValuePair<string, string>(
                    DatabaseHandler.QuoteIdentifier($"orderField_{orderField.DataSetFieldId}"),
                    DatabaseHandler.QuoteIdentifier(orderField.ColumnAlias)));
            }
        }

        // Dimension, join-key and order columns can repeat; the first expression per alias is
        // kept.
        fields = fields.DistinctBy(d => d.Key).ToList();
        measureQueryGroupFields = measureQueryGroupFields.Distinct().ToList();

        var measureQuery = await GetDataSetBaseQueryAsync(dataSet, DataSetQueryParameters, fields.ToDictionary(k => k.Key, v => v.Value));

        // A WHERE part is built only when some field is marked as a filter or an SQL filter is
        // set. The filter part is computed for the root data set along the computed paths.
        if (QueryStructure.SelectMany(s => s.Fields).Where(w => (w.FieldType & FieldType.Filter) == FieldType.Filter).ToArray().Any() || FilterBySqlCode != null)
        {
            string measureQueryWherePart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, FirstNode.DataSetId, PathsBetweenNodes);
            measureQuery.WherePart = measureQueryWherePart;
        }

        bool disableGroupingInDimensionQuery = false;

        if (QueryConstructorOptions != null)
        {
            disableGroupingInDimensionQuery = QueryConstructorOptions.DisableGroupingInDimensionQuery;
        }

        // With no group columns, or when grouping is disabled by the options, the query has no
        // GROUP BY.
        if (measureQueryGroupFields.Count > 0 && !disableGroupingInDimensionQuery)
        {
            measureQuery.GroupByPart = string.Join(", ", measureQueryGroupFields);
        }

        return measureQuery;
    }

    /// <summary>
    /// Walks each category path hop by hop from the measure CTE. Each data set not yet joined gets
    /// a grouped subquery aliased "joinQuery{n}"; an already joined one is reused by alias. For
    /// paths [R, A] and [R, A, B], A is joined once as joinQuery1, and B is joined as joinQuery2 ON
    /// a joinQuery1 column. The final alias of each path is stored in categoryQueryNames under the
    /// category data set id.
    /// </summary>
    private async Task<string> GetFromPartWithJoinedCategoryTablesAsync(
        Dictionary<int, string> categoryQueryNames,
        string measureQueryName,
        string fromPart)
    {
        int joinQueryIndex = 1;
        foreach (List<int> categoryPath in CategoryPaths)
        {
            var leftPartTableName = measureQueryName;
            DataSetGraphNode leftNode = FirstNode;
            for (int i = 0; i < categoryPath.Count - 1; i++)
            {
                // The edge must leave the current node toward the next id; First throws if the
                // path runs against edge direction.
                DataSetGraphEdge edge = leftNode.AdjacentEdges
                    .First(f => f.LeftDataSetId == categoryPath[i] && f.RightDataSetId == categoryPath[i + 1]);

                if (DataSetQueryAliases.ContainsKey(categoryPath[i + 1]))
                {
                    leftPartTableName = DataSetQueryAliases[categoryPath[i + 1]];
                }
                else
                {
                    var rightNode = QueryStructure.First(f => f.DataSetId == categoryPath[i + 1]);
                    var rightPartQuery = await GetRightPartQueryAsync(rightNode);

                    var rightQueryName = $"joinQuery{joinQueryIndex}";
                    DataSetQueryAliases[rightNode.DataSetId] = rightQueryName;

                    string joinExpression = GetJoinExpression(edge, leftPartTableName, rightQueryName, rightPartQuery);

                    fromPart += joinExpression;
                    leftPartTableName = rightQueryName;
                    joinQueryIndex++;
                }

                // Advances to the node at the right end of the edge, whose AdjacentEdges are
                // searched on the next hop.
                leftNode = QueryStructure.First(f => f.DataSetId == edge.RightDataSetId);
            }

            categoryQueryNames[categoryPath.Last()] = leftPartTableName;
        }

        return fromPart;
    }

    /// <summary>
    /// Joins each order data set recorded by ConstructOrderExpressionsAndCtesAsync along its path
    /// from the root. Intermediate data sets not yet joined get grouped subqueries named
    /// "pathToOrderQuery{i + 1}". The last hop joins the order CTE by name.
    /// </summary>
    private async Task<string> GetFromPartWithJoinedOrderTablesAsync(
        List<int> orderDataSetIds,
        Dictionary<int, string> orderCteNames,
        string measureQueryName,
        string fromPart)
    {
        if (orderDataSetIds.Count > 0)
        {
            var leftPartTableName = measureQueryName;
            foreach (var dataSetId in orderDataSetIds)
            {
                var orderPath = PathsBetweenNodes.First(f => f.First() == FirstNode.DataSetId && f.Last() == dataSetId);
                var leftNode = FirstNode;
                for (int i = 0; i < orderPath.Count - 1; i++)
                {
                    DataSetGraphEdge edge = leftNode.AdjacentEdges
                        .First(f => f.LeftDataSetId == orderPath[i] && f.RightDataSetId == orderPath[i + 1]);

                    if (DataSetQueryAliases.ContainsKey(orderPath[i + 1]))
                    {
                        leftPartTableName = DataSetQueryAliases[orderPath[i + 1]];
                    }
                    else
                    {
                        DataSetGraphNode rightNode =
                            QueryStructure.First(f => f.DataSetId == orderPath[i + 1]);
                        string rightPartQuery = await GetRightPartQueryAsync(rightNode);

                        var rightQueryName = string.Empty;
                        // i == Count - 2 means this hop ends at the order data set itself.
                        if (i == orderPath.Count - 2)
                        {
                            rightQueryName = orderCteNames[dataSetId];
                            // An empty subquery makes the JOIN refer to the CTE by name only, for
                            // example " LEFT JOIN  "OrderCte1" ON ...". The CTE alias is not added
                            // to DataSetQueryAliases.
                            rightPartQuery = string.Empty;
                        }
                        else
                        {
                            rightQueryName = $"pathToOrderQuery{i + 1}";
                            DataSetQueryAliases[orderPath[i + 1]] = rightQueryName;
                        }

                        string joinExpression =
                            GetJoinExpression(edge, leftPartTableName, rightQueryName, rightPartQuery);

                        fromPart += joinExpression;
                        leftPartTableName = rightQueryName;
                    }

                    leftNode = QueryStructure.First(f => f.DataSetId == edge.RightDataSetId);
                }
            }
        }

        return fromPart;
    }

    /// <summary>
    /// Selects every field the node needs, under its own alias, and groups by all of them. The
    /// result is a distinct set of rows, returned in parentheses for use as a derived table.
    /// </summary>
    private async Task<string> GetRightPartQueryAsync(DataSetGraphNode rightNode)
    {
        DataSet rightDataSet = UsedDataSets.First(f => f.Id == rightNode.DataSetId);
        var rightPartQueryArguments = rightNode.Fields.Select(s => $"\"{s.ColumnAlias}\"").ToList();
        var rightPartQuery = await GetDataSetBaseQueryAsync(rightDataSet, DataSetQueryParameters, rightPartQueryArguments.ToDictionary(k => k, v => v));
        rightPartQuery.GroupByPart = string.Join(", ", rightPartQueryArguments);
        return $"({rightPartQuery})";
    }

    /// <summary>
    /// Dense relationships become INNER JOIN; all others become LEFT JOIN, so measure rows without
    /// a match are kept. When exactly one side is a string column, the other side is cast to string
    /// so the comparison is between matching types.
    /// </summary>
    private string GetJoinExpression(DataSetGraphEdge edge, string leftPartTableName, string rightQueryName, string rightPartQuery)
    {
        string joinType = edge.ModelRelationshipType == ModelRelationshipType.Dense ? "INNER JOIN" : "LEFT JOIN";
        var leftDataSetField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
        var rightDataSetField = UsedDataSetFields.First(f => f.Id == edge.RightFieldId);
        var leftFieldAlias = leftDataSetField.ColumnAlias;
        var rightFieldAlias = rightDataSetField.ColumnAlias;
        var leftPart = $"\"{leftPartTableName}\".\"{leftFieldAlias}\"";
        var rightPart = $"\"{rightQueryName}\".\"{rightFieldAlias}\"";

        if (leftDataSetField.DataType != DataSetFieldDataType.String && rightDataSetField.DataType == DataSetFieldDataType.String)
        {
            leftPart = DatabaseHandler.ExpressionBuilder.CastToString(leftPart);
        }
        else if (leftDataSetField.DataType == DataSetFieldDataType.String && rightDataSetField.DataType != DataSetFieldDataType.String)
        {
            rightPart = DatabaseHandler.ExpressionBuilder.CastToString(rightPart);
        }

        return $" {joinType} {rightPartQuery} \"{rightQueryName}\" ON {leftPart} = {rightPart}";
    }

    /// <summary>
    /// Builds one ORDER BY expression per order field, in three cases. A joined category data set
    /// is sorted by its join alias. A root field is sorted by its CTE column. Any other data set is
    /// sorted through a per-data-set CTE keyed by the right-hand join field of the last edge on its
    /// path.
    /// </summary>
    private async Task ConstructOrderExpressionsAndCtesAsync(
        Dictionary<int, string> categoryQueryNames,
        List<int> orderDataSetIds,
        Dictionary<int, string> orderCteNames,
        List<string> orderExpressions,
        Dictionary<string, QueryBuilder> cteSubQueries)
    {
        if (OrderFields.Length > 0)
        {
            int cteOrderIndex = 1;
            foreach (DataSetFieldGraphData orderField in OrderFields)
            {
                var orderConfigItem = DataConfigAdditional.DataSort
                    .First(f => f.Properties.Id == orderField.DataSetFieldId);
                // Descending sorts put NULLs last and all others put them first. SortType is
                // written into the SQL by its enum name.
                var sortNulls = orderConfigItem.Properties.SortType == ConfigSortType.Desc ? "LAST" : "FIRST";
                // The category alias is found only after GetFromPartWithJoinedCategoryTablesAsync
                // has run. Without it, the field falls through to the later cases.
                if (CategoryNodes.Any(a => a.DataSetId == orderField.ParentNode.DataSetId) && categoryQueryNames.TryGetValue(orderField.ParentNode.DataSetId, out var categoryQueryName))
                {
                    orderExpressions.Add($"{DatabaseHandler.QuoteIdentifier(categoryQueryName)}.{DatabaseHandler.QuoteIdentifier(orderField.ColumnAlias)} {orderConfigItem.Properties.SortType} NULLS {sortNulls}");
                }
                else if (orderField.ParentNode.DataSetId == FirstNode.DataSetId)
                {
                    // This repeats the groupFieldIds computation in
                    // ConstructPreparingMeasureQueryAsync, and both must stay in step. A root
                    // order field is selected there as "orderField_{id}" only when it is absent
                    // from this set.
                    var dimensionFieldIds = AllEdges
                        .Where(w => CategoryPaths.Any(a => a[1] == w.RightDataSetId))
                        .Select(s => s.LeftFieldId)
                        .ToList();

                    dimensionFieldIds.AddRange(FirstNode.Fields
                            .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                            .Select(s => s.DataSetFieldId)
                    );

                    if (RootMeasureFieldDataRecords.Any(a => a.DataSetFieldId == orderField.DataSetFieldId) ||
                        dimensionFieldIds.Any(a => a == orderField.DataSetFieldId))
                    {
                        // The column is referenced without a table qualifier; it resolves against
                        // the measure CTE, the only source that has it.
                        orderExpressions.Add($"\"{orderField.ColumnAlias}\" {orderConfigItem.Properties.SortType} NULLS {sortNulls}");
                    }
                    else
                    {
                        orderExpressions.Add($"{DatabaseHandler.QuoteIdentifier($"orderField_{orderField.DataSetFieldId}")} {orderConfigItem.Properties.SortType} NULLS {sortNulls}");
                    }
                }
                else
                {
                    // The path has at least two ids here, since the data set differs from the
                    // root. Its last edge gives the join key used to group the order CTE.
                    List<int> orderPath = PathsBetweenNodes.First(f =>
                        f.First() == FirstNode.DataSetId && f.Last() == orderField.ParentNode.DataSetId);
                    int orderDataSetId = orderPath[^1];
                    int previousDataSetId = orderPath[^2];

                    // The first order field of a data set creates its CTE, "OrderCte{n}". Later
                    // fields of the same data set only append their column to that CTE's SELECT
                    // part.
                    if (!orderDataSetIds.Contains(orderField.ParentNode.DataSetId))
                    {
                        DataSetGraphEdge edge = AllEdges.First(f =>
                            f.LeftDataSetId == previousDataSetId && f.RightDataSetId == orderDataSetId);

                        var edgeDataSetField = UsedDataSetFields.First(f => f.Id == edge.RightFieldId);
                        DataSet orderDataSet = UsedDataSets.First(f => f.Id == orderDataSetId);

                        var orderFieldNames = new[]
                        {
                            DatabaseHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias),
                            DatabaseHandler.QuoteIdentifier(orderField.ColumnAlias),
                        };

                        var orderDataSetCteQuery = await GetDataSetBaseQueryAsync(
                            orderDataSet,
                            DataSetQueryParameters,
                            orderFieldNames.ToDictionary(k => k, v => v));

                        // The CTE is grouped by the join key, so the later join adds at most one
                        // row per key value.
                        orderDataSetCteQuery.GroupByPart = DatabaseHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias);
                        var orderDataSetCteName = $"OrderCte{cteOrderIndex}";
                        cteSubQueries.Add(orderDataSetCteName, orderDataSetCteQuery);
                        orderExpressions.Add($"{DatabaseHandler.QuoteIdentifier(orderDataSetCteName)}.{DatabaseHandler.QuoteIdentifier(orderField.ColumnAlias)} {orderConfigItem.Properties.SortType} NULLS {sortNulls}");
                        cteOrderIndex++;
                        orderDataSetIds.Add(orderField.ParentNode.DataSetId);
                        orderCteNames[orderDataSetId] = orderDataSetCteName;
                    }
                    else
                    {
                        string queryPart = $", {DatabaseHandler.QuoteIdentifier(orderField.ColumnAlias)} {"AS"} {DatabaseHandler.QuoteIdentifier(orderField.ColumnAlias)}";
                        cteSubQueries[orderCteNames[orderDataSetId]].SelectPart += queryPart;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the outer SELECT expressions that aggregate the measure CTE columns once more across
    /// the final groups. The column names are rebuilt exactly as
    /// ConstructPreparingMeasureQueryAsync created them.
    /// </summary>
    private void AppendMeasureAliasesToFinalQuery(Dictionary<string, string> finalQueryFieldAliases)
    {
        foreach (var measureBaseField in RootMeasureFieldDataRecords)
        {
            var measureConfigItems = measureBaseField.DataConfigItems.Where(w => w.Type == ConfigValueType.Measure);
            foreach (var configItem in measureConfigItems)
            {
                if (configItem.Properties.FieldIds.Length > 1)
                {
                    if (configItem.Properties.FieldIds[0] != measureBaseField.DataSetFieldId)
                    {
                        continue;
                    }

                    var fieldCountAvg = string.Empty;
                    var fieldSumAvg = string.Empty;
                    var fields = string.Empty;
                    foreach (int fieldId in configItem.Properties.FieldIds)
                    {
                        if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                        {
                            fieldCountAvg += $"Measure_{fieldId}_AVG_COUNT";
                            fieldSumAvg += $"Measure_{fieldId}_AVG_SUM";
                        }
                        else
                        {
                            fields += $"Measure_{fieldId}_{configItem.Properties.Formula}";
                        }
                    }

                    if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                    {
                        // Groups with sums 10 and 20 and counts 2 and 3 give (10 + 20) / (2 + 3) =
                        // 6.
                        finalQueryFieldAliases.TryAdd(configItem.Properties.Title,
                            $"SUM({DatabaseHandler.QuoteIdentifier(fieldSumAvg)})/SUM({DatabaseHandler.QuoteIdentifier(fieldCountAvg)})");
                    }
                    else if (configItem.Properties.Formula.ToUpper().Contains("COUNT"))
                    {
                        // Per-group counts add up, so a COUNT is re-aggregated with SUM.
                        var count = $"SUM(" + DatabaseHandler.QuoteIdentifier(fields) + ")";
                        finalQueryFieldAliases.TryAdd(configItem.Properties.Title, count);
                    }
                    else
                    {
                        // The first of SUM, MIN, MAX or medianExact found in the formula picks the
                        // outer aggregate. If none appears, the title is mapped to an empty
                        // string.
                        string formulaFinal = string.Empty;

                        if (configItem.Properties.Formula.Contains("SUM", StringComparison.OrdinalIgnoreCase))
                        {
                            formulaFinal = $"SUM(" + DatabaseHandler.QuoteIdentifier(fields) + ")";
                        }
                        else if (configItem.Properties.Formula.Contains("MIN", StringComparison.OrdinalIgnoreCase))
                        {
                            formulaFinal = $"MIN(" + DatabaseHandler.QuoteIdentifier(fields) + ")";
                        }
                        else if (configItem.Properties.Formula.Contains("MAX", StringComparison.OrdinalIgnoreCase))
                        {
                            formulaFinal = $"MAX(" + DatabaseHandler.QuoteIdentifier(fields) + ")";
                        }
                        else if (configItem.Properties.Formula.Contains("medianExact", StringComparison.OrdinalIgnoreCase))
                        {
                            formulaFinal = $"medianExact(" + DatabaseHandler.QuoteIdentifier(fields) + ")";
                        }

                        finalQueryFieldAliases.TryAdd(configItem.Properties.Title, formulaFinal);
                    }
                }
                else if (!finalQueryFieldAliases.ContainsKey(configItem.Properties.Title))
                {
                    if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                    {
                        var fieldNameCountAvg = $"Measure_{measureBaseField.DataSetFieldId}_AVG_COUNT";
                        var fieldNameSumAvg = $"Measure_{measureBaseField.DataSetFieldId}_AVG_SUM";
                        finalQueryFieldAliases.TryAdd(configItem.Properties.Title,
                            $"SUM({DatabaseHandler.QuoteIdentifier(fieldNameSumAvg)})/SUM({DatabaseHandler.QuoteIdentifier(fieldNameCountAvg)})");
                    }
                    else
                    {
                        var fieldName = $"Measure_{measureBaseField.DataSetFieldId}_{configItem.Properties.Formula}";
                        if (configItem.Properties.Formula.ToUpper().Contains("COUNT"))
                        {
                            // The whole formula is upper-cased before COUNT is replaced with SUM,
                            // so the placeholder pattern is upper-cased too. The placeholder is
                            // then swapped for the CTE column that holds the per-group count.
                            var formulaFinal = configItem.Properties.Formula.ToUpper().Replace("COUNT", "SUM").Replace(
                                NamingHelper.GetFieldIdInFormulaPattern(measureBaseField.DataSetFieldId).ToUpper(),
                                DatabaseHandler.QuoteIdentifier(fieldName) ?? "");
                            finalQueryFieldAliases.TryAdd(configItem.Properties.Title, formulaFinal);
                        }
                        else
                        {
                            // The formula's own aggregate, such as SUM, MIN or MAX, is applied
                            // again to the per-group CTE column. This gives the same result as
                            // aggregating the raw values.
                            var formulaFinal = configItem.Properties.Formula.Replace(
                                NamingHelper.GetFieldIdInFormulaPattern(measureBaseField.DataSetFieldId),
                                DatabaseHandler.QuoteIdentifier(fieldName) ?? "");
                            finalQueryFieldAliases.TryAdd(configItem.Properties.Title, formulaFinal);
                        }
                    }
                }
            }
        }
    }
}

/*
 * Builds an SQL query for a dashboard item whose measures all sit on one root data set. The
 * measures are pre-aggregated in a CTE on that root table, and category and sort data sets are
 * then joined onto it. PrepareDataAndCheckApplicabilityAsync must run first. It returns false when
 * this strategy does not fit, and otherwise fills the shared state: root node, shortest paths from
 * the root, category nodes and paths, order fields, root measure records and a fresh alias map.
 * ConstructCommonQueryAsync then uses that state to build the measure CTE, append joins along
 * category paths and then order paths, and wrap everything in a final SELECT. That SELECT
 * re-aggregates the partial measure columns, adds GROUP BY (GROUPING SETS for pivot tables), ORDER
 * BY and limit/offset. The category and order join passes share DataSetQueryAliases, so a data set
 * already joined by one pass is reused by the other instead of being joined again.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.QueryConstructors.Implementation;

/// <summary>
/// Query constructor for model-mode items, where fields come from several related data sets and
/// every measure field belongs to the data set chosen as the root.
/// </summary>
public sealed class RootMeasureQueryConstructor : AbstractCascadeFilterQueryConstructor
{
    /// <summary>
    /// Read only by GetPagerOffset when the final limit/offset is applied.
    /// </summary>
    private DashboardItemViewOptionsViewModel Options { get; }
    
    /// <summary>
    /// Row limit passed to AddLimitOffset and to the pager offset calculation; null leaves the
    /// limit to those helpers.
    /// </summary>
    private int? Limit { get; }
    
    /// <summary>
    /// When non-empty, it is appended to the measure CTE name, so "x" gives "PreparingMeasure_x";
    /// empty or null keeps "PreparingMeasure".
    /// </summary>
    private string CteAlias { get; }
    
    public RootMeasureQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
    {
        Options = queryConstructorData.Options;
        Limit = queryConstructorData.Limit;
        CteAlias = queryConstructorData.CteAlias;
    }

    /// <summary>
    /// Set to Model when the referenced fields span two or more data sets; Table makes this
    /// constructor reject the item.
    /// </summary>
    private QueryConstructionMode QueryConstructionMode { get; set; }
    
    /// <summary>
    /// Every field in the query structure that carries the Order flag, whichever data set it
    /// belongs to.
    /// </summary>
    private DataSetFieldGraphData[] OrderFields { get; set; }
    
    /// <summary>
    /// Nodes holding at least one Dimension field; the root itself qualifies when it has
    /// dimensions.
    /// </summary>
    private DataSetGraphNode[] CategoryNodes { get; set; }
    
    /// <summary>
    /// Deferred LINQ query over PathsBetweenNodes, re-evaluated on each enumeration. It keeps the
    /// root-started paths that end at a category node, in the shortest-first order of
    /// PathsBetweenNodes.
    /// </summary>
    private IEnumerable<List<int>> CategoryPaths { get; set; }
    
    /// <summary>
    /// Measure-flagged fields of the root node. Their formula config items produce the partial
    /// aggregate columns of the measure CTE.
    /// </summary>
    private DataSetFieldGraphData[] RootMeasureFieldDataRecords { get; set; }
    
    /// <summary>
    /// Maps a data set id to the alias under which it is already joined in the FROM part. It is
    /// reset in preparation and filled by both join builders.
    /// </summary>
    private Dictionary<int, string> DataSetQueryAliases { get; set; }
    
    /// <summary>
    /// Shortest path from the root to each other used data set, with unreachable ones dropped,
    /// sorted by length ascending.
    /// </summary>
    private List<List<int>> PathsBetweenNodes { get; set; }
    
    /// <summary>
    /// Root node of the query structure; every path, join and the measure CTE start from it.
    /// </summary>
    private DataSetGraphNode FirstNode { get; set; }
    
    /// <summary>
    /// Checks run in a fixed order. Cheap config checks reject first, then data sets and
    /// relationships are resolved, then the root is chosen, and finally structural checks reject.
    /// State is only fully assigned when true is returned.
    /// </summary>
    public override async Task<bool> PrepareDataAndCheckApplicabilityAsync()
    {
        // The strategy supports at most one SQL filter field.
        if (FilterBySqlCode?.Fields is { Count: > 1 })
        {
            return false;
        }

        // The single SQL filter field, if present, is added so its data set counts toward the mode
        // decision and toward the relationship paths.
        List<int> fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional, true);
        
        if (FilterBySqlCode?.Fields is { Count: 1 })
        {
            fieldIds.Add(FilterBySqlCode.Fields.First().Id);
        }
        
        // Deferred query over ApplicationDataContainer.DataSetFields, re-run each time it is
        // enumerated below.
        var relatedDataSetFields = ApplicationDataContainer.DataSetFields.Where(w => fieldIds.Contains(w.Id));

        // For example, fields from data sets 3 and 8 give Model; fields all from data set 3 give
        // Table, which is rejected below.
        QueryConstructionMode = relatedDataSetFields
                                .Select(s => s.DataSetId)
                                .Distinct()
                                .Count() > 1
                                    ? QueryConstructionMode.Model
                                    : QueryConstructionMode.Table;

        var getValueConfigs = GetValueConfigKeys();
        GetValueConfigs();

        var groupTypeValues = GetGroupDataTypes();

        // Config keys whose data this constructor can handle. Any config with entries under a key
        // outside this list makes the item inapplicable.
        var allowedDataTypes = new List<string>();
        
        allowedDataTypes.AddRange(groupTypeValues);
        allowedDataTypes.AddRange(getValueConfigs);

        DataConfig[] categoryConfigs = GetCategoryConfigs();

        bool isAnyItemSqlMode = DataConfigs
            .GetFormulas(DataConfigAdditional)
            .Any(a => a.Properties.IsSqlMode == true);

        // Rejects single-table items, unsupported config keys, a top setting that merges the rest
        // into "other", any formula in SQL mode, and distinct expressions combined with category
        // configs.
        if (
            QueryConstructionMode == QueryConstructionMode.Table 
            || DataConfigs.Any(a => a.Value.Data.Count > 0 && !allowedDataTypes.Contains(a.Key))
            || DataConfigAdditional?.DataTop?.Properties?.MergeOther == true
            || isAnyItemSqlMode
            || (DataConfigs.SelectMany(s => s
                    .Value.Data
                    .SelectMany(select => select.Properties.FormulaExpressionPropertiesList))
                            .Any(a => a is IDistinctExpression)
                && categoryConfigs.Length != 0)
        )
        {
            return false;
        }

        // Adjacency of data sets built from model relationships, used for every shortest-path
        // lookup below.
        var adjacencyDictionary = ApplicationDataContainer.ModelRelationships.GetDataSetsAdjacencyDictionary();

        List<int> relatedDataSetIds = relatedDataSetFields
            .Select(x => x.DataSetId)
            .Distinct()
            .ToList();

        // Pairs every id with every other id by index, in both orders. For example, ids [1,2,3]
        // give (1,2),(1,3),(2,1),(2,3),(3,1),(3,2), and a shortest path is computed for each of
        // the six.
        var allPaths = relatedDataSetIds
            .SelectMany((v, i) => relatedDataSetIds.Where((_, index) => index != i),
                (a, v) => Tuple.Create(a, v))
            .ToArray()
            .Select(pair => GetShortestPath(adjacencyDictionary, pair.Item1, pair.Item2))
            .ToList();

        var pathRelationships = new List<ModelRelationshipDTO>();

        // For each consecutive pair on a path, finds a relationship in either direction. The
        // join-key fields of that relationship must be loaded, even if no chart config references
        // them.
        foreach (var path in allPaths)
        {
            // A path of n data sets has n-1 hops, so an empty or one-element path adds nothing.
            for (int i = 0; i < path.Count - 1; i++)
            {
                var rel = ApplicationDataContainer.ModelRelationships
                    .FirstOrDefault(rel => rel.LeftFieldDataSetId == path[i] && rel.RightFieldDataSetId == path[i + 1]
                                                                             || rel.LeftFieldDataSetId == path[i + 1] && rel.RightFieldDataSetId == path[i]);

                if (rel != default(ModelRelationshipDTO))
                {
                    pathRelationships.Add(rel);
                }
            }
        }

        var usedPathFieldIds = pathRelationships
            .Select(s => s.LeftFieldId)
            .ToList();

        usedPathFieldIds.AddRange(pathRelationships.Select(s => s.RightFieldId));

        // Used fields are the referenced fields, the relationship join keys and the SQL filter
        // fields, de-duplicated by id so each appears once.
        UsedDataSetFields = new List<DataSetFieldDTO>();

        UsedDataSetFields.AddRange(relatedDataSetFields);
        UsedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields.Where(x => usedPathFieldIds.Contains(x.Id)));
        AddSqlFilterFieldsToUsedDataSetFields();

        UsedDataSetFields = UsedDataSetFields
            .DistinctBy(x => x.Id)
            .ToList();

        // Loads the data set rows for every data set any used field belongs to, read-only.
        UsedDataSets = await DatabaseContext
            .DataSets
            .Where(x => UsedDataSetFields.Select(y => y.DataSetId).Distinct().Contains(x.Id))
            .AsNoTracking()
            .ToListAsync(CancellationToken);

        // Unlike relatedDataSetIds, these ids include intermediate data sets that are reached only
        // through join-key fields.
        var relatedTableIds = UsedDataSetFields
            .Select( x => x.DataSetId)
            .Distinct()
            .ToList();

        // Each node of the query structure carries its data set's fields with their
        // Dimension/Measure/Order/Filter flags and its adjacent edges.
        QueryStructure = GetModelQueryStructure(ApplicationDataContainer.ModelRelationships);

        AllEdges = QueryStructure.SelectMany(s => s.AdjacentEdges);

        var allQueryStructureFields = QueryStructure.SelectMany(s => s.Fields);

        // When true, the root is taken from the fields themselves rather than from the edge
        // directions, and the left-connectivity check is skipped.
        bool dimensionAbsences = false;

        // Case one: exactly one dimension and no measure. It applies only if no order field lives
        // on a data set other than the dimension's.
        if (allQueryStructureFields.Count(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension) == 1)
        {
            if (allQueryStructureFields.Count(w => (w.FieldType & FieldType.Measure) == FieldType.Measure) == 0)
            {
                var categoryField = allQueryStructureFields.First(f =>
                    (f.FieldType & FieldType.Dimension) == FieldType.Dimension);

                dimensionAbsences = allQueryStructureFields.Count(w => (w.FieldType & FieldType.Order) == FieldType.Order
                                                                       && w.ParentNode.DataSetId !=
                                                                       categoryField.ParentNode.DataSetId) == 0;
            }
        }

        // Case two: exactly one distinct expression and no category configs. It applies only if
        // there is no dimension or order field at all.
        if (
            DataConfigs
                .SelectMany(s => s.Value.Data.SelectMany(select => select.Properties.FormulaExpressionPropertiesList))
                .Count(c => c is IDistinctExpression) == 1
            && categoryConfigs.Length == 0
        )
        {
            var measureFieldId = DataConfigs
                .SelectMany(s => s.Value.Data)
                .SelectMany(s => s.Properties.FieldIds)
                .First();

            var measureField = allQueryStructureFields
                .First(f => f.DataSetFieldId == measureFieldId);
            
            dimensionAbsences = allQueryStructureFields.Count(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension
                                                                   || (w.FieldType & FieldType.Order) == FieldType.Order) == 0;
        }

        // Root candidates are data sets that are the left side of at least one edge and are never
        // the right side of an edge other than one-to-one.
        var rootNodeTableIntersectionList = relatedTableIds
            .Where(x => AllEdges.Any(a => a.LeftDataSetId == x) 
                        && !AllEdges.Any(a => a.RightDataSetId == x && a.ModelRelationshipType is not ModelRelationshipType.OneToOne))
            .ToArray();

        int rootDataSetId;

        // Root choice, in order: the field-derived node; then the first candidate holding a
        // directly referenced field; then any candidate; otherwise the item is rejected.
        if (dimensionAbsences)
        {
            // Takes the first dimension-or-measure field's data set. In case two there are no
            // dimensions, so this is the measure's data set.
            rootDataSetId = allQueryStructureFields
                .First(f => (f.FieldType & FieldType.Dimension) == FieldType.Dimension
                            || (f.FieldType & FieldType.Measure) == FieldType.Measure)
                .ParentNode.DataSetId;
        }
        else if (rootNodeTableIntersectionList.Any(a => relatedDataSetFields.Any(r => r.DataSetId == a)))
        {
            rootDataSetId = rootNodeTableIntersectionList
                .First(f => relatedDataSetFields.Any(r => r.DataSetId == f));
        }
        else if (rootNodeTableIntersectionList.Any())
        {
            rootDataSetId = rootNodeTableIntersectionList.First();
        }
        else
        {
            return false;
        }

        // Sorting shortest first matters for the join builders. With paths [R,A] and [R,A,B], A is
        // joined and aliased while walking the first path, and the second path reuses that alias.
        PathsBetweenNodes = relatedTableIds
            .Where(id => !Equals(id, rootDataSetId))
            .Select(id => GetShortestPath(adjacencyDictionary, rootDataSetId, id))
            .Where(path => path.Any())
            .OrderBy(path => path.Count)
            .ToList();
        
        // Data sets lying on at least one path from the root. Used fields from any other data set
        // are dropped next.
        var allCategoryFieldParentNodeIds = PathsBetweenNodes
            .SelectMany(x => x)
            .Distinct()
            .ToList();
        
        UsedDataSetFields = UsedDataSetFields
            .Where(w => allCategoryFieldParentNodeIds.Contains(w.DataSetId))
            .ToList();
        
        // First requires the chosen root to be present in the query structure.
        FirstNode = QueryStructure.First(f => Equals(f.DataSetId, rootDataSetId));
        
        var rootMeasureFields = QueryStructure
            .SelectMany(s => s.Fields)
            .Where(w => (w.FieldType & FieldType.Measure) == FieldType.Measure)
            .ToArray();

        // Rejects when measures exist but the root holds none of them or not all of them. Outside
        // the field-derived case, it also rejects when a referenced data set cannot be reached
        // from the root by following edges from left to right.
        if (
            (rootMeasureFields.Length != 0
              && (FirstNode.Fields.All(a => !((a.FieldType & FieldType.Measure) == FieldType.Measure))
                  || !rootMeasureFields.All(FirstNode.Fields.Contains)))
              || (!dimensionAbsences && !CheckFieldsLeftConnectivity(relatedDataSetFields))
        )
        {
            return false;
        }

        OrderFields = QueryStructure
            .SelectMany(s => s.Fields)
            .Where(w => (w.FieldType & FieldType.Order) == FieldType.Order)
            .ToArray();
        
        CategoryNodes = QueryStructure
            .Where(w => w.Fields.Any(a => (a.FieldType & FieldType.Dimension) == FieldType.Dimension))
            .Distinct()
            .ToArray();

        // Kept deferred, so it always reflects the current PathsBetweenNodes and CategoryNodes.
        CategoryPaths = PathsBetweenNodes.Where(w => w.First() == FirstNode.DataSetId
                                                     && CategoryNodes.Any(a => a.DataSetId == w.Last()));
        
        // Loads the "QueryString" parameters of the data sets on the paths; every base query built
        // later receives this array.
        DataSetQueryParameters = await DatabaseContext
            .DataSetParameters
            .Where(w => w.Name == "QueryString" 
                        && allCategoryFieldParentNodeIds.Contains(w.EtlTableId))
            .ToArrayAsync(CancellationToken);

        RootMeasureFieldDataRecords = FirstNode.Fields
                                          .Where(w => (w.FieldType & FieldType.Measure) == FieldType.Measure)
                                          .ToArray();

        // Cleared on every preparation so aliases from a previous construction are not reused.
        DataSetQueryAliases = new Dictionary<int, string>();

        return true;
    }

    /// <summary>
    /// Walks, for every referenced field outside the root, the stored path from the root to its
    /// data set. At each hop it requires an edge from the current node whose right side is the next
    /// data set, and returns false at the first hop without one.
    /// </summary>
    private bool CheckFieldsLeftConnectivity(IEnumerable<DataSetFieldDTO> relatedDataSetFields)
    {
        foreach (var node in relatedDataSetFields.Where(w => w.DataSetId != FirstNode.DataSetId))
        {
            // First requires a path from the root to this data set to be present in
            // PathsBetweenNodes.
            var path = PathsBetweenNodes
                .First(f => f.First() == FirstNode.DataSetId && f.Last() == node.DataSetId);

            var currentNode = FirstNode;

            // Starts at 1 because path[0] is the root, which is already the current node.
            for (int i = 1; i < path.Count; i++)
            {
                var edgeToNextNode = currentNode.AdjacentEdges
                    .FirstOrDefault(f => f.RightDataSetId == path[i]);

                if (edgeToNextNode == null)
                {
                    return false;
                }

                currentNode = QueryStructure
                    .First(f => f.DataSetId == edgeToNextNode.RightDataSetId);
            }
        }

        return true;
    }
    
    /// <summary>
    /// Steps must stay in this order. The measure CTE is built first; category joins fill
    /// DataSetQueryAliases and categoryQueryNames; order CTEs use categoryQueryNames; and order
    /// joins reuse the aliases both earlier steps registered.
    /// </summary>
    public override async Task<QueryBuilder> ConstructCommonQueryAsync()
    {
        var preparingMeasureQuery = await ConstructPreparingMeasureQueryAsync();

        // With CteAlias "a1" the CTE is "PreparingMeasure_a1", and the FROM part starts as the
        // quoted name "\"PreparingMeasure_a1\"".
        string measureQueryName = string.IsNullOrEmpty(CteAlias)
                                      ? "PreparingMeasure"
                                      : "PreparingMeasure_" + CteAlias;
        
        var cteSubQueries = new Dictionary<string, QueryBuilder>
        {
            [measureQueryName] = preparingMeasureQuery
        };

        string fromPart = "\"" + measureQueryName + "\"";
        
        // Category data set id mapped to the alias whose columns hold its dimension values; filled
        // by the category join pass.
        var categoryQueryNames = new Dictionary<int, string>();

        fromPart = await GetFromPartWithJoinedCategoryTablesAsync(categoryQueryNames, measureQueryName, fromPart);

        var orderExpressions = new List<string>();
        var orderDataSetIds = new List<int>();
        var orderCteNames = new Dictionary<int, string>();
        
        // This may add OrderCteN entries to cteSubQueries and fills orderDataSetIds and
        // orderCteNames, which the order join pass below needs.
        await ConstructOrderExpressionsAndCtesAsync(categoryQueryNames,
            orderDataSetIds,
            orderCteNames,
            orderExpressions,
            cteSubQueries);

        fromPart = await GetFromPartWithJoinedOrderTablesAsync(orderDataSetIds, orderCteNames, measureQueryName, fromPart);
        
        var finalQueryFieldAliases = new Dictionary<string, string>();
        
        // A constant COUNT(NULL) column is added under a fixed alias when the graph type and
        // database type require it.
        if (GraphTypeHandlerHelper.NeedDummyField(UsedGraphType, DatabaseQueryHandler.Type))
        {
            finalQueryFieldAliases.TryAdd("dummy_field__6c7e9265", $"COUNT(NULL)");
        }

        // Measures are inserted before dimensions. TryAdd keeps the first entry for a title, so a
        // dimension whose title matches a measure is not selected, although it is still grouped.
        AppendMeasureAliasesToFinalQuery(finalQueryFieldAliases);

        var dimensionFields = CategoryNodes
            .SelectMany(s => s.Fields)
            .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
            .ToArray();
        
        var queryGroupFields = new List<string>();

        // Each field-type config item of a dimension becomes one select column and one group
        // expression.
        foreach (var dimensionField in dimensionFields)
        {
            foreach (
                var configItem in dimensionField.DataConfigItems
                .Where(w => w.Type is ConfigValueType.field)
                )
            {
                // A dimension on a joined category data set is read from that join's alias. A root
                // dimension is read from the measure CTE, which selected it as a group key.
                string dimensionQueryString = categoryQueryNames.TryGetValue(dimensionField.ParentNode.DataSetId, out string joinedDataSetCteName)
                                                  ? $"\"{joinedDataSetCteName}\".\"{dimensionField.ColumnAlias}\""
                                                  : $"\"{measureQueryName}\".\"{dimensionField.ColumnAlias}\"";

                // Pivot tables pass the category through GetSelectElementForPivotTableCategory
                // unless the item opts out. The unwrapped expression is still used for plain
                // grouping.
                string selectElementForDimension =
                    UsedGraphType is GraphType.pivot_table &&
                    !configItem.Properties.SkipPivotTableCategoryStringCast
                    ? ExpressionBuilder.GetSelectElementForPivotTableCategory(dimensionQueryString)
                    : dimensionQueryString;
                
                finalQueryFieldAliases.TryAdd(configItem.Properties.Title, selectElementForDimension);
                
                queryGroupFields.Add(dimensionQueryString);
            }
        }

        var finalQuery = new QueryBuilder(DatabaseQueryHandler)
        {
            FromPart = fromPart
        };
        
        finalQuery.AddSelectElements(finalQueryFieldAliases);
        
        // Registers the measure CTE and any OrderCteN queries built above as CTEs of the final
        // query.
        foreach (var cteSubQuery in cteSubQueries)
        {
            finalQuery.AddCte(cteSubQuery.Key, cteSubQuery.Value);
        }
        
        // Without dimensions no GROUP BY is added, so the measures aggregate over the whole
        // measure CTE.
        if (queryGroupFields.Count > 0)
        {
            string groupByElement;

            // Pivot grouping uses the "columns" and "rows" configs, which must both exist.
            // "aggr_pivot_groupings" is optional and treated as empty when absent.
            if (UsedGraphType is GraphType.pivot_table)
            {
                var columnFieldIds = DataConfigs["columns"].Data.Select(s => s.Properties.Id).ToList();
                var rowFieldIds = DataConfigs["rows"].Data.Select(s => s.Properties.Id).ToList();
                var aggrPivotGroupingIds = DataConfigs.ContainsKey("aggr_pivot_groupings")
                    ? DataConfigs["aggr_pivot_groupings"].Data.Select(s => s.Properties.Id).ToList()
                    : [];

                // Field id mapped to title for each pivot area; titles are the keys of
                // finalQueryFieldAliases.
                var columnFields = DataConfigs["columns"]
                    .Data
                    .ToDictionary(item => item.Properties.Id, item => item.Properties.Title);
                
                var rowFields = DataConfigs["rows"]
                    .Data
                    .ToDictionary(item => item.Properties.Id, item => item.Properties.Title);
                
                var aggrPivotGroupingFields = DataConfigs.ContainsKey("aggr_pivot_groupings")
                    ? DataConfigs["aggr_pivot_groupings"]
                        .Data
                        .ToDictionary(item => item.Properties.Id, item => item.Properties.Title)
                    : [];
            
                // Field ids present in the used fields are turned into titles, ordered by their
                // position in the config, so grouping elements follow the order the user
                // configured.
                var tableColumnNames = UsedDataSetFields
                    .Where(field => columnFields.ContainsKey(field.Id))
                    .OrderBy(field => columnFieldIds.IndexOf(field.Id))
                    .Select(field => columnFields[field.Id])
                    .ToList();
            
                var tableRowNames = UsedDataSetFields
                    .Where(field => rowFields.ContainsKey(field.Id))
                    .OrderBy(field => rowFieldIds.IndexOf(field.Id))
                    .Select(field => rowFields[field.Id])
                    .ToList();
                
                var aggrPivotGroupingNames = UsedDataSetFields
                    .Where(field => aggrPivotGroupingFields.ContainsKey(field.Id))
                    .OrderBy(field => aggrPivotGroupingIds.IndexOf(field.Id))
                    .Select(field => aggrPivotGroupingFields[field.Id])
                    .ToList();
                
                // Looks up select expressions by title. Grouping sets therefore contain the select
                // elements, including any pivot string cast, rather than the raw group
                // expressions.
                var columnFieldItems = finalQueryFieldAliases
                    .Where(kvp => tableColumnNames.Contains(kvp.Key))
                    .OrderBy(kvp => tableColumnNames.IndexOf(kvp.Key))
                    .Select(kvp => kvp.Value)
                    .ToList();
                
                var rowFieldItems = finalQueryFieldAliases
                    .Where(kvp => tableRowNames.Contains(kvp.Key))
                    .OrderBy(kvp => tableRowNames.IndexOf(kvp.Key))
                    .Select(kvp => kvp.Value)
                    .ToList();
                
                var aggrPivotGroupingFieldItems = finalQueryFieldAliases
                    .Where(kvp => aggrPivotGroupingNames.Contains(kvp.Key))
                    .OrderBy(kvp => aggrPivotGroupingNames.IndexOf(kvp.Key))
                    .Select(kvp => kvp.Value)
                    .ToList();

                
                // For example, combinations [[a,b],[a],[]] produce " GROUP BY GROUPING SETS ((a,
                // b), (a), ())".
                List<List<string>> groupingCombinations = DatabaseQueryHandler.GetPivotTableGroupingCombinations(
                    columnFieldItems,
                    rowFieldItems,
                    aggrPivotGroupingFieldItems
                );

                var groupingSets = new List<string>();

                foreach (var group in groupingCombinations)
                {
                    groupingSets.Add($"({string.Join(", ", group)})");
                }

                groupByElement =
                    $" GROUP BY GROUPING SETS ({string.Join(", ", groupingSets)})";
            }
            else
            {
                // For other graph types, all dimension expressions are grouped together, for
                // example " GROUP BY \"joinQuery1\".\"name\", \"PreparingMeasure\".\"region\"".
                groupByElement = " GROUP BY " + string.Join(", ", queryGroupFields);
            }
            
            finalQuery.GroupByPart = groupByElement;
        }

        // Sort expressions come from ConstructOrderExpressionsAndCtesAsync and may point at
        // category aliases, OrderCteN names or measure CTE columns.
        if (orderExpressions.Count > 0)
        {
            finalQuery.OrderByPart = string.Join(", ", orderExpressions);
        }
        
        // The pager offset is derived from the limit and the view options and applied together
        // with the limit.
        int? pagerOffset = GetPagerOffset(Limit, Options);
        
        finalQuery.AddLimitOffset(Limit, pagerOffset);
        
        return finalQuery;
    }
    
    /// <summary>
    /// Builds the root-table query that selects partial aggregates for each measure formula plus
    /// the keys needed later: the first-hop join keys to category tables, the root dimensions, the
    /// first-hop join keys to order tables and extra root sort columns. It then groups by those
    /// keys. Column aliases produced here must match the ones AppendMeasureAliasesToFinalQuery
    /// reads exactly.
    /// </summary>
    private async Task<QueryBuilder> ConstructPreparingMeasureQueryAsync()
    {
        var measureDataSetParameters = new List<KeyValuePair<string, string>>();

        // The root data set row must be among the loaded UsedDataSets.
        var dataSet = UsedDataSets.First(f => f.Id == FirstNode.DataSetId);

        foreach (var rootMeasureFieldRecord in RootMeasureFieldDataRecords)
        {
            // Only formula config items produce measure columns.
            foreach (var configItem in rootMeasureFieldRecord.DataConfigItems.Where(x => x.Type is ConfigValueType.formula))
            {
                // Formulas refer to fields through NamingHelper placeholders, which are replaced
                // by the quoted column alias of the field.
                string rightPart = configItem.Properties.Formula;
                
                // A formula over several fields is emitted once, while handling the record of its
                // first field id. Records of the other ids in the same formula skip it.
                if (configItem.Properties.FieldIds.Length > 1)
                {
                    if (configItem.Properties.FieldIds[0] == rootMeasureFieldRecord.DataSetFieldId)
                    {
                        string sumFormula = rightPart,
                            countFormula = rightPart,
                            allFormula = rightPart;

                        string sumColAlias = string.Empty,
                            countColAlias= string.Empty,
                            allColAlias = string.Empty;
                        
                        // Aliases concatenate one fragment per field. With fields [5,7] and an AVG
                        // formula, the sum alias becomes "Measure_5_AVG_SUMMeasure_7_AVG_SUM".
                        foreach (var fieldId in configItem.Properties.FieldIds)
                        {
                            // Every field id of the formula must be a root measure record; First
                            // requires it.
                            var measureFieldDataRecord = RootMeasureFieldDataRecords
                                .First(f => f.DataSetFieldId == fieldId);

                            if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                            {
                                sumColAlias += $"Measure_{fieldId}_AVG_SUM";
                                
                                // The case-insensitive regex turns AVG into SUM here and into
                                // COUNT below, and each field placeholder is replaced within the
                                // same formula string.
                                sumFormula =
                                    Regex.Replace(sumFormula, "AVG", "SUM",
                                            RegexOptions.IgnoreCase)
                                        .Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                            DatabaseQueryHandler.QuoteIdentifier(measureFieldDataRecord.ColumnAlias));
                                
                                countColAlias += $"Measure_{fieldId}_AVG_COUNT";
                                
                                countFormula =
                                    Regex.Replace(countFormula, "AVG", "COUNT",
                                            RegexOptions.IgnoreCase)
                                        .Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                            DatabaseQueryHandler.QuoteIdentifier(measureFieldDataRecord.ColumnAlias));
                            }
                            else
                            {
                                // Non-AVG aliases embed the formula text itself, so the final
                                // query rebuilds the same alias from the same text.
                                allColAlias += $"Measure_{fieldId}_{configItem.Properties.Formula}";
                                
                                allFormula =
                                    allFormula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                        DatabaseQueryHandler.QuoteIdentifier(measureFieldDataRecord.ColumnAlias));
                            }
                        }

                        // An AVG formula yields two columns, a partial sum and a partial count.
                        // Any other formula yields one column.
                        if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                        {
                            measureDataSetParameters.Add(new KeyValuePair<string, string>(
                                DatabaseQueryHandler.QuoteIdentifier(sumColAlias), sumFormula));
                            
                            measureDataSetParameters.Add(new KeyValuePair<string, string>(
                                DatabaseQueryHandler.QuoteIdentifier(countColAlias), countFormula));
                        }
                        else
                        {
                            measureDataSetParameters.Add(new KeyValuePair<string, string>(
                                DatabaseQueryHandler.QuoteIdentifier(allColAlias), allFormula));
                        }
                    }
                }
                else
                {
                    // AVG is split into SUM and COUNT so the final query can compute
                    // SUM(sum)/SUM(count) across grouped rows instead of averaging averages.
                    if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                    {
                        string sumColAlias = $"Measure_{rootMeasureFieldRecord.DataSetFieldId}_AVG_SUM";
                        
                        // The SUM variant uppercases the formula and the placeholder pattern
                        // before replacing, so both replacements match regardless of case. The
                        // COUNT variant below replaces "AVG" as written.
                        string sumFormula = configItem.Properties.Formula
                            .ToUpper()
                            .Replace("AVG", "SUM")
                            .Replace(NamingHelper.GetFieldIdInFormulaPattern(rootMeasureFieldRecord.DataSetFieldId).ToUpper(),
                                DatabaseQueryHandler.QuoteIdentifier(rootMeasureFieldRecord.ColumnAlias));
                        
                        measureDataSetParameters.Add(new KeyValuePair<string, string>(
                            DatabaseQueryHandler.QuoteIdentifier(sumColAlias), sumFormula));
                        
                        string countColAlias = $"Measure_{rootMeasureFieldRecord.DataSetFieldId}_AVG_COUNT";
                        
                        string countFormula = configItem.Properties.Formula
                            .Replace("AVG", "COUNT")
                            .Replace(NamingHelper.GetFieldIdInFormulaPattern(rootMeasureFieldRecord.DataSetFieldId),
                                DatabaseQueryHandler.QuoteIdentifier(rootMeasureFieldRecord.ColumnAlias));
                        
                        measureDataSetParameters.Add(new KeyValuePair<string, string>(
                            DatabaseQueryHandler.QuoteIdentifier(countColAlias), countFormula));
                    }
                    else
                    {
                        // For example, field 5 with formula F gives alias "Measure_5_F", and F's
                        // placeholder is replaced by the field's quoted column.
                        string colAlias = $"Measure_{rootMeasureFieldRecord.DataSetFieldId}_{configItem.Properties.Formula}";
                        
                        string formula = configItem.Properties.Formula
                            .Replace(NamingHelper.GetFieldIdInFormulaPattern(rootMeasureFieldRecord.DataSetFieldId),
                                    DatabaseQueryHandler.QuoteIdentifier(rootMeasureFieldRecord.ColumnAlias));
                        
                        measureDataSetParameters.Add(new KeyValuePair<string, string>(
                            DatabaseQueryHandler.QuoteIdentifier(colAlias), formula));
                    }
                }
            }
        }
        
        // Group keys are the left field of every edge leading into the second data set of any
        // category path, which is the first hop away from the root. The root's own dimension
        // fields are added to them.
        var groupFieldIds = AllEdges
            .Where(w => CategoryPaths.Any(a => (a[1] == w.RightDataSetId)))
            .Select(s => s.LeftFieldId)
            .ToList();

        groupFieldIds.AddRange(FirstNode
            .Fields
            .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
            .Select(s => s.DataSetFieldId));

        // Only keys on the root data set can be selected here; each is selected under its own
        // quoted alias.
        var groupFieldDataRecords = UsedDataSetFields
            .Where(w => groupFieldIds.Contains(w.Id))
            .Where(w => w.DataSetId == FirstNode.DataSetId)
            .Select(s => new KeyValuePair<string, string>(DatabaseQueryHandler.QuoteIdentifier(s.ColumnAlias), DatabaseQueryHandler.QuoteIdentifier(s.ColumnAlias)))
            .ToArray();
        
        measureDataSetParameters.AddRange(groupFieldDataRecords);

        var measureQueryGroupFields = groupFieldDataRecords.Select(s => s.Key).ToList();
        
        // Order fields need columns in the measure CTE so the final query can sort or join on
        // them.
        foreach (var orderField in OrderFields)
        {
            // For a sort field on another data set, the join key of the first hop toward that data
            // set is selected and grouped, so the order path can be joined later.
            if (orderField.ParentNode.DataSetId != FirstNode.DataSetId)
            {
                var orderPath = PathsBetweenNodes.First(f => 
                    f.First() == FirstNode.DataSetId && f.Last() == orderField.ParentNode.DataSetId);
                
                var edge = AllEdges.First(f => f.LeftDataSetId == orderPath[0] && f.RightDataSetId == orderPath[1]);
                
                var edgeDataSetField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);

                measureDataSetParameters.Add(new KeyValuePair<string, string>(DatabaseQueryHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias),
                    DatabaseQueryHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias)));
                
                measureQueryGroupFields.Add(DatabaseQueryHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias));
            }
            else if (!RootMeasureFieldDataRecords.Any(a => a.DataSetFieldId == orderField.DataSetFieldId)
                     && !groupFieldIds.Any(a => a == orderField.DataSetFieldId))
            {
                var orderConfigItem = DataConfigAdditional.DataSort
                    .First(f => f.Properties.Id == orderField.DataSetFieldId);
                
                measureDataSetParameters.Add(new KeyValuePair<string, string>(
                    DatabaseQueryHandler.QuoteIdentifier($"orderField_{orderField.DataSetFieldId}"), DatabaseQueryHandler.QuoteIdentifier(orderField.ColumnAlias)));
            }
        }

        // Removes duplicate select aliases, keeping the first, since keys can be added by several
        // rules above.
        measureDataSetParameters = measureDataSetParameters
            .DistinctBy(d => d.Key)
            .ToList();
        
        measureQueryGroupFields = measureQueryGroupFields.Distinct().ToList();

        // The root's base query receives the QueryString parameters and the alias-to-expression
        // select map.
        var measureQuery = await GetDataSetBaseQueryAsync(dataSet, DataSetQueryParameters, 
            measureDataSetParameters.ToDictionary(k => k.Key, v => v.Value));
        
        // A WHERE part is built only when some field carries the Filter flag or an SQL filter is
        // set. The root id and the paths are passed for it.
        if (QueryStructure.SelectMany(s => s.Fields)
                .Any(w => (w.FieldType & FieldType.Filter) == FieldType.Filter) || FilterBySqlCode != null)
        {
            var wherePart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, 
                DataConfigAdditional.RlsFilters, 
                FirstNode.DataSetId, PathsBetweenNodes);

            measureQuery.WherePart = wherePart;
        }

        // When the options disable grouping, the measure query selects its columns without GROUP
        // BY.
        bool disableGroupingInDimensionQuery = false;
        
        if (QueryConstructorOptions is not null)
        {
            disableGroupingInDimensionQuery = QueryConstructorOptions.DisableGroupingInDimensionQuery;
        }

        if (measureQueryGroupFields.Count > 0 && !disableGroupingInDimensionQuery)
        {
            measureQuery.GroupByPart = string.Join(", ", measureQueryGroupFields);
        }

        return measureQuery;
    }

    /// <summary>
    /// Walks each category path from the root. At every hop it either reuses an existing alias or
    /// joins a grouped subquery of the next data set as joinQueryN. The alias reached at the end of
    /// each path is recorded in categoryQueryNames.
    /// </summary>
    private async Task<string> GetFromPartWithJoinedCategoryTablesAsync(
        Dictionary<int, string> categoryQueryNames, 
        string measureQueryName, 
        string fromPart)
    {
        // Numbering restarts at 1 on each call, giving joinQuery1, joinQuery2 and so on in the
        // order joins are appended.
        int joinQueryIndex = 1;
        
        foreach (List<int> categoryPath in CategoryPaths)
        {
            var leftPartTableName = measureQueryName;
            var currentNode = FirstNode;

            for (int i = 0; i < categoryPath.Count - 1; i++)
            {
                // The edge must lead from the current node to the next data set in left-to-right
                // direction.
                var edge = currentNode.AdjacentEdges.First(f => 
                    f.LeftDataSetId == categoryPath[i] && f.RightDataSetId == categoryPath[i + 1]);

                // A data set joined on an earlier, shorter path is not joined again; later hops
                // attach to its existing alias instead.
                if (DataSetQueryAliases.ContainsKey(categoryPath[i + 1]))
                {
                    leftPartTableName = DataSetQueryAliases[categoryPath[i + 1]];
                }
                else
                {
                    var rightNode = QueryStructure.First(f => f.DataSetId == categoryPath[i + 1]);

                    // For example, joining data set A from the measure CTE appends " LEFT JOIN
                    // (subquery) \"joinQuery1\" ON \"PreparingMeasure\".\"a_id\" =
                    // \"joinQuery1\".\"id\"".
                    string rightPartQuery = await GetRightPartQueryAsync(rightNode);
                    string joinedDataSetCteName = $"joinQuery{joinQueryIndex}";
                    DataSetQueryAliases[rightNode.DataSetId] = joinedDataSetCteName;
                    
                    string joinExpression = GetJoinExpression(
                        edge,
                        leftPartTableName,
                        joinedDataSetCteName,
                        rightPartQuery);
                    
                    fromPart += joinExpression;
                    leftPartTableName = joinedDataSetCteName;
                    joinQueryIndex++;
                }
                
                currentNode = QueryStructure.First(f => f.DataSetId == edge.RightDataSetId);
            }

            // The last data set of the path is the category node; its dimension columns are read
            // from this alias.
            categoryQueryNames[categoryPath.Last()] = leftPartTableName;
        }

        return fromPart;
    }

    /// <summary>
    /// Walks the path from the root to each sort data set, as the category pass does. The last hop
    /// joins the OrderCteN by name with no subquery, because that CTE is declared in the WITH part.
    /// Intermediate hops are joined as pathToOrderQuery{i+1} and registered for reuse.
    /// </summary>
    private async Task<string> GetFromPartWithJoinedOrderTablesAsync(
        List<int> orderDataSetIds,
        Dictionary<int, string> orderCteNames,
        string measureQueryName,
        string fromPart)
    {
        if (orderDataSetIds.Count > 0)
        {
            foreach (int dataSetId in orderDataSetIds)
            {
                var leftPartTableName = measureQueryName;
                
                var orderPath = PathsBetweenNodes.First(f => 
                    f.First() == FirstNode.DataSetId && f.Last() == dataSetId);

                var currentNode = FirstNode;

                for (int i = 0; i < orderPath.Count - 1; i++)
                {
                    var edge = currentNode.AdjacentEdges.First(f => 
                        f.LeftDataSetId == orderPath[i] && f.RightDataSetId == orderPath[i + 1]);

                    // If this data set was already joined, for example as a category or an
                    // intermediate hop, its alias is reused and no join is added.
                    if (DataSetQueryAliases.ContainsKey(orderPath[i + 1]))
                    {
                        leftPartTableName = DataSetQueryAliases[orderPath[i + 1]];
                    }
                    else
                    {
                        var rightNode = QueryStructure.First(f => f.DataSetId == orderPath[i + 1]);

                        string rightPartQuery = await GetRightPartQueryAsync(rightNode);
                        
                        string orderQueryName;
                        
                        // The final hop of a path has index Count-2. For path [R,A,B] that is i=1,
                        // which joins the order CTE for B.
                        if (i == orderPath.Count - 2)
                        {
                            orderQueryName = orderCteNames[dataSetId];
                            rightPartQuery = string.Empty;
                        }
                        else
                        {
                            // Intermediate names depend on the hop index, so path [R,A,B] joins A
                            // as "pathToOrderQuery1".
                            orderQueryName = $"pathToOrderQuery{i + 1}";
                            DataSetQueryAliases[orderPath[i + 1]] = orderQueryName;
                        }
                        
                        string joinExpression = GetJoinExpression(
                            edge,
                            leftPartTableName,
                            orderQueryName,
                            rightPartQuery);
                        
                        fromPart += joinExpression;
                        leftPartTableName = orderQueryName;
                    }
                    
                    currentNode = QueryStructure.First(f => f.DataSetId == edge.RightDataSetId);
                }
            }
        }
        
        return fromPart;
    }
    
    /// <summary>
    /// Builds a subquery over the node's data set that selects each of the node's column aliases
    /// under its own name and groups by all of them, so each distinct combination appears once. It
    /// is returned wrapped in parentheses for use in a join.
    /// </summary>
    private async Task<string> GetRightPartQueryAsync(DataSetGraphNode rightNode)
    {
        var dataSetTable = UsedDataSets.First(f => Equals(f.Id, rightNode.DataSetId));
        
        var rightPartQueryArguments = rightNode.Fields
            .Select(s => "\"" + s.ColumnAlias + "\"")
            .ToList();

        var rightPartQuery = await GetDataSetBaseQueryAsync(dataSetTable, DataSetQueryParameters,
            rightPartQueryArguments.ToDictionary(k => k, v => v));

        rightPartQuery.GroupByPart = string.Join(", ", rightPartQueryArguments);
        
        return $"({rightPartQuery})";
    }
    
    /// <summary>
    /// Joins use INNER JOIN for one-to-one edges and LEFT JOIN otherwise. Rows of the measure CTE
    /// therefore survive a missing match on the other relationship types.
    /// </summary>
    private string GetJoinExpression(
        DataSetGraphEdge edge, 
        string leftPartTableName,
        string rightQueryName,
        string rightPartQuery)
    {
        string joinType = (edge.ModelRelationshipType is ModelRelationshipType.OneToOne)
            ? "INNER JOIN"
            : "LEFT JOIN";

        // Both edge fields must be among UsedDataSetFields, which holds the relationship keys
        // collected during preparation.
        var leftDataSetField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
        var rightDataSetField = UsedDataSetFields.First(f => f.Id == edge.RightFieldId);

        string leftQueryFieldAlias = leftDataSetField.ColumnAlias;
        string rightQueryFieldAlias = rightDataSetField.ColumnAlias;

        string leftPart = $"\"{leftPartTableName}\".\"{leftQueryFieldAlias}\"";
        string rightPart = $"\"{rightQueryName}\".\"{rightQueryFieldAlias}\"";

        // When exactly one side is a string, the other side is cast to string through the
        // expression builder so the equality compares like types.
        if (leftDataSetField.DataType is not DataSetFieldDataType.String 
                && rightDataSetField.DataType is DataSetFieldDataType.String)
        {
            leftPart = DatabaseQueryHandler.ExpressionBuilder.CastToString(leftPart);
        }
        else if (leftDataSetField.DataType is DataSetFieldDataType.String 
                     && rightDataSetField.DataType is not DataSetFieldDataType.String)
        {
            rightPart = DatabaseQueryHandler.ExpressionBuilder.CastToString(rightPart);
        }
        
        // With an empty subquery, as for order CTEs, the result is " LEFT JOIN  \"OrderCte1\" ON
        // ..."; the CTE name alone stands as the joined table.
        return $" {joinType} {rightPartQuery} \"{rightQueryName}\" ON {leftPart} = {rightPart}";
    }
    
    /// <summary>
    /// Produces one sort expression per order field, choosing its source in this order: a joined
    /// category alias; an OrderCte for another data set; a bare measure CTE column for root
    /// measures and keys; or the "orderField_{id}" column. It also records which data sets need
    /// order joins and under which CTE name.
    /// </summary>
    private async Task ConstructOrderExpressionsAndCtesAsync(
        Dictionary<int, string> categoryQueryNames, 
        List<int> orderDataSetIds, 
        Dictionary<int, string> orderCteNames, 
        List<string> orderExpressions, 
        Dictionary<string, QueryBuilder> cteSubQueries)
    {
        if (OrderFields.Length == 0)
        {
            return;
        }
        
        int cteOrderIndex = 1;

        foreach (var orderField in OrderFields)
        {
            // Every order field needs a matching sort config item with the same field id; First
            // requires it.
            var orderConfigItem = DataConfigAdditional.DataSort
                .First(f => f.Properties.Id == orderField.DataSetFieldId);

            // Ascending sorts put nulls last and descending sorts put them first. The SortType
            // enum name is written directly into the SQL.
            var sortNulls = orderConfigItem.Properties.SortType is ConfigSortType.Asc ? "LAST" : "FIRST";

            // A category data set is already joined, so its column is sorted through the category
            // alias.
            if (CategoryNodes.Any(a => a.DataSetId == orderField.ParentNode.DataSetId)
                && categoryQueryNames.TryGetValue(orderField.ParentNode.DataSetId, out var categoryQueryName))
            {
                orderExpressions.Add(
                    $"{DatabaseQueryHandler.QuoteIdentifier(categoryQueryName)}.{DatabaseQueryHandler.QuoteIdentifier(orderField.ColumnAlias)} {orderConfigItem.Properties.SortType} NULLS {sortNulls}");
                
                continue;
            }

            if (!orderField.ParentNode.DataSetId.Equals(FirstNode.DataSetId))
            {
                var orderPath = PathsBetweenNodes.First(f => 
                    f.First() == FirstNode.DataSetId && f.Last() == orderField.ParentNode.DataSetId);
                
                // The last two ids of the path identify the final hop, whose edge links the order
                // data set to the data set before it.
                int orderDataSetId = orderPath[^1];
                int previousDataSetId = orderPath[^2];

                // The first sort field on a data set creates an OrderCteN that selects the join
                // key on the order side and the sort column, grouped by the key.
                if (!orderDataSetIds.Contains(orderField.ParentNode.DataSetId))
                {
                    var edge = AllEdges.First(f => 
                        f.LeftDataSetId == previousDataSetId && f.RightDataSetId == orderDataSetId);
                    
                    var edgeDataSetField = UsedDataSetFields.First(f => f.Id == edge.RightFieldId);
                    var orderDataSet = UsedDataSets.First(f => f.Id == orderDataSetId);

                    string[] queryStringArgs =
                    [
                        DatabaseQueryHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias),
                        DatabaseQueryHandler.QuoteIdentifier(orderField.ColumnAlias)
                    ];
                    
                    var orderQuery = await GetDataSetBaseQueryAsync(orderDataSet, DataSetQueryParameters,
                        queryStringArgs.ToDictionary(k => k, v => v));

                    orderQuery.GroupByPart = DatabaseQueryHandler.QuoteIdentifier(edgeDataSetField.ColumnAlias);
                    
                    string cteOrderName = $"OrderCte{cteOrderIndex}";
                    cteSubQueries.Add(cteOrderName, orderQuery);
                    
                    orderExpressions.Add(
                        $"{DatabaseQueryHandler.QuoteIdentifier(cteOrderName)}.{DatabaseQueryHandler.QuoteIdentifier(orderField.ColumnAlias)} {orderConfigItem.Properties.SortType} NULLS {sortNulls}");

                    cteOrderIndex++;
                    orderDataSetIds.Add(orderField.ParentNode.DataSetId);
                    // The CTE name is keyed by data set id, so the join pass can attach the final
                    // hop of this path to it.
                    orderCteNames[orderDataSetId] = cteOrderName;


                    continue;
                }
                
                // A later sort field on the same data set reuses that CTE and appends its own
                // column to the CTE's select part.
                string orderAliasExpression = $", {DatabaseQueryHandler.QuoteIdentifier(orderField.ColumnAlias)} AS {DatabaseQueryHandler.QuoteIdentifier(orderField.ColumnAlias)}";
                
                cteSubQueries[orderCteNames[orderDataSetId]].SelectPart += orderAliasExpression;
                
                continue;
            }

            // These group keys are recomputed the same way as in the measure query, so the choice
            // below matches the columns selected there.
            var groupFieldIds = AllEdges
                .Where(w => CategoryPaths.Any(a => (a[1] == w.RightDataSetId)))
                .Select(s => s.LeftFieldId)
                .ToList();

            groupFieldIds.AddRange(FirstNode
                .Fields
                .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                .Select(s => s.DataSetFieldId));

            // Root measures and group keys are selected in the measure CTE under their own alias,
            // so they can be sorted by name.
            if (RootMeasureFieldDataRecords.Any(a => a.DataSetFieldId == orderField.DataSetFieldId) 
                   || groupFieldIds.Any(a => a == orderField.DataSetFieldId))
            {
                orderExpressions.Add(
                    $"\"{orderField.ColumnAlias}\" {orderConfigItem.Properties.SortType} NULLS {sortNulls}");
                
                continue;
            }

            // Other root sort fields were selected in the measure CTE as "orderField_{id}".
            orderExpressions.Add(
                $"{DatabaseQueryHandler.QuoteIdentifier($"orderField_{orderField.DataSetFieldId}")} {orderConfigItem.Properties.SortType} NULLS {sortNulls}");
        }
    }

    /// <summary>
    /// Re-aggregates the measure CTE's partial columns under each config item's title. The aliases
    /// must be rebuilt exactly as ConstructPreparingMeasureQueryAsync built them.
    /// </summary>
    private void AppendMeasureAliasesToFinalQuery(Dictionary<string, string> finalQueryFieldAliases)
    {
        foreach (var rootMeasureFieldRecord in RootMeasureFieldDataRecords)
        {
            foreach (var configItem in rootMeasureFieldRecord.DataConfigItems
                         .Where(w => w.Type is ConfigValueType.formula))
            {
                // Multi-field formulas are handled once, on the record of their first field id,
                // just as when they were emitted.
                if (configItem.Properties.FieldIds.Length > 1)
                {
                    if (configItem.Properties.FieldIds[0] == rootMeasureFieldRecord.DataSetFieldId)
                    {
                        string sumColAlias = string.Empty,
                            countColAlias = string.Empty,
                            allColAlias = string.Empty;

                        foreach (var fieldId in configItem.Properties.FieldIds)
                        {
                            if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                            {
                                countColAlias += $"Measure_{fieldId}_AVG_COUNT";
                                sumColAlias += $"Measure_{fieldId}_AVG_SUM";
                            }
                            else
                            {
                                allColAlias += $"Measure_{fieldId}_{configItem.Properties.Formula}";
                            }
                        }
                        
                        // For example, title "Avg" over fields [5,7] gives
                        // SUM("Measure_5_AVG_SUMMeasure_7_AVG_SUM")/SUM("Measure_5_AVG_COUNTMeasure_7_AVG_COUNT").
                        if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                        {
                            finalQueryFieldAliases.TryAdd(configItem.Properties.Title,
                                $"SUM({DatabaseQueryHandler.QuoteIdentifier(sumColAlias)})/SUM({DatabaseQueryHandler.QuoteIdentifier(countColAlias)})");
                        }
                        else if (configItem.Properties.Formula.ToUpper().Contains("COUNT"))
                        {
                            // Partial counts from the grouped CTE rows add up, so the total count
                            // is their sum.
                            string countFormula = "SUM(" + DatabaseQueryHandler.QuoteIdentifier(allColAlias) + ")";
                            
                            finalQueryFieldAliases.TryAdd(configItem.Properties.Title, countFormula);
                        }
                        else
                        {
                            // SUM, MIN and MAX re-apply cleanly to partial results.
                            // quantileExactInclusive is delegated to ClickHouseMedianSqlHelper
                            // over the partial column.
                            string measureExpression = string.Empty;
                            
                            if (configItem.Properties.Formula.Contains("SUM", System.StringComparison.OrdinalIgnoreCase))
                            {
                                measureExpression = "SUM(" + DatabaseQueryHandler.QuoteIdentifier(allColAlias) + ")";
                            }
                            else if (configItem.Properties.Formula.Contains("MIN", System.StringComparison.OrdinalIgnoreCase))
                            {
                                measureExpression = "MIN(" + DatabaseQueryHandler.QuoteIdentifier(allColAlias) + ")";
                            }
                            else if (configItem.Properties.Formula.Contains("MAX", System.StringComparison.OrdinalIgnoreCase))
                            {
                                measureExpression = "MAX(" + DatabaseQueryHandler.QuoteIdentifier(allColAlias) + ")";
                            }
                            else if (configItem.Properties.Formula.Contains("quantileExactInclusive", System.StringComparison.OrdinalIgnoreCase))
                            {
                                measureExpression = ClickHouseMedianSqlHelper.GetValueExpression(DatabaseQueryHandler.QuoteIdentifier(allColAlias), false);
                            }
                            
                            finalQueryFieldAliases.TryAdd(configItem.Properties.Title, measureExpression);
                        }
                    }
                }
                else if (!finalQueryFieldAliases.ContainsKey(configItem.Properties.Title))
                {
                    // For example, field 5 gives
                    // SUM("Measure_5_AVG_SUM")/SUM("Measure_5_AVG_COUNT"), a weighted average over
                    // the grouped rows.
                    if (configItem.Properties.Formula.ToUpper().Contains("AVG"))
                    {
                        string countColAlias = $"Measure_{rootMeasureFieldRecord.DataSetFieldId}_AVG_COUNT";
                        string sumColAlias = $"Measure_{rootMeasureFieldRecord.DataSetFieldId}_AVG_SUM";

                        finalQueryFieldAliases.TryAdd(configItem.Properties.Title,
                            $"SUM({DatabaseQueryHandler.QuoteIdentifier(sumColAlias)})/SUM({DatabaseQueryHandler.QuoteIdentifier(countColAlias)})");
                    }
                    else
                    {
                        string allColAlias = $"Measure_{rootMeasureFieldRecord.DataSetFieldId}_{configItem.Properties.Formula}";

                        if (configItem.Properties.Formula.ToUpper().Contains("COUNT"))
                        {
                            // COUNT becomes SUM of the partial count column. The formula and the
                            // placeholder pattern are uppercased so the replacements match; for
                            // example, a COUNT over field 5 turns into SUM over the quoted
                            // "Measure_5_..." column.
                            string countFormula = configItem.Properties.Formula
                                .ToUpper()
                                .Replace("COUNT", "SUM")
                                .Replace(NamingHelper.GetFieldIdInFormulaPattern(rootMeasureFieldRecord.DataSetFieldId).ToUpper(), DatabaseQueryHandler.QuoteIdentifier(allColAlias));
                            
                            finalQueryFieldAliases.TryAdd(configItem.Properties.Title, countFormula);
                        }
                        else
                        {
                            // Other formulas are re-applied to their own partial column. For
                            // example, SUM of partial sums or MAX of partial maxima gives the
                            // overall result.
                            var formula = configItem.Properties.Formula
                                .Replace(NamingHelper.GetFieldIdInFormulaPattern(rootMeasureFieldRecord.DataSetFieldId),
                                DatabaseQueryHandler.QuoteIdentifier(allColAlias));
                            
                            finalQueryFieldAliases.TryAdd(configItem.Properties.Title, formula);
                        }
                    }
                }
            }
        }
    }
}

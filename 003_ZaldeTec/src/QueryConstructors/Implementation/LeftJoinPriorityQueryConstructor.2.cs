/*
 * Builds a single SQL query for a dashboard item whose fields come from several data sets, by
 * left-joining one derived subquery per data set along a tree of model relationships.
 * PrepareDataAndCheckApplicabilityAsync must run first and return true, because it fills the field
 * lists, connection tree, root node, paths and query-string parameters that the query methods then
 * read. ConstructCommonQueryAsync wraps the joined inner query in an outer select that adds
 * grouping, sorting and paging. ConstructInnerModelQuery walks the connection tree breadth-first
 * from its root, so each joined subquery comes after its parent in the FROM text.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;
using static ZaldeTec.Infrastructure.Extensions.DashboardItemDataConfigsExtensions;
using static ZaldeTec.Infrastructure.Extensions.ModelRelationshipExtensions;

namespace ZaldeTec.QueryConstructors.Implementation;

public sealed class LeftJoinPriorityQueryConstructor : AbstractCascadeFilterQueryConstructor
{
    /// <summary>
    /// Only the pager is read here, to derive the row offset.
    /// </summary>
    private DashboardItemViewOptionsViewModel Options { get; }
    private int? Limit { get; }
    private string CteAlias { get; }

    public LeftJoinPriorityQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
    {
        Options = queryConstructorData.Options;
        Limit = queryConstructorData.Limit;
        CteAlias = queryConstructorData.CteAlias;
    }

    private List<int> AllRequestFieldIds { get; set; }
    private List<Core.DTOs.DataSetFields.DataSetFieldDTO> RelatedDataSetFields { get; set; }

    /// <summary>
    /// Root is [0]
    /// </summary>
    private List<DataSetTreeNode> ConnectionTree { get; set; }

    /// <summary>
    /// When true, the root subquery is not grouped to remove duplicate dimension rows.
    /// </summary>
    private bool LegacyDistinctMode { get; set; }
    /// <summary>
    /// After preparation, holds the non-empty shortest paths from the root data set to every used
    /// data set, shortest first.
    /// </summary>
    private List<List<int>> PathsBetweenNodes { get; set; }
    /// <summary>
    /// Query-structure node for the tree root; filters and optional grouping apply only to this
    /// data set's subquery.
    /// </summary>
    private DataSetGraphNode FirstNode { get; set; }

    /// <summary>
    /// Returns false when this constructor does not apply: fewer than two data sets supply
    /// requested fields, the value config count is not exactly one, or the connection tree has a
    /// many-to-many edge. Members set before an early false are left partly filled.
    /// </summary>
    public async Task<bool> PrepareDataAndCheckApplicabilityAsync()
    {
        AllRequestFieldIds = GetAllFieldIds(DataConfigs, DataConfigAdditional, isExportMode: true);

        RelatedDataSetFields = ApplicationDataContainer.DataSetFields
                                                       .Where(w => AllRequestFieldIds.Contains(w.Id))
                                                       .ToList();

        // A single data set needs no joins, so the request is left to another constructor.
        if (RelatedDataSetFields.Select(s => s.DataSetId).Distinct().Count() <= 1)
        {
            return false;
        }

        if (GetValueConfigs().Count != 1)
        {
            return false;
        }

        // Key fields of every model relationship are added to the used fields so that the join
        // columns can be selected from each subquery.
        var relationshipFields = ApplicationDataContainer.ModelRelationships
                                                         .Select(x => x.LeftFieldId)
                                                         .ToList();

        relationshipFields
           .AddRange(ApplicationDataContainer.ModelRelationships
                                             .Select(x => x.RightFieldId));

        UsedDataSetFields = new List<Core.DTOs.DataSetFields.DataSetFieldDTO>();
        UsedDataSetFields.AddRange(RelatedDataSetFields);
        UsedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields
                                                           .Where(x => relationshipFields.Distinct().Contains(x.Id)));

        AddSqlFilterFieldsToUsedDataSetFields();
        // Duplicates can arise because relationship and SQL-filter fields may already be among the
        // requested fields.
        UsedDataSetFields = UsedDataSetFields.Distinct().ToList();

        // Loaded without change tracking because the data sets are only read to build SQL.
        var relatedDataSets = await DatabaseContext.DataSets
                                                   .AsNoTracking()
                                                   .Where(x => UsedDataSetFields
                                                              .Select(y => y.DataSetId).Distinct()
                                                              .Contains(x.Id))
                                                   .ToListAsync(CancellationToken);
        UsedDataSets = relatedDataSets;

        var allUsedDataSetIds = UsedDataSetFields.Select(x => x.DataSetId).Distinct().ToList();

        QueryStructure = GetModelQueryStructure(ApplicationDataContainer.ModelRelationships);

        AllEdges = QueryStructure.SelectMany(s => s.AdjacentEdges);

        var adjacencyDictionary = ApplicationDataContainer.ModelRelationships.GetDataSetsAdjacencyDictionary();
        FieldType nonFilterFieldTypes = FieldType.Measure | FieldType.Dimension | FieldType.Order;

        // Data sets whose fields are all filter-only (no measure, dimension or order flag) are
        // left out of the connection tree; they are still reachable through the root-based paths
        // computed later.
        int[] excludedFilterDataSetIds = QueryStructure
                                        .Where(w => w.Fields.Any(a => (a.FieldType & FieldType.Filter) == FieldType.Filter) &&
                                                    w.Fields.All(a => (a.FieldType & nonFilterFieldTypes) == 0)).Select(s => s.DataSetId)
                                        .ToArray();

        var relatedDataSetIds = RelatedDataSetFields
                               .Select(x => x.DataSetId).Distinct()
                               .Where(w => !excludedFilterDataSetIds.Contains(w))
                               .ToList();

        // Builds every ordered pair of distinct ids, so both A→B and B→A are searched; for ids [1,
        // 2, 3] that is six pairs and six shortest paths.
        PathsBetweenNodes = relatedDataSetIds.SelectMany((_, i) =>
                                                             relatedDataSetIds.Where((v, index) => index != i),
                                                         Tuple.Create)
                                             .ToArray()
                                             .Select(pair => GetShortestPath(adjacencyDictionary, pair.Item1, pair.Item2))
                                             .ToList();

        ConnectionTree = GetConnectionTree(PathsBetweenNodes, relatedDataSetIds, adjacencyDictionary,
                                           ApplicationDataContainer.ModelRelationships);

        // Many-to-many edges would multiply rows in a left-join chain, so such models are rejected
        // here.
        if (ConnectionTree.SelectMany(x => x.AdjacentEdges).Any(x => x.ModelRelationshipType == ModelRelationshipType.ManyToMany))
        {
            return false;
        }

        // Throws if the connection tree is empty; the distinct-data-set check above is what keeps
        // at least two ids in play.
        var firstNodeId = ConnectionTree.First().DataSetId;

        FirstNode = QueryStructure.First(f => f.DataSetId == firstNodeId);

        // Paths are recomputed from the root to every used data set, including filter-only ones,
        // and replace the pairwise paths used to build the tree.
        PathsBetweenNodes = allUsedDataSetIds
                           .Select(id => GetShortestPath(adjacencyDictionary, firstNodeId, id))
                           .Where(path => path.Any())
                           .OrderBy(path => path.Count)
                           .ToList();

        var pathNodes = PathsBetweenNodes.SelectMany(x => x).Distinct().ToList();

        // Only data sets lying on a root path get their "QueryString" parameter loaded for
        // building base queries.
        var dataSetQueryParameters = await DatabaseContext.DataSetParameters
                                                          .Where(w => w.Name == "QueryString" &&
                                                                      pathNodes.Contains(w.EtlTableId))
                                                          .ToArrayAsync(CancellationToken);

        DataSetQueryParameters = dataSetQueryParameters;

        LegacyDistinctMode = DataWarehouseSettings.LegacyDistinctMode;

        return true;
    }

    /// <summary>
    /// Valid only after a successful preparation; the joined inner query becomes the FROM part of
    /// the outer query.
    /// </summary>
    public async Task<QueryBuilder> ConstructCommonQueryAsync()
    {
        bool isPivot = UsedGraphType is GraphType.pivot_table;

        var selectArguments = GetSelectArguments(RelatedDataSetFields, QueryConstructionMode.Model, isPivot);

        string innerModelQueryString = (await ConstructInnerModelQuery()).ToString();

        var commonQueryBuilder = new QueryBuilder(DatabaseHandler) { FromPart = innerModelQueryString };
        commonQueryBuilder.AddSelectElements(selectArguments);

        if (IsQueryGroupingNeeded())
        {
            string groupPart = DatabaseHandler.GetQueryGroupPart(DataConfigs, selectArguments, UsedGraphType);
            commonQueryBuilder.GroupByPart = groupPart;
        }

        if (DataConfigAdditional.DataSort != null)
        {
            string orderPart = DatabaseHandler.GetQueryOrderPart(DataConfigAdditional.DataSort, RelatedDataSetFields,
                                                                 QueryConstructionMode.Model, UsedGraphType);

            commonQueryBuilder.OrderByPart = orderPart;
        }

        // The offset is left null when there is no pager or its size is zero.
        int? offset = null;

        if (Options?.Pager is { Size: > 0 })
        {
            // Pages are counted from one: size 20 on page 3 gives offset 20 × 2 = 40, and page 1
            // gives offset 0.
            offset = Options.Pager.Size * (Options.Pager.Page - 1);
        }

        commonQueryBuilder.AddLimitOffset(Limit, offset, false, false);

        return commonQueryBuilder;
    }

    /// <summary>
    /// Produces text of the form "(root subquery) query{id} JOINTYPE (child subquery) query{id}
    /// condition …" and stores it as the outer query of a new builder.
    /// </summary>
    private async Task<QueryBuilder> ConstructInnerModelQuery()
    {
        // These dictionaries are keyed by data set id and filled by the preparation helper; the
        // loop below indexes them directly, so every tree node needs an entry in the field map,
        // and every non-root node needs a join type and a join condition.
        var fieldsForSelect = new Dictionary<int, List<int>>();
        var jointConditions = new Dictionary<int, string>();
        var jointTypes = new Dictionary<int, string>();

        PrepareSelectArgumentsAndJoinsForInnerModelQuery(fieldsForSelect, jointConditions, jointTypes, ConnectionTree,
                                                         AllRequestFieldIds, UsedDataSetFields);

        var treeRoot = ConnectionTree.First();

        // A SQL-code filter counts as a filter even when no field carries the filter flag.
        bool areFiltersPresent = QueryStructure.SelectMany(s => s.Fields).Any(a => (a.FieldType & FieldType.Filter) == FieldType.Filter) ||
                                 FilterBySqlCode != null;

        var innerModelQuery = new QueryBuilder(DatabaseHandler);

        var innerModelQueryStringBuilder = new StringBuilder();
        var pathNodesQueue = new Queue<DataSetTreeNode>();
        // Breadth-first order guarantees each child's join condition refers to a subquery alias
        // that already appears earlier in the text.
        pathNodesQueue.Enqueue(treeRoot);

        while (pathNodesQueue.Count != 0)
        {
            var currentNode = pathNodesQueue.Dequeue();
            int currentDataSetId = currentNode.DataSetId;

            // Maps each column's quoted output alias "ds{dataSetId}_{fieldId}" to the field's
            // quoted source column alias, so columns from different data sets cannot collide.
            var fields = fieldsForSelect[currentDataSetId]
                        .ToDictionary(
                            fieldId => DatabaseHandler.QuoteIdentifier($"ds{currentDataSetId}_{fieldId}"),
                            fieldId => DatabaseHandler.QuoteIdentifier(UsedDataSetFields.First(w => w.Id == fieldId).ColumnAlias));

            var dataSet = UsedDataSets.First(x => x.Id == currentDataSetId);

            // The root opens the FROM text; every later node is preceded by its join keyword.
            if (currentDataSetId != treeRoot.DataSetId)
            {
                innerModelQueryStringBuilder.Append(' ')
                                            .Append(jointTypes[currentDataSetId])
                                            .Append(' ');
            }

            string filterPart = string.Empty;

            // Filters are applied only inside the root subquery, with the root-based paths passed
            // along for resolving filters on other data sets.
            if (currentDataSetId == FirstNode.DataSetId && areFiltersPresent)
            {
                filterPart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups,
                                                               DataConfigAdditional.RlsFilters,
                                                               FirstNode.DataSetId, PathsBetweenNodes);
            }

            // True also when the root has only filter fields, because TrueForAll on an empty list
            // returns true.
            bool onlyDimensions = FirstNode.Fields.Where(w => w.FieldType != FieldType.Filter)
                                           .ToList()
                                           .TrueForAll(x => (x.FieldType & FieldType.Dimension) == FieldType.Dimension);

            var currentQueryBuilder = await GetDataSetBaseQueryAsync(dataSet, DataSetQueryParameters, fields);
            currentQueryBuilder.WherePart = filterPart;

            // Grouping by every selected alias makes the root rows distinct before they are
            // joined.
            if (currentDataSetId == FirstNode.DataSetId && !LegacyDistinctMode && onlyDimensions)
            {
                currentQueryBuilder.GroupByPart = string.Join(", ", fields.Keys);
            }

            string innerQuery = $"({currentQueryBuilder}) {DatabaseHandler.ExpressionBuilder.Alias($"query{currentDataSetId}")}";

            innerModelQueryStringBuilder.Append(innerQuery);

            if (currentDataSetId != treeRoot.DataSetId)
            {
                innerModelQueryStringBuilder.Append(jointConditions[currentDataSetId]);
            }

            // Children are the right-hand data sets of this node's edges; nodes are looked up in
            // the tree so each is visited through its own edges.
            int[] nextNodeIds = currentNode.AdjacentEdges.Select(s => s.RightDataSetId).ToArray();

            if (nextNodeIds.Any())
                ConnectionTree.Where(w => nextNodeIds.Contains(w.DataSetId))
                              .ToList()
                              .ForEach(f => pathNodesQueue.Enqueue(f));
        }

        innerModelQuery.OuterQuery = innerModelQueryStringBuilder.ToString();

        return innerModelQuery;
    }
}

/*
 * Builds the SQL pieces for a query that spans several related data sets. It first builds a graph
 * of data-set nodes whose fields are tagged as measure, dimension, order, filter or other. From
 * that it produces the select lists and joins for the inner model query, and the WHERE clause.
 * Filters on fields outside the root data set become nested IN sub-queries that follow a path of
 * data-set ids from the root to the filtered data set, either as one chain per filter or as one
 * shared tree for an AND-only group. Row-level filters and the filter-by-SQL options are folded
 * into the same clause. The filter builders read the shared UsedDataSetFields, UsedDataSets,
 * AllEdges and DataSetQueryParameters, so these must be filled first.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.QueryConstruction;
using System.Text;

namespace ZaldeTec.QueryConstructors;

public abstract class AbstractCascadeFilterQueryConstructor : AbstractQueryConstructor
{
    protected AbstractCascadeFilterQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
    {
        // Null when the options object is absent; every step that reads it checks for null and
        // then adds nothing.
        FilterBySqlCode = queryConstructorData.QueryConstructorOptions?.FilterBySqlCode;
    }

    protected FilterBySqlCode FilterBySqlCode { get; }
    /// <summary>
    /// Parameters passed to each data set base query built for a filter sub-query.
    /// </summary>
    protected DataSetParameter[] DataSetQueryParameters { get; set; }
    /// <summary>
    /// Fields the query touches; the filter builders look up each filter field and each join field
    /// here with First, so a missing id throws InvalidOperationException.
    /// </summary>
    protected List<DataSetFieldDTO> UsedDataSetFields { get; set; }
    /// <summary>
    /// Graph of data-set nodes with their field roles, read by
    /// PrepareSelectArgumentsAndJoinsForInnerModelQuery to decide which fields are pure filters.
    /// </summary>
    protected List<DataSetGraphNode> QueryStructure { get; set; }
    /// <summary>
    /// Edges read by GetEdgeFields to find the join columns between two data sets, searched in
    /// either direction.
    /// </summary>
    protected IEnumerable<DataSetGraphEdge> AllEdges { get; set; }
    /// <summary>
    /// Data sets that filter sub-queries are built over; each data set on a filter path must be
    /// present.
    /// </summary>
    protected List<Models.DataSet> UsedDataSets { get; set; }

    protected string[] GetValueConfigKeys()
    {
        // The DataConfigs keys whose entries count as values (measures) when
        // GetModelQueryStructure classifies fields.
        return new[] { "values", "sizes", "values_x", "values_y", "values_line", "values_bar", "values_min", "values_max", "values_target" };
    }

    protected List<DataConfig> GetValueConfigs()
    {
        var valueConfigKeys = GetValueConfigKeys();

        var result = DataConfigs.Where(w => valueConfigKeys.Contains(w.Key)).Select(s => s.Value).ToList();

        // Conditional-format source fields and the flat extra-hint configs are added as measure
        // groups too, so a field used only there is tagged Measure rather than Other.
        var conditionalFormatSourceFields = DataConfigAdditional.ConditionalFormatSourceFields;
        if (conditionalFormatSourceFields != null && conditionalFormatSourceFields.Count > 0)
        {
            result.Add(new(GraphDataConfigSchemaType.measures, DataConfigAdditional.ConditionalFormatSourceFields));
        }

        var extraHintsValues = DataConfigAdditional.ExtraHints;
        if (extraHintsValues != null)
        {
            var flatDataConfigs = extraHintsValues.FlatDataConfigs;
            if (flatDataConfigs != null && flatDataConfigs.Count > 0)
            {
                result.Add(new(GraphDataConfigSchemaType.measures, DataConfigAdditional.ExtraHints.FlatDataConfigs.Values.ToList()));
            }
        }

        return result;
    }

    protected DataConfig[] GetCategoryConfigs()
    {
        var categoryConfigKeys = GetGroupDataTypes();
        // Entries whose key is one of the grouping types give the dimension configs used for the
        // Dimension flag.
        return DataConfigs.Where(w => categoryConfigKeys.Contains(w.Key)).Select(s => s.Value).ToArray();
    }

    protected void AddSqlFilterFieldsToUsedDataSetFields()
    {
        if (FilterBySqlCode != null)
        {
            var sqlFilterFieldIds = new List<int>();

            if (FilterBySqlCode.Fields != null)
            {
                sqlFilterFieldIds.AddRange(FilterBySqlCode.Fields.Select(s => s.Id));
            }

            if (FilterBySqlCode.MainDimensionFields != null)
            {
                sqlFilterFieldIds.AddRange(FilterBySqlCode.MainDimensionFields.Select(s => s.Id));
            }

            // Adds the fields named by the filter-by-SQL options so the graph and the filter
            // builders can find their column aliases; UsedDataSetFields must already be set, and
            // ids not found among the application data set fields are skipped.
            UsedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields.Where(x => sqlFilterFieldIds.Distinct().Contains(x.Id)));
        }
    }

    /// <summary>
    /// Builds one graph node per data set among UsedDataSetFields, holding each field's role flags
    /// and the edges leaving that node; request items, RLS items, value configs and category
    /// configs are gathered once, before the loop.
    /// </summary>
    protected List<DataSetGraphNode> GetModelQueryStructure(IEnumerable<ModelRelationshipDTO> modelRelationships)
    {
        var result = new List<DataSetGraphNode>();

        //Request content items
        var requestDataConfigItems = DataConfigs.GetRequestFields(DataConfigAdditional, eliminateRedundant: true);

        //Rls Filters
        var rlsFilters = DataConfigAdditional.RlsFilters;
        if (rlsFilters != null && rlsFilters.Count > 0)
        {
            // RLS filter items are matched like request items, so a field used only by a row-level
            // filter gets the Filter flag.
            requestDataConfigItems.AddRange(DataConfigAdditional.RlsFilters.SelectMany(a => a.DataFilters));
        }

        var categoryConfigs = GetCategoryConfigs();
        var valueConfigs = GetValueConfigs();


        foreach (var dataSetIdGroup in UsedDataSetFields.GroupBy(g => g.DataSetId))
        {
            var currentNode = new DataSetGraphNode
            {
                DataSetId = dataSetIdGroup.Key
            };

            // Add fields to Node
            foreach (var field in dataSetIdGroup)
            {
                var fieldType = FieldType.None;

                // A config item relates to the field by its own id or, for field-type items, by
                // listing the id among its FieldIds; an item matching both ways is listed twice.
                var relatedDataConfigItems = requestDataConfigItems.Where(w => w.Properties.Id == field.Id).ToList();
                relatedDataConfigItems.AddRange(requestDataConfigItems.Where(w => w.Type == ConfigValueType.Field).Where(w => w.Properties.FieldIds.Contains(field.Id)).ToList());

                // Each related item adds exactly one flag, tried in the order measure, dimension,
                // order, filter, other, and flags from different items are OR-ed. Example: a field
                // used as a value and also as a filter ends as Measure | Filter, which stays in
                // the select lists because only a pure Filter is dropped there.
                foreach (var relatedDataConfig in relatedDataConfigItems)
                {
                    if (valueConfigs.Any(a => a.Data.Contains(relatedDataConfig)))
                    {
                        fieldType |= FieldType.Measure;
                        continue;
                    }

                    if (categoryConfigs.Any(a => a.Data.Contains(relatedDataConfig)))
                    {
                        fieldType |= FieldType.Dimension;
                        continue;
                    }

                    if (DataConfigAdditional.DataSort != null && DataConfigAdditional.DataSort.Contains(relatedDataConfig))
                    {
                        fieldType |= FieldType.Order;
                        continue;
                    }

                    if (relatedDataConfig.Type == ConfigValueType.Filter)
                    {
                        fieldType |= FieldType.Filter;
                        continue;
                    }

                    fieldType |= FieldType.Other;
                }

                // True when the field is either end of any model relationship, not only of
                // relationships touching this node.
                var isForeignKey = modelRelationships.Any(a => a.LeftFieldId == field.Id || a.RightFieldId == field.Id);

                // A field with no related config item, such as a join key or a filter-by-SQL
                // field, still gets a role.
                if (fieldType == FieldType.None)
                {
                    fieldType = FieldType.Other;
                }

                currentNode.Fields.Add(new DataSetFieldGraphData
                {
                    DataSetFieldId = field.Id,
                    FieldType = fieldType,
                    DataType = field.DataType,
                    IsForeignKey = isForeignKey,
                    DataConfigItems = relatedDataConfigItems,
                    ColumnName = field.ColumnName,
                    ColumnAlias = field.ColumnAlias,
                    ParentNode = currentNode
                });
            }

            // Gather relationships between nodes
            foreach (var modelRelationship in modelRelationships.Where(w => w.LeftFieldDataSetId == dataSetIdGroup.Key || w.RightFieldDataSetId == dataSetIdGroup.Key))
            {
                // Edges are stored oriented away from the current node. A many-to-many link gets
                // an edge on both of its nodes, since each node reaches this branch. The two
                // directional types get an edge only on their one side, pointing at the many side
                // and marked oneToMany. Any other relationship type adds no edge.
                if (modelRelationship.ModelRelationshipType == ModelRelationshipType.manyToMany)
                {
                    int currentDataSetId, nextDataSetId, currentFieldId, nextFieldId;

                    if (currentNode.DataSetId == modelRelationship.LeftFieldDataSetId)
                    {
                        currentDataSetId = modelRelationship.LeftFieldDataSetId;
                        nextDataSetId = modelRelationship.RightFieldDataSetId;
                        currentFieldId = modelRelationship.LeftFieldId;
                        nextFieldId = modelRelationship.RightFieldId;
                    }
                    else
                    {
                        currentDataSetId = modelRelationship.RightFieldDataSetId;
                        nextDataSetId = modelRelationship.LeftFieldDataSetId;
                        currentFieldId = modelRelationship.RightFieldId;
                        nextFieldId = modelRelationship.LeftFieldId;
                    }

                    currentNode.AdjacentEdges.Add(new()
                    {
                        LeftDataSetId = currentDataSetId,
                        LeftFieldId = currentFieldId,
                        RightDataSetId = nextDataSetId,
                        RightFieldId = nextFieldId,
                        ModelRelationshipType = modelRelationship.ModelRelationshipType
                    });
                }
                else if (modelRelationship.ModelRelationshipType == ModelRelationshipType.manyToOne && modelRelationship.RightFieldDataSetId == dataSetIdGroup.Key)
                {
                    // Many-to-one with this node on the right, the one side: flipped so the edge
                    // runs from here to the many side. Example: orders (left) many-to-one
                    // customers (right) gives the customers node an edge customers→orders marked
                    // oneToMany.
                    currentNode.AdjacentEdges.Add(new()
                    {
                        LeftDataSetId = modelRelationship.RightFieldDataSetId,
                        LeftFieldId = modelRelationship.RightFieldId,
                        RightDataSetId = modelRelationship.LeftFieldDataSetId,
                        RightFieldId = modelRelationship.LeftFieldId,
                        ModelRelationshipType = ModelRelationshipType.oneToMany
                    });
                }
                else if (modelRelationship.ModelRelationshipType == ModelRelationshipType.oneToMany && modelRelationship.LeftFieldDataSetId == dataSetIdGroup.Key)
                {
                    // One-to-many with this node on the left keeps its direction; seen from the
                    // many side the same relationship adds nothing.
                    currentNode.AdjacentEdges.Add(new()
                    {
                        LeftDataSetId = modelRelationship.LeftFieldDataSetId,
                        LeftFieldId = modelRelationship.LeftFieldId,
                        RightDataSetId = modelRelationship.RightFieldDataSetId,
                        RightFieldId = modelRelationship.RightFieldId,
                        ModelRelationshipType = ModelRelationshipType.oneToMany
                    });
                }
            }

            result.Add(currentNode);
        }

        return result;
    }

    protected override void PrepareSelectArgumentsAndJoinsForInnerModelQuery(
      Dictionary<int, List<int>> fieldsForSelect,
      Dictionary<int, string> jointConditions,
      Dictionary<int, string> jointTypes,
      List<DataSetTreeNode> connectionTree,
      List<int> allRequestFieldIds,
      List<DataSetFieldDTO> usedDataSetFields)
    {

        // Only fields whose role is exactly Filter are left out of the select lists, since they
        // act through the WHERE sub-queries; combined roles such as Filter | Measure stay. The
        // sequence is lazy and is re-evaluated on each Contains call.
        var fieldsWithoutOnlyFilter = QueryStructure.SelectMany(s => s.Fields).Where(w => w.FieldType != FieldType.Filter).Select(s => s.DataSetFieldId);

        //Select all required fields from tables as integer list with it table id as key and list of fields as value
        foreach (var nodeId in connectionTree.Select(s => s.DataSetId))
        {
            // Each tree node's list holds the request field ids that belong to that data set and
            // are not pure filters; this loop also creates the keys that the join walk below
            // appends to.
            fieldsForSelect[nodeId] = allRequestFieldIds.Where(w =>
                usedDataSetFields.Where(x => x.DataSetId == nodeId && fieldsWithoutOnlyFilter.Contains(w)).Any(a => a.Id == w)).ToList();
        }

        //Prepare joint between tables
        var firstNode = connectionTree.First();
        // Breadth-first walk from the first tree node, so the tree must be non-empty. Each edge
        // adds its two join fields to the select lists of both data sets and emits its join text,
        // then the edges of the node it leads to are queued. Both data sets of every reached edge
        // must be tree nodes, or the dictionary lookup throws KeyNotFoundException.
        var treeEdgesQueue = new Queue<DataSetTreeEdge>(firstNode.AdjacentEdges);
        while (treeEdgesQueue.Count != 0)
        {
            var edge = treeEdgesQueue.Dequeue();

            var leftDataSetId = edge.LeftDataSetId;
            var rightDataSetId = edge.RightDataSetId;
            fieldsForSelect[leftDataSetId].Add(edge.LeftFieldId);
            fieldsForSelect[rightDataSetId].Add(edge.RightFieldId);

            AppendJoinTypesAndConditions(jointTypes, jointConditions, edge);

            var relatedNode = connectionTree.FirstOrDefault(f => f.DataSetId == rightDataSetId);
            // An edge whose right data set is not in the tree ends that branch of the walk.
            relatedNode?.AdjacentEdges.ForEach(f => treeEdgesQueue.Enqueue(f));
        }

        //Eliminate redundant selected
        foreach (var fieldsSelect in fieldsForSelect)
        {
            // Join fields may repeat request fields or each other, such as a key used by two
            // edges, so each list is de-duplicated after the walk.
            fieldsForSelect[fieldsSelect.Key] = fieldsSelect.Value.Distinct().ToList();
        }
    }

    /// <summary>
    /// Produces the whole WHERE clause, or null when no part yields text. dataFilters must be
    /// non-null; the method adds to that list and may change the join of the RLS group passed in.
    /// </summary>
    protected async Task<string> GetQueryNodeFilterPartAsync(List<DataFilterGroup> dataFilters, List<DataFilterGroup>
        rlsFilters, int firstNodeDataSetId, List<List<int>> pathsBetweenNodes)
    {
        var filters = new List<string>(2);

        if (rlsFilters != null)
        {
            // A single RLS group with no OR item is merged into the ordinary filters and takes
            // part in CombineDataFilters; its join is forced to and when other filters exist so
            // that it narrows them. Any other RLS set is rendered as its own part and ANDed with
            // the rest below.
            if (rlsFilters.Count == 1 && rlsFilters.First().DataFilters.All(a => a.Properties.Join.GetValueOrDefault() != JoinType.or))
            {
                var firstRlsFilter = rlsFilters.First();

                if (dataFilters.Any())
                {
                    firstRlsFilter.JoinType = JoinType.and;
                }

                dataFilters.Add(firstRlsFilter);
            }
            else
            {
                var rlsFiltersSerialized = rlsFilters.Select(s => new QueryFilterGroup(s)).ToList();
                filters.Add(await GetQueryNodeFilterGroupAsync(rlsFiltersSerialized, firstNodeDataSetId, pathsBetweenNodes));
            }
        }

        dataFilters = CombineDataFilters(dataFilters);

        var dataFiltersSerialized = dataFilters.Select(s => new QueryFilterGroup(s)).ToList();

        if (FilterBySqlCode != null)
        {
            var filterGroup = GetQueryFilterGroupFromSqlFilters();
            // The filter-by-SQL group is appended after the user filters as one more group.
            dataFiltersSerialized.Add(filterGroup);
        }

        filters.Add(await GetQueryNodeFilterGroupAsync(dataFiltersSerialized, firstNodeDataSetId, pathsBetweenNodes));

        var result = filters.Where(x => !string.IsNullOrEmpty(x));

        // Example: an RLS part and a filter part give WHERE (…) AND (…).
        return result.Any() ? "WHERE " + string.Join(" AND ", result) : null;
    }

    /// <summary>
    /// Merges every group whose items contain no OR into one AND group, so that the composite tree
    /// path can render them together. The list is returned unchanged when it is null or empty, when
    /// any group is itself OR-joined, or when fewer than two groups are AND-only.
    /// </summary>
    private List<DataFilterGroup> CombineDataFilters(List<DataFilterGroup> dataFilters)
    {
        if (dataFilters == null || dataFilters.Count == 0 || dataFilters.Any(a => a.JoinType == JoinType.or))
        {
            return dataFilters;
        }

        var andFilters = dataFilters.Where(w => w.DataFilters.All(a => a.Properties.Join.GetValueOrDefault() != JoinType.or));

        if (andFilters.Count() < 2)
        {
            return dataFilters;
        }

        var filtersToJoin = andFilters.SelectMany(s => s.DataFilters).ToList();

        // Every item after the first, including items with no join, is set to and; the first item
        // keeps its join because the renderer prints no join before the first element. This
        // changes the items in place.
        foreach (var item in filtersToJoin.Skip(1).Where(w => w.Properties.Join != JoinType.and))
        {
            item.Properties.Join = JoinType.and;
        }

        // Groups containing an OR item keep their order and the merged group goes last. Example:
        // A{a1,a2}, B{b1}, C{c1, or c2} become [C, {a1,a2,b1}], with a2 and b1 set to and.
        var result = dataFilters.Where(w => w.DataFilters.Any(a => a.Properties.Join.GetValueOrDefault() == JoinType.or)).ToList();
        result.Add(new() { DataFilters = filtersToJoin, JoinType = JoinType.and });

        return result;
    }

    /// <summary>
    /// Turns the filter-by-SQL options into sub-query items joined by and. Fields use FromPart and
    /// fixedFilterIn, and main dimension fields use MainDimensionFromPart and rlsFilterIn;
    /// GetSqlFilterSubQueryCondition renders the first kind as NOT IN and the second as IN.
    /// </summary>
    private QueryFilterGroup GetQueryFilterGroupFromSqlFilters()
    {
        var queryFilters = new List<QueryFilterItem>();

        if (FilterBySqlCode.Fields is not null)
        {
            foreach (var field in FilterBySqlCode.Fields)
            {
                var filter = new QueryFilterItem
                {
                    FilterBehaviour = FilterBehaviour.SubQuery,
                    FilterType = FilterType.fixedFilterIn,
                    FieldId = field.Id,
                    SubQueryAlias = field.Alias,
                    SubQueryFromPart = FilterBySqlCode.FromPart
                };
                queryFilters.Add(filter);
            }
        }

        if (FilterBySqlCode.MainDimensionFields is not null)
        {
            foreach (var field in FilterBySqlCode.MainDimensionFields)
            {
                var filter = new QueryFilterItem
                {
                    FilterBehaviour = FilterBehaviour.SubQuery,
                    FilterType = FilterType.rlsFilterIn,
                    FieldId = field.Id,
                    SubQueryAlias = field.Alias,
                    SubQueryFromPart = FilterBySqlCode.MainDimensionFromPart
                };
                queryFilters.Add(filter);

            }
        }

        return new QueryFilterGroup { JoinType = JoinType.and, QueryFilters = queryFilters };
    }

    /// <summary>
    /// Renders each group as a parenthesized list of its elements and wraps the whole result in
    /// parentheses; returns null for a null list or when no group yields text.
    /// </summary>
    private async Task<string> GetQueryNodeFilterGroupAsync(List<QueryFilterGroup> filters, int firstNodeDataSetId, List<List<int>> pathsBetweenNodes)
    {
        if (filters is null)
        {
            return null;
        }

        var result = new StringBuilder();

        foreach (var filterGroup in filters)
        {
            List<string> filterElements;

            if (filterGroup.QueryFilters.Count == 0)
            {
                continue;
            }

            // A group of two or more items with no OR can be expressed as one condition tree,
            // where filters sharing a path share sub-queries. Single items and OR-joined groups
            // are rendered item by item with their own join words.
            if (filterGroup.QueryFilters.Count > 1 && filterGroup.QueryFilters.All(a => a.Join.GetValueOrDefault() != JoinType.or))
            {
                filterElements = await GetCompositeFilterElementsAsync(filterGroup.QueryFilters, firstNodeDataSetId, pathsBetweenNodes);
            }
            else
            {
                filterElements = await GetStandardFilterElementsAsync(filterGroup.QueryFilters, firstNodeDataSetId, pathsBetweenNodes);
            }

            filterElements = filterElements.Where(w => !string.IsNullOrEmpty(w)).ToList();

            if (filterElements.Count == 0)
            {
                continue;
            }

            // The group's JoinType is printed by its enum name before every rendered group but the
            // first, and a group without JoinType is appended with no operator. Example: two
            // groups with JoinType and give ((x) and (y)).
            var join = filterGroup.JoinType != null && result.Length > 0 ? $" {filterGroup.JoinType.Value} " : string.Empty;
            result.Append($"{join}({string.Join(" ", filterElements)})");
        }

        return result.Length > 0 ? $"({result})" : null;
    }

    /// <summary>
    /// Builds a tree of data sets rooted at the first node and attaches each filter to the node of
    /// its field's data set. The tree is rendered as one condition in which every child node
    /// becomes an IN sub-query on its parent's join column.
    /// </summary>
    private async Task<List<string>> GetCompositeFilterElementsAsync(List<QueryFilterItem> filterGroup, int firstNodeDataSetId, List<List<int>> pathsBetweenNodes)
    {
        var filterTreeNodes = new List<DataSetFilterTreeNode>
        {
            new() { DataSetId = firstNodeDataSetId, Level = 1 }
        };

        // add needed nodes to tree
        foreach (var filter in filterGroup)
        {
            var relatedDataSetField = UsedDataSetFields.First(f => f.Id == filter.FieldId);
            if (relatedDataSetField.DataSetId == firstNodeDataSetId)
            {
                filterTreeNodes.First(f => f.DataSetId == relatedDataSetField.DataSetId).QueryFilterItems.Add(filter);
                continue;
            }

            // The path is a list of data-set ids from the root to the filtered data set; a filter
            // whose data set has no such path is dropped.
            var path = pathsBetweenNodes.FirstOrDefault(f => f.First() == firstNodeDataSetId && f.Last() == relatedDataSetField.DataSetId);
            if (path is not null)
            {
                // Walks the path, creating missing nodes whose Level is their position plus one
                // and whose parent is the previous id. Nodes are keyed by data set id, so filters
                // whose paths share a prefix share those nodes. Only the last node of the path
                // receives the filter.
                for (int i = 1; i < path.Count; i++)
                {
                    var current = filterTreeNodes.First(f => f.DataSetId == path[i - 1]);
                    var relatedNode = filterTreeNodes.FirstOrDefault(f => f.DataSetId == path[i]);

                    if (relatedNode == null)
                    {
                        var newNode = new DataSetFilterTreeNode
                        {
                            DataSetId = path[i],
                            ParentDataSetId = path[i - 1],
                            Level = i + 1
                        };

                        if (i == path.Count - 1)
                        {
                            newNode.QueryFilterItems.Add(filter);
                        }

                        filterTreeNodes.Add(newNode);
                    }
                    else
                    {
                        if (i == path.Count - 1)
                        {
                            relatedNode.QueryFilterItems.Add(filter);
                        }
                    }

                    if (!current.ChildDataSetIds.Contains(path[i]))
                    {
                        current.ChildDataSetIds.Add(path[i]);
                    }
                }
            }
        }

        var dataSetFilterExpressions = new Dictionary<int, string>();
        // Example: path [1,2,3] with filters on 1 and 3 gives levels 1, 2 and 3; level 3 is
        // rendered first, then level 2 using it, then the root.
        var maxLevel = filterTreeNodes.Max(m => m.Level);

        // generate QueryBuilder expression for filters from leafs to root
        for (int level = maxLevel; level > 1; level--)
        {
            // Deepest levels go first because a node's condition embeds the already rendered
            // sub-queries of its children from dataSetFilterExpressions. Level 1 is the root and
            // is handled below.
            foreach (var treeNode in filterTreeNodes.Where(w => w.Level == level))
            {
                var expression = await GetTreeNodeFilterConditionAsync(treeNode, treeNode.DataSetId, treeNode.ParentDataSetId.Value, dataSetFilterExpressions);

                dataSetFilterExpressions[treeNode.DataSetId] = expression;
            }
        }

        // generate select expression for current node
        var firstNode = filterTreeNodes.First(f => f.DataSetId == firstNodeDataSetId);
        // The root has no parent edge, so it yields plain conditions rather than a sub-query; its
        // own filters and its child IN conditions are ANDed.
        var subQueryConditions = GetTreeNodeSubQueryConditions(firstNode, dataSetFilterExpressions);
        var joinedSubQueryConditions = string.Join(" AND ", subQueryConditions);

        return new List<string>
    {
        joinedSubQueryConditions
    };
    }

    /// <summary>
    /// Renders a sub-query over the node's data set that selects its join column to the parent,
    /// restricted by the node's own filters and its children's IN conditions.
    /// </summary>
    private async Task<string> GetTreeNodeFilterConditionAsync(DataSetFilterTreeNode treeNode, int currentDataSetId, int previousDataSetId, Dictionary<int, string> dataSetFilterExpressions)
    {
        // As GetEdgeFields returns them, Previous is the join field in currentDataSetId and
        // Current the join field in previousDataSetId.
        var (previousDataSetField, currentDataSetField) = GetEdgeFields(currentDataSetId, previousDataSetId);

        var filterAndJoinFieldDataSet = UsedDataSets.First(f => f.Id == currentDataSetId);
        var subQueryConditions = GetTreeNodeSubQueryConditions(treeNode, dataSetFilterExpressions);

        var subQueryCast = DatabaseHandler.QuoteIdentifier(previousDataSetField.ColumnAlias);
        // When this data set's join column is not text but the parent's is, it is cast to string
        // so that both sides of the parent's IN compare as text.
        if (previousDataSetField.DataType != DataSetFieldDataType.text && currentDataSetField.DataType == DataSetFieldDataType.text)
        {
            subQueryCast = DatabaseHandler.ExpressionBuilder.CastToString(subQueryCast);
        }

        // For ClickHouse a text join column is also wrapped with the builder's AsString.
        if (previousDataSetField.DataType == DataSetFieldDataType.text && DatabaseHandler is ClickhouseDataHandler)
        {
            subQueryCast = new ClickHouseExpressionBuilder().AsString(new Expr(subQueryCast)).ToString();
        }

        // The dictionary pairs the quoted join-column alias with the expression to use for it.
        var queryBuilder = await GetDataSetBaseQueryAsync(filterAndJoinFieldDataSet, DataSetQueryParameters, new()
        {
            { DatabaseHandler.QuoteIdentifier(previousDataSetField.ColumnAlias), subQueryCast   }
        });

        // A non-root node always has a filter or a child, because nodes exist only on some
        // filter's path, so this is never empty.
        queryBuilder.WherePart = string.Join(" AND ", subQueryConditions);

        return queryBuilder.ToString();
    }

    /// <summary>
    /// Returns the node's own filter conditions, then one IN condition per child comparing this
    /// node's join column to the child's sub-query; every child's expression must already be in
    /// dataSetFilterExpressions.
    /// </summary>
    private List<string> GetTreeNodeSubQueryConditions(DataSetFilterTreeNode treeNode, Dictionary<int, string> dataSetFilterExpressions)
    {
        var subQueryConditions = new List<string>();
        foreach (var filter in treeNode.QueryFilterItems)
        {
            var nodeFilterColumnProperty = UsedDataSetFields.First(f => f.Id == filter.FieldId);

            string filterExpression;
            // QueryBuilder filters go through the database handler's filter expression with the
            // field's alias and data type; any other behaviour is a filter-by-SQL sub-query.
            if (filter.FilterBehaviour == FilterBehaviour.QueryBuilder)
            {
                filterExpression = DatabaseHandler.GetFilterExpression(
                    0,
                    filter.FilterType.Value,
                    filter.Values,
                    nodeFilterColumnProperty.ColumnAlias,
                    nodeFilterColumnProperty.DataType,
                    0,
                    QueryConstructionMode.Table);
            }
            else
            {
                filterExpression = GetSqlFilterSubQueryCondition(filter);
            }

            subQueryConditions.Add(filterExpression);
        }

        foreach (var childNodeId in treeNode.ChildDataSetIds)
        {
            // For a child, Current is the join field in this node's data set, which is the column
            // compared with the child's sub-query.
            var (_, currentDataSetField) = GetEdgeFields(childNodeId, treeNode.DataSetId);
            var expression = DatabaseHandler.QuoteIdentifier(currentDataSetField.ColumnAlias) +
                             " IN (" + dataSetFilterExpressions[childNodeId] + ")";

            subQueryConditions.Add(expression);
        }

        return subQueryConditions;
    }

    /// <summary>
    /// Renders each filter as its own element: a direct condition for a field in the root data set,
    /// otherwise a chain of nested IN sub-queries built from the far end of the path back to the
    /// root. Filters with no path are skipped.
    /// </summary>
    private async Task<List<string>> GetStandardFilterElementsAsync(List<QueryFilterItem> filterGroup, int firstNodeDataSetId, List<List<int>> pathsBetweenNodes)
    {
        var filterElements = new List<string>();

        foreach (var filter in filterGroup)
        {
            var relatedDataSetField = UsedDataSetFields.First(f => f.Id == filter.FieldId);

            if (relatedDataSetField.DataSetId == firstNodeDataSetId)
            {
                string filterCondition;
                if (filter.FilterBehaviour == FilterBehaviour.QueryBuilder)
                {
                    filterCondition = DatabaseHandler.GetFilterExpression(0, filter.FilterType.Value, filter.Values, relatedDataSetField.ColumnAlias, relatedDataSetField.DataType, 0, QueryConstructionMode.Table);
                }
                else
                {
                    filterCondition = GetSqlFilterSubQueryCondition(filter);
                }

                // The upper-cased join word goes before every element but the first, and a null
                // join adds nothing. Example: items a and (or) b give a and OR b.
                if (filter.Join != null && filterElements.Count > 0)
                {
                    filterCondition = filter.Join.ToString()?.ToUpper() + " " + filterCondition;
                }

                filterElements.Add(filterCondition);
                continue;
            }

            var path = pathsBetweenNodes.FirstOrDefault(f => f.First() == firstNodeDataSetId && f.Last() == relatedDataSetField.DataSetId);
            if (path is null)
            {
                continue;
            }

            // The path has at least two ids here, because its last id differs from the root's data
            // set.
            var currentDataSetId = path[path.Count - 1];
            var previousDataSetId = path[path.Count - 2];
            var (previousDataSetField, currentDataSetField) = GetEdgeFields(currentDataSetId, previousDataSetId);
            var filterAndJoinFieldDataSet = UsedDataSets.First(f => f.Id == currentDataSetId);

            string subQueryWhereCondition;
            if (filter.FilterBehaviour == FilterBehaviour.QueryBuilder)
            {
                subQueryWhereCondition = DatabaseHandler.GetFilterExpression(0, filter.FilterType.Value, filter.Values, relatedDataSetField.ColumnAlias, relatedDataSetField.DataType, 0, QueryConstructionMode.Table);
            }
            else
            {
                subQueryWhereCondition = GetSqlFilterSubQueryCondition(filter);
            }

            var subQueryCast = DatabaseHandler.QuoteIdentifier(previousDataSetField.ColumnAlias);
            if (previousDataSetField.DataType != DataSetFieldDataType.text && currentDataSetField.DataType == DataSetFieldDataType.text)
            {
                subQueryCast = DatabaseHandler.ExpressionBuilder.CastToString(subQueryCast);
            }

            // Innermost sub-query: over the filtered data set, selecting its join column to the
            // previous data set and keeping the rows that match the filter.
            var queryBuilder = await GetDataSetBaseQueryAsync(filterAndJoinFieldDataSet, DataSetQueryParameters, new()
            {
                {DatabaseHandler.QuoteIdentifier(previousDataSetField.ColumnAlias),subQueryCast }
            });

            queryBuilder.WherePart = subQueryWhereCondition;

            var subQuery = queryBuilder.ToString();

            // Wraps outward through each intermediate data set: each level selects its join column
            // to the previous data set, keeping rows whose link to the next data set is IN the
            // sub-query built so far. Example: path [1,4,9] gives a query over 4 whose link to 9
            // is IN (query over 9 with the filter).
            for (int i = path.Count - 2; i > 0; i--)
            {
                currentDataSetId = path[i];
                previousDataSetId = path[i - 1];
                var nextDataSetId = path[i + 1];

                filterAndJoinFieldDataSet = UsedDataSets.First(f => f.Id == currentDataSetId);
                var dataSetRelationshipFields =
                    GetEdgeFields(currentDataSetId, previousDataSetId);

                var subQueryCast2 = DatabaseHandler.QuoteIdentifier(dataSetRelationshipFields.Previous.ColumnAlias);
                if (dataSetRelationshipFields.Previous.DataType != DataSetFieldDataType.text && dataSetRelationshipFields.Current.DataType == DataSetFieldDataType.text)
                {
                    subQueryCast2 = DatabaseHandler.ExpressionBuilder.CastToString(subQueryCast2);
                }

                queryBuilder = await GetDataSetBaseQueryAsync(filterAndJoinFieldDataSet, DataSetQueryParameters, new()
                {
                    { subQueryCast2, DatabaseHandler.QuoteIdentifier(dataSetRelationshipFields.Previous.ColumnAlias) }
                });


                // Reversed arguments make Current the field of the current data set that links it
                // to the next one.
                dataSetRelationshipFields = GetEdgeFields(nextDataSetId, currentDataSetId);
                var foreignKeyToNextFromCurrentFieldAlias = DatabaseHandler.QuoteIdentifier(dataSetRelationshipFields.Current.ColumnAlias);
                if (dataSetRelationshipFields.Previous.DataType != DataSetFieldDataType.text && dataSetRelationshipFields.Current.DataType == DataSetFieldDataType.text)
                {
                    foreignKeyToNextFromCurrentFieldAlias = DatabaseHandler.ExpressionBuilder.CastToString(foreignKeyToNextFromCurrentFieldAlias);
                }

                queryBuilder.WherePart =
                    foreignKeyToNextFromCurrentFieldAlias +
                    " IN (" + subQuery + ")";
                subQuery = queryBuilder.ToString();
            }

            // Current is the root data set's join column to path[1]; it is cast to string when
            // either side of that edge is text.
            var rootEdgeFields = GetEdgeFields(path[1], path[0]);

            var filterColumnAliasName = rootEdgeFields.Current.ColumnAlias;
            filterColumnAliasName = DatabaseHandler.QuoteIdentifier(filterColumnAliasName);
            if (rootEdgeFields.Current.DataType != DataSetFieldDataType.text && rootEdgeFields.Previous.DataType == DataSetFieldDataType.text)
            {
                filterColumnAliasName = DatabaseHandler.ExpressionBuilder.CastToString(filterColumnAliasName);
            }
            else if (rootEdgeFields.Current.DataType == DataSetFieldDataType.text)
            {
                filterColumnAliasName = DatabaseHandler.ExpressionBuilder.CastToString(filterColumnAliasName);
            }

            var condition = filterColumnAliasName + " IN (" + subQuery + ")";

            if (filter.Join != null && filterElements.Count > 0)
            {
                condition = filter.Join.ToString()?.ToUpper() + " " + condition;
            }

            filterElements.Add(condition);

        }

        return filterElements;
    }

    /// <summary>
    /// Finds the edge between two data sets in either direction and returns its join fields:
    /// Previous is the field in currentDataSetId and Current the field in previousDataSetId.
    /// Example: edge Left=5 (field 50), Right=7 (field 70); GetEdgeFields(7, 5) gives Previous 70
    /// and Current 50, while GetEdgeFields(5, 7) gives Previous 50 and Current 70. The two ids must
    /// be linked in AllEdges, and both fields must be in UsedDataSetFields.
    /// </summary>
    private (DataSetFieldDTO Previous, DataSetFieldDTO Current) GetEdgeFields(int currentDataSetId, int previousDataSetId)
    {
        var dataSetRelationshipEdge =
            AllEdges.FirstOrDefault(f => f.LeftDataSetId == previousDataSetId && f.RightDataSetId == currentDataSetId);

        DataSetFieldDTO previousDataSetField;
        DataSetFieldDTO currentDataSetField;

        if (dataSetRelationshipEdge != null)
        {
            previousDataSetField =
                UsedDataSetFields.First(f => f.Id == dataSetRelationshipEdge.RightFieldId);
            currentDataSetField =
                UsedDataSetFields.First(f => f.Id == dataSetRelationshipEdge.LeftFieldId);
        }
        else
        {
            dataSetRelationshipEdge =
                AllEdges.FirstOrDefault(f =>
                    f.RightDataSetId == previousDataSetId && f.LeftDataSetId == currentDataSetId);

            previousDataSetField =
                UsedDataSetFields.First(f => f.Id == dataSetRelationshipEdge.LeftFieldId);
            currentDataSetField =
                UsedDataSetFields.First(f => f.Id == dataSetRelationshipEdge.RightFieldId);
        }

        return (previousDataSetField, currentDataSetField);
    }

    /// <summary>
    /// Renders the column, then IN for rlsFilterIn or NOT IN for every other type, then a sub-query
    /// selecting the quoted alias followed by the stored from part exactly as given.
    /// </summary>
    private string GetSqlFilterSubQueryCondition(QueryFilterItem filter)
    {
        var column = UsedDataSetFields.First(f => f.Id == filter.FieldId);
        var columnName = column.ColumnAlias;
        var fieldQuotedSQL = DatabaseHandler.QuoteIdentifier(columnName);
        var aliasQuotedSQL = DatabaseHandler.QuoteIdentifier(filter.SubQueryAlias);
        var subQuery = $"{"SELECT"} {aliasQuotedSQL} {filter.SubQueryFromPart}";
        return $"{fieldQuotedSQL} {(filter.FilterType == FilterType.rlsFilterIn ? "IN" : "NOT IN")} ({subQuery})";
    }
}

/*
 * Builds the WHERE part of a query for cascade filtering across related data sets. It first tags
 * each used field with its role in the data config (measure, dimension, order, filter, other). It
 * then turns model relationships into a graph of data set nodes whose edges point from the "one"
 * side to the "many" side. Filter groups are rendered as conditions on the first node's data set,
 * and filters on other data sets are reached through nested IN subqueries along the paths passed
 * in. Callers must fill UsedDataSetFields, AllEdges, UsedDataSets and DataSetQueryParameters
 * before rendering filters, because every field and edge lookup reads them and throws when an
 * entry is absent.
 */
using System.Text;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.DatabaseQueryHandlers.Implementation;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryConstructors
{
    /// <summary>
    /// Derived constructors share the additional properties declared below; these must be assigned
    /// before any filter-building method runs, because none of them is set here.
    /// </summary>
    public abstract class AbstractCascadeFilterQueryConstructor : AbstractQueryConstructor
    {
        /// <summary>
        /// Optional extra SQL filter. When it is null, no SQL filter fields are added to the used
        /// fields and no IN / NOT IN subquery group is produced.
        /// </summary>
        protected FilterBySqlCode? FilterBySqlCode { get; }

        protected AbstractCascadeFilterQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
        {
            // When QueryConstructorOptions is null, the null-conditional access leaves this
            // property null, which turns off every SQL filter branch.
            FilterBySqlCode = queryConstructorData.QueryConstructorOptions?.FilterBySqlCode;
        }

        #region Additional Properties

        /// <summary>
        /// Параметры наборов данных, используемые в запросе.
        /// </summary>
        protected DataSetParameter[] DataSetQueryParameters { get; set; }

        /// <summary>
        /// Поля наборов данных, участвующих в построении запроса.
        /// </summary>
        protected List<DataSetFieldDTO> UsedDataSetFields { get; set; }

        /// <summary>
        /// Граф наборов данных, пути между которыми будут использоваться для составления условий каскадной фильтрации.
        /// </summary>
        protected List<DataSetGraphNode> QueryStructure { get; set; }

        /// <summary>
        /// Все ребра графа запроса.
        /// </summary>
        protected IEnumerable<DataSetGraphEdge> AllEdges { get; set; }

        /// <summary>
        /// Все используемые наборы данных в запросе.
        /// </summary>
        protected List<DataSet> UsedDataSets { get; set; }

        #endregion Additional Properties

        #region Абстрактные реализации | Обработка DataConfig

        /// <summary>
        /// Data config keys whose entries count as measures when fields are classified in
        /// GetModelQueryStructure. A new array is returned on each call.
        /// </summary>
        protected string[] GetValueConfigKeys()
        {
            return new[] { "values", "sizes", "values_x", "values_y", "values_line", "values_bar", "values_min", "values_max", "values_target" };
        }

        /// <summary>
        /// Collects the value-type configs under the keys above. It also appends synthetic measure
        /// configs for conditional-format source fields and for extra hints, so fields used only
        /// there are still tagged as measures.
        /// </summary>
        protected List<DataConfig> GetValueConfigs()
        {
            var valueConfigKeys = GetValueConfigKeys();
            var dataConfigs = DataConfigs
                .Where(w => valueConfigKeys.Contains(w.Key))
                .Select(s => s.Value)
                .ToList();
            // DataConfigAdditional is dereferenced without a null check, so it must be set before
            // this method is called.
            var conditionalFormatSourceFields = DataConfigAdditional.ConditionalFormatSourceFields;
            if (conditionalFormatSourceFields is { Count: > 0 })
            {
                dataConfigs.Add(new DataConfig(GraphDataConfigSchemaType.measures, DataConfigAdditional.ConditionalFormatSourceFields));
            }
            var extraHint = DataConfigAdditional.ExtraHints;
            if (extraHint is not null)
            {
                var extraHintValueConfigs = extraHint.FlatDataConfigs;
                if (extraHintValueConfigs is { Count: > 0 })
                {
                    // Every value of the flattened extra-hint configs is wrapped into one measures
                    // config, whatever key it was stored under.
                    dataConfigs.Add(new DataConfig(GraphDataConfigSchemaType.measures, DataConfigAdditional.ExtraHints.FlatDataConfigs.Values.ToList()));
                }
            }
            return dataConfigs;
        }

        /// <summary>
        /// Category configs are the entries whose key is one of the base class's group data types.
        /// Fields referenced by them are tagged as dimensions.
        /// </summary>
        protected DataConfig[] GetCategoryConfigs()
        {
            var categoryConfigKeys = GetGroupDataTypes();
            return DataConfigs
                .Where(w => categoryConfigKeys.Contains(w.Key))
                .Select(s => s.Value)
                .ToArray();
        }

        /// <summary>
        /// Добавляет поля, введенные в "Доп. SQL-фильтр", к используемым полям наборов данных.
        /// </summary>
        protected void AddSqlFilterFieldsToUsedDataSetFields()
        {
            // Fields from the extra SQL filter have to be in UsedDataSetFields. Later lookups such
            // as GetSqlFilterSubQueryCondition and the filter element builders call First on that
            // list and would throw for an unknown field id.
            if (FilterBySqlCode is not null)
            {
                var sqlFilterFieldIds = new List<int>();
                if (FilterBySqlCode.Fields is not null)
                {
                    sqlFilterFieldIds.AddRange(FilterBySqlCode.Fields.Select(s => s.Id));
                }

                if (FilterBySqlCode.MainDimensionFields is not null)
                {
                    sqlFilterFieldIds.AddRange(FilterBySqlCode.MainDimensionFields.Select(s => s.Id));
                }

                // Distinct only removes ids that appear in both SQL filter lists. The matching
                // fields are appended without checking what UsedDataSetFields already holds.
                UsedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields
                    .Where(x => sqlFilterFieldIds.Distinct().Contains(x.Id)));
            }
        }

        /// <summary>
        /// Получает представление графовой структуры используемых наборов данных для удобства последующего обхода.
        /// </summary>
        protected List<DataSetGraphNode> GetModelQueryStructure(IEnumerable<ModelRelationshipDTO> modelRelationships)
        {
            // Builds one node per data set that owns at least one used field, so fields must
            // already be in UsedDataSetFields, including the SQL filter fields, before this runs.
            // Each node lists its fields with a role flag and its outgoing edges derived from the
            // model relationships.
            var queryStructure = new List<DataSetGraphNode>();

            var requestDataConfigs = DataConfigs.GetRequestFields(DataConfigAdditional, true);

            if (DataConfigAdditional.RlsFilters is { Count: > 0 })
            {
                // RLS filter items are added to the request configs so that fields used only by
                // row-level filters are linked to data config items and can be tagged as filters.
                requestDataConfigs.AddRange(DataConfigAdditional.RlsFilters.SelectMany(s => s.DataFilters));
            }

            var categoryConfigs = GetCategoryConfigs();
            var valueConfigs = GetValueConfigs();
            var fieldsByDataSets = UsedDataSetFields.GroupBy(g => g.DataSetId);

            foreach (var dataSetIdGroup in fieldsByDataSets)
            {
                var dataSetNode = new DataSetGraphNode { DataSetId = dataSetIdGroup.Key };
                foreach (var field in dataSetIdGroup)
                {
                    var fieldType = FieldType.None;
                    var dataConfigItems = requestDataConfigs
                        .Where(w => w.Properties.Id == field.Id)
                        .ToList();

                    // An item can match both by Properties.Id and by FieldIds and then appear
                    // twice. Because the flags are combined with OR, a duplicate does not change
                    // the result.
                    dataConfigItems.AddRange(requestDataConfigs
                        .Where(w => w.Type == ConfigValueType.field)
                        .Where(w => w.Properties.FieldIds.Contains(field.Id))
                        .ToList());

                    // For each linked item, only the first matching role applies (measure, then
                    // dimension, then sort, then filter, otherwise other). Flags from different
                    // items accumulate; for example, a field used once in "values" and once as a
                    // filter gets Measure | Filter.
                    foreach (var relatedDataConfig in dataConfigItems)
                    {
                        if (valueConfigs.Any(a => a.Data.Contains(relatedDataConfig)))
                        {
                            fieldType |= FieldType.Measure;
                        }
                        else if (categoryConfigs.Any(a => a.Data.Contains(relatedDataConfig)))
                        {
                            fieldType |= FieldType.Dimension;
                        }
                        else if (DataConfigAdditional.DataSort is not null && DataConfigAdditional.DataSort.Contains(relatedDataConfig))
                        {
                            fieldType |= FieldType.Order;
                        }
                        else if (relatedDataConfig.Type == ConfigValueType.filter)
                        {
                            fieldType |= FieldType.Filter;
                        }
                        else
                        {
                            fieldType |= FieldType.Other;
                        }
                    }

                    // A field counts as a foreign key if any relationship references it on either
                    // side, even when the other data set is not among the used ones.
                    var fkRelation = modelRelationships.Any(w => w.LeftFieldId == field.Id || w.RightFieldId == field.Id);
                    // A field with no linked data config item would keep None. It is tagged Other
                    // so that it is not treated as a filter-only field when select lists are
                    // built.
                    if (fieldType == FieldType.None)
                    {
                        fieldType = FieldType.Other;
                    }

                    dataSetNode.Fields.Add(new DataSetFieldGraphData
                    {
                        DataSetFieldId = field.Id,
                        FieldType = fieldType,
                        DataType = field.DataType,
                        IsForeignKey = fkRelation,
                        DataConfigItems = dataConfigItems,
                        ColumnName = field.ColumnName,
                        ColumnAlias = field.ColumnAlias,
                        ParentNode = dataSetNode
                    });
                }

                // The filter guarantees this node is on one side of the relation. Edges are still
                // added when the data set on the other side has no node of its own.
                foreach (var relation in modelRelationships.Where(w => w.LeftFieldDataSetId == dataSetIdGroup.Key || w.RightFieldDataSetId == dataSetIdGroup.Key))
                {
                    // A one-to-one relation yields an edge on both end nodes, each time oriented
                    // so that the current node is the left side.
                    if (relation.ModelRelationshipType == ModelRelationshipType.OneToOne)
                    {
                        int relationLeftDataSetId, relationRightDataSetId, relationLeftFieldId, relationRightFieldId;
                        if (dataSetNode.DataSetId == relation.LeftFieldDataSetId)
                        {
                            relationLeftDataSetId = relation.LeftFieldDataSetId;
                            relationRightDataSetId = relation.RightFieldDataSetId;
                            relationLeftFieldId = relation.LeftFieldId;
                            relationRightFieldId = relation.RightFieldId;
                        }
                        else
                        {
                            relationLeftDataSetId = relation.RightFieldDataSetId;
                            relationRightDataSetId = relation.LeftFieldDataSetId;
                            relationLeftFieldId = relation.RightFieldId;
                            relationRightFieldId = relation.LeftFieldId;
                        }

                        dataSetNode.AdjacentEdges.Add(new DataSetGraphEdge
                        {
                            LeftDataSetId = relationLeftDataSetId,
                            LeftFieldId = relationLeftFieldId,
                            RightDataSetId = relationRightDataSetId,
                            RightFieldId = relationRightFieldId,
                            ModelRelationshipType = relation.ModelRelationshipType
                        });
                    }
                    else if (relation.ModelRelationshipType == ModelRelationshipType.ManyToOne
                             && relation.RightFieldDataSetId == dataSetIdGroup.Key)
                    {
                        // A many-to-one relation becomes an edge only on its right-hand ("one")
                        // node, reversed into OneToMany. For example, Left = data set 5 and Right
                        // = data set 3 gives node 3 the edge 3 → 5, while node 5 gets nothing.
                        dataSetNode.AdjacentEdges.Add(new DataSetGraphEdge
                        {
                            LeftDataSetId = relation.RightFieldDataSetId,
                            LeftFieldId = relation.RightFieldId,
                            RightDataSetId = relation.LeftFieldDataSetId,
                            RightFieldId = relation.LeftFieldId,
                            ModelRelationshipType = ModelRelationshipType.OneToMany
                        });
                    }
                    else if (relation.ModelRelationshipType == ModelRelationshipType.OneToMany
                             && relation.LeftFieldDataSetId == dataSetIdGroup.Key)
                    {
                        // A one-to-many relation is kept as it is, but only on its left-hand node.
                        // Together with the branch above, every non-one-to-one edge runs from the
                        // "one" side to the "many" side.
                        dataSetNode.AdjacentEdges.Add(new DataSetGraphEdge
                        {
                            LeftDataSetId = relation.LeftFieldDataSetId,
                            LeftFieldId = relation.LeftFieldId,
                            RightDataSetId = relation.RightFieldDataSetId,
                            RightFieldId = relation.RightFieldId,
                            ModelRelationshipType = ModelRelationshipType.OneToMany
                        });
                    }
                }

                queryStructure.Add(dataSetNode);
            }

            return queryStructure;
        }

        #endregion

        #region Абстрактные реализации | Подготовка запроса

        protected override void PrepareSelectArgumentsAndJoinsForInnerModelQuery(Dictionary<int, List<int>> fieldsForSelect,
            Dictionary<int, string> jointConditions,
            Dictionary<int, string> jointTypes,
            List<DataSetTreeNode> connectionTree,
            List<int> allRequestFieldIds,
            List<DataSetFieldDTO> usedDataSetFields)
        {
            // Fields whose flag is exactly Filter are excluded from select lists. A field with
            // combined flags such as Filter | Measure is still selected.
            var fieldsWithoutOnlyFilter = QueryStructure
                .SelectMany(s => s.Fields)
                .Where(w => w.FieldType != FieldType.Filter)
                .Select(s => s.DataSetFieldId);

            foreach (var nodeId in connectionTree.Select(s => s.DataSetId))
            {
                // Each tree node gets the requested field ids that belong to its data set, minus
                // the filter-only ones. Every tree node receives a key here, so the edge indexing
                // below relies on edges only touching data sets that are in connectionTree.
                fieldsForSelect[nodeId] = allRequestFieldIds
                    .Where(w => usedDataSetFields.Where(x => x.DataSetId == nodeId).Any(a => a.Id == w) && fieldsWithoutOnlyFilter.Contains(w))
                    .ToList();
            }

            // The first node of connectionTree is treated as the root. An empty tree makes First
            // throw.
            var startConnectionTreeNode = connectionTree.First();

            // Breadth-first walk over tree edges starting from the root's edges. Each right-hand
            // node's edges are queued after its own edge is processed, so joins are appended
            // parent before child.
            var treeEdgesQueue = new Queue<DataSetTreeEdge>(startConnectionTreeNode.AdjacentEdges);
            while (treeEdgesQueue.Count != 0)
            {
                var edge = treeEdgesQueue.Dequeue();
                var leftDataSetId = edge.LeftDataSetId;
                var rightDataSetId = edge.RightDataSetId;
                // Both join key fields must be selected on their sides so that the join condition
                // can reference them. The indexer throws if an edge names a data set that is not
                // in the tree.
                fieldsForSelect[leftDataSetId].Add(edge.LeftFieldId);
                fieldsForSelect[rightDataSetId].Add(edge.RightFieldId);

                AppendJoinTypesAndConditions(jointTypes, jointConditions, edge);

                // When the right-hand data set is not in connectionTree, the walk stops on that
                // branch.
                var adjacentNode = connectionTree.FirstOrDefault(f => f.DataSetId == rightDataSetId);
                adjacentNode?.AdjacentEdges.ForEach(f => treeEdgesQueue.Enqueue(f));
            }

            // Join keys may already have been present as requested fields, so each list is reduced
            // to distinct ids.
            foreach (var fieldsForSelectNode in fieldsForSelect)
            {
                fieldsForSelect[fieldsForSelectNode.Key] = fieldsForSelectNode.Value.Distinct().ToList();
            }
        }

        /// <summary>
        /// Построение части запроса для определённого узла.
        /// </summary>
        protected async Task<string> GetQueryNodeFilterPartAsync(
            List<DataFilterGroup> dataFilters,
            List<DataFilterGroup> rlsFilters,
            int firstNodeDataSetId,
            List<List<int>> pathsBetweenNodes)
        {
            // Holds at most two parts: a separately rendered RLS part and the part for the
            // ordinary filters. Both are joined with AND at the end.
            var filters = new List<string>(2);

            if (rlsFilters is not null)
            {
                // A single RLS group with no OR joins is merged into the ordinary filters. This
                // mutates both the caller's dataFilters list and that group's JoinType. In this
                // branch dataFilters must not be null.
                if ((rlsFilters.Count == 1)
                    && rlsFilters.First().DataFilters.All(a => a.Properties.Join != JoinType.OR))
                {
                    var rlsDataFilterGroup = rlsFilters.First();
                    if (dataFilters.Any())
                    {
                        // The group's join is forced to AND only when other groups exist. When the
                        // RLS group is the only group, its join is never rendered anyway, because
                        // GetQueryNodeFilterGroupAsync ignores the join of the first rendered
                        // group.
                        rlsDataFilterGroup.JoinType = JoinType.AND;
                    }

                    dataFilters.Add(rlsDataFilterGroup);
                }
                else
                {
                    // Several RLS groups, or one with an OR join, are rendered as their own
                    // parenthesised part, so the AND at the end cannot be weakened by an OR inside
                    // them. An empty RLS list also lands here and renders to null.
                    var rlsQueryFilterGroups = rlsFilters.Select(s => new QueryFilterGroup(s)).ToList();
                    filters.Add(await GetQueryNodeFilterGroupAsync(rlsQueryFilterGroups, firstNodeDataSetId, pathsBetweenNodes));
                }
            }

            dataFilters = CombineDataFilters(dataFilters);
            var queryFilterGroups = dataFilters.Select(s => new QueryFilterGroup(s)).ToList();

            if (FilterBySqlCode is not null)
            {
                // The SQL filter group is added after combining, so it stays a separate AND group
                // and never merges with user filters.
                var queryFilterGroupFromSqlFilters = GetQueryFilterGroupFromSqlFilters();
                queryFilterGroups.Add(queryFilterGroupFromSqlFilters);
            }

            filters.Add(await GetQueryNodeFilterGroupAsync(queryFilterGroups, firstNodeDataSetId, pathsBetweenNodes));

            var filtersPart = filters.Where(x => !string.IsNullOrEmpty(x));
            // Returns null rather than an empty string when no part produced a condition.
            return filtersPart.Any()
                ? $"WHERE {string.Join(" AND ", filtersPart)}"
                : null;
        }

        /// <summary>
        /// Merges all groups free of OR items into one AND group, so that
        /// GetQueryNodeFilterGroupAsync can render them through the composite tree. For example,
        /// G1{a, b}, G2{c} and G3{d OR e} become [G3, {a, b, c} with AND].
        /// </summary>
        private List<DataFilterGroup> CombineDataFilters(List<DataFilterGroup> dataFilters)
        {
            // Any group joined with OR keeps the structure unchanged, since merging across it
            // would alter the boolean meaning.
            if (dataFilters is null || dataFilters.Count == 0
                || dataFilters.Any(a => a.JoinType == JoinType.OR))
            {
                return dataFilters;
            }

            var andSplitFilters = dataFilters.Where(w => w.DataFilters.All(a => a.Properties.Join != JoinType.OR));
            // With fewer than two OR-free groups there is nothing to merge. A group with no items
            // counts as OR-free because All on an empty sequence is true.
            if (andSplitFilters.Count() < 2)
            {
                return dataFilters;
            }

            var allAndFilters = andSplitFilters.SelectMany(s => s.DataFilters).ToList();
            // Items keep their own objects, so the join is changed in place. The first item keeps
            // its original join, which is not rendered for a leading element.
            foreach (var andFilter in allAndFilters.Skip(1).Where(w => w.Properties.Join != JoinType.AND))
            {
                andFilter.Properties.Join = JoinType.AND;
            }

            // Groups containing an OR item are kept first, and the merged AND group is appended
            // last, so group order can change.
            var mergedFilters = dataFilters.Where(w => w.DataFilters.Any(a => a.Properties.Join == JoinType.OR)).ToList();

            mergedFilters.Add(new DataFilterGroup
            {
                DataFilters = allAndFilters,
                JoinType = JoinType.AND
            });

            return mergedFilters;
        }

        /// <summary>
        /// Called only when FilterBySqlCode is not null, which the null-forgiving operator relies
        /// on.
        /// </summary>
        private QueryFilterGroup GetQueryFilterGroupFromSqlFilters()
        {
            var queryFilterGroup = new List<QueryFilterItem>();

            if (FilterBySqlCode!.Fields is not null)
            {
                foreach (var sqlFilter in FilterBySqlCode.Fields)
                {
                    // Fields from the main SQL filter exclude rows whose key appears in its FROM
                    // part (NOT IN).
                    var queryFilterItem = new QueryFilterItem
                    {
                        FilterBehaviour = FilterBehaviour.SubQuery,
                        FilterType = FilterType.notin,
                        FieldId = sqlFilter.Id,
                        SubQueryAlias = sqlFilter.Alias,
                        SubQueryFromPart = FilterBySqlCode.FromPart
                    };
                    queryFilterGroup.Add(queryFilterItem);
                }
            }

            if (FilterBySqlCode.MainDimensionFields is not null)
            {
                foreach (var sqlFilter in FilterBySqlCode.MainDimensionFields)
                {
                    // Main-dimension fields keep only rows whose key appears in the main-dimension
                    // FROM part (IN).
                    var queryFilterItem = new QueryFilterItem
                    {
                        FilterBehaviour = FilterBehaviour.SubQuery,
                        FilterType = FilterType.@in,
                        FieldId = sqlFilter.Id,
                        SubQueryAlias = sqlFilter.Alias,
                        SubQueryFromPart = FilterBySqlCode.MainDimensionFromPart
                    };
                    queryFilterGroup.Add(queryFilterItem);
                }
            }

            return new QueryFilterGroup
            {
                JoinType = JoinType.AND,
                QueryFilters = queryFilterGroup
            };
        }

        /// <summary>
        /// Renders each group in parentheses and wraps the whole result in one more pair. For
        /// example, groups rendering "x" and then "y" with JoinType OR produce "((x) OR (y))".
        /// </summary>
        private async Task<string> GetQueryNodeFilterGroupAsync(List<QueryFilterGroup> filters, int firstNodeDataSetId, List<List<int>> pathsBetweenNodes)
        {
            if (filters is null) { return null; }
            var result = new StringBuilder();

            foreach (var filterGroup in filters)
            {
                // Empty groups are skipped before any join is written, so they never leave a
                // dangling AND/OR.
                if (filterGroup.QueryFilters.Count == 0) { continue; }

                List<string> filterGroupParts;
                // Only groups with more than one item and no OR joins use the composite tree,
                // which combines filters on the same data set in one subquery. Single items and OR
                // groups go through the standard path.
                if (filterGroup.QueryFilters.Count > 1
                    && filterGroup.QueryFilters.All(a => a.Join != JoinType.OR))
                {
                    filterGroupParts = await GetCompositeFilterElementsAsync(filterGroup.QueryFilters, firstNodeDataSetId, pathsBetweenNodes);
                }
                else
                {
                    filterGroupParts = await GetStandardFilterElementsAsync(filterGroup.QueryFilters, firstNodeDataSetId, pathsBetweenNodes);
                }

                filterGroupParts = filterGroupParts.Where(w => !string.IsNullOrEmpty(w)).ToList();
                if (filterGroupParts.Count == 0) { continue; }
                // A group's join is written only after something has been rendered, so the join of
                // the first non-empty group is ignored. The enum name (for example AND) is used as
                // the SQL keyword.
                var groupJoin = filterGroup.JoinType is not null
                    && result.Length != 0
                    ? $" {filterGroup.JoinType.Value} "
                    : string.Empty;
                // Standard elements already carry their own join prefixes, so they are separated
                // only by spaces.
                result.Append($"{groupJoin}({string.Join(" ", filterGroupParts)})");
            }

            return result.Length > 0 ? $"({result})" : null;
        }

        private async Task<List<string>> GetCompositeFilterElementsAsync(
            List<QueryFilterItem> filterGroup,
            int firstNodeDataSetId,
            List<List<int>> pathsBetweenNodes)
        {
            // The root sits at level 1 and has no parent. Levels define the bottom-up order in
            // which subqueries are built below.
            var filterTreeNodes = new List<DataSetFilterTreeNode>
            {
                new()
                {
                    DataSetId = firstNodeDataSetId,
                    ParentDataSetId = null,
                    Level = 1
                }
            };

            foreach (var filter in filterGroup)
            {
                // First throws if the filter's field is not in UsedDataSetFields.
                var relatedDataSetField = UsedDataSetFields.First(f => f.Id == filter.FieldId);

                if (relatedDataSetField.DataSetId == firstNodeDataSetId)
                {
                    var node = filterTreeNodes.First(f => f.DataSetId == relatedDataSetField.DataSetId);
                    node.QueryFilterItems.Add(filter);
                }
                else
                {
                    // Only the first path from the root to the filter's data set is used. A filter
                    // with no path adds no node and is silently left out.
                    var path = pathsBetweenNodes
                        .FirstOrDefault(f => f.First() == firstNodeDataSetId && f.Last() == relatedDataSetField.DataSetId);

                    if (path is not null)
                    {
                        for (var i = 1; i < path.Count; i++)
                        {
                            var parentTreeNode = filterTreeNodes.First(f => f.DataSetId == path[i - 1]);
                            // Nodes shared by several paths are created once, and the level from
                            // the first path that created them is kept.
                            var currentTreeNode = filterTreeNodes.FirstOrDefault(f => f.DataSetId == path[i]);

                            if (currentTreeNode is null)
                            {
                                var newNode = new DataSetFilterTreeNode
                                {
                                    DataSetId = path[i],
                                    ParentDataSetId = path[i - 1],
                                    Level = i + 1
                                };
                                // The filter attaches only to the last node of its path.
                                // Intermediate nodes exist only to chain IN subqueries.
                                if (i == path.Count - 1)
                                {
                                    newNode.QueryFilterItems.Add(filter);
                                }

                                filterTreeNodes.Add(newNode);
                            }
                            else if (i == path.Count - 1)
                            {
                                currentTreeNode.QueryFilterItems.Add(filter);
                            }

                            // Child ids are kept unique so that each child's IN condition is
                            // written once in its parent.
                            if (!parentTreeNode.ChildDataSetIds.Contains(path[i]))
                            {
                                parentTreeNode.ChildDataSetIds.Add(path[i]);
                            }
                        }
                    }
                }
            }

            var dataSetFilterExpressions = new Dictionary<int, string>();
            var maxLevel = filterTreeNodes.Max(m => m.Level);
            // Builds subqueries from the deepest level up to level 2. A node's expression embeds
            // those of its children, which must already be in the dictionary. For example, with
            // path [1, 2, 3]: node 3 is built first, then node 2 uses "key IN (expr3)", and the
            // root uses "key IN (expr2)".
            for (var i = maxLevel; i > 1; i--)
            {
                foreach (var treeNode in filterTreeNodes.Where(w => w.Level == i))
                {
                    var dataSetFilterExpression = await GetTreeNodeFilterConditionAsync(treeNode, treeNode.DataSetId, treeNode.ParentDataSetId.Value, dataSetFilterExpressions);
                    dataSetFilterExpressions[treeNode.DataSetId] = dataSetFilterExpression;
                }
            }

            var firstTreeNode = filterTreeNodes.First(f => f.DataSetId == firstNodeDataSetId);
            var firstChildSubQueries = GetTreeNodeSubQueryConditions(firstTreeNode, dataSetFilterExpressions);
            // The root's own filters and child IN conditions are joined with AND into one element.
            // If every filter lacked a path, the element is empty and is dropped by the caller.
            var firstFilterPart = string.Join(" AND ", firstChildSubQueries);

            return new List<string> { firstFilterPart };
        }

        private async Task<string> GetTreeNodeFilterConditionAsync(
            DataSetFilterTreeNode treeNode,
            int currentDataSetId,
            int previousDataSetId,
            Dictionary<int, string> dataSetFilterExpressions)
        {
            // Returns the edge field on this node's data set and the one on its parent's. The
            // first one is selected and grouped so that the parent can match it with IN.
            var (currentDataSetField, previousDataSetField) = GetEdgeFields(currentDataSetId, previousDataSetId);
            var currentDataSet = UsedDataSets.First(f => f.Id == currentDataSetId);
            var subQueryConditions = GetTreeNodeSubQueryConditions(treeNode, dataSetFilterExpressions);

            var keyAlias = DatabaseQueryHandler.QuoteIdentifier(currentDataSetField.ColumnAlias);
            var keyAliasOrCast = keyAlias;
            // When the parent's key is a string and this key is not, the selected key is cast to
            // string so that both sides of the parent's IN have the same type.
            if (currentDataSetField.DataType != DataSetFieldDataType.String
                && previousDataSetField.DataType == DataSetFieldDataType.String)
            {
                keyAliasOrCast = DatabaseQueryHandler.ExpressionBuilder.CastToString(keyAliasOrCast);
            }

            // With ReduceCasts off on ClickHouse, a string key is cast again with the ClickHouse
            // expression builder. This cannot stack with the cast above, which applies only to
            // non-string keys.
            if (!FeatureFlags.ReduceCasts
                && currentDataSetField.DataType == DataSetFieldDataType.String
                && DatabaseQueryHandler is ClickhouseDatabaseQueryHandler)
            {
                keyAliasOrCast = new DataHandlers.ExpressionBuilder.ClickHouseExpressionBuilder().CastToString(
                    new DataHandlers.ExpressionBuilder.Expr(keyAliasOrCast)).ToString();
            }

            // The key alias and its possibly cast expression are passed as a single
            // alias-to-expression pair.
            var queryBuilder = await GetDataSetBaseQueryAsync(currentDataSet,
                DataSetQueryParameters,
                new Dictionary<string, string>
                {
                    { keyAlias, keyAliasOrCast }
                });
            queryBuilder.WherePart = string.Join(" AND ", subQueryConditions);
            // Grouping by the key makes the subquery return each key value once.
            queryBuilder.GroupByPart = keyAlias;

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Produces the AND-able conditions for one tree node: its own filters, then one IN
        /// condition per child.
        /// </summary>
        private List<string> GetTreeNodeSubQueryConditions(
            DataSetFilterTreeNode treeNode,
            Dictionary<int, string> dataSetFilterExpressions)
        {
            var subQueryConditions = new List<string>();
            foreach (var filter in treeNode.QueryFilterItems)
            {
                var dataSetField = UsedDataSetFields.First(f => f.Id == filter.FieldId);
                string filterPart;

                if (filter.FilterBehaviour == FilterBehaviour.Expression)
                {
                    // Expression filters need a FilterType; Value throws when it is null.
                    filterPart = DatabaseQueryHandler.GetFilterExpression(0, filter.FilterType.Value, filter.Values, dataSetField.ColumnAlias, dataSetField.DataType, 0, QueryConstructionMode.Table);
                }
                else
                {
                    filterPart = GetSqlFilterSubQueryCondition(filter);
                }

                subQueryConditions.Add(filterPart);
            }

            foreach (var childNodeDataSetId in treeNode.ChildDataSetIds)
            {
                // Returns the child's edge field and this node's edge field. This node's field is
                // tested against the child's prebuilt subquery, which must already be in the
                // dictionary.
                var (left, right) = GetEdgeFields(childNodeDataSetId, treeNode.DataSetId);
                var op = DatabaseQueryHandler.QuoteIdentifier(right.ColumnAlias) + " IN ("
                         + dataSetFilterExpressions[childNodeDataSetId]
                         + ")";
                subQueryConditions.Add(op);
            }

            return subQueryConditions;
        }

        /// <summary>
        /// Для стандартных операций с фильтрами (AND, OR).
        /// </summary>
        private async Task<List<string>> GetStandardFilterElementsAsync(
            List<QueryFilterItem> filterGroup,
            int firstNodeDataSetId,
            List<List<int>> pathsBetweenNodes)
        {
            // Renders each filter as its own element. Elements after the first get their join
            // keyword prefixed, so [a, OR b] becomes "a" and "OR b", which the caller joins with
            // spaces into "a OR b". Filters without a path produce no element.
            var filterElements = new List<string>();
            foreach (var filter in filterGroup)
            {
                var relatedDataSetField = UsedDataSetFields.First(f => f.Id == filter.FieldId);

                // Filters on the root's data set are applied directly to its column, with no
                // subquery.
                if (relatedDataSetField.DataSetId == firstNodeDataSetId)
                {
                    string filterPart;
                    if (filter.FilterBehaviour == FilterBehaviour.Expression)
                    {
                        filterPart = DatabaseQueryHandler.GetFilterExpression(0, filter.FilterType.Value, filter.Values, relatedDataSetField.ColumnAlias, relatedDataSetField.DataType, 0, QueryConstructionMode.Table);
                    }
                    else
                    {
                        filterPart = GetSqlFilterSubQueryCondition(filter);
                    }

                    if (filter.Join is not null && filterElements.Count > 0)
                    {
                        filterPart = $"{filter.Join.ToString()?.ToUpper()} {filterPart}";
                    }

                    filterElements.Add(filterPart);
                }
                else
                {
                    var path = pathsBetweenNodes
                        .FirstOrDefault(f => f.First() == firstNodeDataSetId && f.Last() == relatedDataSetField.DataSetId);

                    if (path is not null)
                    {
                        // The path ends at a data set other than the root and so has at least two
                        // entries, which makes path[^2] valid.
                        var currentDataSetId = path[^1];
                        var previousDataSetId = path[^2];
                        var (currentDataSetField, previousDataSetField) = GetEdgeFields(currentDataSetId, previousDataSetId);
                        var currentDataSet = UsedDataSets.First(f => f.Id == currentDataSetId);

                        // The innermost subquery filters the last data set directly and selects
                        // its key towards the previous data set.
                        var subQueryWhereCondition = filter.FilterBehaviour == FilterBehaviour.Expression
                            ? DatabaseQueryHandler.GetFilterExpression(0, filter.FilterType.Value, filter.Values, relatedDataSetField.ColumnAlias, relatedDataSetField.DataType, 0, QueryConstructionMode.Table)
                            : GetSqlFilterSubQueryCondition(filter);

                        var keyAlias = DatabaseQueryHandler.QuoteIdentifier(currentDataSetField.ColumnAlias);
                        var keyAliasOrCast = keyAlias;
                        if (currentDataSetField.DataType != DataSetFieldDataType.String
                            && previousDataSetField.DataType == DataSetFieldDataType.String)
                        {
                            keyAliasOrCast = DatabaseQueryHandler.ExpressionBuilder.CastToString(keyAliasOrCast);
                        }

                        var queryBuilder = await GetDataSetBaseQueryAsync(currentDataSet,
                            DataSetQueryParameters,
                            new Dictionary<string, string>
                            {
                                { keyAlias, keyAliasOrCast }
                            });
                        queryBuilder.WherePart = subQueryWhereCondition;
                        queryBuilder.GroupByPart = keyAlias;
                        var subQuery = queryBuilder.ToString();

                        // Wraps the subquery once per intermediate data set, walking back towards
                        // the root. For example, path [1, 4, 7] gives: the key of 4 towards 1,
                        // selected from data set 4 where the key of 4 towards 7 is IN (the key of
                        // 7 selected from data set 7 under the filter). A two-entry path skips the
                        // loop.
                        for (var i = path.Count - 2; i > 0; i--)
                        {
                            currentDataSetId = path[i];
                            previousDataSetId = path[i - 1];
                            var nextDataSetId = path[i + 1];
                            currentDataSet = UsedDataSets.First(f => f.Id == currentDataSetId);
                            (currentDataSetField, previousDataSetField) = GetEdgeFields(currentDataSetId, previousDataSetId);
                            var foreignKeyToCurrentFromPreviousFieldAlias = DatabaseQueryHandler.QuoteIdentifier(currentDataSetField.ColumnAlias);
                            var foreignKeyToCurrentFromPreviousFieldExpression = foreignKeyToCurrentFromPreviousFieldAlias;
                            if (currentDataSetField.DataType != DataSetFieldDataType.String
                                && previousDataSetField.DataType == DataSetFieldDataType.String)
                            {
                                foreignKeyToCurrentFromPreviousFieldExpression = DatabaseQueryHandler.ExpressionBuilder.CastToString(foreignKeyToCurrentFromPreviousFieldExpression);
                            }

                            // The first returned field lies on the next data set and the second on
                            // the current one. The current side is cast when the next side's key
                            // is non-string and this side's is a string, mirroring the cast on the
                            // inner subquery's selected key.
                            var (primaryKeyToCurrentField, foreignKeyToNextFromCurrentField) = GetEdgeFields(nextDataSetId, currentDataSetId);
                            var foreignKeyToNextFromCurrentFieldAlias = DatabaseQueryHandler.QuoteIdentifier(foreignKeyToNextFromCurrentField.ColumnAlias);
                            if (primaryKeyToCurrentField.DataType != DataSetFieldDataType.String
                                && foreignKeyToNextFromCurrentField.DataType == DataSetFieldDataType.String)
                            {
                                foreignKeyToNextFromCurrentFieldAlias = DatabaseQueryHandler.ExpressionBuilder.CastToString(foreignKeyToNextFromCurrentFieldAlias);
                            }

                            queryBuilder = await GetDataSetBaseQueryAsync(currentDataSet,
                                DataSetQueryParameters,
                                new Dictionary<string, string>
                                {
                                    { foreignKeyToCurrentFromPreviousFieldAlias, foreignKeyToCurrentFromPreviousFieldExpression }
                                });
                            queryBuilder.WherePart = $"{foreignKeyToNextFromCurrentFieldAlias} IN ({subQuery})";
                            queryBuilder.GroupByPart = foreignKeyToCurrentFromPreviousFieldAlias;
                            subQuery = queryBuilder.ToString();
                        }

                        // The second returned field lies on the root data set and is tested
                        // against the outermost subquery.
                        var (foreignKey, primaryKey) = GetEdgeFields(path[1], path[0]);
                        var primaryKeyAlias = primaryKey.ColumnAlias;
                        primaryKeyAlias = DatabaseQueryHandler.QuoteIdentifier(primaryKeyAlias);
                        var primaryKeyAliasOrCast = primaryKeyAlias;
                        // The root key is cast to string when it is non-string but the other side
                        // is a string. With ReduceCasts off, a string root key is cast as well.
                        if (primaryKey.DataType != DataSetFieldDataType.String
                            && foreignKey.DataType == DataSetFieldDataType.String)
                        {
                            primaryKeyAliasOrCast = DatabaseQueryHandler.ExpressionBuilder.CastToString(primaryKeyAlias);
                        }
                        else if (!FeatureFlags.ReduceCasts && primaryKey.DataType == DataSetFieldDataType.String)
                        {
                            primaryKeyAliasOrCast = DatabaseQueryHandler.ExpressionBuilder.CastToString(primaryKeyAlias);
                        }

                        var filterPart = $"{primaryKeyAliasOrCast} IN ({subQuery})";

                        if (filter.Join is not null && filterElements.Count > 0)
                        {
                            filterPart = $"{filter.Join.ToString()?.ToUpper()} {filterPart}";
                        }

                        filterElements.Add(filterPart);
                    }
                }
            }

            return filterElements;
        }

        /// <summary>
        /// Returns the edge field on currentDataSetId first and the one on previousDataSetId
        /// second, whichever direction the edge was stored in. The previous-to-current direction is
        /// tried first.
        /// </summary>
        private KeyValuePair<DataSetFieldDTO, DataSetFieldDTO> GetEdgeFields(int currentDataSetId, int previousDataSetId)
        {
            var edge = AllEdges.FirstOrDefault(f => f.LeftDataSetId == previousDataSetId
                                                    && f.RightDataSetId == currentDataSetId);
            DataSetFieldDTO leftDataSetField;
            DataSetFieldDTO rightDataSetField;
            if (edge is not null)
            {
                leftDataSetField = UsedDataSetFields.First(f => f.Id == edge.RightFieldId);
                rightDataSetField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
            }
            else
            {
                // If neither direction has an edge, edge stays null and the next line throws, so
                // callers must pass adjacent data sets from the graph.
                edge = AllEdges.FirstOrDefault(f => f.RightDataSetId == previousDataSetId
                                                    && f.LeftDataSetId == currentDataSetId);
                leftDataSetField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                rightDataSetField = UsedDataSetFields.First(f => f.Id == edge.RightFieldId);
            }

            return new KeyValuePair<DataSetFieldDTO, DataSetFieldDTO>(leftDataSetField, rightDataSetField);
        }

        private string GetSqlFilterSubQueryCondition(QueryFilterItem filter)
        {
            var dataSetField = UsedDataSetFields.First(f => f.Id == filter.FieldId);
            var dataSetFieldAlias = dataSetField.ColumnAlias;
            var dataSetFieldAliasQuoted = DatabaseQueryHandler.QuoteIdentifier(dataSetFieldAlias);
            var sqlFilterAliasQuoted = DatabaseQueryHandler.QuoteIdentifier(filter.SubQueryAlias);
            // The stored FROM part is inserted as written right after the selected column, so it
            // has to contain the FROM clause and anything that follows it.
            var sqlFilterSubQuery = $"SELECT {sqlFilterAliasQuoted} {filter.SubQueryFromPart}";
            // Any filter type other than in produces NOT IN.
            return $"{dataSetFieldAliasQuoted} {(filter.FilterType == FilterType.@in ? "IN" : "NOT IN")} ({sqlFilterSubQuery})";
        }

        #endregion
    }
}

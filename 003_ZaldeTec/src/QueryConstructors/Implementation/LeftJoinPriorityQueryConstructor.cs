/*
 * Builds a SQL query over several data-model tables joined along a tree of relationships between
 * them. PrepareDataAndCheckApplicabilityAsync must run first: it decides whether this constructor
 * applies and fills the shared properties (field lists, used data sets, query structure,
 * connection tree, first node, paths and query-string parameters) that the later steps read.
 * ConstructCommonQueryAsync then renders the inner model query from ConstructInnerModelQuery as
 * the FROM part of an outer query, which adds select elements, optional grouping and ordering, and
 * limit/offset. The inner query walks the connection tree breadth-first, emitting one aliased
 * subquery per table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.QueryConstructors.Implementation
{
    public sealed class LeftJoinPriorityQueryConstructor : AbstractCascadeFilterQueryConstructor
    {
        /// <summary>
        /// Options and Limit are read in ConstructCommonQueryAsync to compute the pager offset and
        /// the LIMIT clause.
        /// </summary>
        private DashboardItemViewOptionsViewModel Options { get; }
        private int? Limit { get; }
        private string CteAlias { get; }

        #region --- Класс LeftJoinConstructor ---

        /// <summary>
        /// Конструктор запроса для выборки полей из нескольких таблиц модели данных,
        /// связанных между собой без связей типа <see cref="ModelRelationshipType.OneToOne"/>.
        /// </summary>
        public LeftJoinPriorityQueryConstructor(QueryConstructorDataDTO queryConstructorData) :
            base(queryConstructorData)
        {
            Options          = queryConstructorData.Options;
            Limit            = queryConstructorData.Limit;
            CteAlias         = queryConstructorData.CteAlias;
        }

        /// <summary>
        /// Запускает подготовку данных, необходимых для построения запроса, и проверяет, подходит ли данный конструктор для запуска.
        /// Конструктор не применяется, если выполняется хотя бы одно из следующих условий:
        /// - в фильтре по sql-выражению больше одного поля,
        /// - все поля выборки относятся к одной таблице модели,
        /// - количество значений, указанных во вкладке "Поля", не равно одному,
        /// - в дереве связей таблиц выборки есть связь типа <see cref="ModelRelationshipType.OneToOne"/>.
        /// </summary>
        /// <returns>Удовлетворяет ли конструктор заранее выставленным условиям применимости.</returns>
        public override async Task<bool> PrepareDataAndCheckApplicabilityAsync()
        {
            // The property pattern is false when FilterBySqlCode is null, so a missing SQL filter
            // does not block the constructor; only one with two or more fields does.
            if (FilterBySqlCode is {Fields.Count: > 1})
                return false;

            AllRequestFieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional, true);

            // Requested ids that have no matching field in the application container are dropped
            // here without error.
            RelatedDataSetFields = ApplicationDataContainer.DataSetFields.Where(w => AllRequestFieldIds.Contains(w.Id))
                                                                         .ToList();
            // Fields from data sets 3, 3 and 7 give the distinct set {3, 7}, a count of 2, so the
            // query spans more than one table.
            bool isMoreThanOneDataSet = RelatedDataSetFields.Select(s => s.DataSetId)
                                                            .Distinct()
                                                            .Count() > 1;
            var sourceConfigs = GetValueConfigs();

            // Exactly one value config is required; zero or several make the constructor
            // inapplicable.
            if (!isMoreThanOneDataSet || sourceConfigs.Count != 1)
                return false;

            // Fields on both sides of every model relationship are collected so that join columns
            // can be selected even when the user did not pick them.
            var relationshipFields = ApplicationDataContainer.ModelRelationships.Select(x => x.LeftFieldId)
                                                             .ToList();
            relationshipFields.AddRange(ApplicationDataContainer.ModelRelationships.Select(x => x.RightFieldId));

            UsedDataSetFields = new List<DataSetFieldDTO>();
            UsedDataSetFields.AddRange(RelatedDataSetFields);
            UsedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields.Where(x => relationshipFields.Distinct()
                                                                                                            .Contains(x
                                                                                                                .Id)));
            AddSqlFilterFieldsToUsedDataSetFields();
            // Duplicates, from a field that is both requested and a relationship or filter field,
            // are removed according to DataSetFieldDTO's equality.
            UsedDataSetFields = UsedDataSetFields.Distinct()
                                                 .ToList();

            // Loads the data set rows for every table that owns a used field, without change
            // tracking; the in-memory id list is sent to the database as a set for Contains.
            var usedDataSets = await DatabaseContext.DataSets.Where(x => UsedDataSetFields.Select(y => y.DataSetId)
                                                                                          .Distinct()
                                                                                          .Contains(x.Id))
                                                    .AsNoTracking()
                                                    .ToListAsync(CancellationToken);

            UsedDataSets = usedDataSets;

            var dataSetIds = UsedDataSetFields.Select(x => x.DataSetId)
                                              .Distinct()
                                              .ToList();

            // QueryStructure is built from all model relationships, and AllEdges flattens the
            // adjacent edges of its nodes.
            QueryStructure = GetModelQueryStructure(ApplicationDataContainer.ModelRelationships);
            AllEdges       = QueryStructure.SelectMany(s => s.AdjacentEdges);
            // The adjacency dictionary is the graph that every GetShortestPath call below
            // searches.
            var adjacencyDictionary = ApplicationDataContainer.ModelRelationships.GetDataSetsAdjacencyDictionary();

            const FieldType nonFilterFieldTypes = FieldType.Measure | FieldType.Dimension | FieldType.Order;

            // A table whose fields are all filter-only is excluded from the tree's targets: a
            // field typed Filter alone matches, while Filter|Dimension does not, because its AND
            // with nonFilterFieldTypes is nonzero.
            var excludedFilterDataSetIds = QueryStructure.Where(w =>
                                                             w.Fields.Any(a => a.FieldType.HasFlag(FieldType.Filter)) &&
                                                             w.Fields.All(a => (a.FieldType & nonFilterFieldTypes) == 0))
                                                         .Select(s => s.DataSetId)
                                                         .ToArray();

            var relatedDataSetIds = RelatedDataSetFields
                                   .Select(x => x.DataSetId)
                                   .Distinct()
                                   .Where(w => !excludedFilterDataSetIds.Contains(w))
                                   .ToList();

            // Builds every ordered pair of distinct ids: for [1, 2, 3] this yields (1,2), (1,3),
            // (2,1), (2,3), (3,1), (3,2), that is n*(n-1) pairs.
            var connections = relatedDataSetIds
                             .SelectMany((_, i) => relatedDataSetIds.Where((id, index) => index != i),
                                         (id, otherId) => Tuple.Create(id, otherId))
                             .ToArray();

            var connectionPaths = connections.Select(pair =>
                                                 GetShortestPath(adjacencyDictionary, pair.Item1, pair.Item2))
                                             .ToList();

            // The tree merges the shortest paths between all pairs; its first element is treated
            // as the root throughout the class.
            ConnectionTree = GetConnectionTree(connectionPaths, relatedDataSetIds, adjacencyDictionary,
                                               ApplicationDataContainer.ModelRelationships);

            var edges2      = ConnectionTree.SelectMany(x => x.AdjacentEdges);
            // A single OneToOne edge anywhere in the connection tree rejects the constructor.
            bool isOneWeak2 = edges2.Any(x => x.ModelRelationshipType == ModelRelationshipType.OneToOne);

            if (isOneWeak2)
                return false;

            int firstNodeId = ConnectionTree.First()
                                            .DataSetId;

            // FirstNode is the query-structure node of the tree root, so filters and grouping in
            // the inner query attach to the root subquery; First throws if the root is absent from
            // QueryStructure.
            FirstNode = QueryStructure.First(f => f.DataSetId == firstNodeId);

            // Paths run from the root to every table with a used field; empty paths are discarded
            // and the rest are sorted shortest first.
            PathsBetweenNodes = dataSetIds.Select(id =>
                                               GetShortestPath(adjacencyDictionary, firstNodeId, id))
                                          .Where(path => path.Any())
                                          .OrderBy(path => path.Count)
                                          .ToList();

            var pathNodes = PathsBetweenNodes.SelectMany(x => x)
                                             .Distinct()
                                             .ToList();

            // Only parameters named "QueryString" for tables on those paths are loaded;
            // GetDataSetBaseQueryAsync receives them when building each table subquery.
            var dataSetQueryParameters = await DatabaseContext.DataSetParameters
                                                              .Where(w => w.Name == "QueryString" &&
                                                                          pathNodes.Contains(w.EtlTableId))
                                                              .ToArrayAsync(CancellationToken);

            DataSetQueryParameters = dataSetQueryParameters;
            LegacyDistinctMode = DataWarehouseSettings.LegacyDistinctMode;

            return true;
        }

        /// <summary>
        /// Выполняет построение запроса.
        /// </summary>
        public override async Task<QueryBuilder> ConstructCommonQueryAsync()
        {
            // Field names are requested in select arguments only for the table graph type.
            bool nameIsRequired         = UsedGraphType is GraphType.table;
            var  selectArgumentsForGrid = GetSelectArguments(RelatedDataSetFields, QueryConstructionMode.Model, nameIsRequired);

            // The whole joined model query becomes the FROM part of the outer query built below.
            string innerModelQueryPart = (await ConstructInnerModelQuery()).ToString();

            var commonQuery = new QueryBuilder(DatabaseQueryHandler)
            {
                FromPart = innerModelQueryPart
            };

            commonQuery.AddSelectElements(selectArgumentsForGrid);

            // GROUP BY is added only when the base class reports grouping is needed, built from
            // the same select arguments so the grouped columns match the selected ones.
            if (IsQueryGroupingNeeded())
            {
                string groupByPart = DatabaseQueryHandler.GetQueryGroupPart(DataConfigs, selectArgumentsForGrid, UsedGraphType);
                commonQuery.GroupByPart = groupByPart;
            }

            if (DataConfigAdditional.DataSort != null)
            {
                string orderByPart = DatabaseQueryHandler.GetQueryOrderPart(DataConfigAdditional.DataSort,
                                                                       RelatedDataSetFields,
                                                                       QueryConstructionMode.Model, UsedGraphType);

                commonQuery.OrderByPart = orderByPart;
            }

            // The offset is derived from Limit and the view options, and both are applied
            // together.
            int? offset = GetPagerOffset(Limit, Options);
            commonQuery.AddLimitOffset(Limit, offset);

            return commonQuery;
        }
        #endregion

        #region --- Иструменты конструктора ---
        /// <summary>
        /// Идентификаторы всех полей, участвующих в запросе.
        /// </summary>
        private List<int> AllRequestFieldIds { get; set; } = null!;

        /// <summary>
        /// Fields the user requested directly, unlike UsedDataSetFields, which also holds
        /// relationship and SQL-filter fields.
        /// </summary>
        private List<DataSetFieldDTO> RelatedDataSetFields { get; set; } = null!;

        /// <summary>
        /// Tree nodes of the tables to join; the first element is the root, and each node's edges
        /// lead to children through RightDataSetId.
        /// </summary>
        private List<DataSetTreeNode> ConnectionTree { get; set; } = null!;

        /// <summary>
        /// Флаг режима, при котором поля первой таблицы модели не группируются в её подзапросе.
        /// </summary>
        private bool LegacyDistinctMode { get; set; }

        /// <summary>
        /// Пути между использованными таблицами модели данных.
        /// </summary>
        private List<List<int>> PathsBetweenNodes { get; set; } = null!;

        /// <summary>
        /// Первая таблица модели данных
        /// </summary>
        private DataSetGraphNode FirstNode { get; set; } = null!;
        #endregion

        #region --- Подготовка запроса ---

        /// <summary>
        /// Строит внутренний запрос модели данных: подзапросы таблиц дерева связей соединяются
        /// в порядке обхода дерева в ширину, фильтры применяются к подзапросу первой таблицы.
        /// </summary>
        private async Task<QueryBuilder> ConstructInnerModelQuery()
        {
            // The three dictionaries are keyed by data set id and filled by
            // PrepareSelectArgumentsAndJoinsForInnerModelQuery: selected field ids, join condition
            // text and join type text.
            var fieldsForSelect = new Dictionary<int, List<int>>();
            var jointConditions = new Dictionary<int, string>();
            var jointTypes      = new Dictionary<int, string>();

            PrepareSelectArgumentsAndJoinsForInnerModelQuery(fieldsForSelect, jointConditions, jointTypes,
                                                             ConnectionTree,
                                                             AllRequestFieldIds, UsedDataSetFields);

            var treeRoot = ConnectionTree.First();

            // Filters count as present when any field in the query structure carries the Filter
            // flag or a SQL-expression filter exists.
            bool areFiltersPresent = QueryStructure.SelectMany(s => s.Fields)
                                                   .Any(a => a.FieldType.HasFlag(FieldType.Filter))
                                     || FilterBySqlCode != null;


            // Only OuterQuery is set on this builder; its text is the FROM/JOIN chain assembled in
            // the loop.
            var    innerModelQuery         = new QueryBuilder(DatabaseQueryHandler);
            var    innerModelQueryStringBuilder = new StringBuilder();
            var    pathNodesQueue               = new Queue<DataSetTreeNode>();
            pathNodesQueue.Enqueue(treeRoot);
            // Breadth-first walk from the root; it relies on the edges forming a tree so that each
            // table is appended once.
            while (pathNodesQueue.Count != 0)
            {
                var currentNode      = pathNodesQueue.Dequeue();
                // The field map turns dataset 5, field 12 into the key "ds5_12" (quoted), mapped
                // to that field's quoted column alias.
                int currentDataSetId = currentNode.DataSetId;

                // Получаем поля, которые будем выбирать в запросе
                var fields = fieldsForSelect[currentDataSetId]
                            .ToDictionary(fieldId => DatabaseQueryHandler.QuoteIdentifier($"ds{currentDataSetId}_{fieldId}"),
                                          fieldId =>
                                              DatabaseQueryHandler.QuoteIdentifier(UsedDataSetFields.First(w => w.Id == fieldId)
                                                                                          .ColumnAlias));

                // Выборка данных из таблицы модели данных
                var dataSet = UsedDataSets.First(x => x.Id == currentDataSetId);

                // Every table but the root is preceded by its join type, padded with spaces so it
                // joins the previous subquery text.
                if (currentDataSetId != treeRoot.DataSetId)
                {
                    innerModelQueryStringBuilder.Append(" ")
                                                .Append(jointTypes[currentDataSetId])
                                                .Append(" ");
                }

                // Получаем строку с условиями фильтров
                string     filterPart = string.Empty;
                // Filters, including RLS filters and those reaching other tables through
                // PathsBetweenNodes, go only into the first table's subquery.
                if (currentDataSetId == FirstNode.DataSetId && areFiltersPresent)
                {
                    filterPart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups,
                                                                   DataConfigAdditional.RlsFilters,
                                                                   FirstNode.DataSetId, PathsBetweenNodes);
                }

                // True when every non-filter field of the first table has the Dimension flag; an
                // empty list also gives true.
                bool onlyDimensions = FirstNode.Fields
                                                                 .Where(w => w.FieldType != FieldType.Filter)
                                                                 .ToList()
                                                                 .TrueForAll(x => (x.FieldType & FieldType.Dimension) == FieldType.Dimension);
                var dataSetBaseQuery = await GetDataSetBaseQueryAsync(dataSet, DataSetQueryParameters, fields);
                dataSetBaseQuery.WherePart = filterPart;
                // Grouping the first table by all its selected aliases collapses duplicate
                // dimension rows, unless legacy distinct mode is on.
                if (currentDataSetId == FirstNode.DataSetId && !LegacyDistinctMode && onlyDimensions)
                {
                    dataSetBaseQuery.GroupByPart = string.Join(", ", fields.Keys);
                }
                // Each subquery is wrapped in parentheses and aliased by table id, for example
                // query5 for data set 5.
                string joinQuery = $"({dataSetBaseQuery}) {DatabaseQueryHandler.ExpressionBuilder.SubQueryAlias($"query{currentDataSetId}")}";
                innerModelQueryStringBuilder.Append(joinQuery);

                if (currentDataSetId != treeRoot.DataSetId)
                {
                    // The join condition text is appended directly after the aliased subquery of
                    // the joined table.
                    innerModelQueryStringBuilder.Append(jointConditions[currentDataSetId]);
                }

                int[] nextNodeIds = currentNode.AdjacentEdges.Select(s => s.RightDataSetId)
                                              .ToArray();

                if (nextNodeIds.Length != 0)
                {
                    // Children are enqueued in ConnectionTree order, not in edge order, which sets
                    // the order of the joins.
                    ConnectionTree.Where(w => nextNodeIds.Contains(w.DataSetId))
                                  .ToList()
                                  .ForEach(f => pathNodesQueue.Enqueue(f));
                }
            }

            // Because the builder's text is the rendered join chain, ConstructCommonQueryAsync can
            // use its ToString as a FROM part.
            innerModelQuery.OuterQuery = innerModelQueryStringBuilder.ToString();
            return innerModelQuery;
        }
        #endregion
    }
}

/*
 * Builds a SQL query for a dashboard item from its field configuration, filters, sorting and
 * paging. PrepareDataAndCheckApplicability must run first, because it resolves the referenced
 * dataset fields and sets the construction mode and grouping-set flag that every later method
 * reads. ConstructCommonQueryAsync then computes the select list and takes the FROM source from
 * ConstructInnerModelQuery. That source is either one dataset's own query or a chain of joined
 * dataset subqueries, walked breadth-first over a connection tree. On top of it the method adds
 * WHERE, GROUP BY, ORDER BY and limit/offset parts.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;
using EtlTable = ZaldeTec.Models.ETL.EtlTable;

namespace ZaldeTec.QueryConstructors.Implementation
{
    /// <summary>
    /// Holds per-request settings copied from the constructor data. It also holds state filled by
    /// the preparation step and shared by the query-building methods.
    /// </summary>
    public sealed class StandardQueryConstructor : AbstractQueryConstructor
    {
        private DashboardItemViewOptionsViewModel Options { get; }
        private int? Limit { get; }
        private string CteAlias { get; }
        private FilterBySqlCode FilterBySqlCode { get; }


        /// <summary>
        /// Конструктор SQL-запроса.
        /// </summary>
        public StandardQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
        {
            // Stays null when QueryConstructorOptions is null, so every SQL-code filter branch
            // below is skipped.
            FilterBySqlCode = queryConstructorData.QueryConstructorOptions?.FilterBySqlCode;
            Options = queryConstructorData.Options;
            Limit = queryConstructorData.Limit;
            CteAlias = queryConstructorData.CteAlias;
        }


        /// <summary>
        /// Filled by PrepareDataAndCheckApplicability, which must be called before
        /// ConstructCommonQueryAsync or the filter and join code has no field list to work with.
        /// </summary>
        private List<DataSetFieldDTO> RelatedDataSetFields { get; set; }
        private QueryConstructionMode QueryConstructionMode { get; set; }
        private bool UseGroupingSets { get; set; }


        /// <summary>
        /// Проверка применимости конструктора. По умолчанию данный конструктор применяется всегда.
        /// </summary>
        public bool PrepareDataAndCheckApplicability()
        {
            // Collects the field ids used by the data configs and the additional config, then
            // appends the SQL-code filter's fields and main dimension fields. Duplicate ids are
            // harmless because the list is only used for Contains checks.
            var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional);

            if (FilterBySqlCode != null)
            {
                if (FilterBySqlCode.Fields != null)
                {
                    fieldIds.AddRange(FilterBySqlCode.Fields.Select(s => s.Id));
                }

                if (FilterBySqlCode.MainDimensionFields != null)
                {
                    fieldIds.AddRange(FilterBySqlCode.MainDimensionFields.Select(s => s.Id));
                }
            }

            // Looks in the in-memory field cache first.
            RelatedDataSetFields = ApplicationDataContainer.DataSetFields.Where(w => fieldIds.Contains(w.Id)).ToList();

            // Falls back to a database query only when the cache holds none of the requested
            // fields. The projection fills the DTO with the dataset's name, type and data source.
            if (RelatedDataSetFields?.Count == 0)
            {
                RelatedDataSetFields = DatabaseContext.DataSetFields.Where(w => fieldIds.Contains(w.Id))
                    .Select(f => new DataSetFieldDTO()
                    {
                        Id = f.Id,
                        ColumnName = f.ColumnName,
                        ColumnAlias = f.ColumnAlias,
                        DataSetId = f.EtlTableId,
                        DataType = f.DataType,
                        DataSetName = f.DataSet.Name,
                        EtlTableType = f.DataSet.Type,
                        DataSourceId = f.DataSet.DataSourceId
                    }).ToList();
            }

            // Fields from more than one dataset need joins. For example, fields from datasets 5
            // and 5 give Table mode, while datasets 5 and 7 give Model mode. With no fields the
            // distinct count is 0, so the mode is also Table.
            QueryConstructionMode = RelatedDataSetFields.Select(s => s.DataSetId).Distinct().Count() > 1
                ? QueryConstructionMode.Model
                : QueryConstructionMode.Table;
            // Grouping sets are requested only for pivot tables.
            UseGroupingSets = UsedGraphType == GraphType.pivot_table;

            // Always returns true, so this constructor is applicable in every case.
            return true;
        }


        public async Task<QueryBuilder> ConstructCommonQueryAsync()
        {
            // Из-за того, что часть полей для селекта мы будем брать из неприменяемых к запросу не входящих в GROUP BY, то эта функция должна обязательно выполняться раньше, чем строка комманды WHERE
            var selectArguments = GetSelectArguments(RelatedDataSetFields, QueryConstructionMode, UseGroupingSets);
            var innerModelQuery = (await ConstructInnerModelQuery()).ToString();

            // In Model mode the inner text is already a list of joined aliased subqueries, so it
            // is used as the FROM part directly. In Table mode it is one query and must be wrapped
            // as a subquery aliased innerModelQuery.
            var queryBuilder = new QueryBuilder(DatabaseHandler)
            {
                FromPart = (QueryConstructionMode == QueryConstructionMode.Model)
                    ? innerModelQuery
                    : DatabaseHandler.ExpressionBuilder.SubQuery(innerModelQuery, "innerModelQuery")
            };

            queryBuilder.AddSelectElements(selectArguments);

            // A WHERE part is requested only when data or RLS filter groups exist. It can still
            // come back null if every filter in them is skipped.
            if (DataConfigAdditional.DataFilterGroups?.Count > 0 || DataConfigAdditional.RlsFilters?.Count > 0)
            {
                queryBuilder.WherePart = GetQueryFilterPart(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters);
            }

            if (FilterBySqlCode != null)
            {
                var filterBySqlCode = DatabaseHandler.GetFilterForSqlCode(FilterBySqlCode, QueryConstructionMode, RelatedDataSetFields);
                // If there is no WHERE part yet, the SQL-code filter stands alone. Otherwise both
                // parts are parenthesised and joined with AND, so OR inside either part cannot
                // bind across them.
                queryBuilder.WherePart = string.IsNullOrEmpty(queryBuilder.WherePart) ? filterBySqlCode : $"({queryBuilder.WherePart}) {ConstantHelper.QueryAnd} ({filterBySqlCode})";
            }

            if (IsQueryGroupingNeeded())
            {
                // The GROUP BY part reuses the select arguments computed above.
                queryBuilder.GroupByPart = DatabaseHandler.GetQueryGroupPart(DataConfigs, selectArguments, UsedGraphType);
            }

            if (DataConfigAdditional.DataSort != null)
            {
                queryBuilder.OrderByPart = DatabaseHandler.GetQueryOrderPart(DataConfigAdditional.DataSort, RelatedDataSetFields, QueryConstructionMode, UsedGraphType);
            }

            int? offset = null;

            // Offset is derived only for a positive page size. For example, Size 20 and Page 3
            // give 20 * (3 - 1) = 40 skipped rows, and Page 1 gives 0. With no pager the offset
            // stays null.
            if (Options?.Pager?.Size > 0)
            {
                offset = Options.Pager.Size * (Options.Pager.Page - 1);
            }

            queryBuilder.AddLimitOffset(Limit, offset);

            return queryBuilder;
        }


        /// <summary>
        /// RLS filters come first and data filters second. Blank groups are dropped, the rest are
        /// joined with AND and prefixed with WHERE. The result is null when both groups produce
        /// nothing. Select arguments are applied only to the data filters.
        /// </summary>
        private string GetQueryFilterPart(List<DataFilterGroup> dataFilters, List<DataFilterGroup> rlsFilters, Dictionary<string, string> selectArguments = null)
        {
            var filter = new[] { GetFilterGroup(rlsFilters), GetFilterGroup(dataFilters, selectArguments) }.Where(x => !string.IsNullOrEmpty(x));
            if (!filter.Any())
            {
                return null;
            }
            return ConstantHelper.QueryWhere + ConstantHelper.Space + string.Join($"{ConstantHelper.Space}{ConstantHelper.QueryAnd}{ConstantHelper.Space}", filter);
        }


        /// <summary>
        /// Turns filter groups into one parenthesised condition. Each filter becomes an expression,
        /// and the filters of a group are joined by spaces into "(...)". Groups are chained by
        /// their JoinType. For example, filters A and B with Join And, then a second group with OR
        /// holding C, give "((A AND B) OR (C))". Returns null when no filter survives.
        /// </summary>
        private string GetFilterGroup(List<DataFilterGroup> filters, Dictionary<string, string> selectArguments = null)
        {
            var sb = new StringBuilder();
            if (filters != null)
            {
                foreach (var filterGroups in filters)
                {
                    if (filterGroups.DataFilters.Count > 0)
                    {
                        var lines = new List<string>();
                        foreach (var filter in filterGroups.DataFilters)
                        {
                            // Deleted filters are skipped, and so are TopValues or Dynamic filters
                            // that have no values to compare with.
                            if (filter.Properties.IsDeleted == true) continue;
                            if (filter.Properties.FilterType is FilterType.TopValues or FilterType.Dynamic && (filter.Properties.Values == null || filter.Properties.Values.Count == 0))
                            {
                                continue;
                            }

                            var appliedField = RelatedDataSetFields.FirstOrDefault(f => f.Id == filter.Properties.Id);
                            // Filters on fields outside RelatedDataSetFields are ignored rather
                            // than failing.
                            if (appliedField == default)
                            {
                                continue;
                            }

                            string columnAlias;
                            // When the field's alias has a select expression, that expression is
                            // used with its first and last characters removed. This strips the
                            // identifier quoting, so a quoted Sales becomes Sales.
                            if (selectArguments == null || !selectArguments.TryGetValue(appliedField.ColumnAlias, out var selectArgument))
                            {
                                columnAlias = appliedField.ColumnAlias;
                            }
                            else
                            {
                                columnAlias = selectArgument[1..^1];
                            }

                            var filterValue = DatabaseHandler.GetFilterExpression(
                                appliedField.Id,
                                filter.Properties.FilterType.Value,
                                filter.Properties.Values,
                                columnAlias: columnAlias,
                                fieldDataType: appliedField.DataType,
                                dataSetId: appliedField.DataSetId,
                                QueryConstructionMode);


                            // The filter's Join keyword is prepended only after the first line of
                            // a group, so a group never starts with a dangling connective.
                            if (filter.Properties.Join.HasValue && lines.Count > 0)
                            {
                                filterValue = filter.Properties.Join.ToString().ToUpper() + ConstantHelper.Space + filterValue;
                            }

                            lines.Add(filterValue);
                        }

                        if (lines.Count > 0)
                        {
                            // A group's JoinType is written only between groups, never before the
                            // first one.
                            var before = filterGroups.JoinType.HasValue && sb.Length > 0 ? $"{ConstantHelper.Space}{filterGroups.JoinType}{ConstantHelper.Space}" : string.Empty;
                            sb.Append($"{before}({string.Join(ConstantHelper.Space, lines)})");
                        }
                    }
                }
            }

            // Объединяем все данные в одну строку для получения "шапки" запроса.
            return sb.Length > 0 ? $"({sb})" : null;
        }


        /// <summary>
        /// Returns the FROM source. In Model mode it is a join of every dataset on the paths
        /// between the used datasets. In Table mode it is the single dataset's query.
        /// </summary>
        private async Task<QueryBuilder> ConstructInnerModelQuery()
        {
            QueryBuilder innerModelQueryBuilder;

            switch (QueryConstructionMode)
            {
                case QueryConstructionMode.Model:
                    // Both ends of every model relationship are added to the used fields, so join
                    // keys have aliases even when the item does not select them. Duplicates are
                    // then removed by id.
                    var relationshipFields = ApplicationDataContainer.ModelRelationships.Select(x => x.LeftFieldId).ToList();
                    relationshipFields.AddRange(ApplicationDataContainer.ModelRelationships.Select(x => x.RightFieldId));

                    var usedDataSetFields = new List<DataSetFieldDTO>();
                    usedDataSetFields.AddRange(RelatedDataSetFields);
                    usedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields.Where(w => relationshipFields.Distinct().Contains(w.Id)));
                    usedDataSetFields = usedDataSetFields.DistinctBy(x => x.Id).ToList();

                    var adjacencyDictionary = ApplicationDataContainer.ModelRelationships.GetDataSetsAdjacencyDictionary();
                    var relatedDataSetIds = RelatedDataSetFields.Select(x => x.DataSetId).Distinct().ToList();
                    // Builds every ordered pair of distinct used datasets and finds the shortest
                    // path for each. For example, ids [1, 2, 3] give six pairs: (1,2), (1,3),
                    // (2,1), (2,3), (3,1) and (3,2).
                    var allPossiblePaths = relatedDataSetIds
                        .SelectMany((_, i) => relatedDataSetIds.Where((v, index) => index != i), Tuple.Create)
                        .ToArray()
                        .Select(pair => GetShortestPath(adjacencyDictionary, pair.Item1, pair.Item2))
                        .ToList();

                    var joins = GetConnectionTree(allPossiblePaths, relatedDataSetIds, adjacencyDictionary, ApplicationDataContainer.ModelRelationships);
                    // Path nodes include intermediate datasets that no selected field belongs to.
                    // Their query-string parameters are loaded too, so they can be emitted as
                    // subqueries.
                    var pathNodes = allPossiblePaths.SelectMany(x => x).Distinct().ToList();

                    var parameters = await DatabaseContext.DataSetParameters.Where(w => w.Name == ConstantHelper.QueryString && pathNodes.Contains(w.EtlTableId)).ToArrayAsync(CancellationToken);

                    // Only the SQL-code filter's Fields are added here, not its
                    // MainDimensionFields.
                    var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional);
                    if (FilterBySqlCode?.Fields != null)
                    {
                        fieldIds.AddRange(FilterBySqlCode.Fields.Select(s => s.Id));
                    }

                    // Filled per dataset id: the field ids to select, the join condition text and
                    // the join keyword.
                    var selectArguments = new Dictionary<int, List<int>>();
                    var joinConditions = new Dictionary<int, string>();
                    var joinTypes = new Dictionary<int, string>();
                    PrepareSelectArgumentsAndJoinsForInnerModelQuery(selectArguments, joinConditions, joinTypes, joins, fieldIds, usedDataSetFields);

                    // The first tree node is the root. It is emitted without a join keyword or
                    // condition.
                    var startTree = joins.First();
                    var sb = new StringBuilder();

                    // Используем queue очередь FIFO для выполнения обхода в ширину
                    // First in first out
                    var pathNodesQueue = new Queue<DataSetTreeNode>();

                    // Такой порядок строк SQL операторов FROM и JOIN
                    // позволит корректно использовать правильный порядок наборов данных.
                    pathNodesQueue.Enqueue(startTree);

                    while (pathNodesQueue.Count != 0)
                    {
                        // выбираем следующий дочерний узел 
                        var f = pathNodesQueue.Dequeue();

                        // Every visited dataset needs an entry in selectArguments, or the indexer
                        // throws. Keys are quoted "ds{datasetId}_{fieldId}" names, and values are
                        // the quoted column aliases.
                        var currentDataSetId = f.DataSetId;
                        // Словарь соответствий между идентификаторами полей и их псевдонимами.
                        var sourceAliases =
                            selectArguments[currentDataSetId]
                                // Аргумент для ключа должен передаваться без скобок.
                                .ToDictionary(fieldId => DatabaseHandler.QuoteIdentifier($"ds{currentDataSetId}_{fieldId}"),
                                    fieldId => DatabaseHandler.QuoteIdentifier(
                                        usedDataSetFields.First(w => w.Id == fieldId).ColumnAlias));

                        var etlTable = await DatabaseContext.DataSets
                            .FindAsync(f.DataSetId);

                        var currentRelationBuilder = await GetDataSetBaseQueryAsync(etlTable, parameters, sourceAliases);

                        // Each non-root dataset is written as "<join type> (subquery) alias
                        // query{id} <condition>". The root is written as "(subquery) alias
                        // query{id}" only.
                        if (currentDataSetId != startTree.DataSetId)
                        {
                            sb.Append(ConstantHelper.Space).Append(joinTypes[currentDataSetId]).Append(ConstantHelper.Space);
                        }

                        // Создаем псевдоним запроса.
                        var expressionQueryPart = $"({currentRelationBuilder}) {DatabaseHandler.ExpressionBuilder.Alias($"query{currentDataSetId}")}";
                        sb.Append(expressionQueryPart);

                        if (currentDataSetId != startTree.DataSetId)
                        {
                            sb.Append(joinConditions[currentDataSetId]);
                        }

                        // Children are the right-hand datasets of this node's edges. They are
                        // queued after the current node, so each subquery is written after the one
                        // it joins to.
                        var nextNodeIds = f.AdjacentEdges.Select(s => s.RightDataSetId).ToArray();

                        if (nextNodeIds.Length != 0)
                        {
                            var nextNodes = joins.Where(w => nextNodeIds.Contains(w.DataSetId)).ToList();
                            nextNodes.ForEach(pathNodesQueue.Enqueue);
                        }
                    }

                    // The joined text is used as-is for the outer FROM part.
                    innerModelQueryBuilder = new QueryBuilder(DatabaseHandler)
                    {
                        OuterQuery = sb.ToString()
                    };
                    break;

                case QueryConstructionMode.Table:
                    // In Table mode the first related field decides the dataset. With no fields,
                    // an empty builder is returned.
                    var firstField = RelatedDataSetFields.FirstOrDefault();

                    if (firstField == default)
                    {
                        return new QueryBuilder(DatabaseHandler);
                    }

                    var etlTable2 = await DatabaseContext.DataSets
                        .FirstAsync(x => x.Id == firstField.DataSetId, CancellationToken);

                    // Direct datasets take their base query from the data warehouse handler and
                    // are returned without applying transformations.
                    if (etlTable2.IsDirect)
                    {
                        var queryBuilder = await DatabaseHandler.ConstructDataWarehouseBaseQueryAsync(etlTable2, CancellationToken);
                        return queryBuilder;
                    }

                    // Otherwise the dataset's stored query-string parameter is the SQL text.
                    // FirstAsync throws if that parameter is missing. Transformations are then
                    // applied to the resulting builder.
                    var parameter =
                        await DatabaseContext.DataSetParameters.FirstAsync(w =>
                                w.Name == ConstantHelper.QueryString &&
                                w.EtlTableId == firstField.DataSetId, CancellationToken);

                    // Выбрасываем запрос в код.
                    innerModelQueryBuilder = new QueryBuilder(DatabaseHandler, parameter.Value);

                    innerModelQueryBuilder = await DatabaseHandler.ApplyTransformationsAsync(innerModelQueryBuilder, firstField.DataSetId, CancellationToken);
                    break;

                default:
                    // Any mode other than Model or Table is rejected.
                    throw new ArgumentOutOfRangeException(nameof(QueryConstructionMode), QueryConstructionMode, null);
            }

            return innerModelQueryBuilder;
        }
    }
}

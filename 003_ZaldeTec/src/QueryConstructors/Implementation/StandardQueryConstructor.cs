/*
 * Builds the SQL query behind a dashboard item from the data set fields its configs, filters and
 * optional SQL-code filter reference. PrepareDataAndCheckApplicabilityAsync must run before
 * ConstructCommonQueryAsync, because it fills RelatedDataSetFields, QueryConstructionMode and
 * UseGroupingSets, which the build step reads. When all fields come from one data set, that data
 * set's base query becomes a subquery in the FROM clause. When they span several, the per-data-set
 * subqueries are joined along the shortest relationship paths, walking a tree breadth-first from
 * its first node. The outer builder then gets the select list, the config, row-level and SQL-code
 * filters, grouping, sorting and limit/offset.
 */
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryConstructors.Implementation;

public sealed class StandardQueryConstructor : AbstractQueryConstructor
{
    private DashboardItemViewOptionsViewModel Options { get; }
    private int? Limit { get; }
    private string CteAlias { get; }
    private FilterBySqlCode FilterBySqlCode { get; }

    public StandardQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
    {
        // The null-conditional access leaves FilterBySqlCode null when no constructor options are
        // supplied; every later use checks for null first.
        FilterBySqlCode = queryConstructorData.QueryConstructorOptions?.FilterBySqlCode;
        Options = queryConstructorData.Options;
        Limit = queryConstructorData.Limit;
        CteAlias = queryConstructorData.CteAlias;
    }

    /// <summary>
    /// Set by PrepareDataAndCheckApplicabilityAsync, so it is null until that method has run; a
    /// later ConstructCommonQueryAsync call depends on it.
    /// </summary>
    private List<DataSetFieldDTO> RelatedDataSetFields { get; set; }
    private QueryConstructionMode QueryConstructionMode { get; set; }
    private bool UseGroupingSets { get; set; }

    public override Task<bool> PrepareDataAndCheckApplicabilityAsync()
    {
        // Starts from every field id the configs use, then adds the fields and main dimension
        // fields of the SQL-code filter, so filter-only columns are also resolved.
        var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional, true);
        if (FilterBySqlCode is not null)
        {
            if (FilterBySqlCode.Fields is not null)
                fieldIds.AddRange(FilterBySqlCode.Fields.Select(s => s.Id));
            if (FilterBySqlCode.MainDimensionFields is not null)
                fieldIds.AddRange(FilterBySqlCode.MainDimensionFields.Select(s => s.Id));
        }
        // Field metadata comes from the in-memory container first; the database is queried only
        // when the container yields no match at all for these ids.
        RelatedDataSetFields = ApplicationDataContainer.DataSetFields.Where(w => fieldIds.Contains(w.Id)).ToList();
        if (RelatedDataSetFields is { Count: 0 })
            RelatedDataSetFields = DatabaseContext.DataSetFields.Where(f => fieldIds.Contains(f.Id))
                .Select(f => new DataSetFieldDTO
                {
                    Id = f.Id,
                    ColumnName = f.ColumnName,
                    ColumnAlias = f.ColumnAlias,
                    DataSetId = f.EtlTableId,
                    DataType = f.DataType,
                    DataSetName = f.DataSet.Name,
                    EtlTableType = f.DataSet.Type,
                    DataSourceId = f.DataSet.DataSourceId,
                })
                .ToList();
        // Example: fields from data sets 4 and 9 give two distinct ids and choose Model; fields
        // all from data set 4, or no fields at all, choose Table.
        this.QueryConstructionMode = RelatedDataSetFields.Select(s => s.DataSetId).Distinct().Count() > 1
            ? QueryConstructionMode.Model
            : QueryConstructionMode.Table;
        // Grouping sets are switched on only for the bubble graph type.
        UseGroupingSets = UsedGraphType is GraphType.bubble;
        // Always reports the constructor as applicable.
        return Task.FromResult(true);
    }

    public override async Task<QueryBuilder> ConstructCommonQueryAsync()
    {
        var selectArguments =
            GetSelectArguments(RelatedDataSetFields, QueryConstructionMode, UseGroupingSets);
        var innerModelQuery = (await ConstructInnerModelQuery()).ToString();
        // In Model mode the inner builder's text is already a list of aliased, joined subqueries
        // and is used as the FROM part directly; in Table mode it is wrapped as one subquery
        // aliased innerModelQuery.
        var builder = new QueryBuilder(DatabaseQueryHandler)
        {
            FromPart = QueryConstructionMode is QueryConstructionMode.Model
                ? innerModelQuery
                : DatabaseQueryHandler.ExpressionBuilder.SubQuery(innerModelQuery, "innerModelQuery")!
        };
        builder.AddSelectElements(selectArguments);
        if (DataConfigAdditional.DataFilterGroups is { Count: > 0 } ||
            DataConfigAdditional.RlsFilters is { Count: > 0 })
        {
            var wherePart =
                GetQueryFilterPart(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters);
            builder.WherePart = wherePart;
        }

        if (FilterBySqlCode is not null)
        {
            string filterPart =
                DatabaseQueryHandler.GetFilterForSqlCode(FilterBySqlCode, QueryConstructionMode, RelatedDataSetFields);
            // When both filter sources produce text, each side is parenthesised and joined with
            // AND, so an OR inside either side cannot leak into the other.
            builder.WherePart = string.IsNullOrEmpty(builder.WherePart)
                ? filterPart
                : $"({builder.WherePart}) AND ({filterPart})";
        }

        if (IsQueryGroupingNeeded())
        {
            var groupPart = DatabaseQueryHandler.GetQueryGroupPart(DataConfigs, selectArguments, UsedGraphType);
            builder.GroupByPart = groupPart;
        }

        if (DataConfigAdditional.DataSort is not null)
        {
            var orderPart = DatabaseQueryHandler.GetQueryOrderPart(DataConfigAdditional.DataSort,
                RelatedDataSetFields, QueryConstructionMode, UsedGraphType);
            builder.OrderByPart = orderPart;
        }

        // The offset is derived from the same Limit and the paging options, so the limit and the
        // page position stay consistent.
        builder.AddLimitOffset(Limit, GetPagerOffset(Limit, Options));
        return builder;
    }

    /// <summary>
    /// Row-level filters come first, then config filters; null or empty parts are dropped. Example:
    /// both present gives "WHERE (rls) AND (data)"; neither gives null, so no WHERE part is set.
    /// </summary>
    private string GetQueryFilterPart(List<DataFilterGroup> dataFilters, List<DataFilterGroup> rlsFilters,
        Dictionary<string, string> selectArguments = null)
    {
        var initialFilters =
            new[]
                {
                    GetFilterGroup(rlsFilters),
                    GetFilterGroup(dataFilters, selectArguments)
                }
                .Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (!initialFilters.Any())
            return null;
        return $"WHERE {string.Join(" AND ", initialFilters)}";
    }

    /// <summary>
    /// Each group becomes a parenthesised run of expressions, and groups are chained by their
    /// JoinType. Example: group A with expressions a and b (b joined by And), group B with c and
    /// JoinType OR gives "((a AND b) OR (c))". Returns null when nothing survives.
    /// </summary>
    private string GetFilterGroup(List<DataFilterGroup> filters, Dictionary<string, string> selectArguments = null)
    {
        var filterStringBuilder = new StringBuilder();
        if (filters is not null)
            foreach (var filter in filters)
            {
                if (filter.DataFilters.Count == 0) continue;
                var joinPart = new List<string>();
                // Skips deleted filters and in/notin filters without values, since an empty list
                // would produce an invalid or meaningless condition.
                foreach (var properties in filter.DataFilters.Where(properties
                             => properties.Properties.IsDeleted is not true &&
                                !(properties.Properties.FilterType is FilterType.@in
                                    or FilterType.notin &&
                                  properties.Properties.Values is null or { Count: 0 })))
                {
                    var mainField = RelatedDataSetFields
                        .FirstOrDefault(f => f.Id == properties.Properties.Id);
                    // Filters on fields that are not among the resolved related fields are
                    // silently dropped.
                    if (mainField == default) continue;
                    string alias;
                    // When a select mapping exists, its first and last characters are stripped,
                    // e.g. a quoted identifier loses its quotes; the mapped value must be at least
                    // two characters long.
                    if (selectArguments is not null &&
                        selectArguments.TryGetValue(mainField.ColumnAlias, out var rowSelectPart))
                        alias = rowSelectPart[1..^1];
                    else
                        alias = mainField.ColumnAlias;
                    var field = alias;
                    var expression = DatabaseQueryHandler.GetFilterExpression(mainField.Id,
                        properties.Properties.FilterType.Value,
                        properties.Properties.Values, field, mainField.DataType, mainField.DataSetId,
                        QueryConstructionMode);
                    // Only the second and later expressions get their Join keyword, so a group
                    // never starts with a dangling AND or OR.
                    if (properties.Properties.Join is not null && joinPart.Count > 0)
                        expression =
                            $"{properties.Properties.Join.ToString()?.ToUpper()} {expression}";
                    joinPart.Add(expression);
                }

                if (joinPart.Count != 0)
                {
                    // The group's JoinType is inserted only when an earlier group has already been
                    // written, so the first group needs no connector.
                    var joinType =
                        $"{(filter.JoinType is not null && filterStringBuilder.Length != 0 ? $" {filter.JoinType} " : string.Empty)}";
                    filterStringBuilder.Append($"{joinType}({string.Join(" ", joinPart)})");
                }
            }

        if (filterStringBuilder.Length <= 0)
            return null;
        return $"({filterStringBuilder})";
    }

    private async Task<QueryBuilder> ConstructInnerModelQuery()
    {
        var queryBuilder = new QueryBuilder(DatabaseQueryHandler);
        switch (QueryConstructionMode)
        {
            //We have only one table, it is not Model query construction
            case QueryConstructionMode.Table:
            {
                // In Table mode every related field shares one data set, so the first field
                // identifies it; with no fields the builder is returned empty.
                var firstField = RelatedDataSetFields.FirstOrDefault();
                if (firstField == default)
                    break;
                //test whether is this non model query rely on direct-connection data set
                var direct = await DatabaseContext.DataSets
                    .FirstAsync(x => x.Id == firstField.DataSetId,
                        cancellationToken: CancellationToken);
                // A direct data set uses the raw text of its QueryString parameter plus its
                // configured transformations; no select list is added here, so the raw query
                // supplies the columns.
                if (direct.IsDirect)
                {
                    var parameterQuery = await DatabaseContext.DataSetParameters.FirstAsync(
                        w => w.Name == "QueryString" && w.EtlTableId == firstField.DataSetId,
                        cancellationToken: CancellationToken);
                    queryBuilder = new QueryBuilder(DatabaseQueryHandler,
                        parameterQuery.Value);
                    queryBuilder = await DatabaseHandler.ApplyTransformationsAsync(queryBuilder,
                        firstField.DataSetId, CancellationToken);
                    break;
                }

                var resultQuery = await DashboardQueryService.ConstructDataWarehouseBaseQueryAsync(direct,
                    CancellationToken);
                queryBuilder = resultQuery;
                // Each field is selected by its quoted column alias; ToDictionary throws if two
                // related fields share a ColumnAlias.
                var selectFields = RelatedDataSetFields.ToDictionary(
                    k => k.ColumnAlias,
                    v => DatabaseHandler.QuoteIdentifier(v.ColumnAlias));
                queryBuilder.AddSelectElements(selectFields);
                break;
            }
            case QueryConstructionMode.Model:
            {
                // Ids from both sides of every model relationship are added so that join columns
                // are resolvable even when no config requests them; duplicates are removed by id.
                var relationshipFields = ApplicationDataContainer.ModelRelationships.Select(x => x.LeftFieldId)
                    .ToList();
                relationshipFields.AddRange(ApplicationDataContainer.ModelRelationships
                    .Select(x => x.RightFieldId));
                var usedDataSetFields = new List<DataSetFieldDTO>();
                usedDataSetFields.AddRange(RelatedDataSetFields);
                usedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields
                    .Where(x => relationshipFields.Distinct().Contains(x.Id)));
                usedDataSetFields = usedDataSetFields.DistinctBy(x => x.Id).ToList();
                var adjacencyDictionary =
                    ApplicationDataContainer.ModelRelationships.GetDataSetsAdjacencyDictionary();

                var relatedDataSetIds = RelatedDataSetFields.Select(x => x.DataSetId).Distinct().ToList();

                // Every ordered pair of distinct data sets gets a shortest path. Example: ids [4,
                // 9, 12] give six pairs, (4,9), (4,12), (9,4), (9,12), (12,4) and (12,9).
                var shortestPathsBetweenRelatedDataSets = relatedDataSetIds
                    .SelectMany((a, i) => relatedDataSetIds.Where((v, index) => index != i),
                        Tuple.Create)
                    .ToArray()
                    .Select(pair => GetShortestPath(adjacencyDictionary, pair.Item1, pair.Item2))
                    .ToList();

                var tree = GetConnectionTree(shortestPathsBetweenRelatedDataSets, relatedDataSetIds,
                    adjacencyDictionary,
                    ApplicationDataContainer.ModelRelationships);

                // Path nodes include intermediate data sets that hold no requested field; their
                // QueryString parameters are loaded in one query for building their base queries.
                var pathNodes = shortestPathsBetweenRelatedDataSets
                    .SelectMany(x => x)
                    .Distinct().ToList();

                var parameters =
                    await DatabaseContext.DataSetParameters.Where(w =>
                            w.Name == "QueryString" &&
                            pathNodes.Contains(w.EtlTableId))
                        .ToArrayAsync(cancellationToken: CancellationToken);

                // Recomputes the requested field ids; here only the SQL-code filter's Fields are
                // added, not its MainDimensionFields.
                var relatedDataSetFields = DataConfigs.GetAllFieldIds(DataConfigAdditional, true);

                if (FilterBySqlCode?.Fields is not null)
                {
                    relatedDataSetFields.AddRange(FilterBySqlCode.Fields.Select(s => s.Id));
                }

                // Filled by the helper and keyed by data set id: field ids to select from that
                // data set, and the join texts placed before and after its subquery.
                var columnAliasesByDataSetId = new Dictionary<int, List<int>>();
                var innerJoins = new Dictionary<int, string>();
                var outerJoins = new Dictionary<int, string>();

                PrepareSelectArgumentsAndJoinsForInnerModelQuery(columnAliasesByDataSetId,
                    innerJoins, outerJoins, tree, relatedDataSetFields, usedDataSetFields);

                // The first tree node is the root of a breadth-first walk, and it alone is emitted
                // without join text.
                var firstNode = tree.First();
                var outerQueryStringBuilder = new StringBuilder();
                var treeNodes = new Queue<DataSetTreeNode>();
                treeNodes.Enqueue(firstNode);
                while (treeNodes.Count != 0)
                {
                    var currentNode = treeNodes.Dequeue();
                    var currentDataSetId = currentNode.DataSetId;
                    // The indexer throws if the helper added no entry for a visited data set.
                    var currentNodeSelectFieldIds = columnAliasesByDataSetId[currentDataSetId];

                    // Each column gets the name ds{dataSetId}_{fieldId}, e.g. data set 9, field 31
                    // gives ds9_31, so same-named columns from different data sets do not clash
                    // after joining.
                    var selectField = currentNodeSelectFieldIds.ToDictionary(
                        fieldId => DatabaseQueryHandler.QuoteIdentifier($"ds{currentDataSetId}_{fieldId}"),
                        fieldId => DatabaseHandler.QuoteIdentifier(usedDataSetFields
                            .First(w => w.Id == fieldId).ColumnAlias));

                    var currentDataSet = await DatabaseContext.DataSets.FindAsync(currentNode.DataSetId);
                    var currentDataSetBaseQuery =
                        await GetDataSetBaseQueryAsync(currentDataSet, parameters, selectField);
                    // For a non-root node the result reads "<outer join text> (base query) query9
                    // <inner join text>", appended after the text already built.
                    if (currentDataSetId != firstNode.DataSetId)
                        outerQueryStringBuilder.Append($" {outerJoins[currentDataSetId]} ");
                    var query =
                        $"({currentDataSetBaseQuery}) {DatabaseQueryHandler.ExpressionBuilder.SubQueryAlias($"query{currentDataSetId}")}";
                    outerQueryStringBuilder.Append(query);
                    if (currentDataSetId != firstNode.DataSetId)
                        outerQueryStringBuilder.Append(innerJoins[currentDataSetId]);
                    // Children are the right-hand data sets of the node's edges, enqueued in the
                    // order they appear in the tree list.
                    var nextNodeIds =
                        currentNode.AdjacentEdges.Select(s => s.RightDataSetId).ToArray();
                    if (nextNodeIds.Length != 0)
                    {
                        var neighboursOfNode = tree.Where(w => nextNodeIds.Contains(w.DataSetId)).ToList();
                        neighboursOfNode.ForEach(f => treeNodes.Enqueue(f));
                    }
                }

                // The joined FROM text is stored as OuterQuery, which becomes the outer builder's
                // FROM part in Model mode.
                queryBuilder.OuterQuery = outerQueryStringBuilder.ToString();
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(QueryConstructionMode), QueryConstructionMode, null);
        }

        return queryBuilder;
    }

    #region Helpers

    /// <summary>
    /// Quotes the field's column alias with the database handler's identifier quoting.
    /// </summary>
    private string GetFieldAlias(DataSetFieldDTO fieldDto) => DatabaseHandler.QuoteIdentifier(fieldDto.ColumnAlias);

    #endregion
}

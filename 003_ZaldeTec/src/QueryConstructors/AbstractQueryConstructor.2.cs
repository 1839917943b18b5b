/*
 * Builds the SELECT lists, base FROM clauses and join plan for report queries, using the report's
 * data configs, the data set model relationships and the database handler.
 * GetDataSetBaseQueryAsync produces the starting query for one data set. GetSelectArguments maps
 * config items to alias→SQL-expression pairs, either against a single `innerModelQuery` subquery
 * (Table mode) or against `ds{DataSetId}_{FieldId}` columns of a joined model (Model mode). For
 * the model case, GetConnectionTree picks a tree of data sets linked by relationships,
 * PrepareSelectArgumentsAndJoinsForInnerModelQuery walks that tree breadth-first to collect the
 * fields and join clauses each data set needs, and AppendJoinTypesAndConditions writes one join
 * per joined data set. All of these read the shared, read-only state set once in the constructor.
 */
using ZaldeTec.Core;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZALDETEC.Clickhouse.Model;
using QLicenseCore.Validation.Output;

namespace ZaldeTec.QueryConstructors;

public class AbstractQueryConstructor
{
    protected Core.Configuration.DataWarehouseSettings DataWarehouseSettings { get; }
    protected ZaldeTecDatabaseContext DatabaseContext { get; }
    protected AbstractDatabaseHandler DatabaseHandler { get; }
    /// <summary>
    /// Keyed by config type name such as "categories", "rows", "columns" or "values"; every lookup
    /// below uses TryGetValue, so a missing key means that part of the report is not used.
    /// </summary>
    protected Dictionary<string, DataConfig> DataConfigs { get; }
    /// <summary>
    /// May be null; every access below goes through `?.` or a pattern check, so a report without
    /// additional config simply gets no conditional-format, hint or sort elements.
    /// </summary>
    protected DataConfigAdditional? DataConfigAdditional { get; }
    /// <summary>
    /// Checked against GraphType.pivot_table to decide whether category columns are wrapped for
    /// pivot tables and whether sort columns are added to the select list.
    /// </summary>
    protected GraphType? UsedGraphType { get; }
    protected int ApplicationId { get;  }
    protected QueryConstructorOptionsDTO  QueryConstructorOptions { get; }
    protected CancellationToken CancellationToken { get; }
    protected IApplicationDataContainer ApplicationDataContainer { get; }
    protected SqlExpressionBuilder ExpressionBuilder { get; }

    /// <summary>
    /// Copies every dependency from the DTO as is, with no null checks, so a null member fails only
    /// later when first used.
    /// </summary>
    protected AbstractQueryConstructor(QueryConstructorDataDTO queryConstructorData)
    {
        DatabaseContext = queryConstructorData.DatabaseContext;
        DatabaseHandler = queryConstructorData.DatabaseHandler;
        DataConfigs = queryConstructorData.DataConfigs;
        DataConfigAdditional = queryConstructorData.DataConfigAdditional;
        UsedGraphType = queryConstructorData.GraphType;
        ApplicationId = queryConstructorData.ApplicationId;
        QueryConstructorOptions = queryConstructorData.QueryConstructorOptions;
        CancellationToken = queryConstructorData.CancellationToken;
        ApplicationDataContainer = queryConstructorData.ApplicationDataContainer;
        DataWarehouseSettings =  queryConstructorData.DataWarehouseSettings;
        ExpressionBuilder = queryConstructorData.ExpressionBuilder;
    }

    /// <summary>
    /// The returned builder's select list is exactly selectElements; only its FROM part comes from
    /// the data set. A direct data set becomes a parenthesized subquery, and a warehouse data set
    /// reuses the FROM part of the warehouse base query.
    /// </summary>
    protected async Task<QueryBuilder> GetDataSetBaseQueryAsync(DataSet dataSet, IEnumerable<DataSetParameter> dataSetQueryParameters, Dictionary<string, string> selectElements)
    {
        ArgumentNullException.ThrowIfNull(dataSet);

        QueryBuilder result;

        if (dataSet.IsDirect)
        {
            // First throws if no parameter has an EtlTableId equal to this data set's Id, so a
            // direct data set needs its location parameter in dataSetQueryParameters.
            var locationId = dataSetQueryParameters.First(w => w.EtlTableId == dataSet.Id).Value!;
            var baseDataSetQuery = new QueryBuilder(DatabaseHandler, locationId);
            // Transformations are applied to the raw location query before it is wrapped, so the
            // outer query sees the transformed columns.
            baseDataSetQuery = await DatabaseHandler.ApplyTransformationsAsync(baseDataSetQuery, dataSet.Id, CancellationToken);

            result = new(DatabaseHandler)
            {
                FromPart = $"({baseDataSetQuery}) {DatabaseHandler.ExpressionBuilder.Alias($"tmpQuery{dataSet.Id}")}"
            };
            result.AddSelectElements(selectElements);
        }
        else
        {
            // Only FromPart of the warehouse base query is kept; its own select elements are
            // replaced by selectElements on the new builder.
            var baseDataSetQuery = await DatabaseHandler.ConstructDataWarehouseBaseQueryAsync(
                dataSet,
                CancellationToken);

            result = new(DatabaseHandler)
            {
                FromPart = baseDataSetQuery.FromPart
            };
            result.AddSelectElements(selectElements);
        }

        return result;
    }

    /// <summary>
    ///     Returns true if at least one grouping data config contains data.
    /// </summary>
    /// <returns><c>true</c> if query grouping necessary; otherwise, <c>false</c>.</returns>
    protected bool IsQueryGroupingNeeded()
    {
        // The key list comes from the virtual GetGroupDataTypes, so a subclass that overrides it
        // changes which configs trigger grouping; a key that is present but has null or empty Data
        // does not count.
        return GetGroupDataTypes().Any(a =>
            DataConfigs.TryGetValue(a, out var config)
            && config.Data is { Count: > 0 });
    }
      
    /// <summary>
    /// Override in a subclass to change the set of config keys treated as grouping dimensions in
    /// IsQueryGroupingNeeded.
    /// </summary>
    protected virtual List<string> GetGroupDataTypes()
    {
        return
        [
            "categories",
            "series",
            "columns",
            "rows",
            "categories_x",
            "categories_y",
            "longitudes",
            "latitudes",
            "labels",
            "from",
            "to"
        ];
    }

    /// <summary>
    /// Breadth-first search over an undirected-style adjacency list that returns the node list from
    /// startNode to endNode, or an empty list when endNode is unreachable or equals startNode
    /// (startNode is already marked visited, so it is never found as a neighbor).
    /// </summary>
    protected List<int> GetShortestPath(Dictionary<int, List<int>> adjacencyDictionary, int startNode, int endNode)
    {
        var queue = new Queue<int>();
        queue.Enqueue(startNode);
        // A List is used for visited, so each Contains check is linear in the number of visited
        // nodes.
        var visited = new List<int>() { startNode };
        var parentDictionary = new Dictionary<int, int>();
        var shortestPath = new List<int>();

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            // Nodes with no adjacency entry are dead ends and are skipped rather than throwing.
            if (adjacencyDictionary.ContainsKey(node))
                foreach (var neighbor in adjacencyDictionary[node].OrderBy(o => o).ToList())
                    if (!visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);
                        // endNode is detected when it is first seen as a neighbor, before it is
                        // enqueued, so its own parent entry is never needed.
                        if (neighbor == endNode)
                        {
                            shortestPath.Add(neighbor);
                            // Walks parents back from the current node; in the example this
                            // collects 4, then 2, then 1, giving [4,2,1] before the reverse.
                            while (node != startNode)
                            {
                                shortestPath.Add(node);
                                node = parentDictionary[node];
                            }

                            shortestPath.Add(node);
                            shortestPath.Reverse();
                            // Stops scanning this node's neighbors; the outer loop keeps draining
                            // the queue, but endNode is already visited so the path is never
                            // rebuilt.
                            break;
                        }

                        // Parent is recorded only on first visit, which is what makes the
                        // reconstructed path a shortest one in edge count.
                        parentDictionary[neighbor] = node;
                        queue.Enqueue(neighbor);
                    }
        }

        return shortestPath;
    }

    /// <summary>
    /// Returns select elements keyed by output alias (config title) with the SQL expression as
    /// value. Table mode reads from the `innerModelQuery` subquery via field ColumnAlias; Model
    /// mode reads `ds{DataSetId}_{FieldId}` columns of the joined model. Pivot-table sort elements
    /// are appended last in both modes.
    /// </summary>
    protected Dictionary<string, string> GetSelectArguments(List<DataSetFieldDTO> relatedDataSetFields, QueryConstructionMode queryConstructionMode, bool useGroupingSets)
    {
        var result = new Dictionary<string, string>();

        if (GraphTypeHandlerHelper.NeedDummyField(UsedGraphType, DatabaseHandler.Type))
        {
            // Added before any config fields when GraphTypeHandlerHelper says the graph type and
            // database type need it, so it is always the first key in that case.
            result.Add("dummy_field__6c7e9265", "COUNT(NULL)");
        }
        var columnOrRowFields = new List<DataSetFieldDTO>();
        // включаем в выборку агрегации по строкам, столбцам и категориям
        switch (queryConstructionMode)
        {
            case QueryConstructionMode.Table:
                // With categories present, categories are added first and then the fixed list of
                // value-like types; without them a longer list is used that also covers columns,
                // rows, coordinates and other grouping keys.
                if (DataConfigs.TryGetValue("categories", out var data))
                {
                    result.AddRange(GetQuerySelectArguments(relatedDataSetFields, data.Data, useGroupingSets));
                    
                    foreach (var field in GetDataTypesForSelectArgumentsWithCategories())
                    {
                        if (DataConfigs.TryGetValue(field, out var type))
                        {
                            result.AddRange(GetQuerySelectArguments(relatedDataSetFields, type.Data, useGroupingSets));
                        }
                    }
                }
                else
                {
                    foreach (var field in GetDataTypesForSelectArgumentsWithoutCategories())
                    {
                        if (DataConfigs.TryGetValue(field, out var type))
                        {
                            // DuplicateKeyBehavior.Skip is passed only in the no-categories
                            // branch, where the same title can occur under several config types;
                            // the first occurrence wins.
                            result.AddRange(GetQuerySelectArguments(relatedDataSetFields, type.Data, useGroupingSets), DuplicateKeyBehavior.Skip);
                        }
                    }
                }

                // Source fields of conditional formatting must be selected even when they are not
                // shown, so they are pulled into the same dictionary.
                if (DataConfigAdditional?.ConditionalFormatSourceFields is { Count: > 0 })
                {
                    result.AddRange(GetQuerySelectArguments(relatedDataSetFields, DataConfigAdditional.ConditionalFormatSourceFields, useGroupingSets));
                }

                if (DataConfigAdditional?.ExtraHints is { FlatDataConfigs.Count: > 0 })
                {
                    result.AddRange(GetQuerySelectArguments(relatedDataSetFields, DataConfigAdditional.ExtraHints.FlatDataConfigs.Values, useGroupingSets));
                }

                break;
            case QueryConstructionMode.Model:
                // Collects both endpoints of every model relationship so join key fields can be
                // resolved below even when they are not among relatedDataSetFields.
                var relationshipFields = ApplicationDataContainer.ModelRelationships.Select(x => x.LeftFieldId).ToList();
                relationshipFields.AddRange(ApplicationDataContainer.ModelRelationships.Select(x => x.RightFieldId));
                columnOrRowFields.AddRange(relatedDataSetFields);
                columnOrRowFields.AddRange(ApplicationDataContainer.DataSetFields.Where(x =>
                    relationshipFields.Distinct().Contains(x.Id)));
                // Deduplicated by Id so a field that is both requested and a join key appears once
                // in the lookup list.
                columnOrRowFields = columnOrRowFields.DistinctBy(x => x.Id).ToList();
                
                // The false argument is passed through to GetRequestFields unchanged; the
                // resulting items are processed in the order that method returns.
                var requestFields = DataConfigs.GetRequestFields(DataConfigAdditional, false);
                var addedFields = new List<int>();

                foreach (var item in requestFields)
                {
                    switch (item.Type)
                    {
                        case ConfigValueType.Calculated:
                        case ConfigValueType.Field:
                            // First throws if a requested field Id is neither in
                            // relatedDataSetFields nor a relationship field.
                            var usedDataSetField = columnOrRowFields.First(w => w.Id == item.Properties.Id);
                            // Model columns are named by data set and field Id, e.g. data set 5
                            // and field 12 give ds5_12, matching the names used in
                            // AppendJoinTypesAndConditions.
                            var columnAliasWithDataSetPrefix = $"ds{usedDataSetField.DataSetId}_{usedDataSetField.Id}";
                            string columnAlias = DatabaseHandler.QuoteIdentifier(columnAliasWithDataSetPrefix);
                            // In pivot tables, row and column fields are passed through
                            // GetSelectElementForPivotTableCategory with the field's data type,
                            // which is read from ApplicationDataContainer rather than from the DTO
                            // list.
                            if (UsedGraphType == GraphType.pivot_table && IsColumnOrRow(usedDataSetField))
                            {
                                columnAlias = ExpressionBuilder.GetSelectElementForPivotTableCategory(columnAlias, ApplicationDataContainer.DataSetFields.First(f => f.Id == item.Properties.Id).DataType);
                            }
                            
                            // With grouping sets, the same calculated field can be requested more
                            // than once; the first use keeps the plain alias and each later use
                            // gets COALESCE(alias, NULL), which yields the same value as a
                            // separate expression.
                            if (item.Properties.Type == ConfigValueType.Calculated && useGroupingSets)
                            {
                                if (addedFields.Contains(item.Properties.Id))
                                {
                                    var nullable = "COALESCE" + $"({columnAlias}" + ", NULL" + ")";
                                    // Dictionary.Add throws if the title is already present, so
                                    // each request item must have a distinct title here.
                                    result.Add(item.Properties.Title, nullable);
                                }
                                else
                                {
                                    result.Add(item.Properties.Title, columnAlias);
                                    addedFields.Add(item.Properties.Id);
                                }
                            }
                            else
                            {
                                result.Add(item.Properties.Title, columnAlias);
                            }
                            break;
                        case ConfigValueType.FieldFormula:
                            {
                                var formula = item.Properties.Formula;

                                foreach (var fieldId in item.Properties.FieldIds)
                                {
                                    var relatedDataSetField = relatedDataSetFields.First(f => f.Id == fieldId);
                                    var columnAliasWithDataSetPrefix = DatabaseHandler.QuoteIdentifier($"ds{relatedDataSetField.DataSetId}_{fieldId}");

                                    // Each field placeholder in the formula is replaced by the
                                    // quoted ds{DataSetId}_{fieldId} column; placeholders for ids
                                    // not listed in FieldIds are left as they are.
                                    formula = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), columnAliasWithDataSetPrefix);
                                }

                                // TryAdd keeps the first expression for a title, so a repeated
                                // formula title is silently ignored.
                                result.TryAdd(item.Properties.Title, formula);
                                break;
                            }
                        // SQL aliases contribute no select element in Model mode.
                        case ConfigValueType.SqlAlias:
                            break;
                        default:
                            // Any config value type not handled above stops query construction
                            // with an exception.
                            throw new Exception($"Realization for {item.Type} is not present");
                    }
                }

                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(QueryConstructionMode), queryConstructionMode, null);
        }

        // Добавляем параметры сортировки для после подзапроса
        if (UsedGraphType == GraphType.pivot_table)
        {
            // Sort elements are added only for pivot tables with a non-empty DataSort list, using
            // columnOrRowFields built in Model mode and empty in Table mode.
            if (DataConfigAdditional?.DataSort is { Count: > 0 } && DataConfigAdditional?.DataSort is not null)
            {
                var sortingElements = GetSortingSelectElements(relatedDataSetFields, DataConfigAdditional.DataSort, columnOrRowFields, queryConstructionMode);
                result.AddRange(sortingElements);
            }
        }
        return result;
    }

    /// <summary>
    /// Возвращает типы полей конфигурации, для которых будут добавлены агрегации в SELECT выражение 
    /// запроса при наличии в отчете категорий
    /// </summary>
    private string[] GetDataTypesForSelectArgumentsWithCategories()
    {
        return
        [
            "series",
            "values",
            "values_x",
            "values_y",
            "values_min",
            "values_max",
            "values_target",
            "values_line",
            "values_bar",
            "sizes",
            "labels"
        ];
    }     
    
    /// <summary>
    /// Возвращает типы полей конфигурации, для которых будут добавлены агрегации в SELECT выражение 
    /// запроса при отсутствии в отчета категорий
    /// </summary>
    private string[] GetDataTypesForSelectArgumentsWithoutCategories()
    {
        return
        [
            "values",
            "values_x",
            "values_y",
            "values_min",
            "values_max",
            "values_target",
            "values_line",
            "values_bar",
            "columns",
            "rows",
            "latitudes",
            "longitudes",
            "sizes",
            "labels",
            "from",
            "to",
            "categories_x",
            "categories_y",
            "aggr_pivot_groupings"
        ];
    }
    
     /// <summary>
     /// Builds extra select elements that expose sort expressions for pivot tables. Requires both
     /// "columns" and "rows" configs to exist, since their Data is read with a null-forgiving
     /// operator. Keys are the sort item title, plus "__sorting_rows" or "__sorting_cols" when the
     /// item applies to rows or columns.
     /// </summary>
     private Dictionary<string, string> GetSortingSelectElements(List<DataSetFieldDTO> relatedDataSetFields, 
        List<DataConfigItem> dataSort, List<DataSetFieldDTO> usedDataSetFields, QueryConstructionMode queryConstructionMode)
    {
        var result = new Dictionary<string, string>();
        DataConfigs.TryGetValue("columns", out var dataColumns);
        DataConfigs.TryGetValue("rows", out var dataRows);

        var usedConfigFields = new List<string>();
        usedConfigFields.AddRange(dataRows!.Data.Select(d => d.Properties.Title).ToList());
        usedConfigFields.AddRange(dataColumns!.Data.Select(d => d.Properties.Title).ToList());
        foreach (var item in dataSort)
        {
            // A sort item whose title is already selected as a row or column field, and which has
            // no ApplyFor, already has its column in the output and is skipped.
            if (usedConfigFields.Contains(item.Properties.Title) && item.Properties.ApplyFor == null) continue;
            // Items carrying a Key are skipped and produce no select element.
            if (item.Properties.Key is not null) continue;

            string sortingItemValueInSubquery;
            
            switch (queryConstructionMode)
            {
                case QueryConstructionMode.Table:
                    if (item.Properties.Type is ConfigValueType.FieldFormula)
                    {
                        // In Table mode formula placeholders become `innerModelQuery`.ColumnAlias
                        // references, matching GetQuerySelectArguments.
                        sortingItemValueInSubquery = item.Properties.Formula;
                        
                        foreach (var fieldId in item.Properties.FieldIds)
                        {
                            var relatedDataSetField = relatedDataSetFields.First(f => f.Id == fieldId);
                            var columnAliasWithDataSetPrefix = DatabaseHandler.QuoteIdentifier("innerModelQuery") + "." +  DatabaseHandler.QuoteIdentifier(relatedDataSetField.ColumnAlias);
                            sortingItemValueInSubquery = sortingItemValueInSubquery.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), columnAliasWithDataSetPrefix);
                        }
                    }
                    else
                    {
                        sortingItemValueInSubquery = DatabaseHandler.QuoteIdentifier("innerModelQuery") +
                                                     "." + DatabaseHandler.QuoteIdentifier(relatedDataSetFields
                                                         .First(f => f.Id == item.Properties.Id).ColumnAlias);
                        
                        // Only sort items bound to rows or columns are wrapped as pivot
                        // categories, using the data type stored on the sort item itself.
                        if (item.Properties.ApplyFor is not null)
                        {
                            sortingItemValueInSubquery = ExpressionBuilder.GetSelectElementForPivotTableCategory(sortingItemValueInSubquery, item.Properties.DataType);
                        }
                    }
                    break;
                case QueryConstructionMode.Model:
                    
                    if (item.Properties.Type is ConfigValueType.FieldFormula)
                    {
                        sortingItemValueInSubquery = item.Properties.Formula;
                        
                        foreach (var fieldId in item.Properties.FieldIds)
                        {
                            // In Model mode the formula fields are resolved to
                            // ds{DataSetId}_{fieldId} column names, the same naming the joined
                            // model query uses.
                            var dataSetId = relatedDataSetFields.First(f => f.Id == fieldId).DataSetId;
                            sortingItemValueInSubquery = sortingItemValueInSubquery.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), DatabaseHandler.QuoteIdentifier($"ds{dataSetId}_{fieldId}"));
                        }
                    }
                    else
                    {
                        // Non-formula fields are looked up in usedDataSetFields (the model lookup
                        // list), so a sort field must be a requested or relationship field.
                        var dataSetField = usedDataSetFields.First(f => f.Id == item.Properties.Id);
                        var columnAliasWithDataSetPrefix = $"ds{dataSetField.DataSetId}_{dataSetField.Id}";
                        sortingItemValueInSubquery = DatabaseHandler.QuoteIdentifier(columnAliasWithDataSetPrefix);
                        
                        if (item.Properties.ApplyFor is not null)
                        {
                            sortingItemValueInSubquery = ExpressionBuilder.GetSelectElementForPivotTableCategory(sortingItemValueInSubquery, item.Properties.DataType);
                        }
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(QueryConstructionMode), queryConstructionMode, null);
            }

            var isRow = "";
            if (item.Properties.ApplyFor is not null)
                isRow = item.Properties.ApplyFor == RowOrColumnType.Row ? "__sorting_rows" : "__sorting_cols";
            
            // Dictionary.Add throws if two sort items produce the same key.
            result.Add(item.Properties.Title + isRow, sortingItemValueInSubquery);
        }
        return result;
    }

    /// <summary>
    /// Maps config items to `innerModelQuery`-qualified expressions for Table mode; a null
    /// configData yields an empty dictionary.
    /// </summary>
    private Dictionary<string, string> GetQuerySelectArguments(List<DataSetFieldDTO> relatedDataSetFields, IEnumerable<DataConfigItem>? configData, bool useGroupingSets)
    {
        var result = new Dictionary<string, string>();

        if (configData is null) return result;
        
        foreach (var data in configData)
        {
            switch (data.Type)
            {
                case ConfigValueType.Calculated:
                case ConfigValueType.Field:
                    // First throws if the configured field Id is not among relatedDataSetFields.
                    var dataSetField = relatedDataSetFields.First(f => f.Id == data.Properties.Id);
                    string columnAlias =  DatabaseHandler.QuoteIdentifier("innerModelQuery") + "." + DatabaseHandler.QuoteIdentifier(dataSetField.ColumnAlias);
                    // Pivot category wrapping is applied only when grouping sets are used and the
                    // field is a row or column per IsColumnOrRow.
                    if (useGroupingSets && IsColumnOrRow(dataSetField))
                        columnAlias = ExpressionBuilder.GetSelectElementForPivotTableCategory(columnAlias, ApplicationDataContainer.DataSetFields.First(f => f.Id == data.Properties.Id).DataType);
                    
                    result.Add(data.Properties.Title, columnAlias);

                    break;
                case ConfigValueType.FieldFormula:
                    var formula = data.Properties.Formula;

                    // A formula with no field references is skipped only when IsSqlMode is false;
                    // otherwise the formula text is used as written.
                    if (data.Properties.FieldIds == null || data.Properties.FieldIds.Length == 0)
                    {
                        if(data.Properties.IsSqlMode == false)
                            continue;
                    }
                    
                    foreach (var fieldId in data.Properties.FieldIds ?? Array.Empty<int>())
                    {
                        var usedDataSetField = relatedDataSetFields.First(f => f.Id == fieldId);
                        var columnAliasWithDataSetPrefix = DatabaseHandler.QuoteIdentifier("innerModelQuery") + "." + DatabaseHandler.QuoteIdentifier(usedDataSetField.ColumnAlias);

                        formula = formula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), columnAliasWithDataSetPrefix);
                    }

                    // An empty or null result after substitution adds nothing, and TryAdd keeps
                    // the first expression for a repeated title.
                    if (!string.IsNullOrEmpty(formula))
                    {
                        result.TryAdd(data.Properties.Title, formula);
                    }

                    break;
                case ConfigValueType.SqlAlias:
                    // A non-zero Id means the alias points at a single field; zero means there is
                    // no direct field to add.
                    if (data.Properties.Id != 0)
                    {
                        var field = relatedDataSetFields.First(f => f.Id == data.Properties.Id);
                        string alias = DatabaseHandler.QuoteIdentifier("innerModelQuery") + "."
                        + DatabaseHandler.QuoteIdentifier(field.ColumnAlias);
                        result.Add(data.Properties.Title, alias);
                    }

                    // When FieldIds is set, the formula is substituted the same way as a
                    // FieldFormula and added under the same title.
                    if (data.Properties.FieldIds != null)
                    {
                        var sqlAliasFormula = data.Properties.Formula;
                        foreach (var fieldId in data.Properties.FieldIds)
                        {
                            var usedDataSetField = relatedDataSetFields.First(f => f.Id == fieldId);
                            var columnAliasWithDataSetPrefix = DatabaseHandler.QuoteIdentifier("innerModelQuery") + "." + DatabaseHandler.QuoteIdentifier(usedDataSetField.ColumnAlias);
                            sqlAliasFormula = sqlAliasFormula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), columnAliasWithDataSetPrefix);
                        }
                    
                        if (sqlAliasFormula is not null)
                        {
                            result.Add(data.Properties.Title, sqlAliasFormula);
                        }
                    }
                    break;
                default:
                    throw new Exception($"Realization for {data.Type} is not present");
            }
        }
        return result;
    }

    /// <summary>
    ///     Возвращает древовидный список наборов данных, которые необходимо объединить для построения итогового
    /// SQL запроса 
    /// </summary>
    /// <param name="pathsBetweenNodes">пути, необходимые для объединения наборов данных</param>
    /// <param name="relatedDataSetIds">ИД наборов данных, поля которых добавлены в отчет</param>
    /// <param name="adjacencyDictionary">список смежности наборов данных</param>
    /// <param name="modelRelationships">все связи между наборами данных</param>
    protected List<DataSetTreeNode> GetConnectionTree(List<List<int>> pathsBetweenNodes,
        List<int> relatedDataSetIds, Dictionary<int, List<int>> adjacencyDictionary, IEnumerable<ModelRelationshipDTO> modelRelationships)
    {
        var allNodes = pathsBetweenNodes.SelectMany(s => s).Distinct().ToArray();
        var treeList = new List<List<DataSetTreeNode>>();
        // A single related data set needs no joins, so it is returned as a lone node with no
        // edges.
        if (relatedDataSetIds.Count == 1)
        {
            return
            [      
                new DataSetTreeNode()
                {
                    DataSetId = relatedDataSetIds.First()
                }
            ];
        }
        foreach (var firstNodeId in allNodes)
        {
            // Uses the precomputed paths starting at this node; if there are none, shortest paths
            // from this node to each related data set are computed, and empty ones (unreachable,
            // or the node itself) are dropped.
            var paths = pathsBetweenNodes.Where(w => w[0] == firstNodeId && w.Count > 0).ToList();
            if (paths.Count == 0)
                paths = relatedDataSetIds.Select(s => GetShortestPath(adjacencyDictionary, firstNodeId, s))
                    .Where(w => w.Count > 0).ToList();
            var result = new List<DataSetTreeNode>();
            
            foreach (var path in paths)
            {
                for (var i = 0; i < path.Count; i++)
                {
                    // Nodes are shared across paths, so two paths through the same data set add
                    // edges to one node instead of duplicating it.
                    var startNode = result.FirstOrDefault(f => f.DataSetId == path[i]);
                    if (startNode == null)
                    {
                        startNode = new DataSetTreeNode { DataSetId = path[i] };
                        result.Add(startNode);
                    }

                    // The last element of a path has no outgoing edge on that path.
                    if (i != path.Count - 1)
                    {
                        // An edge is stored once per ordered pair of data sets, so overlapping
                        // paths do not produce duplicate joins.
                        var doesEdgeContains = startNode.AdjacentEdges.FirstOrDefault(f =>
                            f.LeftDataSetId == path[i] && f.RightDataSetId == path[i + 1]) != null;
                        if (!doesEdgeContains)
                        {
                            startNode.AdjacentEdges.Add(GetGraphEdge(modelRelationships, path[i], path[i + 1]));
                        }
                    }
                }
            }
            
            treeList.Add(result);
        }
        
        return treeList.Where(w => relatedDataSetIds.All(a => w.Select(s => s.DataSetId).Contains(a)))
            .OrderBy(o => o.SelectMany(s => s.AdjacentEdges).Count(c => c.ModelRelationshipType == ModelRelationshipType.RightJoin))
            .First();
    }

    /// <summary>
    /// Builds a directed edge from leftDataSetId to rightDataSetId, taking join fields and type
    /// from the relationship defined in that direction or, failing that, from the reverse one.
    /// </summary>
    private DataSetTreeEdge GetGraphEdge(IEnumerable<ModelRelationshipDTO> modelRelationships, int leftDataSetId, int rightDataSetId)
    {
        var rel = modelRelationships.FirstOrDefault(f =>
            f.LeftFieldDataSetId == leftDataSetId && f.RightFieldDataSetId == rightDataSetId);
        
        int leftFieldId;
        int rightFieldId;
        ModelRelationshipType type;
        DataSetFieldDataType leftFieldDataType;
        DataSetFieldDataType rightFieldDataType;
        if (rel != default)
        {
            type = rel.ModelRelationshipType;
            leftFieldId = rel.LeftFieldId;
            // Field data types come from ApplicationDataContainer; First throws if a relationship
            // field is not among its DataSetFields.
            leftFieldDataType = ApplicationDataContainer.DataSetFields.First(x => x.Id == rel.LeftFieldId).DataType;
            rightFieldId = rel.RightFieldId;
            rightFieldDataType = ApplicationDataContainer.DataSetFields.First(x => x.Id == rel.RightFieldId).DataType;
        }
        else
        {
            // First throws when no relationship links the two data sets in either direction.
            rel = modelRelationships.First(f =>
                f.RightFieldDataSetId == leftDataSetId && f.LeftFieldDataSetId == rightDataSetId);

            // Reversing the sides turns a LEFT JOIN into a RIGHT JOIN and back, so the same rows
            // are kept; other relationship types are kept as they are.
            if (rel.ModelRelationshipType == ModelRelationshipType.RightJoin)
            {
                type = ModelRelationshipType.LeftJoin;
            }
            else if (rel.ModelRelationshipType == ModelRelationshipType.LeftJoin)
            {
                type = ModelRelationshipType.RightJoin;
            }
            else
            {
                type = rel.ModelRelationshipType;
            }
            // Fields are swapped so that LeftFieldId always belongs to leftDataSetId.
            leftFieldId = rel.RightFieldId;
            leftFieldDataType = ApplicationDataContainer.DataSetFields.First(x => x.Id == rel.RightFieldId).DataType;
            rightFieldId = rel.LeftFieldId;
            rightFieldDataType = ApplicationDataContainer.DataSetFields.First(x => x.Id == rel.LeftFieldId).DataType;
        }
        return new DataSetTreeEdge()
        {
            LeftDataSetId = leftDataSetId,
            LeftFieldId = leftFieldId,
            LeftFieldDataType = leftFieldDataType,
            RightDataSetId = rightDataSetId,
            RightFieldId = rightFieldId,
            RightFieldDataType = rightFieldDataType,
            ModelRelationshipType = type
        };
    }

    /// <summary>
    /// Fills the three caller-owned dictionaries: fieldsForSelect per data set Id, and join type
    /// and ON condition keyed by the joined (right) data set Id. The first node of connectionTree
    /// is the root; edges are walked breadth-first from it.
    /// </summary>
    protected virtual void PrepareSelectArgumentsAndJoinsForInnerModelQuery(Dictionary<int,List<int>> fieldsForSelect,
        Dictionary<int, string> jointConditions, Dictionary<int, string> jointTypes,
        List<DataSetTreeNode> connectionTree, List<int> allRequestFieldIds, List<DataSetFieldDTO> usedDataSetFields)
    {
        // Starts each data set with the requested fields that belong to it; join key fields are
        // appended below.
        foreach (var nodeId in connectionTree.Select(s => s.DataSetId))
            fieldsForSelect[nodeId] = allRequestFieldIds.Where(w =>
                    usedDataSetFields.Where(x => x.DataSetId == nodeId).Any(a => a.Id == w))
                .ToList();

        var startNode = connectionTree.First();
        var treeEdgesQueue = new Queue<DataSetTreeEdge>(startNode.AdjacentEdges);

        while (treeEdgesQueue.Count != 0)
        {
            var edge = treeEdgesQueue.Dequeue();
            var nodeId = edge.LeftDataSetId;
            var rightDataSetId = edge.RightDataSetId;
            // Both join keys must be selected from their data sets so the ON condition can
            // reference them; every edge endpoint has to be a node of connectionTree, or the
            // indexer throws.
            fieldsForSelect[nodeId].Add(edge.LeftFieldId);
            fieldsForSelect[rightDataSetId].Add(edge.RightFieldId);
            AppendJoinTypesAndConditions(jointTypes, jointConditions, edge);

            var rightNode = connectionTree.FirstOrDefault(f => f.DataSetId == rightDataSetId);
            // Queues the joined node's own edges, so joins are produced parent before child, in
            // breadth-first order.
            rightNode?.AdjacentEdges.ForEach(f =>
            {
                treeEdgesQueue.Enqueue(f);
            });
        }

        // Removes duplicates left by a field that is both requested and a join key, or shared by
        // several edges.
        foreach (var item in fieldsForSelect)
            fieldsForSelect[item.Key] = item.Value.Distinct().ToList();
    }

    /// <summary>
    /// Writes a join type and an ON condition comparing
    /// query{LeftDataSetId}.ds{LeftDataSetId}_{LeftFieldId} with the matching right column. Results
    /// are stored under the right data set Id, so a later edge into the same data set overwrites an
    /// earlier one.
    /// </summary>
    protected void AppendJoinTypesAndConditions(Dictionary<int, string> jointTypes,
        Dictionary<int, string> jointConditions, DataSetTreeEdge treeEdge)
    {
        string leftComparingField =  DatabaseHandler.QuoteIdentifier($"query{treeEdge.LeftDataSetId}") + "." + DatabaseHandler.QuoteIdentifier($"ds{treeEdge.LeftDataSetId}_{treeEdge.LeftFieldId}");
        string rightComparingField = DatabaseHandler.QuoteIdentifier($"query{treeEdge.RightDataSetId}") + "." + DatabaseHandler.QuoteIdentifier($"ds{treeEdge.RightDataSetId}_{treeEdge.RightFieldId}");

        // If exactly one side is a string, only the other side is cast; e.g. Int left and String
        // right casts the left column.
        if (treeEdge.LeftFieldDataType != DataSetFieldDataType.String && treeEdge.RightFieldDataType == DataSetFieldDataType.String)
        {
            leftComparingField = DatabaseHandler.ExpressionBuilder.CastToString(leftComparingField);
        }
        else if (treeEdge.LeftFieldDataType == DataSetFieldDataType.String && treeEdge.RightFieldDataType != DataSetFieldDataType.String)
        {
            rightComparingField = DatabaseHandler.ExpressionBuilder.CastToString(rightComparingField);
        }
        else if(treeEdge.LeftFieldDataType != DataSetFieldDataType.String && treeEdge.RightFieldDataType != DataSetFieldDataType.String && treeEdge.LeftFieldDataType != treeEdge.RightFieldDataType)
        {
            leftComparingField = DatabaseHandler.ExpressionBuilder.CastToString(leftComparingField);
            rightComparingField = DatabaseHandler.ExpressionBuilder.CastToString(rightComparingField);
        }

        
        jointTypes[treeEdge.RightDataSetId] = GetJoinTypeFromModelRelationshipType(treeEdge.ModelRelationshipType);
        jointConditions[treeEdge.RightDataSetId] = $" ON {leftComparingField} = {rightComparingField} ";
    }

    /// <summary>
    /// Any relationship type other than InnerJoin and LeftJoin maps to RIGHT JOIN.
    /// </summary>
    private string GetJoinTypeFromModelRelationshipType(ModelRelationshipType modelRelationshipType)
    {
        switch (modelRelationshipType)
        {
            case ModelRelationshipType.InnerJoin:
                return "INNER JOIN";
            case ModelRelationshipType.LeftJoin:
                return "LEFT JOIN";
            default:
                return "RIGHT JOIN";
        }
    }

    /// <summary>
    /// True when the field Id appears in the "rows" or "columns" config, and always false while an
    /// "aggr_pivot_groupings" config exists.
    /// </summary>
    private bool IsColumnOrRow(DataSetFieldDTO field)
    {
        DataConfigs.TryGetValue("columns", out var dataColumns);
        DataConfigs.TryGetValue("rows", out var dataRows);
        DataConfigs.TryGetValue("aggr_pivot_groupings", out var dataAggPivotGroupings);
        var columns = dataColumns?.Data.Select(item => item.Properties.Id).ToArray();
        var rows = dataRows?.Data.Select(item => item.Properties.Id).ToArray();
        
        return dataAggPivotGroupings is null 
               && (columns is not null || rows is not null) 
               && (columns ?? Array.Empty<int>()).Concat(rows ?? Array.Empty<int>()).Contains(field.Id);
    }
}

/*
 * Builds the parts of SQL queries for dashboard items. Subclasses implement the two abstract async
 * members and reuse the helpers here. Every dependency comes in through a QueryConstructorDataDTO
 * and is kept in read-only properties. Select arguments are built in one of two modes: Table mode
 * refers to columns of a subquery aliased innerModelQuery, and Model mode refers to columns named
 * ds{dataSetId}_{fieldId}. For Model mode, GetShortestPath, GetConnectionTree and GetGraphEdge
 * choose a tree of related data sets, and PrepareSelectArgumentsAndJoinsForInnerModelQuery walks
 * that tree to fill the per-data-set field lists and the join clauses.
 */
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.Item;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.QueryConstructors
{
    /// <summary>
    /// Base for query constructors. It holds no mutable state of its own, so its helpers return new
    /// collections or fill the dictionaries that callers pass in.
    /// </summary>
    public abstract class AbstractQueryConstructor
    {
        /// <summary>
        /// Copies each member of the DTO into a get-only property; the DTO itself is not kept. A
        /// null DTO fails on the first member access with a NullReferenceException.
        /// </summary>
        protected AbstractQueryConstructor(QueryConstructorDataDTO queryConstructorData)
        {
            DatabaseContext = queryConstructorData.DatabaseContext;
            DatabaseQueryHandler = queryConstructorData.DatabaseQueryHandler;
            DatabaseHandler = queryConstructorData.DatabaseHandler;
            DashboardQueryService = queryConstructorData.DashboardQueryService;
            DataConfigs = queryConstructorData.DataConfigs;
            DataConfigAdditional = queryConstructorData.DataConfigAdditional;
            UsedGraphType = queryConstructorData.GraphType;
            ApplicationId = queryConstructorData.ApplicationId;
            QueryConstructorOptions = queryConstructorData.QueryConstructorOptions;
            CancellationToken = queryConstructorData.CancellationToken;
            ApplicationDataContainer = queryConstructorData.ApplicationDataContainer;
            DataWarehouseSettings = queryConstructorData.DataWarehouseSettings;
            ExpressionBuilder = queryConstructorData.ExpressionBuilder;
            FeatureFlags = queryConstructorData.FeatureFlagsSettings;
        }

        /// <summary>
        /// Derived classes produce the finished QueryBuilder here, using the helpers below for the
        /// base FROM part, select arguments and joins.
        /// </summary>
        public abstract Task<QueryBuilder> ConstructCommonQueryAsync();

        public abstract Task<bool> PrepareDataAndCheckApplicabilityAsync();

        protected ZaldeTecDatabaseContext DatabaseContext { get; }

        protected IDatabaseQueryHandler DatabaseQueryHandler { get; }

        protected AbstractDatabaseHandler DatabaseHandler { get; }

        protected IDashboardQueryService DashboardQueryService { get; }

        /// <summary>
        /// Keyed by data type names such as "categories", "series", "columns" and "rows". Each
        /// DataConfig's Data holds the configured items, and their Properties.Title values become
        /// select aliases.
        /// </summary>
        protected Dictionary<string, DataConfig> DataConfigs { get; }

        protected DataConfigAdditional DataConfigAdditional { get; }

        /// <summary>
        /// Nullable; every check against it uses an "is GraphType.pivot_table" pattern, so a null
        /// value simply makes those checks false.
        /// </summary>
        protected GraphType? UsedGraphType { get; }

        protected int ApplicationId { get; }

        protected QueryConstructorOptionsDTO QueryConstructorOptions { get; }

        protected CancellationToken CancellationToken { get; }

        protected IApplicationDataContainer ApplicationDataContainer { get; }

        protected DataWarehouseSettings DataWarehouseSettings { get; }

        protected SqlExpressionBuilder ExpressionBuilder { get; }

        protected FeatureFlagsSettings FeatureFlags { get; }

        /// <summary>
        /// Returns a builder that holds only a FROM part and the given select elements. Direct data
        /// sets take their SQL from a parameter value; other data sets reuse the FROM part of the
        /// data warehouse base query.
        /// </summary>
        protected async Task<QueryBuilder> GetDataSetBaseQueryAsync(DataSet dataSet, IEnumerable<DataSetParameter> dataSetQueryParameters, Dictionary<string, string> selectElements)
        {
            // This guard runs before dataSetQueryParameters is touched. That argument is only read
            // in the direct branch, and it has no check of its own.
            if (dataSet == null)
            {
                throw new ArgumentNullException(nameof(dataSet));
            }

            QueryBuilder queryBuilder;
            if (dataSet.IsDirect)
            {
                // The raw request is the Value of the parameter whose EtlTableId equals the data
                // set Id. First throws InvalidOperationException when no parameter matches.
                QueryBuilder dataSetRequest = new QueryBuilder(DatabaseQueryHandler, dataSetQueryParameters.First(w => w.EtlTableId == dataSet.Id).Value);
                dataSetRequest = await DatabaseHandler.ApplyTransformationsAsync(dataSetRequest, dataSet.Id, CancellationToken);
                // The transformed request is interpolated, through its ToString, inside
                // parentheses and given the alias tmpQuery{Id}. For data set 12 that is
                // tmpQuery12, shaped by the handler's SubQueryAlias.
                queryBuilder = new QueryBuilder(DatabaseQueryHandler)
                {
                    FromPart = $"({dataSetRequest}) {DatabaseQueryHandler.ExpressionBuilder.SubQueryAlias($"tmpQuery{dataSet.Id}")}"
                };
                queryBuilder.AddSelectElements(selectElements);
            }
            else
            {
                // Only FromPart is taken from the warehouse query. Any select, filter or grouping
                // set on that builder is not carried over.
                QueryBuilder dataSetRequest = await DashboardQueryService.ConstructDataWarehouseBaseQueryAsync(dataSet, CancellationToken);
                queryBuilder = new QueryBuilder(DatabaseQueryHandler)
                {
                    FromPart = dataSetRequest.FromPart
                };
                // Both branches add the same selectElements, so the two kinds of data set differ
                // only in what they put in FROM.
                queryBuilder.AddSelectElements(selectElements);
            }
            return queryBuilder;
        }

        /// <summary>
        /// True when at least one grouping data type is present in DataConfigs with a non-null Data
        /// list of at least one item. For example, a config with only "values" gives false, while
        /// "series" with one item gives true. A null Data list fails the property pattern and
        /// counts as absent.
        /// </summary>
        protected bool IsQueryGroupingNeeded()
        {
            return GetGroupDataTypes().Any(a =>
            {
                if (DataConfigs.TryGetValue(a, out DataConfig config))
                {
                    return config.Data is { Count: > 0 };
                }

                return false;
            });
        }

        /// <summary>
        /// Virtual, so derived constructors can widen or narrow the set of data types that count as
        /// grouping in IsQueryGroupingNeeded.
        /// </summary>
        protected virtual List<string> GetGroupDataTypes()
        {
            return new List<string>
            {
                "categories",
                "series",
                "columns",
                "rows",
                "aggr_pivot_groupings",
                "categories_x",
                "categories_y",
                "longitudes",
                "latitudes",
                "labels",
                "from",
                "to"
            };
        }

        /// <summary>
        /// Returns an offset only when limit is positive and the pager size is positive; otherwise
        /// it returns null, including when options or Pager is null. The offset is Size times (Page
        /// - 1): size 20 on page 3 gives 40, and page 1 gives 0.
        /// </summary>
        protected static int? GetPagerOffset(int? limit, DashboardItemViewOptionsViewModel? options)
        {
            if (limit is > 0 && options is { Pager: { Size: > 0 } })
            {
                return options.Pager.Size * (options.Pager.Page - 1);
            }

            return null;
        }

        /// <summary>
        /// Breadth-first search over a directed adjacency dictionary. It returns the node list from
        /// startNode to endNode, both included, or an empty list when endNode is unreachable. When
        /// startNode equals endNode, the start is already marked visited, so the result is also
        /// empty.
        /// </summary>
        protected List<int> GetShortestPath(Dictionary<int, List<int>> adjacencyDictionary, int startNode, int endNode)
        {
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(startNode);
            List<int> visited = new List<int>();
            visited.Add(startNode);
            // Maps each discovered node to the node it was reached from, so the path can be
            // rebuilt backwards once endNode is found.
            Dictionary<int, int> parent = new Dictionary<int, int>();
            List<int> shortestPath = new List<int>();

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();

                // A node with no key in the dictionary has no outgoing edges and is skipped.
                if (adjacencyDictionary.ContainsKey(current) == false)
                {
                    continue;
                }

                // Neighbours are visited in ascending id order. Among equally short paths, the one
                // through lower ids is therefore found first, and the result is the same on every
                // run.
                foreach (int neighbor in adjacencyDictionary[current].OrderBy(o => o).ToList())
                {
                    if (!visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);

                        // endNode never gets a parent entry. The walk back starts from current,
                        // which is endNode's predecessor. Example: with 1→{2,3}, 2→{4}, 3→{4},
                        // start 1 and end 4, the collected list is 4, 2, 1, and after Reverse it
                        // is 1, 2, 4.
                        if (neighbor == endNode)
                        {
                            shortestPath.Add(neighbor);
                            while (current != startNode)
                            {
                                shortestPath.Add(current);
                                current = parent[current];
                            }

                            shortestPath.Add(current);
                            shortestPath.Reverse();
                            // This break leaves only the neighbour loop. The while loop keeps
                            // draining the queue, but endNode is now visited, so shortestPath is
                            // not extended again.
                            break;
                        }

                        parent[neighbor] = current;
                        queue.Enqueue(neighbor);
                    }
                }
            }

            return shortestPath;
        }

        /// <summary>
        /// Returns select alias → SQL expression pairs. Table mode reads columns of
        /// innerModelQuery; Model mode reads ds{dataSetId}_{fieldId} columns. Pivot-table sort
        /// expressions are appended in both modes when sorting is configured.
        /// </summary>
        protected Dictionary<string, string> GetSelectArguments(List<DataSetFieldDTO> relatedDataSetFields, QueryConstructionMode queryConstructionMode, bool useGroupingSets)
        {
            Dictionary<string, string> selectArgs = new();

            // A COUNT(NULL) aggregate under a fixed alias is added first, but only when the helper
            // reports that this graph type and database type need it.
            if (GraphTypeHandlerHelper.NeedDummyField(UsedGraphType, DatabaseQueryHandler.Type))
            {
                selectArgs.Add("dummy_field__6c7e9265", "COUNT(NULL)");
            }

            // Filled only in Model mode. In Table mode it stays empty when passed to
            // GetSortingSelectElements, which reads it only for Model mode.
            List<DataSetFieldDTO> usedDataSetFields = new();

            switch (queryConstructionMode)
            {
                case QueryConstructionMode.Table:
                    // With "categories" present, categories come first, followed by the types in
                    // the "with categories" list in that list's order. This branch does not pass
                    // DuplicateKeyBehavior.Skip, while the branch without categories does.
                    if (DataConfigs.TryGetValue("categories", out DataConfig config))
                    {
                        selectArgs.AddRange(GetQuerySelectArguments(relatedDataSetFields, config.Data, useGroupingSets));
                        foreach (string dataType in GetDataTypesForSelectArgumentsWithCategories())
                        {
                            if (DataConfigs.TryGetValue(dataType, out DataConfig dataConfig))
                            {
                                selectArgs.AddRange(GetQuerySelectArguments(relatedDataSetFields, dataConfig.Data, useGroupingSets));
                            }
                        }
                    }
                    else
                    {
                        foreach (string dataType in GetDataTypesForSelectArgumentsWithoutCategories())
                        {
                            if (DataConfigs.TryGetValue(dataType, out DataConfig dataConfig))
                            {
                                selectArgs.AddRange(GetQuerySelectArguments(relatedDataSetFields, dataConfig.Data, useGroupingSets), DuplicateKeyBehavior.Skip);
                            }
                        }
                    }

                    // Fields used as sources for conditional formatting are also selected, so
                    // their values are available even when no data type config includes them.
                    if (DataConfigAdditional?.ConditionalFormatSourceFields != null && DataConfigAdditional.ConditionalFormatSourceFields.Any())
                    {
                        selectArgs.AddRange(GetQuerySelectArguments(relatedDataSetFields, DataConfigAdditional.ConditionalFormatSourceFields, useGroupingSets));
                    }

                    // Flat extra-hint configs are added the same way, but only when the dictionary
                    // has at least one entry.
                    if (DataConfigAdditional?.ExtraHints != null && DataConfigAdditional.ExtraHints.FlatDataConfigs.Count > 0)
                    {
                        selectArgs.AddRange(GetQuerySelectArguments(relatedDataSetFields, DataConfigAdditional.ExtraHints.FlatDataConfigs.Values, useGroupingSets));
                    }
                    break;
                case QueryConstructionMode.Model:
                    // Collects the field ids on both sides of every model relationship. These join
                    // key fields can then be resolved even when the dashboard item does not
                    // request them.
                    List<int> relationshipFields = ApplicationDataContainer.ModelRelationships.Select(x => x.LeftFieldId).ToList();
                    relationshipFields.AddRange(ApplicationDataContainer.ModelRelationships.Select(x => x.RightFieldId));

                    usedDataSetFields.AddRange(relatedDataSetFields);
                    usedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields.Where(x => relationshipFields.Distinct().Contains(x.Id)));
                    // Removes duplicates by Id, so a field that is both requested and a
                    // relationship key is looked up once.
                    usedDataSetFields = usedDataSetFields.DistinctBy(x => x.Id).ToList();

                    List<DataConfigItem> requestFields = DataConfigs.GetRequestFields(DataConfigAdditional, false);

                    List<int> addedPivotGroupFields = new();

                    foreach (DataConfigItem item in requestFields)
                    {
                        switch (item.Type)
                        {
                            case ConfigValueType.field:
                                // First throws InvalidOperationException if a request field is
                                // neither related nor a relationship key. The alias is
                                // ds{DataSetId}_{Id}, so field 42 of data set 7 becomes ds7_42
                                // before quoting.
                                DataSetFieldDTO dataSetField = usedDataSetFields.First(w => w.Id == item.Properties.Id);
                                string nameSelect = $"ds{dataSetField.DataSetId}_{dataSetField.Id}";
                                string quotedNameSelect = DatabaseQueryHandler.QuoteIdentifier(nameSelect);
                                // For a pivot table, fields placed in columns or rows pass through
                                // the pivot category select element unless the item opts out.
                                // IsColumnOrRow returns false whenever aggr_pivot_groupings is
                                // configured.
                                if (UsedGraphType is GraphType.pivot_table && IsColumnOrRow(dataSetField) && !item.Properties.SkipPivotTableCategoryStringCast)
                                {
                                    quotedNameSelect = ExpressionBuilder.GetSelectElementForPivotTableCategory(quotedNameSelect);
                                }
                                // With grouping sets, the first item for a field id selects the
                                // column directly. Each later item for the same id is wrapped as
                                // COALESCE(col, NULL), so its select text differs from the first
                                // one.
                                if (item.Properties.Type == ConfigValueType.field && useGroupingSets)
                                {
                                    if (addedPivotGroupFields.Contains(item.Properties.Id))
                                    {
                                        string aggregatedField = $"COALESCE({quotedNameSelect}, NULL)";
                                        // Dictionary.Add throws ArgumentException if two items
                                        // share a Title. This applies here and in the other Add
                                        // calls in this switch.
                                        selectArgs.Add(item.Properties.Title, aggregatedField);
                                    }
                                    else
                                    {
                                        selectArgs.Add(item.Properties.Title, quotedNameSelect);
                                        addedPivotGroupFields.Add(item.Properties.Id);
                                    }
                                }
                                else
                                {
                                    selectArgs.Add(item.Properties.Title, quotedNameSelect);
                                }

                                break;
                            case ConfigValueType.formula:
                                string resultFormula = item.Properties.Formula;

                                // Each field placeholder in the formula is replaced by the quoted
                                // ds{dataSetId}_{fieldId} column. The data set is looked up in
                                // relatedDataSetFields, not usedDataSetFields.
                                foreach (int fieldId in item.Properties.FieldIds)
                                {
                                    DataSetFieldDTO field = relatedDataSetFields.First(f => f.Id == fieldId);
                                    string selectText = DatabaseQueryHandler.QuoteIdentifier($"ds{field.DataSetId}_{fieldId}");

                                    resultFormula = resultFormula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), selectText);
                                }

                                // TryAdd keeps the first expression when another item already used
                                // the same Title.
                                _ = selectArgs.TryAdd(item.Properties.Title, resultFormula);
                                break;
                            case ConfigValueType.calculation:
                                // Calculation items add nothing to the select list in Model mode.
                                break;
                            default:
                                throw new Exception($"Realization for {item.Type} is not present");
                        }
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(QueryConstructionMode), queryConstructionMode, null);
            }

            // Runs for both modes, but only for pivot tables with at least one DataSort entry. The
            // null-conditional chain treats a missing DataConfigAdditional or DataSort as zero
            // entries.
            if (UsedGraphType is GraphType.pivot_table && (DataConfigAdditional?.DataSort?.Count ?? 0) > 0)
            {
                selectArgs.AddRange(GetSortingSelectElements(relatedDataSetFields, DataConfigAdditional.DataSort, usedDataSetFields, queryConstructionMode));
            }

            return selectArgs;
        }

        private string[] GetDataTypesForSelectArgumentsWithCategories()
        {
            return new[] {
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
            };
        }

        private string[] GetDataTypesForSelectArgumentsWithoutCategories()
        {
            return new[] {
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
            };
        }

        /// <summary>
        /// Builds extra select expressions used for pivot-table sorting. Callers must have both
        /// "rows" and "columns" in DataConfigs, because their Data lists are read directly.
        /// </summary>
        private Dictionary<string, string> GetSortingSelectElements(List<DataSetFieldDTO> relatedDataSetFields, List<DataConfigItem> dataSort, List<DataSetFieldDTO> usedDataSetFields, QueryConstructionMode queryConstructionMode)
        {
            Dictionary<string, string> selectArgs = new Dictionary<string, string>();

            DataConfigs.TryGetValue("columns", out DataConfig dataConfigForColumns);

            DataConfigs.TryGetValue("rows", out DataConfig dataConfigForRows);

            // Titles already selected as pivot rows or columns; a sort entry for one of these
            // needs no extra column unless it targets rows or columns through ApplyFor.
            List<string> pivotTableTitlesWithoutSort = new List<string>();

            pivotTableTitlesWithoutSort.AddRange(dataConfigForRows.Data.Select(d => d.Properties.Title).ToList());
            pivotTableTitlesWithoutSort.AddRange(dataConfigForColumns.Data.Select(d => d.Properties.Title).ToList());

            foreach (DataConfigItem item in dataSort)
            {
                if (pivotTableTitlesWithoutSort.Contains(item.Properties.Title) && item.Properties.ApplyFor.HasValue == false)
                {
                    continue;
                }

                // Entries that carry a Key are skipped entirely and get no select element here.
                if (item.Properties.Key != null)
                {
                    continue;
                }

                string value;
                switch (queryConstructionMode)
                {
                    case QueryConstructionMode.Table:
                        if (item.Properties.Type == ConfigValueType.formula)
                        {
                            value = item.Properties.Formula;
                            foreach (int fieldId in item.Properties.FieldIds)
                            {
                                // In Table mode, each formula placeholder becomes
                                // innerModelQuery.ColumnAlias, with both parts quoted by the
                                // handler.
                                string fieldAlias = DatabaseQueryHandler.QuoteIdentifier($"innerModelQuery") + "." + DatabaseQueryHandler.QuoteIdentifier(relatedDataSetFields.First(f => f.Id == fieldId).ColumnAlias);
                                value = value.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), fieldAlias);
                            }
                        }
                        else
                        {
                            value = DatabaseQueryHandler.QuoteIdentifier($"innerModelQuery") + "." + DatabaseQueryHandler.QuoteIdentifier(relatedDataSetFields.First(f => f.Id == item.Properties.Id).ColumnAlias);
                            // A non-formula sort column that targets rows or columns goes through
                            // the pivot category select element, unless the entry opts out.
                            if (item.Properties.ApplyFor.HasValue && !item.Properties.SkipPivotTableCategoryStringCast)
                            {
                                value = ExpressionBuilder.GetSelectElementForPivotTableCategory(value);
                            }
                        }

                        break;
                    case QueryConstructionMode.Model:
                        if (item.Properties.Type == ConfigValueType.formula)
                        {
                            value = item.Properties.Formula;
                            foreach (int fieldId in item.Properties.FieldIds)
                            {
                                // Model mode resolves the data set of each formula field from
                                // relatedDataSetFields to build ds{dataSetId}_{fieldId}.
                                int dataSetId = relatedDataSetFields.First(f => f.Id == fieldId).DataSetId;
                                value = value.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), DatabaseQueryHandler.QuoteIdentifier($"ds{dataSetId}_{fieldId}"));
                            }
                        }
                        else
                        {
                            // Non-formula entries are resolved from usedDataSetFields, which also
                            // contains relationship key fields.
                            DataSetFieldDTO dataSetField = usedDataSetFields.First(f => f.Id == item.Properties.Id);
                            string nameSelect = $"ds{dataSetField.DataSetId}_{dataSetField.Id}";
                            value = DatabaseQueryHandler.QuoteIdentifier(nameSelect);
                            if (item.Properties.ApplyFor.HasValue && !item.Properties.SkipPivotTableCategoryStringCast)
                            {
                                value = ExpressionBuilder.GetSelectElementForPivotTableCategory(value);
                            }
                        }

                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(QueryConstructionMode), queryConstructionMode, null);
                }

                string sortingKeyPostfix = String.Empty;

                if (item.Properties.ApplyFor != null)
                {
                    // Any ApplyFor value other than rows maps to the columns postfix. For example,
                    // title "Region" with ApplyFor rows gives the key "Region__sorting_rows".
                    // Without ApplyFor, the key is the bare title.
                    sortingKeyPostfix = item.Properties.ApplyFor == RowOrColumnType.rows ? "__sorting_rows" : "__sorting_cols";
                }

                selectArgs.Add(item.Properties.Title + sortingKeyPostfix, value);
            }

            return selectArgs;
        }

        /// <summary>
        /// Turns config items into Table-mode select expressions that read columns of the
        /// innerModelQuery subquery. A null configData gives an empty dictionary.
        /// </summary>
        private Dictionary<string, string> GetQuerySelectArguments(List<DataSetFieldDTO> relatedDataSetFields, IEnumerable<DataConfigItem> configData, bool useGroupingSets)
        {
            Dictionary<string, string> selectArgs = new Dictionary<string, string>();

            if (configData == null)
            {
                return selectArgs;
            }

            foreach (DataConfigItem data in configData)
            {
                switch (data.Type)
                {
                    case ConfigValueType.field:
                        DataSetFieldDTO dataSetField = relatedDataSetFields.First(f => f.Id == data.Properties.Id);

                        string nameSelect = DatabaseQueryHandler.QuoteIdentifier($"innerModelQuery") + "." + DatabaseQueryHandler.QuoteIdentifier(dataSetField.ColumnAlias);
                        // The pivot category select element is applied only when grouping sets are
                        // used, the field is a pivot column or row, and the item does not opt out.
                        nameSelect = useGroupingSets && IsColumnOrRow(dataSetField) && !data.Properties.SkipPivotTableCategoryStringCast ? ExpressionBuilder.GetSelectElementForPivotTableCategory(nameSelect) : nameSelect;
                        selectArgs.Add(data.Properties.Title, nameSelect);

                        break;
                    case ConfigValueType.formula:
                        string resultFormula = data.Properties.Formula;
                        // A formula with no field ids is dropped unless it is in SQL mode. A
                        // SQL-mode formula with an empty id array is kept as written.
                        if ((data.Properties.FieldIds == null || data.Properties.FieldIds.Length == 0) && data.Properties.IsSqlMode == false)
                        {
                            break;
                        }
                        foreach (int fieldId in data.Properties.FieldIds)
                        {
                            DataSetFieldDTO field = relatedDataSetFields.First(f => f.Id == fieldId);

                            string selectText = DatabaseQueryHandler.QuoteIdentifier($"innerModelQuery") + "." + DatabaseQueryHandler.QuoteIdentifier(field.ColumnAlias);

                            resultFormula = resultFormula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), selectText);
                        }

                        // Empty or null formulas are not selected, and TryAdd keeps the first
                        // expression for a repeated Title.
                        if (string.IsNullOrEmpty(resultFormula) == false)
                        {
                            selectArgs.TryAdd(data.Properties.Title, resultFormula);
                        }

                        break;
                    case ConfigValueType.calculation:
                        // A non-zero Id selects the calculation's own column by its ColumnAlias.
                        if (data.Properties.Id != 0)
                        {
                            string calculationAlias = DatabaseQueryHandler.QuoteIdentifier($"innerModelQuery") + "." + DatabaseQueryHandler.QuoteIdentifier(relatedDataSetFields.First(f => f.Id == data.Properties.Id).ColumnAlias);
                            selectArgs.Add(data.Properties.Title, calculationAlias);
                        }

                        // When FieldIds is set, the calculation's Formula is selected instead,
                        // with each field placeholder replaced by its innerModelQuery column.
                        if (data.Properties.FieldIds != null)
                        {
                            string calculationName = data.Properties.Formula;
                            foreach (int fieldId in data.Properties.FieldIds)
                            {
                                DataSetFieldDTO dataSetDependantField = relatedDataSetFields.First(f => f.Id == fieldId);
                                string fieldAlias = DatabaseQueryHandler.QuoteIdentifier($"innerModelQuery") + "." + DatabaseQueryHandler.QuoteIdentifier(dataSetDependantField.ColumnAlias);
                                calculationName = calculationName.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), fieldAlias);
                            }

                            if (calculationName != null)
                            {
                                selectArgs.Add(data.Properties.Title, calculationName);
                            }
                        }

                        break;
                    default:
                        throw new Exception($"Realization for {data.Type} is not present");
                }
            }

            return selectArgs;
        }

        /// <summary>
        /// Returns the list of nodes for the chosen tree of data sets. Each node holds the edges
        /// leading out of it, and the first node is the root used by
        /// PrepareSelectArgumentsAndJoinsForInnerModelQuery.
        /// </summary>
        protected List<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode> GetConnectionTree(List<List<int>> pathsBetweenNodes, List<int> relatedDataSetIds, Dictionary<int, List<int>> adjacencyDictionary, IEnumerable<ZaldeTec.Core.DTOs.ModelRelationships.ModelRelationshipDTO> modelRelationships)
        {
            var innerConnections = pathsBetweenNodes.SelectMany(s => s).Distinct().ToArray();

            List<List<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode>> result = new List<List<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode>>();

            // A single related data set needs no joins: it returns one node with no edges.
            if (relatedDataSetIds.Count == 1)
            {
                return new List<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode>()
                {
                    new ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode()
                    {
                        DataSetId = relatedDataSetIds.First()
                    }
                };
            }

            // One candidate tree is built per distinct node that appears in any given path, with
            // that node as its first path start.
            foreach (int firstNodeId in innerConnections)
            {
                List<List<int>> innerQueryPartsPaths = pathsBetweenNodes.Where(w => w[0] == firstNodeId && w.Count > 0).ToList();

                // When no given path starts at this node, shortest paths from it to each related
                // data set are used. Empty results, such as the path from the node to itself, are
                // dropped. Example: with paths [1,2] and [1,3] and related {2,3}, node 1 uses both
                // given paths, while nodes 2 and 3 fall back to the search.
                if (innerQueryPartsPaths.Count == 0)
                {
                    innerQueryPartsPaths = relatedDataSetIds.Select(s => GetShortestPath(adjacencyDictionary, firstNodeId, s)).Where(w => w.Count > 0).ToList();
                }

                List<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode> relationsInCurrentConfiguration = new List<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode>();
                foreach (List<int> path in innerQueryPartsPaths)
                {
                    for (int i = 0; i < path.Count; i++)
                    {
                        // Nodes are merged by DataSetId, so paths that share a data set extend the
                        // same node.
                        ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode innerQueryPartNode = relationsInCurrentConfiguration.FirstOrDefault(f => f.DataSetId == path[i]);

                        if (innerQueryPartNode == null)
                        {
                            innerQueryPartNode = new ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode()
                            {
                                DataSetId = path[i]
                            };

                            relationsInCurrentConfiguration.Add(innerQueryPartNode);
                        }

                        if (i != path.Count - 1)
                        {
                            // Each edge is stored on the node of path[i], pointing to path[i + 1],
                            // and the same ordered pair is added at most once per node.
                            if (innerQueryPartNode.AdjacentEdges.FirstOrDefault(f => f.LeftDataSetId == path[i] && f.RightDataSetId == path[i + 1]) == null)
                            {
                                innerQueryPartNode.AdjacentEdges.Add(GetGraphEdge(modelRelationships, path[i], path[i + 1]));
                            }
                        }
                    }
                }

                result.Add(relationsInCurrentConfiguration);
            }

            // Keeps candidates that contain every related data set, then picks the one with the
            // fewest ManyToOne edges. OrderBy is stable, so ties go to the earlier candidate.
            // First throws InvalidOperationException when no candidate covers them all.
            return result.Where(w => relatedDataSetIds.All(a => w.Select(s => s.DataSetId).Contains(a))).OrderBy(o => o.SelectMany(s => s.AdjacentEdges).Count(c => c.ModelRelationshipType == ModelRelationshipType.ManyToOne)).First();
        }

        /// <summary>
        /// Builds an edge oriented from leftDataSetId to rightDataSetId. The relationship type and
        /// field data types are read from the left data set's side.
        /// </summary>
        private ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeEdge GetGraphEdge(IEnumerable<ZaldeTec.Core.DTOs.ModelRelationships.ModelRelationshipDTO> modelRelationships, int leftDataSetId, int rightDataSetId)
        {
            ZaldeTec.Core.DTOs.ModelRelationships.ModelRelationshipDTO rel = modelRelationships.FirstOrDefault(f => f.LeftFieldDataSetId == leftDataSetId && f.RightFieldDataSetId == rightDataSetId);
            ModelRelationshipType modelRelationshipType;
            int innerLeftFieldId;
            DataSetFieldDataType leftDataType;
            int innerRightFieldId;
            DataSetFieldDataType rightDataType;
            // A relationship declared in the same direction is used as is, and the field data
            // types are looked up in ApplicationDataContainer.DataSetFields.
            if (rel != default)
            {
                modelRelationshipType = rel.ModelRelationshipType;
                innerLeftFieldId = rel.LeftFieldId;
                leftDataType = ApplicationDataContainer.DataSetFields.First(x => x.Id == rel.LeftFieldId).DataType;
                innerRightFieldId = rel.RightFieldId;
                rightDataType = ApplicationDataContainer.DataSetFields.First(x => x.Id == rel.RightFieldId).DataType;
            }
            else
            {
                // Otherwise the reverse relationship must exist, or First throws. Its field ids
                // and data types are swapped, and OneToMany and ManyToOne are exchanged so the
                // type reads from the new left side. Any other type is kept.
                rel = modelRelationships.First(f => f.RightFieldDataSetId == leftDataSetId && f.LeftFieldDataSetId == rightDataSetId);
                if (rel.ModelRelationshipType == ModelRelationshipType.OneToMany)
                {
                    modelRelationshipType = ModelRelationshipType.ManyToOne;
                }
                else if (rel.ModelRelationshipType == ModelRelationshipType.ManyToOne)
                {
                    modelRelationshipType = ModelRelationshipType.OneToMany;
                }
                else
                {
                    modelRelationshipType = rel.ModelRelationshipType;
                }

                innerLeftFieldId = rel.RightFieldId;
                leftDataType = ApplicationDataContainer.DataSetFields.First(x => x.Id == rel.RightFieldId).DataType;
                innerRightFieldId = rel.LeftFieldId;
                rightDataType = ApplicationDataContainer.DataSetFields.First(x => x.Id == rel.LeftFieldId).DataType;
            }

            return new ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeEdge()
            {
                LeftDataSetId = leftDataSetId,
                LeftFieldId = innerLeftFieldId,
                LeftFieldDataType = leftDataType,
                RightDataSetId = rightDataSetId,
                RightFieldId = innerRightFieldId,
                RightFieldDataType = rightDataType,
                ModelRelationshipType = modelRelationshipType,
            };
        }

        /// <summary>
        /// Fills fieldsForSelect with the request fields of each tree node, kept in
        /// allRequestFieldIds order. It then walks edges breadth-first from the first node, adding
        /// join key fields to both ends and recording each join under its right data set. Only
        /// edges reachable from the first node are processed.
        /// </summary>
        protected virtual void PrepareSelectArgumentsAndJoinsForInnerModelQuery(Dictionary<int, List<int>> fieldsForSelect, Dictionary<int, string> jointConditions, Dictionary<int, string> jointTypes, List<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode> connectionTree, List<int> allRequestFieldIds, List<DataSetFieldDTO> usedDataSetFields)
        {
            foreach (int nodeId in connectionTree.Select(s => s.DataSetId))
            {
                // Assigning by key replaces any list already stored for a tree node.
                fieldsForSelect[nodeId] = allRequestFieldIds.Where(w => usedDataSetFields.Where(x => x.DataSetId == nodeId).Any(a => a.Id == w)).ToList();
            }

            ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode startNode = connectionTree.First();
            Queue<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeEdge> treeEdgesQueue = new Queue<ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeEdge>(startNode.AdjacentEdges);

            while (treeEdgesQueue.Count != 0)
            {
                ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeEdge treeEdge = treeEdgesQueue.Dequeue();

                int leftDataSetId = treeEdge.LeftDataSetId;
                int rightDataSetId = treeEdge.RightDataSetId;

                // Both endpoints must already be keys here. They are, because the tree nodes were
                // added above, and every edge built by GetConnectionTree joins two of those nodes.
                fieldsForSelect[leftDataSetId].Add(treeEdge.LeftFieldId);
                fieldsForSelect[rightDataSetId].Add(treeEdge.RightFieldId);

                AppendJoinTypesAndConditions(jointTypes, jointConditions, treeEdge);

                ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeNode innerQueryPartNode = connectionTree.FirstOrDefault(f => f.DataSetId == rightDataSetId);

                if (innerQueryPartNode != null)
                {
                    // Continues from the right data set, so joins are produced in breadth-first
                    // order away from the root.
                    innerQueryPartNode.AdjacentEdges.ForEach(f => treeEdgesQueue.Enqueue(f));
                }
            }

            // Removes duplicate ids, for example a field that is both requested and a join key,
            // while keeping first-seen order.
            foreach (KeyValuePair<int, List<int>> item in fieldsForSelect)
            {
                fieldsForSelect[item.Key] = item.Value.Distinct().ToList();
            }
        }

        /// <summary>
        /// Writes an ON condition comparing the two key columns of the edge, in the form
        /// query{L}.ds{L}_{field} = query{R}.ds{R}_{field}. For edge 3→5 with fields 10 and 20, it
        /// compares query3.ds3_10 with query5.ds5_20.
        /// </summary>
        protected void AppendJoinTypesAndConditions(Dictionary<int, string> jointTypes, Dictionary<int, string> jointConditions, ZaldeTec.SerializationTypes.QueryConstruction.DataSetTreeEdge treeEdge)
        {
            string leftJoinPart = DatabaseQueryHandler.QuoteIdentifier($"query{treeEdge.LeftDataSetId}") + "." + DatabaseQueryHandler.QuoteIdentifier($"ds{treeEdge.LeftDataSetId}_{treeEdge.LeftFieldId}");
            string rightJoinPart = DatabaseQueryHandler.QuoteIdentifier($"query{treeEdge.RightDataSetId}") + "." + DatabaseQueryHandler.QuoteIdentifier($"ds{treeEdge.RightDataSetId}_{treeEdge.RightFieldId}");
            // If exactly one side is a string, only the other side is cast to string. If both are
            // non-string but of different types, both are cast. Matching types, or two strings,
            // are compared as they are.
            if (treeEdge.LeftFieldDataType != DataSetFieldDataType.String && treeEdge.RightFieldDataType == DataSetFieldDataType.String)
            {
                leftJoinPart = (string)DatabaseQueryHandler.ExpressionBuilder.CastToString(leftJoinPart);
            }
            else if (treeEdge.LeftFieldDataType == DataSetFieldDataType.String && treeEdge.RightFieldDataType != DataSetFieldDataType.String)
            {
                rightJoinPart = (string)DatabaseQueryHandler.ExpressionBuilder.CastToString(rightJoinPart);
            }
            else if (treeEdge.LeftFieldDataType != DataSetFieldDataType.String
                && treeEdge.RightFieldDataType != DataSetFieldDataType.String
                && treeEdge.LeftFieldDataType != treeEdge.RightFieldDataType)
            {
                leftJoinPart = (string)DatabaseQueryHandler.ExpressionBuilder.CastToString(leftJoinPart);
                rightJoinPart = (string)DatabaseQueryHandler.ExpressionBuilder.CastToString(rightJoinPart);
            }

            // Both dictionaries are keyed by the right data set, so a later edge into the same
            // data set replaces the earlier join type and condition.
            jointTypes[treeEdge.RightDataSetId] = GetJoinTypeFromModelRelationshipType(treeEdge.ModelRelationshipType);
            jointConditions[treeEdge.RightDataSetId] = $" ON {leftJoinPart} = {rightJoinPart} ";
        }

        /// <summary>
        /// OneToOne maps to INNER JOIN and OneToMany to LEFT JOIN. Every other value, ManyToOne
        /// included, maps to RIGHT JOIN.
        /// </summary>
        private string GetJoinTypeFromModelRelationshipType(ModelRelationshipType modelRelationshipType)
        {
            return modelRelationshipType switch
            {
                ModelRelationshipType.OneToOne => "INNER JOIN",
                ModelRelationshipType.OneToMany => "LEFT JOIN",
                _ => "RIGHT JOIN"
            };
        }

        /// <summary>
        /// True only when no "aggr_pivot_groupings" config exists and the field id appears in the
        /// "columns" or "rows" items. With aggr_pivot_groupings configured, the result is always
        /// false.
        /// </summary>
        private bool IsColumnOrRow(DataSetFieldDTO field)
        {
            DataConfigs.TryGetValue("columns", out DataConfig existingColumns);
            DataConfigs.TryGetValue("rows", out DataConfig existingRows);
            DataConfigs.TryGetValue("aggr_pivot_groupings", out DataConfig existingAggrPivotGroupings);

            int[]? ids = existingColumns?.Data.Select(item => item.Properties.Id).ToArray();
            int[]? values = existingRows?.Data.Select(item => item.Properties.Id).ToArray();

            if (existingAggrPivotGroupings is null)
            {
                if (ids != null || values != null)
                {
                    // A missing columns or rows config is treated as an empty id list, so one of
                    // them alone is enough.
                    return (ids ?? Array.Empty<int>()).Concat(values ?? Array.Empty<int>()).Contains(field.Id);
                }

                return false;
            }

            return false;
        }
    }
}

/*
 * Builds the table result for a dashboard item: paging comes from the view options, configured
 * fields are split into categories and values, and the base query result becomes row dictionaries
 * plus column descriptors. When there is more than one row, or any category, a separate totals
 * query runs. Before it runs, a constant formula with COUNT totals mode is added to the shared
 * values config, the totals modes and the flat configs, so that query also returns the overall row
 * count; the three additions are undone afterwards. Histogram conditional formatting adds MIN/MAX
 * formula fields before the totals query, and after the result is built it writes min/max into
 * column formats. Export mode reorders rows and columns by the exploration sorting list.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ViewModels.Dashboard.Item;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZaldeTec.Infrastructure.Helpers;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.ApplicationServices;


namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    /// <summary>
    /// Table handler that pages rows, computes totals and the total row count, and applies
    /// histogram formatting to the table columns.
    /// </summary>
    public class TableGraphTypeHandler : BaseTableGraphTypeHandler
    {
        /// <summary>
        /// Key shared by the temporary count formula in the values config, the totals modes, the
        /// flat configs and the totals row, so the count can be read back and then removed under
        /// one name.
        /// </summary>
        public const string TOTAL_COUNT_TITLE = "TotalCount_b3f2e9c8";
        /// <summary>
        /// Total count reported when the result is one aggregate row with no categories, in which
        /// case no totals query runs.
        /// </summary>
        private const int SINGLE_DATA_ROW_TOTAL_COUNT = 1;

        /// <summary>
        /// Filled on first read of GraphTypeHandlerTotalsHelper unless a value was assigned through
        /// its setter.
        /// </summary>
        private IGraphTypeHandlerTotalsHelper? _graphTypeHandlerTotalsHelper;

        public override GraphType GraphType => GraphType.table;

        /// <summary>
        /// Page size used when the view options carry no pager size.
        /// </summary>
        public override int? QueryLimit => 500;

        /// <summary>
        /// FlatDataConfigs is assigned only here; GetResultAsync adds to and removes from it during
        /// the totals and histogram steps.
        /// </summary>
        public TableGraphTypeHandler(ZaldeTecDatabaseContext db, Dictionary<string, DataConfig> dataConfigs, Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel viewOptions, QueryResult queryResult, Dictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem> flatDataConfigs, bool exportMode) : base(db, dataConfigs, dataConfigAdditional, viewOptions, queryResult, exportMode)
        {
            DataConfigs = dataConfigs;
            DataConfigAdditional = dataConfigAdditional;
            ViewOptions = viewOptions;
            QueryResult = queryResult;
            ExportMode = exportMode;
            FlatDataConfigs = flatDataConfigs;
        }

        /// <summary>
        /// Sets none of the inputs, which stay at their defaults.
        /// </summary>
        public TableGraphTypeHandler()
        {
        }

        /// <summary>
        /// The two strings are labels for the construct and execute steps. GetResultAsync calls
        /// this only after the temporary count item is added, so the returned row carries the
        /// count.
        /// </summary>
        private Task<QueryResult> GetTableTotalsAsync()
        {
            return GraphTypeHandlerTotalsHelper.GetTotalsAsync("Construct table totals query", "Execute table totals query");
        }

        /// <summary>
        /// The getter builds the helper once from the data source type, database context, query
        /// services and TotalsDto, then returns the cached instance. The setter replaces it, and
        /// later reads return the replacement.
        /// </summary>
        public IGraphTypeHandlerTotalsHelper GraphTypeHandlerTotalsHelper
        {
            get => _graphTypeHandlerTotalsHelper ??= new GraphTypeHandlerTotalsHelper(DataSource.DataSourceType, DatabaseContext, QueryDataService, DashboardQueryService, TotalsDto);
            set => _graphTypeHandlerTotalsHelper = value;
        }

        public override async Task<BaseGraphResult> GetResultAsync()
        {
            // Without a pager the page size falls back to QueryLimit (500) and the page to 1; both
            // are echoed back in the result pager.
            int limit = ViewOptions?.Pager?.Size ?? QueryLimit.Value;
            int page = ViewOptions?.Pager?.Page ?? 1;

            // GetDataConfig creates and stores an empty config for a missing key, so categories
            // and values are never null below.
            DataConfig categories = GetDataConfig("categories", GraphDataConfigSchemaType.dimensions);
            DataConfig values = GetDataConfig("values", GraphDataConfigSchemaType.measures);

            // Category titles are used to detect the single-row aggregate case and to strip
            // category keys from totals. Value titles leave out SQL-mode items, so the single-row
            // branch reads totals only when there is at least one non-SQL value.
            List<string> categoryNames = categories.Data.Select(d => d.Properties.Title).ToList();
            List<string> valueNames = values
                .Data
                .Where(d => d.Properties.IsSqlMode is false)
                .Select(d => d.Properties.Title)
                .ToList();

            List<Dictionary<string, GraphResultValue>> queryResult = GetQueryResultRepresentation();

            // Maps each result column alias to its data type, preferring the data set field's type
            // over the type the query reported.
            var dataSetFieldDataTypes = GetOriginalFieldDataTypes();

            // Columns named with the "flat:" prefix are not shown. Example: alias "Amount" linked
            // to a data set field of type X is typed X even if the query reported a different
            // type.
            var columns = QueryResult.QueryData.FieldData
                .Where(d => !d.ColumnName.StartsWith("flat:", StringComparison.Ordinal))
                .Select(d => new TableColumn
                {
                    Name = d.ColumnName,
                    Alias = d.ColumnAlias,
                    DataType = dataSetFieldDataTypes.TryGetValue(d.ColumnAlias, out var type) ? type : d.DataType
                })
                .ToArray();

            // Histogram formatting is on only when a format with this property key exists and has
            // at least one target.
            var histogramFormat = DataConfigAdditional?.ConditionalFormatViewModels?.Find(x => x.GraphConfigPropertyKey == "ef19685933165fc3de2b5141");
            var hasHistFormatting = histogramFormat?.TargetRelated?.Any() == true;

            // In the single-row branch tableResult stays null, so the second query string returned
            // is null.
            Dictionary<string, GraphResultValue> totals = new();
            QueryResult tableResult = null;
            int totalCount = 0;

            // One row and no categories means the result is already an aggregate. Totals are that
            // row, the count is 1, and no totals query runs.
            if (queryResult.Count == 1 && categoryNames.Count == 0)
            {
                totalCount = SINGLE_DATA_ROW_TOTAL_COUNT;
                if (valueNames.Count > 0)
                {
                    // Single throws unless exactly one row comes back.
                    totals = GetQueryResultRepresentation(QueryResult.QueryData).Single();
                    if (hasHistFormatting)
                    {
                        // With one row, min and max both equal the row's value of the histogram
                        // formula field.
                        ProcessSingleHistogramValue(histogramFormat, totals);
                    }
                }
            }
            else if (queryResult.Count > 0)
            {
                // The property builds a new instance on every read, so the local holds the same
                // reference for the later removal from values.Data.
                var totalCountDataConfigItem = TotalCountDataConfigItem;
                // Adds a temporary formula column "1" with TotalsMode.COUNT, so the totals
                // query also returns the overall row count. It is removed at the
                // RemoveTemporaryTotalCountConfiguration call before totals are returned.
                AddTemporaryTotalCountConfiguration(values, totalCountDataConfigItem);

                // Runs after the count item is added, so TotalsMode is no longer null. It also
                // runs before the totals query, so that query computes the histogram MIN and MAX
                // fields.
                if (hasHistFormatting)
                {
                    ProcessHistogramMinMaxValues(histogramFormat, values);
                }

                // The totals query uses the configs as they stand now, temporary count and
                // histogram fields included.
                tableResult = await GetTableTotalsAsync();

                // The totals query must yield exactly one row, or Single throws.
                totals = GetQueryResultRepresentation(tableResult.QueryData).Single();

                // A missing or non-integer count aborts the whole result.
                if (!TryExtractTotalCountFromTotals(totals, out totalCount))
                {
                    throw new NotSupportedException("Failed to get total count from total query result");
                }

                // Undoes the temporary count setup and drops the count from the returned totals.
                RemoveTemporaryTotalCountConfiguration(values, totals, totalCountDataConfigItem);

                // Totals keep only measure entries; category keys are removed.
                categoryNames.ForEach((n) => totals.Remove(n));

                // Rows that came back as empty dictionaries are dropped before the Top-N
                // reordering.
                queryResult.RemoveAll(dict => dict.Count == 0);
                // With a Top-N setting, the row whose first category equals the "other" alias
                // moves to the end; for example [A, Other, B] becomes [A, B, Other]. This relies
                // on at least one category existing and on each row holding that category key.
                if (DataConfigAdditional?.DataTop is not null)
                {
                    int otherIndex = queryResult.FindIndex(d => d[categoryNames.First()].Value == DataConfigAdditional.DataTop.Properties.OtherAlias);
                    if (otherIndex != -1)
                    {
                        var other = queryResult[otherIndex];
                        queryResult.RemoveAt(otherIndex);
                        queryResult.Add(other);
                    }
                }

                if (ExportMode)
                {
                    // May filter and reorder both the rows and the columns array, which is passed
                    // by ref.
                    queryResult = PrepareGraphResultForExport(queryResult, ref columns);
                }
            }
            else
            {
                // With no rows, no data is returned and only the main query string is reported.
                return new BaseGraphResult
                {
                    Data = null,
                    QueryStrings = new[] { QueryString }
                };
            }

            // Count in the pager is the requested page size, not the number of rows returned;
            // TotalCount is the count read from the totals query, or 1 or 0 in the other branches.
            var result = new TableGraphResult
            {
                Columns = columns,
                Pager = new TablePager
                {
                    Page = page,
                    Count = limit,
                    TotalCount = totalCount
                },
                Totals = totals,
                Values = queryResult,
            };

            // Runs after the result is built because it writes formats into result.Columns, the
            // same array placed in the result.
            if (hasHistFormatting)
            {
                await ApplyHistogramFormattingAsync(histogramFormat, totals, queryResult, result.Columns);
            }

            // FromCache is reported as the enum member name.
            return new BaseGraphResult
            {
                Data = result,
                QueryStrings = new[] { QueryString, tableResult?.ExecutedQueryString },
                FromCache = Enum.GetName(QueryResult.FromCache)
            };
        }

        /// <summary>
        /// A missing entry is created with the given schema type and stored in DataConfigs, so
        /// later additions to its Data go to the stored instance.
        /// </summary>
        private DataConfig GetDataConfig(string key, GraphDataConfigSchemaType graphDataConfigSchemaType)
        {
            if (!DataConfigs.TryGetValue(key, out DataConfig? dataConfig))
            {
                DataConfigs[key] = dataConfig = new DataConfig(graphDataConfigSchemaType, new List<Core.SerializationTypes.DashboardItem.DataConfigItem>());
            }

            return dataConfig;
        }

        /// <summary>
        /// Maps each sorting key, without its prefix, through FlatDataConfigs to a display title;
        /// Join keeps the sorting order and drops keys with no flat config, hence the count check.
        /// Each row is rebuilt with only keys found among those titles, ordered by title position,
        /// and the columns are filtered and ordered the same way by Name. Example: titles ["B","A"]
        /// and row {A:1, C:2, B:3} give {B:3, A:1}, and column C is dropped.
        /// </summary>
        private List<Dictionary<string, GraphResultValue>> PrepareGraphResultForExport(List<Dictionary<string, GraphResultValue>> graphResult, ref TableColumn[] tableColumns)
        {
            List<string>? categorySorting = DataConfigAdditional.ExplorationConfigs.PlainExplorationSorting;
            if (categorySorting is { Count: > 0 })
            {
                List<Dictionary<string, GraphResultValue>> tempData = new();

                // Map the input sorting titles to final titles used in the graphResult (TableGraphResult)
                // Mapping: inputTitle -> index in titles list (preserving input order)
                var titles = categorySorting
                                .Select(ConditionalService.GetFlatDataKeyWithoutPrefix)
                                .Join(FlatDataConfigs, s => s, flat => flat.Key, (_, flat) => GetSortingTitle(flat))
                                .ToList();

                if (titles.Count != categorySorting.Count)
                {
                    throw new NotSupportedException("Not all titles were found for sorting");
                }

                // Uses Title unless it is empty or marked as a hash-code title, then
                // OriginalFormula. If both are empty it throws.
                static string GetSortingTitle(KeyValuePair<string, Core.SerializationTypes.DashboardItem.DataConfigItem> item)
                {
                    string title = item.Value.Properties.Title;
                    string originalFormula = item.Value.Properties.OriginalFormula;
                    if (!title.IsNullOrEmptyString() && !item.Value.Properties.IsHashCodeTitle)
                    {
                        return title;
                    }

                    if (!originalFormula.IsNullOrEmptyString())
                    {
                        return originalFormula;
                    }

                    throw new NotSupportedException("Empty string key for sorting");
                }

                graphResult.ForEach(dict =>
                {
                    tempData.Add(dict
                                .Select(kvp => new { kvp.Key, kvp.Value, index = titles.IndexOf(kvp.Key) })
                                .Where(x => x.index >= 0)
                                .OrderBy(x => x.index)
                                .ToDictionary(x => x.Key, x => x.Value));
                });

                graphResult = tempData;

                // Columns whose Name is not among the titles are left out of the export.
                tableColumns = tableColumns
                    .Select(x => new { x, index = titles.IndexOf(x.Name) })
                    .Where(x => x.index >= 0)
                    .OrderBy(c => c.index)
                    .Select(x => x.x)
                    .ToArray();
            }

            return graphResult;
        }

        /// <summary>
        /// A formula item with the constant "1" titled with TOTAL_COUNT_TITLE; under COUNT totals
        /// mode it yields the number of rows.
        /// </summary>
        private static Core.SerializationTypes.DashboardItem.DataConfigItem TotalCountDataConfigItem =>
            new(ConfigValueType.formula,
                new()
                {
                    Title = TOTAL_COUNT_TITLE,
                    Formula = "1",
                    FormulaExpressionPropertiesList =
                        [
                            new ZaldeTec.SerializationTypes.Formulas.ExpressionProperties.NumberExpressionProperties(1, "1")
                        ]
                });

        /// <summary>
        /// Dictionary.Add throws if TOTAL_COUNT_TITLE is already present in TotalsMode or
        /// FlatDataConfigs.
        /// </summary>
        private void AddTemporaryTotalCountConfiguration(DataConfig values, Core.SerializationTypes.DashboardItem.DataConfigItem totalCountItem)
        {
            ArgumentNullException.ThrowIfNull(values, nameof(values));
            values.Data.Add(totalCountItem);
            // When no totals modes exist, a "common" entry with TotalsMode.AUTO is created first,
            // so the count entry is never the only mode.
            DataConfigAdditional.TotalsMode ??= new() { { "common", TotalsMode.AUTO } };
            // When TotalsMode was null, a "common" AUTO entry is created by the line above and
            // this count entry is added next to it.
            DataConfigAdditional.TotalsMode.Add(TOTAL_COUNT_TITLE, TotalsMode.COUNT);
            FlatDataConfigs.Add(TOTAL_COUNT_TITLE, totalCountItem);
        }

        /// <summary>
        /// Succeeds only when the count key is present, non-null and parses as an int: "42" gives
        /// 42, while "42.0" or a missing key give false with totalCount set to -1.
        /// </summary>
        private static bool TryExtractTotalCountFromTotals(Dictionary<string, GraphResultValue> totals, out int totalCount)
        {
            ArgumentNullException.ThrowIfNull(totals, nameof(totals));
            if (totals.TryGetValue(TOTAL_COUNT_TITLE, out var totalCountValue)
                && totalCountValue.Value is not null
                && int.TryParse(totalCountValue.Value, out int parsedTotalCount))
            {
                totalCount = parsedTotalCount;
                return true;
            }
            totalCount = -1;
            return false;
        }

        /// <summary>
        /// Reverses each addition made by AddTemporaryTotalCountConfiguration and strips the count
        /// from the totals row. A "common" AUTO entry created by that method remains.
        /// </summary>
        private void RemoveTemporaryTotalCountConfiguration(DataConfig values, Dictionary<string, GraphResultValue> totals, Core.SerializationTypes.DashboardItem.DataConfigItem totalCountItem)
        {
            ArgumentNullException.ThrowIfNull(values, nameof(values));
            values.Data.Remove(totalCountItem);
            DataConfigAdditional.TotalsMode.Remove(TOTAL_COUNT_TITLE);
            FlatDataConfigs.Remove(TOTAL_COUNT_TITLE);
            totals.Remove(TOTAL_COUNT_TITLE);
        }

        /// <summary>
        /// Same mapping as PrepareGraphResultForExport, but titles come from Title or else Formula,
        /// and unmatched keys are kept. GetKeyIndex gives them the position titles.Count, so they
        /// follow the sorted keys. Because OrderBy is stable, they keep their original relative
        /// order. Example: titles ["B","A"] and row {A:1, C:2, B:3} give {B:3, A:1, C:2}.
        /// </summary>
        private List<Dictionary<string, GraphResultValue>> PrepareResultForExport(List<Dictionary<string, GraphResultValue>> graphResult, ref TableColumn[] tableColumns)
        {
            List<string>? categorySorting = DataConfigAdditional.ExplorationConfigs.PlainExplorationSorting;
            if (categorySorting is { Count: > 0 })
            {
                List<Dictionary<string, GraphResultValue>> tempData = new();

                // Map the input sorting titles to final titles used in the graphResult (TableGraphResult)
                // Mapping: inputTitle -> index in titles list (preserving input order)
                var titles = categorySorting
                                .Select(ConditionalService.GetFlatDataKeyWithoutPrefix)
                                .Join(FlatDataConfigs, s => s, flat => flat.Key, (_, flat) => GetSortingKey(flat))
                                .ToList();

                if (titles.Count != categorySorting.Count)
                {
                    throw new NotSupportedException("Not all titles were found for sorting");
                }

                static string GetSortingKey(KeyValuePair<string, Core.SerializationTypes.DashboardItem.DataConfigItem> item)
                {
                    string title = item.Value.Properties.Title;
                    string formula = item.Value.Properties.Formula;
                    if (!title.IsNullOrEmptyString())
                    {
                        return title;
                    }

                    if (!formula.IsNullOrEmptyString())
                    {
                        return formula;
                    }

                    throw new NotSupportedException("Empty string key for sorting");
                }

                // An unknown key gets titles.Count, which places it after every matched key.
                static int GetKeyIndex(List<string> titles, string kvpKey)
                {
                    int index = titles.IndexOf(kvpKey);
                    return index >= 0 ? index : titles.Count;
                }

                graphResult.ForEach(dict =>
                {
                    tempData.Add(dict
                                .Select(kvp => new { kvp, index = GetKeyIndex(titles, kvp.Key) })
                                .OrderBy(x => x.index)
                                .ToDictionary(x => x.kvp.Key, x => x.kvp.Value));
                });

                graphResult = tempData;

                tableColumns = tableColumns
                    .Select(x => new { x, index = GetKeyIndex(titles, x.Name) })
                    .OrderBy(c => c.index)
                    .Select(x => x.x)
                    .ToArray();
            }

            return graphResult;
        }

        /// <summary>
        /// Collects the field ids used by the data configs, selects those data set fields, links
        /// them by unique alias, then types every result column alias from the linked field or from
        /// the query field.
        /// </summary>
        private Dictionary<string, DataSetFieldDataType> GetOriginalFieldDataTypes()
        {
            var result = new Dictionary<string, DataSetFieldDataType>();

            // First, map query result aliases to DataSetFields
            List<int> allIds = DataConfigs.GetAllFieldIds(DataConfigAdditional, false);
            var dataSetFields = ApplicationDataContainer.DataSetFields
                .Where(f => allIds.Contains(f.Id))
                .ToArray();
            var fieldsByAlias = DataConfigs.GetDataSetFieldsLinkedByUniqueAlias(dataSetFields);

            // Then, based on query result fields, load fields' datatype from database, if not found use the same datatype as the query result field
            foreach (var queryField in QueryResult.QueryData.FieldData)
            {
                // Example: alias "Qty" linked to a field typed integer yields integer; an alias
                // with no linked field keeps the query's type.
                result[queryField.ColumnAlias] = fieldsByAlias.TryGetValue(queryField.ColumnAlias, out var field)
                    ? field.DataType
                    : queryField.DataType;
            }

            return result;
        }

        /// <summary>
        /// For each histogram target it reads the first rule and looks up the source formula field
        /// whose title equals the rule's formula key; if none is found it throws. It then adds a
        /// copy of that field as a MAX formula and as a MIN formula, unless that min or max field's
        /// formula is already set.
        /// </summary>
        private void ProcessHistogramMinMaxValues(ConditionalFormatViewModel histogramFormat, DataConfig values)
        {
            foreach (var field in histogramFormat.TargetRelated)
            {
                var histFormatViewModel = field.DataRelated.First().Rules.First();

                // AddMinMaxFieldsIfMissing
                var dataConfigItemProperties = (DataConfigAdditional.ConditionalFormatSourceFields
                    .FirstOrDefault(x => x.Properties?.Title == histFormatViewModel.FormulaFieldKey)
                    ?? throw new FormulaNotFoundException($"Config item for histogram field not found. Key: {histFormatViewModel.FormulaFieldKey}")).Properties;

                // Returns early when IsConditionalFormatFormulaEmpty reports false for this key,
                // so an existing min/max field is left unchanged.
                void ProcessField(string fieldKey, TotalsMode totalsMode)
                {
                    // Add min/max fields
                    if (!ConditionalService.IsConditionalFormatFormulaEmpty(fieldKey, DataConfigAdditional.ConditionalFormatSourceFields))
                    {
                        return; // continue to the next field
                    }

                    // A deep copy, so retitling it leaves the source field's properties unchanged;
                    // Id 0 marks it as having no stored id.
                    var conditionalFormatProperties = dataConfigItemProperties.DeepCopy();
                    conditionalFormatProperties.Title = fieldKey;
                    conditionalFormatProperties.Id = 0;
                    var conditionalFormatConfigItem = new Core.SerializationTypes.DashboardItem.DataConfigItem(ConfigValueType.formula, conditionalFormatProperties);
                    string conditionalFormatTitle = ConditionalService.GetFlatDataKeyWithoutPrefix(fieldKey);

                    // Add to lookup and config
                    DataConfigAdditional.TotalsMode.Add(conditionalFormatTitle, totalsMode);
                    values.Data.Add(conditionalFormatConfigItem);

                    // ensure flat data config exists
                    if (!FlatDataConfigs.TryGetValue(conditionalFormatTitle, out var flatDataConfig))
                    {
                        // The stripped key must already exist in FlatDataConfigs; its formula and
                        // title are then overwritten with the copy's.
                        throw new KeyNotFoundException($"FlatDataConfig for key \"{fieldKey}\" not found");
                    }

                    flatDataConfig.Properties.Formula = conditionalFormatConfigItem.Properties.Formula;
                    flatDataConfig.Properties.Title = conditionalFormatConfigItem.Properties.Title;
                }

                // Max is added before Min. Both TotalsMode.Add calls throw if the stripped key is
                // already present.
                ProcessField(histFormatViewModel.MaxFieldKey, TotalsMode.MAX);
                ProcessField(histFormatViewModel.MinFieldKey, TotalsMode.MIN);
            }
        }

        /// <summary>
        /// The global target, if any, sets min/max on every column first. Each field target then
        /// sets its own column, matched by exact alias, overwriting the global values for that
        /// column.
        /// </summary>
        private async Task ApplyHistogramFormattingAsync(ConditionalFormatViewModel histogramFormat,
                                     Dictionary<string, GraphResultValue> totals,
                                     List<Dictionary<string, GraphResultValue>> queryResult,
                                     TableColumn[] columns)
        {
            async Task ProcessField(TargetFieldRelatedConditionalFormatViewModel targetField, IEnumerable<TableColumn> targetColumns)
            {
                (string Min, string Max) = await GetHistogramFormattingMinMaxValuesAsync(targetField, totals, queryResult);

                foreach (var col in targetColumns)
                {
                    // Overwrites any earlier entry under this key, which is how field targets
                    // replace global values.
                    col.Format["ef19685933165fc3de2b5141"] = new MinMax
                    {
                        Min = Min,
                        Max = Max
                    };
                }
            }

            // Nothing is applied when there are no targets.
            if (histogramFormat?.TargetRelated == null || histogramFormat.TargetRelated.Count == 0)
            {
                return;
            }

            // global-level min/max
            var globalTarget = histogramFormat.TargetRelated.FirstOrDefault(r => r.FieldKey == "global");
            if (globalTarget is not null)
            {
                await ProcessField(globalTarget, columns);
            }

            // field-specific
            foreach (var field in histogramFormat.TargetRelated.Where(r => r.FieldKey != "global"))
            {
                var col = columns.FirstOrDefault(c => string.Equals(c.Alias, field.ColumnAlias, StringComparison.Ordinal));
                if (col is not null)
                {
                    await ProcessField(field, [col]);
                }
            }
        }

        /// <summary>
        /// A target with no rule yields (null, null). Otherwise min and max come from totals or
        /// from a separate query, are passed to ReplaceHistogramMinMaxFieldsValue together with the
        /// rows, and are returned as strings.
        /// </summary>
        private async Task<(string? Min, string? Max)> GetHistogramFormattingMinMaxValuesAsync(TargetFieldRelatedConditionalFormatViewModel targetRelated,
                                                    IReadOnlyDictionary<string, GraphResultValue> totals,
                                                    List<Dictionary<string, GraphResultValue>> queryResult)
        {
            var rule = targetRelated.DataRelated?.FirstOrDefault()?.Rules?.FirstOrDefault();
            if (rule is null)
            {
                return (null, null);
            }

            string minFieldKey = rule.MinFieldKey;
            string maxFieldKey = rule.MaxFieldKey;

            var replacements = new Dictionary<string, GraphResultValue>();

            var fetched = await GetValuesFromTotalsOrQueryAsync(totals, minFieldKey, maxFieldKey);

            // Indexing throws KeyNotFoundException if the fetched values lack either key.
            replacements[minFieldKey] = fetched[minFieldKey];
            replacements[maxFieldKey] = fetched[maxFieldKey];

            ReplaceHistogramMinMaxFieldsValue(replacements, queryResult);

            return (replacements[minFieldKey].Value, replacements[maxFieldKey].Value);
        }

        /// <summary>
        /// Returns the raw string without parsing it. Returns null for a null or empty dictionary,
        /// a blank key, or a missing or blank value.
        /// </summary>
        private static string GetNumericMinMaxValuesFromQueryResult(Dictionary<string, GraphResultValue>? queryResult, string formulaFieldKey)
        {
            if (queryResult.IsNullOrEmpty() || string.IsNullOrWhiteSpace(formulaFieldKey))
            {
                return null;
            }

            if (queryResult.TryGetValue(formulaFieldKey, out GraphResultValue value) && !string.IsNullOrWhiteSpace(value.Value))
            {
                return value.Value;
            }

            return null;
        }

        /// <summary>
        /// Totals are used only when they hold both keys; otherwise a separate query runs.
        /// </summary>
        private async Task<Dictionary<string, GraphResultValue>> GetValuesFromTotalsOrQueryAsync(IReadOnlyDictionary<string, GraphResultValue> totals, string minFieldKey, string maxFieldKey)
        {
            if (totals.ContainsKey(minFieldKey) && totals.ContainsKey(maxFieldKey))
            {
                return GetValuesFromTotals(totals, minFieldKey, maxFieldKey);
            }

            return await GetValuesFromQueryAsync();
        }

        private static Dictionary<string, GraphResultValue> GetValuesFromTotals(IReadOnlyDictionary<string, GraphResultValue> totals, string minFieldKey, string maxFieldKey) =>
            new()
            {
                [minFieldKey] = totals[minFieldKey],
                [maxFieldKey] = totals[maxFieldKey]
            };

        /// <summary>
        /// Only the first returned row is read; no row, or an empty one, throws. Each value is
        /// keyed by the column name at the same position in FieldData.
        /// </summary>
        protected virtual async Task<Dictionary<string, GraphResultValue>> GetValuesFromQueryAsync()
        {
            QueryData queryData = (await GetMinMaxValuesForHistogramQueryResultAsync()).QueryData;

            // Get the first row of values
            var firstRow = queryData.QueryResult.Values.FirstOrDefault();
            if (firstRow.IsNullOrEmpty())
            {
                throw new InvalidOperationException("No min/max values returned from histogram query.");
            }

            // Map column names to values directly
            var valuesDict = new Dictionary<string, GraphResultValue>(firstRow.Length);
            for (int i = 0; i < firstRow.Length; i++)
            {
                // The value's data type is taken from the column's DataType enum name.
                valuesDict[queryData.FieldData[i].ColumnName] = new GraphResultValue
                {
                    DataType = queryData.FieldData[i].DataType.ToString(),
                    Value = firstRow[i]
                };
            }

            return valuesDict;
        }

        /// <summary>
        /// A single row has one value, so min and max are the same GraphResultValue instance; if
        /// the formula value is missing or blank, both hold null.
        /// </summary>
        private static void ProcessSingleHistogramValue(ConditionalFormatViewModel histogramFormatDatas, Dictionary<string, GraphResultValue> totals)
        {
            foreach (var field in histogramFormatDatas.TargetRelated)
            {
                var histFormatViewModel = field.DataRelated.First().Rules.First();
                var histValue = GetNumericMinMaxValuesFromQueryResult(totals, histFormatViewModel.FormulaFieldKey);
                var maxMinResultValue = new GraphResultValue { Value = histValue };

                totals[histFormatViewModel.MinFieldKey] = maxMinResultValue;
                totals[histFormatViewModel.MaxFieldKey] = maxMinResultValue;
            }
        }

        /// <summary>
        /// An empty table result with default columns, pager, totals and rows.
        /// </summary>
        public override IBaseGraphData GetEmptyGraphData()
        {
            return new TableGraphResult();
        }
    }
}

/*
 * Builds the table result for a dashboard item from a query result that has already run.
 * GetResultAsync turns the rows into keyed dictionaries and works out each column's data type. It
 * then takes totals either from the single result row or from a separate totals query, and can
 * reorder rows and columns for export. When conditional formats hold a histogram entry,
 * ApplyHistogramFormattingAsync resolves min/max bounds per column, from client-side row values,
 * totals or a dedicated query, and writes them into each column's Format map.
 */
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.Dashboard.Item;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataConfigItem = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    /// <inheritdoc />
    public class TableGraphTypeHandler : BaseTableGraphTypeHandler
    {


        public override GraphType GraphType => GraphType.table;


        /// <summary>
        /// Also serves as the default pager size when the view options carry no pager size.
        /// </summary>
        public override int? QueryLimit => 500;

        /// <summary>
        /// Backing field for GraphTypeHandlerTotalsHelper; null until first read unless a helper is
        /// injected through the setter.
        /// </summary>
        private IGraphTypeHandlerTotalsHelper _graphTypeHandlerTotalsHelper;


        /// <summary>
        /// Initializes a new instance of the <see cref="TableGraphTypeHandler"/> class.
        /// </summary>
        /// <param name="db">The database.</param>
        /// <param name="dataConfigs">The data configs.</param>
        /// <param name="dataConfigAdditional">The data config additional.</param>
        /// <param name="viewOptions">The view options.</param>
        /// <param name="queryResult">The query result.</param>
        /// <param name="flatDataConfigs"></param>
        /// <param name="exportMode"></param>
        public TableGraphTypeHandler(
            ZaldeTecDatabaseContext db,
            Dictionary<string, DataConfig> dataConfigs,
            DataConfigAdditional dataConfigAdditional,
            DashboardItemViewOptionsViewModel viewOptions,
            QueryResult queryResult,
            Dictionary<string, DataConfigItem> flatDataConfigs,
            bool exportMode)
            : base(db, dataConfigs, dataConfigAdditional, viewOptions, queryResult, exportMode)
        {
            // These values also go to the base constructor. FlatDataConfigs is set only here and
            // is read only by the export-sorting branch of GetResultAsync.
            DataConfigs = dataConfigs;
            DataConfigAdditional = dataConfigAdditional;
            ViewOptions = viewOptions;
            QueryResult = queryResult;
            ExportMode = exportMode;

            FlatDataConfigs = flatDataConfigs;
        }




        /// <summary>
        /// Initializes a new instance of the <see cref="TableGraphTypeHandler"/> class.
        /// </summary>
        public TableGraphTypeHandler()
        {
        }


        private Task<QueryResult> GetTableTotalsAsync()
        {
            // Delegates to the totals helper; the two labels only name the stopwatches timing
            // query construction and execution.
            return GraphTypeHandlerTotalsHelper.GetTotalsAsync(
                constructQueryTimeoutStopwatchLabel: "Construct table totals query",
                executeQueryTimeoutStopwatchLabel: "Execute table totals query");
        }

        /// <summary>
        /// Gets the graph type handler totals helper.
        /// </summary>
        /// <value>
        /// The graph type handler totals helper.
        /// </value>
        public IGraphTypeHandlerTotalsHelper GraphTypeHandlerTotalsHelper
        {
            get
            {
                // Created lazily from the handler's own context, services and TotalsDto, so these
                // must be ready before the first read; a helper assigned through the setter
                // beforehand is used instead.
                return _graphTypeHandlerTotalsHelper ??= new GraphTypeHandlerTotalsHelper(
                    DatabaseContext,
                    QueryDataService,
                    DataWarehouseHandler,
                    TotalsDto);
            }
            set => _graphTypeHandlerTotalsHelper = value;
        }


        /// <inheritdoc />
        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <returns></returns>
        public override async Task<BaseGraphResult> GetResultAsync()
        {
            // Titles of category fields; empty when the "categories" entry is missing or null.
            // Later used both to choose how totals are found and to strip category columns out of
            // totals.
            var categories = DataConfigs.TryGetValue("categories", out var cc) && cc != null ? cc.Data.Select(d => d.Properties.Title).ToList() : [];


            // Only non-SQL-mode value titles count here; if none exist, no totals are computed at
            // all.
            var saveDataDataConfig = DataConfigs.TryGetValue("values", out var v) && v != null ? v.Data.Where(d => d.Properties.IsSqlMode == false).Select(d => d.Properties.Title).ToList() : [];

            var queryResultRepresentation = GetQueryResultRepresentation(null);

            // Maps every column alias to its declared data-set type where one is linked, otherwise
            // to the type reported by the query.
            var dataSetFieldDataTypes = GetOriginalFieldDataTypes();

            // Columns whose name starts with "flat:" are hidden from the table; the remaining
            // columns keep their declared type when their alias is found in dataSetFieldDataTypes.
            var columns = QueryResult
                .QueryData
                .FieldData
                .Where(d => !d.ColumnName.StartsWith("flat:", StringComparison.Ordinal))
                .Select(d => new TableColumn
                {
                    Name = d.ColumnName,
                    Alias = d.ColumnAlias,
                    DataType = dataSetFieldDataTypes.TryGetValue(d.ColumnAlias, out var original)
                        ? original
                        : d.DataType
                })
                .ToArray();



            var totals = new Dictionary<string, GraphResultValue>();
            QueryResult totalsQueryResult = null;


            // A single row with no categories is already the aggregate, so that row is reused as
            // the totals and no extra query runs.
            if (queryResultRepresentation.Count == 1 && categories.Count == 0)
            {
                if (saveDataDataConfig.Count > 0)
                {
                    // Single throws unless the representation holds exactly one row.
                    totals = GetQueryResultRepresentation(QueryResult.QueryData).Single();
                }
            }
            else
            {
                if (queryResultRepresentation.Count > 0)
                {
                    if (saveDataDataConfig.Count > 0)
                    {
                        // With several rows or with categories, totals need their own query. Its
                        // executed query string is reported with the result.
                        totalsQueryResult = await GetTableTotalsAsync(); 
                        totals = GetQueryResultRepresentation(totalsQueryResult.QueryData).Single();

                        // Category columns have no meaningful total, so their titles are dropped
                        // from the totals row.
                        categories.ForEach(n => totals.Remove(n));
                    }

                    // Empty row dictionaries are dropped after the emptiness check above, so
                    // Values can still end up empty.
                    queryResultRepresentation.RemoveAll(dict => dict.Count == 0);

                    // Reordering happens only for exports that carry an explicit plain-exploration
                    // sort list.
                    if (ExportMode && DataConfigAdditional.ExplorationConfigs.PlainExplorationSorting?.Count > 0)
                    {
                        var columnsSorting = DataConfigAdditional.ExplorationConfigs.PlainExplorationSorting;
                        // The sort keys are the flat configs listed in the sort list, in that
                        // list's order, each turned into a title or formula by TitlesOrFormulas.
                        var titles = FlatDataConfigs.Where(fdc => columnsSorting.Contains(fdc.Key)).OrderBy(x => columnsSorting.IndexOf(x.Key)).Select(TitlesOrFormulas).ToList();

                        var tempData = new List<Dictionary<string, GraphResultValue>>();

                        // Keys absent from titles get IndexOf -1 and so come first. Example: with
                        // titles ["B","A"], a row with keys A, B and C is rebuilt as C, B, A.
                        queryResultRepresentation.ForEach(dict => tempData
                            .Add(dict.OrderBy(kvp => titles.IndexOf(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value)));

                        queryResultRepresentation = tempData;

                        // Columns are matched by Name against the same titles, so they follow the
                        // same order as the row keys.
                        columns = columns.OrderBy(c => titles.IndexOf(c.Name)).ToArray();
                    }
                }
                else
                {
                    // With no rows, no table is built; only the main query string is returned.
                    return new BaseGraphResult
                    {
                        Data = null,
                        QueryStrings = [QueryString]
                    };
                }
            }

            // Pager defaults are page 1 and a size of QueryLimit (500).
            int pagerSize = ViewOptions?.Pager?.Size ?? QueryLimit.Value;
            int pagerPage = ViewOptions?.Pager?.Page ?? 1;

            var result = new TableGraphResult
            {
                Columns = columns,
                Pager = new TablePager
                {
                    Page = pagerPage,
                    Count = pagerSize
                },
                Totals = totals,
                Values = queryResultRepresentation
            };



            // Looks up the conditional format registered under this key; a match with at least one
            // target gets histogram bounds.
            var h = DataConfigAdditional?.ConditionalFormatViewModels?.Find(x =>
                string.Equals(x.GraphConfigPropertyKey, "ef19685933165fc3de2b5141", StringComparison.Ordinal));
            if (h?.TargetRelated is not null && h.TargetRelated.Any())
            {
                // Mutates result.Columns in place, adding bounds to each column's Format map.
                await ApplyHistogramFormattingAsync(h, totals, queryResultRepresentation, result.Columns);
            }

            return new BaseGraphResult
            {
                Data = result,
                QueryStrings = [
                    QueryString,
                    totalsQueryResult?.ExecutedQueryString
                ],
                FromCache = Enum.GetName(QueryResult.FromCache)
            };
        }


        private Dictionary<string, DataSetFieldDataType> GetOriginalFieldDataTypes()
        {
            var result = new Dictionary<string, DataSetFieldDataType>();

            // The false argument goes to GetAllFieldIds unchanged. Only data-set fields whose ids
            // it returns are eligible for linking by alias.
            var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional, false);
            var dataSetFields = ApplicationDataContainer.DataSetFields
                .Where(f => fieldIds.Contains(f.Id))
                .ToArray();

            var byAlias = DataConfigs.GetDataSetFieldsLinkedByUniqueAlias(dataSetFields);

            foreach (var queryField in QueryResult.QueryData.FieldData)
            {
                if (byAlias.TryGetValue(queryField.ColumnAlias, out var linkedField))
                {
                    // A linked field's declared type overrides the type reported by the query for
                    // the same alias.
                    result[queryField.ColumnAlias] = linkedField.DataType;
                }
                else
                {
                    result[queryField.ColumnAlias] = queryField.DataType;
                }
            }

            return result;
        }




        private async Task ApplyHistogramFormattingAsync(ConditionalFormatViewModel histogramFormat, Dictionary<string, GraphResultValue> totals, List<Dictionary<string, GraphResultValue>> queryResult, TableColumn[] columns)
        {
            // Returns without changes when the format has no targets.
            if (histogramFormat?.TargetRelated == null || histogramFormat.TargetRelated.Count == 0)
            {
                return;
            }

            // Pull constant min/max once and propagate to ALL target columns
            var globalTarget = histogramFormat.TargetRelated
                .FirstOrDefault(r => r.FieldKey == "global");

            // A "global" target applies one min/max pair to every column in the table.
            if (globalTarget is not null)
            {
                await PropagateTargetToColumnsAsync(globalTarget, columns);
            }

            var columnAwareTargets = histogramFormat.TargetRelated
                .Where(r => r.FieldKey != "global");

            // Other targets apply only to the column whose Alias matches their ColumnAlias;
            // targets with no matching column are skipped.
            foreach (var field in columnAwareTargets)
            {
                var col = columns.FirstOrDefault(c =>
                    string.Equals(c.Alias, field.ColumnAlias, StringComparison.Ordinal));

                if (col is not null)
                {
                    await PropagateTargetToColumnsAsync(field, [col]);
                }
            }

            async Task PropagateTargetToColumnsAsync(
                TargetFieldRelatedConditionalFormatViewModel targetField,
                IEnumerable<TableColumn> targetColumns)
            {
                // When the format has no rule, the helper returns nulls, so this check throws for
                // that case too.
                var (min, max) = await GetHistogramFormattingMinMaxValuesAsync(targetField, totals, queryResult);

                if (string.IsNullOrEmpty(min) || string.IsNullOrEmpty(max))
                {
                    throw new InvalidOperationException(
                        "No min/max values returned from histogram query.");
                }

                foreach (var col in targetColumns)
                {
                    // The same MinMax is written to every target column, overwriting any earlier
                    // value under this key; a later column target therefore overrides the global
                    // one.
                    col.Format["ef19685933165fc3de2b5141"] =
                        new MinMax { Min = min, Max = max };
                }
            }
        }




        private async Task<(string min, string max)> GetHistogramFormattingMinMaxValuesAsync(
       TargetFieldRelatedConditionalFormatViewModel targetRelated,
       IReadOnlyDictionary<string, GraphResultValue> totals,
       List<Dictionary<string, GraphResultValue>> queryResult)
        {
            // Only the first rule of the first data entry is used.
            var rule = targetRelated.DataRelated.FirstOrDefault()?.Rules.FirstOrDefault();
            if (rule is null)
                return (default, default);

            string minFieldKey = rule.MinFieldKey;
            string maxFieldKey = rule.MaxFieldKey;
            string formulaFieldKey = rule.FormulaFieldKey;

            // Bounds computed from the loaded rows serve as fallbacks for any bound that has no
            // formula.
            var (clientSideMin, clientSideMax) = GetNumericMinMaxValuesFromQueryResult(queryResult, formulaFieldKey);

            // Both keys start with the client-side values and are replaced below only where a
            // formula exists.
            var values = new Dictionary<string, GraphResultValue>
            {
                [minFieldKey] = new() { Value = clientSideMin },
                [maxFieldKey] = new() { Value = clientSideMax }
            };

            var minFieldIsEmpty = ConditionalService.IsConditionalFormatFormulaEmpty(minFieldKey, DataConfigAdditional.ConditionalFormatSourceFields);
            var maxFieldIsEmpty = ConditionalService.IsConditionalFormatFormulaEmpty(maxFieldKey, DataConfigAdditional.ConditionalFormatSourceFields);

            // If both fields are empty, no need to query the database, formula will ne null anyway
            if (!minFieldIsEmpty || !maxFieldIsEmpty)
            {
                // Server-side values come from totals when both keys are present there, and from a
                // dedicated query otherwise.
                var serverSideValues = await GetValuesFromTotalsOrQueryAsync(totals, minFieldKey, maxFieldKey);
                values[minFieldKey] = minFieldIsEmpty ? values[minFieldKey] : serverSideValues[minFieldKey];
                values[maxFieldKey] = maxFieldIsEmpty ? values[maxFieldKey] : serverSideValues[maxFieldKey];
            }

            // Throws when neither source yields a bound, for example when no row holds a
            // convertible value and the field has no formula.
            if (string.IsNullOrEmpty(values[minFieldKey].Value) || string.IsNullOrEmpty(values[maxFieldKey].Value))
            {
                throw new InvalidOperationException("No min/max values returned from histogram query.");
            }

            // The resolved values are passed back into the rows before the bounds are returned.
            ReplaceHistogramMinMaxFieldsValue(values, queryResult);

            return (values[minFieldKey].Value, values[maxFieldKey].Value);
        }

        private static (string min, string max) GetNumericMinMaxValuesFromQueryResult(
            List<Dictionary<string, GraphResultValue>> queryResult,
            string formulaFieldKey)
        {
            // A null or empty row list, or a blank formula key, gives null bounds.
            if (queryResult.IsNullOrEmpty() || string.IsNullOrWhiteSpace(formulaFieldKey))
            {
                return (null, null);
            }

            // Blank values are skipped, the rest are trimmed, and values that ConvertToDecimal
            // gives no result for are dropped. Example: "3", " 10 " and "" give min "3" and max
            // "10".
            var numericValues = queryResult
                .Where(dict => dict.TryGetValue(formulaFieldKey, out var v) && !string.IsNullOrWhiteSpace(v.Value))
                .Select(dict =>
                {
                    var rawValue = dict[formulaFieldKey].Value.Trim();
                    var parsed = ConvertToDecimal(rawValue);
                    return parsed;
                })
                .Where(v => v.HasValue)
                .Select(v => v.Value)
                .ToList();

            if (!numericValues.Any())
            {
                return (null, null);
            }

            // Invariant culture keeps the decimal separator a dot whatever the server's locale.
            var min = numericValues.Min().ToString(System.Globalization.CultureInfo.InvariantCulture);
            var max = numericValues.Max().ToString(System.Globalization.CultureInfo.InvariantCulture);

            return (min, max);
        }


        private async Task<Dictionary<string, GraphResultValue>> GetValuesFromTotalsOrQueryAsync(IReadOnlyDictionary<string, GraphResultValue> totals, string minFieldKey, string maxFieldKey)
        {
            // Totals are used only when both keys are present; otherwise the query runs, even if
            // one key is in totals.
            if (totals.ContainsKey(minFieldKey) && totals.ContainsKey(maxFieldKey))
            {
                return GetValuesFromTotals(totals, minFieldKey, maxFieldKey);
            }

            return await GetValuesFromQueryAsync();
        }


        private static Dictionary<string, GraphResultValue> GetValuesFromTotals(IReadOnlyDictionary<string, GraphResultValue> totals, string minFieldKey, string maxFieldKey)
        { 
            return new Dictionary<string, GraphResultValue>
            {
                [minFieldKey] = totals[minFieldKey],
                [maxFieldKey] = totals[maxFieldKey]
            };
        }



        /// <summary>
        /// Only the first row of the min/max query is read. Each value is keyed by the column name
        /// at the same index, so the row and FieldData must line up.
        /// </summary>
        protected virtual async Task<Dictionary<string, GraphResultValue>> GetValuesFromQueryAsync()
        {
            var mm = await GetMinMaxValuesForHistogramQueryResultAsync();
            var queryData = mm.QueryData;
            var row = queryData.QueryResult.Values.FirstOrDefault();
            if (row.IsNullOrEmpty())
            {
                // Throws when the query returns no row or an empty one.
                throw new InvalidOperationException("No min/max values returned from histogram query.");
            }

            var result = new Dictionary<string, GraphResultValue>(row.Length);
            for (var i = 0; i < row.Length; i++)
            {
                result[queryData.FieldData[i].ColumnName] = new GraphResultValue
                {
                    DataType = queryData.FieldData[i].DataType.ToString(),
                    Value = row[i]
                };
            }

            return result;
        }


        /// <summary>
        /// Gets the empty graph data.
        /// </summary>
        /// <returns></returns>
        public override IBaseGraphData GetEmptyGraphData()
        {
            // An empty table result with no columns, pager or values set.
            return new TableGraphResult();
        }

        /// <summary>
        /// Sort key for a flat config: its title, else its formula. Throws when both are empty,
        /// which stops an export whose sort list names such a config.
        /// </summary>
        internal static string TitlesOrFormulas(KeyValuePair<string, DataConfigItem> item) 
        {
            string title = item.Value.Properties.Title;
            string formula = item.Value.Properties.Formula;

            if(!title.IsNullOrEmptyString())
                return title;

            if(!formula.IsNullOrEmptyString())
                return formula;

            throw new NotSupportedException("Empty string key for sorting");
        }
    }
}

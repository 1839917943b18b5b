/*
 * Builds Sankey chart data in table form. GetResultAsync reads the "categories" and "values"
 * configs and takes the row form of the main query result. When needed, it runs a second totals
 * query through GetTableTotalsAsync. It then packs columns, pager, totals and rows into a
 * TableGraphResult inside a BaseGraphResult. Both methods read inherited state (DataConfigs,
 * DataConfigAdditional, QueryResult and services), which must be set before GetResultAsync is
 * called.
 */
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.GraphResults;
using ZaldeTec.Core.SerializationTypes.IO.DataWarehouse;
using ZaldeTec.Core.SerializationTypes.IO.GraphData;
using ZaldeTec.GraphTypeHandlers.Implementation.Helpers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.SerializationTypes.IO.GraphData.Concrete;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IBaseGraphData = ZaldeTec.SerializationTypes.GraphResults.IBaseGraphData;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    public sealed class SankeyGraphTypeHandler : TableGraphTypeHandler
    {
        /// <summary>
        /// Copies the three inputs into inherited properties; the parameterless constructor leaves
        /// them unset, so they must be assigned some other way before use.
        /// </summary>
        public SankeyGraphTypeHandler(Dictionary<string, DataConfig>? dataConfigs, DataConfigAdditional? dataConfigAdditional, QueryResult? queryResult)
        {
            DataConfigs = dataConfigs;
            DataConfigAdditional = dataConfigAdditional;
            QueryResult = queryResult;
        }

        public SankeyGraphTypeHandler()
        {
        }

        public override GraphType GraphType => GraphType.sankey;

        /// <summary>
        /// Used as the page size when no pager size is given, and as the limit passed to the totals
        /// query.
        /// </summary>
        public override int? QueryLimit => 500;

        /// <summary>
        /// Returns null when no measure outside SQL mode exists, so callers must null-check the
        /// result.
        /// </summary>
        private async Task<QueryResult> GetTableTotalsAsync()
        {
            var hasMeasures = DataConfigs.Values
                .Where(w => w.Type == GraphDataConfigSchemaType.measures)
                .SelectMany(s => s.Data)
                .Where(w => w.Properties.IsSqlMode == false);

            if (hasMeasures.Any())
            {
                // Every flagged data item in any config gets a title made of the first 15
                // characters of its formula hash before the query is built; the result's titles
                // are mapped back to formulas after the query runs.
                foreach (var measure in DataConfigs.Values.SelectMany(v => v.Data).Where(w => w.Properties.IsHashCodeTitle))
                {
                    measure.Properties.Title = CryptographyHelper.GetHash(measure.Properties.Formula)[..15];
                }

                var query = await DataWarehouseHandler.ConstructTableTotalQueryAsync(ApplicationId, DataConfigs, DataConfigAdditional, FlatDataConfigs);
                var totalsQueryResult = await QueryDataService.GetDataSourceQueryResultAsync(DataSource, query, QueryLimit, true, false);

                totalsQueryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(DataConfigs);

                return totalsQueryResult;
            }

            return null;
        }

        public override async Task<BaseGraphResult> GetResultAsync()
        {
            // Example: with no pager, perPage is 500 and currentPage is 1.
            int perPage = ViewOptions?.Pager?.Size ?? QueryLimit ?? 0;
            int currentPage = ViewOptions?.Pager?.Page ?? 1;

            // Both keys must exist, since the configs are dereferenced below without a null check.
            DataConfigs.TryGetValue("categories", out var categoriesDataConfig);
            DataConfigs.TryGetValue("values", out var valuesDataConfig);

            var categoryNames = categoriesDataConfig.Data.Select(d => d.Properties.Title).ToList();
            var valueNames = valuesDataConfig.Data.Select(d => d.Properties.Title).ToList();

            var queryResult = GetQueryResultRepresentation(null);
            var tempData = new List<Dictionary<string, GraphResultValue>>();

            Dictionary<string, GraphResultValue> totals = [];
            QueryResult totalsQueryResult = null;

            // A single row with no categories is a grand-total view, so the whole totals row is
            // kept as is.
            if (queryResult.Count == 1 && categoryNames.Count == 0)
            {
                totalsQueryResult = await GetTableTotalsAsync();

                if (totalsQueryResult is not null)
                {
                    // Single throws unless the totals query returns exactly one row.
                    totals = GetQueryResultRepresentation(totalsQueryResult.QueryData).Single();
                }
            }
            else if (queryResult.Count > 0)
            {
                if (valueNames.Any())
                {
                    totalsQueryResult = await GetTableTotalsAsync();

                    if (totalsQueryResult is not null)
                    {
                        totals = GetQueryResultRepresentation(totalsQueryResult.QueryData).Single();
                        // Category columns are dropped so totals hold only value columns.
                        categoryNames.ForEach(n => totals.Remove(n));
                    }
                }

                // Empty rows are removed only after totals have been fetched, and only in this
                // branch.
                queryResult.RemoveAll(dict => !dict.Any());

                if (ExportMode)
                {
                    var explorationConfigs = DataConfigAdditional.ExplorationConfigs?.Schemes;
                    if (explorationConfigs is not null && explorationConfigs.Count > 0)
                    {
                        // In export mode each row's keys are reordered by the position of their
                        // title in schemaTitles. Keys not in the list get index -1 and sort first,
                        // keeping their relative order because OrderBy is stable. For example,
                        // with titles [A, B], a row {X, B, A} becomes {X, A, B}.
                        var schemaTitles = FlatDataConfigs.Where(x => DataConfigAdditional.ExplorationConfigs.Schemes.ContainsKey(x.Key)).Select(item => item.Value.Properties.Title).ToList();

                        queryResult.ForEach(dict =>
                        {
                            tempData.Add(dict.OrderBy(kvp =>
                                schemaTitles.IndexOf(kvp.Key)
                            ).ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
                        });

                        queryResult = tempData;
                    }
                }
            }
            else
            {
                // No rows means no data; only the main query string is reported.
                return new BaseGraphResult
                {
                    Data = null,
                    QueryStrings = [QueryString]
                };
            }

            // Columns come from the raw QueryResult field data, not from the row form. Fields
            // prefixed "flat:" or containing "_ExtraHints_" are excluded.
            var graphResult = new TableGraphResult
            {
                Columns = ((IEnumerable<QueryFieldData>)QueryResult.QueryData.FieldData)
                    .Where(d => !d.ColumnName.StartsWith("flat:", StringComparison.Ordinal) && !d.ColumnName.Contains("_ExtraHints_", StringComparison.Ordinal))
                    .Select(d => new TableColumn
                    {
                        Name = d.ColumnName,
                        Alias = d.ColumnAlias,
                        DataType = d.DataType
                    })
                    .ToArray(),
                Pager = new TablePager
                {
                    Page = currentPage,
                    Count = perPage
                },
                Totals = totals,
                Values = queryResult
            };

            return new BaseGraphResult
            {
                Data = graphResult,
                QueryStrings = [QueryString, totalsQueryResult?.ExecutedQueryString],
                FromCache = Enum.GetName(QueryResult.FromCache)
            };
        }

        /// <summary>
        /// Returns an empty TableGraphResult, matching the type GetResultAsync produces.
        /// </summary>
        public override IBaseGraphData GetEmptyGraphData()
        {
            return new TableGraphResult();
        }
    }

}

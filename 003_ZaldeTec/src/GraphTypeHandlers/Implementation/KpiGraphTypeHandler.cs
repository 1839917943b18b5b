/*
 * Builds the result for a KPI dashboard card from the handler's main query result plus extra
 * queries run through ExecuteQueryAsync. GetResultAsync picks one of two paths. When the "series"
 * config holds exactly one field, it runs the slave-measure, master-measure, category-graph,
 * series-order and conditional-chart queries and passes them to BuildKpiGraphResultModel, which
 * emits one KpiResult per series value. Otherwise it builds a single KpiResult. In both paths the
 * first "values" item is the master measure, the second is the slave measure, and the category
 * graph is the master measure per category row. Collected query strings are merged with the main
 * QueryString.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.GraphTypeHandlers.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

/// <summary>
/// Also implements IConditionalFormatGraph through the public GetFormats method; conditional
/// formats come from DataConfigAdditional.ConditionalFormatViewModels.
/// </summary>
public sealed class KpiGraphTypeHandler : AbstractExtraHintedGraphTypeHandler, IConditionalFormatGraph
{
    public override GraphType GraphType => GraphType.kpi;

    #region Ctor

    public KpiGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult)
        : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public KpiGraphTypeHandler()
    {
    }

    #endregion

    #region GetResultAsync

    /// <summary>
    /// DataConfigs must contain "values" and "categories", since both are read with the indexer and
    /// a missing key throws; "series" is optional. A series config with zero or two or more fields
    /// falls through to the single-KPI path below.
    /// </summary>
    public override async Task<BaseGraphResult> GetResultAsync()
    {
        var kpiGraphResultModel = new KpiGraphResult();
        var subQueries = new List<string>();
        var isSeriesResult = false;
        if (DataConfigs.TryGetValue("series", out var series))
        {
            //çok serili ise row row ekrana basılacak aksi durumda çağıraklara verilecek
            if (series.Data is { Count: 1 })
            {
                // These stay null when their condition is not met, and BuildKpiGraphResultModel
                // treats null as "not requested".
                QueryResult? slaveMeasureQueryResult = null;
                QueryResult? masterMeasureQueryResultWithoutCategories = null;
                QueryResult? graphQueryResult = null;
                // More than one value field means a slave measure is present at index 1.
                if (DataConfigs["values"].Data.Count > 1)
                {
                    slaveMeasureQueryResult = await GetSlaveMeasureValueSeriesQueryResultAsync(); //Alt metrik
                    subQueries.Add(slaveMeasureQueryResult.ExecutedQueryString);
                }

                if (DataConfigs["categories"].Data.Count > 0)
                {
                    masterMeasureQueryResultWithoutCategories = await GetMasterMeasureSeriesQueryResultWithoutCategoriesAsync(); //Ana metrik
                    subQueries.Add(masterMeasureQueryResultWithoutCategories.ExecutedQueryString);

                    graphQueryResult = await GetGraphSeriesQueryResultAsync(); //Grafik
                    subQueries.Add(graphQueryResult.ExecutedQueryString);
                }

                // The result of this query only drives the display order of series groups. The
                // tuple assignment below replaces subQueries with the list the builder returns, so
                // the strings added above do not reach the result.
                var sortedSeriesQueryResult = await GetSortedSeriesAsync(series); //Seri Sıralamaları için
                subQueries.Add(sortedSeriesQueryResult.ExecutedQueryString);

                var graphFormats = await GetConditionalChartAsync(); //Conditional Ayarları için
                (kpiGraphResultModel, subQueries) = BuildKpiGraphResultModel(
                    series,
                    sortedSeriesQueryResult,
                    slaveMeasureQueryResult,
                    masterMeasureQueryResultWithoutCategories,
                    graphQueryResult,
                    graphFormats);
                // Skips the single-KPI block below.
                isSeriesResult = true;
            }
        }

        if (!isSeriesResult)
        {
            string? executedQueryString;
            var kpiResult = new KpiResult();
            // Single-KPI path: the same slave/master split as above, but without grouping by
            // series.
            if (DataConfigs["values"].Data.Count > 1)
            {
                (kpiResult.SlaveMeasure, executedQueryString) = await GetSlaveMeasureValueAsync();
                subQueries.Add(executedQueryString);
            }

            // With categories, the master measure is re-queried without them, and the graph holds
            // one value per category row.
            if (DataConfigs["categories"].Data.Count > 0)
            {
                (kpiResult.GraphData, var subQueriesForMultiHint) = await GetGraphValuesAsync();
                subQueries.AddRange(subQueriesForMultiHint);
                (kpiResult.MasterMeasure, kpiResult.CustomHints, executedQueryString) = await GetMasterMeasureValueWithoutCategoriesAsync();
                subQueries.Add(executedQueryString);
            }
            else
            {
                // Without categories, the main query already yields the master measure, and custom
                // hints come from its first row only when it has rows.
                kpiResult.MasterMeasure = GetMasterMeasureValue();
                if (QueryResult.QueryData.QueryResult.Count > 0)
                {
                    kpiResult.CustomHints = GetCustomHintsList(QueryResult.QueryData.QueryResult[0]);
                }
            }

            // The single KPI is still wrapped in Categories, so consumers see a list of one.
            kpiGraphResultModel.Categories.Add(kpiResult);
        }

        // Filter out null query strings
        subQueries = subQueries.Where(x => x != null).ToList();

        // Build result
        var result = new BaseGraphResult
        {
            Data = kpiGraphResultModel,
            QueryStrings = new[] { QueryString }
        };

        // Union with sub queries if any
        if (subQueries.Count > 0)
        {
            // Union keeps QueryString first and also drops duplicates. This matters because the
            // series builder adds the same query strings once per series.
            result.QueryStrings = result.QueryStrings.Union(subQueries).ToArray();
        }


        return result;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Runs the series field as if it were the category axis, sorted by the card's CardSort entries
    /// that have a title. The dashboard's filter groups and RLS filters are kept so the series set
    /// matches the main query.
    /// </summary>
    private Task<QueryResult> GetSortedSeriesAsync(DataConfig seriesConfig)
    {
        var dataConfigs = new Dictionary<string, DataConfig>
        {
            { "categories", seriesConfig }
        };
        var dataConfigAdditional = new DataConfigAdditional
        {
            DataSort = DataConfigAdditional.CardSort.Where(w => w.Properties?.Title != null).ToList(),
            DataFilterGroups = DataConfigAdditional.DataFilterGroups,
            RlsFilters = DataConfigAdditional.RlsFilters,
        };
        return ExecuteQueryAsync(dataConfigs, dataConfigAdditional);
    }

    /// <summary>
    /// Reads the master value for the non-category series path. firstRow is a series group
    /// flattened into one array. For example, two rows of three cells give six cells, so index 2
    /// reads the first row's third cell. Returns null when the value column is not in FieldData.
    /// </summary>
    private GraphResultValue GetMasterGraphResultValue(QueryFieldData valueColumn, QueryData valueQueryData,string[] firstRow)
    {
        var formats = new Dictionary<string, FormatValue>();
        if (DataConfigAdditional.ConditionalFormatViewModels?.Count > 0)
        {
            formats = GetFormats(valueQueryData.FieldData, firstRow, valueColumn.ColumnName);
        }

        var index = valueQueryData.FieldData.FindIndex(x => string.Equals(x.ColumnName, valueColumn.ColumnName, StringComparison.Ordinal));
        if (index == -1)
        {
            return null;
        }

        return new GraphResultValue
        {
            Value = firstRow[index],
            Format = formats.Count > 0 ? formats : null
        };
    }

    /// <summary>
    /// Finds the first row whose series column equals seriesName and reads the value column from
    /// it. Returns null when either the column or the row is missing; formats are only evaluated
    /// against that matched row.
    /// </summary>
    private GraphResultValue GetSlaveGraphResultValue(QueryFieldData valueColumn, QueryData valueQueryData, int seriesIndex, string seriesName)
    {
        var formats = new Dictionary<string, FormatValue>();
        var index = valueQueryData.FieldData.FindIndex(x => string.Equals(x.ColumnName, valueColumn.ColumnName, StringComparison.Ordinal));
        if (index == -1)
        {
            return null;
        }

        // Ordinal comparison, so series names differing only in case are treated as different
        // rows.
        var row = valueQueryData.QueryResult.Values.FirstOrDefault(g => string.Equals(g[seriesIndex], seriesName, StringComparison.Ordinal));

        if (row == null)
        {
            return null;
        }

        if (DataConfigAdditional.ConditionalFormatViewModels?.Count > 0)
        {
            formats = GetFormats(valueQueryData.FieldData, row, valueColumn.ColumnName);
        }
        return new GraphResultValue
        {
            Value = row[index],
            Format = formats.Count > 0 ? formats : null
        };
    }

    /// <summary>
    /// Reads the value from the first result row. An empty result yields a null Value instead of
    /// throwing on row access.
    /// </summary>
    private GraphResultValue GetGraphResultValue(QueryFieldData valueColumn, QueryData valueQueryData)
    {
        var formats = new Dictionary<string, FormatValue>();
        if (DataConfigAdditional.ConditionalFormatViewModels?.Count > 0 && valueQueryData.QueryResult.Count > 0)
        {
            var firstRow = valueQueryData.QueryResult.Values.First();
            formats = GetFormats(valueQueryData.FieldData, firstRow, valueColumn.ColumnName);
        }

        var index = valueQueryData.FieldData.FindIndex(x => string.Equals(x.ColumnName, valueColumn.ColumnName, StringComparison.Ordinal));
        
        string value;
        
        
        if (index == -1 || valueQueryData.QueryResult.Count == 0)
        {
            value = null;
        }
        else
        {
            value = valueQueryData.QueryResult[0][index];
        }
        
        
        return new GraphResultValue
        {
            Value = value,
            DataType = valueQueryData.FieldData[index].DataType.ToString(),
            Format = formats.Any() ? formats : null
        };
    }

    /// <summary>
    /// For each conditional format whose target is "global" or whose ColumnAlias equals columnName,
    /// evaluates each rule against the row cell named by the rule's FormulaFieldKey. The first rule
    /// that passes fixes the entry for that GraphConfigPropertyKey. Later formats sharing the key
    /// are ignored.
    /// </summary>
    public Dictionary<string, FormatValue> GetFormats(List<QueryFieldData> fieldData, string[] row, string columnName)
    {
        var formats = new Dictionary<string, FormatValue>();
        foreach (var cf in DataConfigAdditional.ConditionalFormatViewModels)
        {
            foreach (var target in cf.TargetRelated)
            {
                if (string.Equals(target.FieldKey, "global", StringComparison.Ordinal) ||
                    string.Equals(target.ColumnAlias, columnName, StringComparison.Ordinal))
                {
                    foreach (var data in target.DataRelated)
                    {
                        foreach (var rule in data.Rules)
                        {
                            // Matches by ColumnName, so FormulaFieldKey must name a result column
                            // as it appears in FieldData.
                            var index = fieldData.FindIndex(x => string.Equals(x.ColumnName, rule.FormulaFieldKey, StringComparison.Ordinal));
                            var result = row[index];
                            if (ConditionalService.CheckRuleResult(result))
                            {
                                if (!formats.ContainsKey(cf.GraphConfigPropertyKey))
                                {
                                    formats.Add(cf.GraphConfigPropertyKey, new()
                                    {
                                        Key = rule.Key,
                                        Value = result
                                    });
                                    // Leaves only the current rule list; other data and target
                                    // entries are still visited but cannot overwrite the key.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        return formats;
    }

    /// <summary>
    /// Used when there are no categories. The master measure is the main query's column whose alias
    /// equals the first value field's title.
    /// </summary>
    private GraphResultValue GetMasterMeasureValue()
    {
        var valueColumn = QueryResult.QueryData.FieldData.First(x => x.ColumnAlias == DataConfigs["values"].Data[0].Properties.Title);
        return GetGraphResultValue(valueColumn, QueryResult.QueryData);
    }

    #endregion

    #region Conditional Methods

    /// <summary>
    /// A fresh list is built so that removing an item does not change the shared DataConfigs entry.
    /// RemoveAt(1) drops only the second item, so with three value fields items 0 and 2 remain.
    /// DataSort is cleared through a with-copy, leaving the handler's own settings untouched.
    /// </summary>
    private async Task<(GraphResultValue?, List<CustomHintElement>, string?)> GetMasterMeasureValueWithoutCategoriesAsync()
    {
        var firstQueryConfig = new DataConfig(DataConfigs["values"].Type, new List<DataConfigItem>(DataConfigs["values"].Data));
        if (firstQueryConfig.Data.Count > 1)
        {
            firstQueryConfig.Data.RemoveAt(1);
        }

        var queryConfigs = new Dictionary<string, DataConfig>
        {
            { "values", firstQueryConfig}
        };
        var queryDataAdditional = DataConfigAdditional with { DataSort = null };
        // The custom hints returned come from the first row of the main QueryResult, not from this
        // query.
        var queryResult = await ExecuteQueryAsync(queryConfigs, queryDataAdditional, null, null, false);
        var queryData = queryResult.QueryData;
        //Sorgu sonuçları grafiğe göre gruplanır
        var valueColumn = queryData.FieldData.First(x => x.ColumnAlias == DataConfigs["values"].Data[0].Properties.Title);
        var result = GetGraphResultValue(valueColumn, queryData);
        var customHintsList = new List<CustomHintElement>();
        if (QueryResult.QueryData.QueryResult.Count > 0)
        {
            customHintsList = GetCustomHintsList(QueryResult.QueryData.QueryResult[0]);
        }

        return (result, customHintsList, queryResult.ExecutedQueryString);
    }

    /// <summary>
    /// Same master-only value config as above, but grouped by the series field, which is placed
    /// under "categories". This gives one master value per series.
    /// </summary>
    private async Task<QueryResult> GetMasterMeasureSeriesQueryResultWithoutCategoriesAsync()
    {
        var firstQueryConfig = new DataConfig(DataConfigs["values"].Type, new List<DataConfigItem>(DataConfigs["values"].Data));
        if (firstQueryConfig.Data.Count > 1)
        {
            firstQueryConfig.Data.RemoveAt(1);
        }

        var queryConfigs = new Dictionary<string, DataConfig>
        {
            { "values", firstQueryConfig },
            {
                "categories",
                DataConfigs["series"]
            }
        };
        var queryDataAdditional = DataConfigAdditional with { DataSort = null };

        return await ExecuteQueryAsync(queryConfigs, queryDataAdditional);
    }

    /// <summary>
    /// Dropping item 0 leaves the slave measure and any later fields, grouped by series. The
    /// builder reads the column titled like Data[1].
    /// </summary>
    private async Task<QueryResult> GetSlaveMeasureValueSeriesQueryResultAsync()
    {
        var firstQueryConfig = new DataConfig(DataConfigs["values"].Type, new List<DataConfigItem>(DataConfigs["values"].Data));
        firstQueryConfig.Data.RemoveAt(0);
        var queryConfigs = new Dictionary<string, DataConfig>
        {
            { "values", firstQueryConfig },
            {
                "categories",
                DataConfigs["series"]
            }
        };
        var queryDataAdditional = DataConfigAdditional with { DataSort = null };

        return await ExecuteQueryAsync(queryConfigs, queryDataAdditional);
    }

    /// <summary>
    /// Single-KPI counterpart of the query above: slave measure without series or categories, with
    /// its value read from the first row.
    /// </summary>
    private async Task<(GraphResultValue?, string)> GetSlaveMeasureValueAsync()
    {
        var firstQueryConfig = new DataConfig(DataConfigs["values"].Type, new List<DataConfigItem>(DataConfigs["values"].Data));
        firstQueryConfig.Data.RemoveAt(0);

        var queryConfigs = new Dictionary<string, DataConfig>
        {
            { "values", firstQueryConfig }
        };
        var queryDataAdditional = DataConfigAdditional with { DataSort = null };

        var queryResult = await ExecuteQueryAsync(queryConfigs, queryDataAdditional);
        var queryData = queryResult.QueryData;
        var valueColumn = queryData.FieldData.First(x => string.Equals(x.ColumnAlias, DataConfigs["values"].Data[1].Properties.Title, StringComparison.Ordinal));
        var result = GetGraphResultValue(valueColumn, queryData);
        return (result, queryResult.ExecutedQueryString);
    }

    /// <summary>
    /// Master measure split by both category and series. The builder then groups its rows by series
    /// to get one graph per series.
    /// </summary>
    private async Task<QueryResult> GetGraphSeriesQueryResultAsync()
    {
        var dataConfig = new DataConfig(DataConfigs["values"].Type, new List<DataConfigItem>(DataConfigs["values"].Data));
        if (dataConfig.Data.Count > 1)
        {
            dataConfig.Data.RemoveAt(1);
        }

        var queryConfigs = new Dictionary<string, DataConfig>
        {
            { "categories", DataConfigs["categories"] },
            {
                "series",
                DataConfigs["series"]
            },
            { "values", dataConfig }
        };
        return await ExecuteQueryAsync(queryConfigs);
    }

    /// <summary>
    /// Returns the master measure for every category row, in the order the query returns them,
    /// along with the chart-level conditional format. The second query string may be null, and such
    /// entries are filtered out in GetResultAsync.
    /// </summary>
    private async Task<(GraphItem, IEnumerable<string>)> GetGraphValuesAsync()
    {
        var firstQueryConfig = new DataConfig(DataConfigs["values"].Type, new List<DataConfigItem>(DataConfigs["values"].Data));
        if (firstQueryConfig.Data.Count > 1)
        {
            firstQueryConfig.Data.RemoveAt(1);
        }

        var queryConfigs = new Dictionary<string, DataConfig>
        {
            { "categories", DataConfigs["categories"] },
            { "values", firstQueryConfig }
        };

        var queryResult = await ExecuteQueryAsync(queryConfigs);
        var queryData = queryResult.QueryData;
        //Sorgu sonuçları grafiğe göre gruplanır
        var valueColumn = queryData.FieldData.First(x => string.Equals(x.ColumnAlias, DataConfigs["values"].Data[0].Properties.Title, StringComparison.Ordinal));
        var index = queryData.FieldData.FindIndex(x => string.Equals(x.ColumnName, valueColumn.ColumnName, StringComparison.Ordinal));
        // One array entry per result row. For example, three category rows give a three-value
        // graph.
        var result = queryData.QueryResult.Values.Select(s => s[index]).ToArray();
        var (graphFormat, executedConditionalQueryString) = await GetConditionalChartAsync();

        return (new GraphItem(result, graphFormat), new[] { queryResult.ExecutedQueryString, executedConditionalQueryString });
    }

    /// <summary>
    /// Returns (null, null) when no conditional format has the fixed key. Otherwise it returns a
    /// dictionary, which stays empty with an empty query string if no rule passes. Only the first
    /// target and its first data entry are used.
    /// </summary>
    private async Task<(Dictionary<string, FormatValue>?, string?)> GetConditionalChartAsync()
    {
        var chartFormat = DataConfigAdditional.ConditionalFormatViewModels?.Find(x => string.Equals(x.GraphConfigPropertyKey, "df606223b08db8faf18d9f8c", StringComparison.Ordinal));
        if (chartFormat == null)
        {
            return (null, null);
        }

        var targetRelated = chartFormat.TargetRelated[0];
        var dataRelated = targetRelated.DataRelated[0];
        var formats = new Dictionary<string, FormatValue>();
        var executedQueryString = string.Empty;
        foreach (var rule in dataRelated.Rules)
        {
            //formülde kullanılan alan seçiliyor
            var valueColumn = DataConfigAdditional.ConditionalFormatSourceFields.First(x => string.Equals(x.Properties.Title, rule.FormulaFieldKey, StringComparison.Ordinal));
            //Seçili olan alan için query çekiliyor
            var dataConfig = new DataConfig(GraphDataConfigSchemaType.measures, new List<DataConfigItem> { valueColumn });
            var queryConfigs = new Dictionary<string, DataConfig>
            {
                { "values", dataConfig }
            };
            // A new DataConfigAdditional is passed rather than the handler's, so this query does
            // not carry the card's sort or filter settings.
            var queryResult = await ExecuteQueryAsync(queryConfigs, new DataConfigAdditional());
            var queryData = queryResult.QueryData;
            // The query is a single measure with no grouping, so cell [0][0] is its scalar value.
            // The first rule whose value passes wins.
            if (ConditionalService.CheckRuleResult(queryData.QueryResult[0][0]))
            {
                formats.Add(chartFormat.GraphConfigPropertyKey, new()
                {
                    Key = rule.Key,
                    Value = queryData.QueryResult[0][0],
                });
                executedQueryString = queryResult.ExecutedQueryString;
                break;
            }
        }

        return (formats, executedQueryString);
    }

    /// <summary>
    /// Produces one KpiResult per distinct value of the series column in the main result, ordered
    /// by the sorted-series query. Each of the other result sets has its own column layout, so
    /// seriesIndex is looked up again before each one is read.
    /// </summary>
    private (KpiGraphResult, List<string>) BuildKpiGraphResultModel(DataConfig series,
        QueryResult sortedSeriesQueryResult,
        QueryResult slaveMeasure,
        QueryResult masterMeasureWithoutCategories,
        QueryResult masterMeasureWithCategory,
        (Dictionary<string, FormatValue>, string) graphFormats)
    {
        var result = new KpiGraphResult();
        var seriesColumnName = series.Data[0].Properties.Title;

        var seriesIndex = QueryResult.QueryData.FieldData.FindIndex(f => string.Equals(f.ColumnAlias, seriesColumnName, StringComparison.Ordinal));

        // Groups keep the main result's row order, so the first row of each group is its first
        // occurrence.
        var seriesGroups = QueryResult.QueryData.QueryResult.Values.GroupBy(g => g[seriesIndex]).ToArray();
        var subQueries = new List<string>();

        // The first cell of each sorted row is a series name. A group whose name is absent gets
        // IndexOf -1 and sorts first. For example, order [B, A] with groups A, B, C yields C, B,
        // A; OrderBy is stable for ties.
        var order = sortedSeriesQueryResult.QueryData.QueryResult.OrderBy(o => o.Key).Select(f => f.Value.FirstOrDefault()!).ToList();
        var groupedResultOrdered = seriesGroups.OrderBy(sg =>
        {
            var index = order.IndexOf(sg.Key);
            return index;
        });

        var hasSlaveMeasure = slaveMeasure != null;
        // The category graph needs both the per-series master query and the category-by-series
        // query; if either is null, the master value comes from the main result instead.
        var hasMasterMeasureWithCategory = (masterMeasureWithoutCategories != null) && (masterMeasureWithCategory != null);

        foreach (var seriesGroup in groupedResultOrdered)
        {
            var kpiResult = new KpiResult
            {
                SerieName = seriesGroup.Key
            };
            //alt metrik varsa drop-down için hazırlanıyor.
            if (hasSlaveMeasure)
            {
                seriesIndex = slaveMeasure.QueryData.FieldData.FindIndex(f => string.Equals(f.ColumnAlias, seriesColumnName, StringComparison.Ordinal));
                var valueColumn = slaveMeasure.QueryData.FieldData.First(x => string.Equals(x.ColumnAlias, DataConfigs["values"].Data[1].Properties.Title, StringComparison.Ordinal));
                kpiResult.SlaveMeasure = GetSlaveGraphResultValue(valueColumn, slaveMeasure.QueryData, seriesIndex, seriesGroup.Key);
                // Added once per series; duplicates are removed by the Union in GetResultAsync.
                subQueries.Add(slaveMeasure.ExecutedQueryString);
            }
            //Ana metrik kategorisiz gözükür.
            if (hasMasterMeasureWithCategory)
            {
                seriesIndex = masterMeasureWithoutCategories.QueryData.FieldData.FindIndex(f => string.Equals(f.ColumnAlias, seriesColumnName, StringComparison.Ordinal));

                var valueColumn = masterMeasureWithoutCategories.QueryData.FieldData.First(x => string.Equals(x.ColumnAlias, DataConfigs["values"].Data[0].Properties.Title, StringComparison.Ordinal));
                kpiResult.MasterMeasure = GetSlaveGraphResultValue(valueColumn, masterMeasureWithoutCategories.QueryData, seriesIndex, seriesGroup.Key);
                //Eğer ana metrik formatı varsa taşınır
                var graphConfigFormat = kpiResult.MasterMeasure?.Format;
                if (kpiResult.MasterMeasure?.Format != null)
                {
                    // The master measure keeps only the entry under its fixed key, or no format at
                    // all.
                    kpiResult.MasterMeasure.Format = kpiResult.MasterMeasure.Format.TryGetValue("f1219d7d802ad2e1951e7883", out var value) ? new Dictionary<string, FormatValue> { { "f1219d7d802ad2e1951e7883", value } } : null;
                }

                subQueries.Add(masterMeasureWithoutCategories.ExecutedQueryString);

                seriesIndex = masterMeasureWithCategory.QueryData.FieldData.FindIndex(f => string.Equals(f.ColumnAlias, seriesColumnName, StringComparison.Ordinal));

                var valueColumnGraph = masterMeasureWithCategory.QueryData.FieldData.First(x => string.Equals(x.ColumnAlias, DataConfigs["values"].Data[0].Properties.Title, StringComparison.Ordinal));
                var index = masterMeasureWithCategory.QueryData.FieldData.FindIndex(x => string.Equals(x.ColumnName, valueColumnGraph.ColumnName, StringComparison.Ordinal));
                //Sorgu sonuçları grafiğe göre gruplanır
                var currentGroup = masterMeasureWithCategory.QueryData.QueryResult.Values.GroupBy(g => g[seriesIndex]).FirstOrDefault(g => string.Equals(g.Key, seriesGroup.Key, StringComparison.Ordinal));

                //ilgili series verisi bulunur.
                if (currentGroup != null)
                {
                    var result2 = currentGroup.Select(s => s[index]).ToArray();
                    kpiResult.GraphData = new GraphItem(result2, graphConfigFormat?.TryGetValue("df606223b08db8faf18d9f8c", out var value) == true ? new Dictionary<string, FormatValue> { { "df606223b08db8faf18d9f8c", value } } : null);
                }

                // graphFormats.Item2 is the conditional chart query string and can be null; nulls
                // are filtered later.
                subQueries.AddRange(new[] { masterMeasureWithCategory.ExecutedQueryString, graphFormats.Item2 });
                // Custom hints come from the series group's first row in the main result.
                kpiResult.CustomHints = GetCustomHintsList(seriesGroup.First());
            }
            else
            {
                var valueColumn = QueryResult.QueryData.FieldData.First(x => string.Equals(x.ColumnAlias, DataConfigs["values"].Data[0].Properties.Title, StringComparison.Ordinal));
                //Sadece ana metrik
                kpiResult.MasterMeasure = GetMasterGraphResultValue(valueColumn, QueryResult.QueryData, seriesGroup.SelectMany(s => s).ToArray());
                kpiResult.CustomHints = GetCustomHintsList(seriesGroup.First());
            }

            result.Categories.Add(kpiResult);
        }

        return (result, subQueries);
    }

    #endregion

    #region GetEmptyGraphData

    /// <summary>
    /// An empty KpiGraphResult with no categories.
    /// </summary>
    public override IBaseGraphData GetEmptyGraphData()
    {
        return new KpiGraphResult();
    }

    #endregion
}

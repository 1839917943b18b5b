/*
 * Turns a query result into a category-and-series chart result, with conditional formats attached
 * to each value. GetResultAsync takes the "categories", "values" and optional "series" data
 * configs and groups result rows by the first category column. Each row then becomes one or more
 * series entries, which AddSeries adds after asking GetFormats for matching conditional format
 * rules. With a single series column, rows per category are ordered by series value and capped at
 * MaxSeriesLimit. When the values are also sorted with a top setting, the query is run again
 * without the series to set the category order. PrepareDataConfigs trims the categories to one
 * entry before the base preparation runs.
 */
using Microsoft.AspNetCore.Http;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.GraphTypeHandlers
{
    public abstract class BaseGraphTypeHandler : AbstractExtraHintedGraphTypeHandler, Interfaces.IConditionalFormatGraph
    {
        public BaseGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult)
        {
        }

        public BaseGraphTypeHandler()
        {
        }

        public override async Task<BaseGraphResult> GetResultAsync()
        {
            // QueryStrings starts with the handler's own query; the series-sort path below appends
            // the string of its second query.
            var resultData = new BaseGraphResult()
            {
                QueryStrings = new List<string>() { QueryString }
            };

            var commonGraphData = new CommonGraphResult();
            commonGraphData.Formats = new Dictionary<string, Dictionary<string, FormatValue>>();

            // Missing or empty categories or values return a result with only QueryStrings set and
            // no Data.
            if (!DataConfigs.TryGetValue("categories", out var categoryDataConfig) ||
                categoryDataConfig.Data == null ||
                categoryDataConfig.Data.Count <= 0)
                return resultData;

            if (!DataConfigs.TryGetValue("values", out var valueDataConfig) ||
                 valueDataConfig.Data == null ||
                 valueDataConfig.Data.Count <= 0)
                return resultData;

            var categoryColumnName = categoryDataConfig.Data[0].Properties.Title;
            // FindIndex yields -1 for a title with no matching column alias; only the first entry
            // is read below.
            var categoryIndexes = categoryDataConfig.Data.Select((category) => QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == category.Properties.Title)).ToList();
            var categoryElements = new List<CategoryElement>();

            // With two or more series entries neither branch runs, so Categories stays empty while
            // the result is still returned.
            if (DataConfigs.TryGetValue("series", out var seriesDataConfig) &&
                seriesDataConfig.Data != null &&
                seriesDataConfig.Data.Count == 1)
            {
                var seriesColumnName = seriesDataConfig.Data[0].Properties.Title;
                var seriesIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == seriesColumnName);

                // Only the first value column is charted when a series column is present.
                var valueColumnName = valueDataConfig.Data[0].Properties.Title;
                var valueIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == valueColumnName);

                // GroupBy keeps groups in the order their keys first appear in the rows, which
                // sets the default category order.
                foreach (var grouped in QueryResult.QueryData.QueryResult.Values
                                     .GroupBy(g => g[categoryIndexes[0]]))
                {
                    // The flag is raised once, by the first category holding more rows than a
                    // positive limit. For example, with a limit of 5 and a category of 7 rows,
                    // MoreSeriesThanInConfig becomes true, SeriesLimit becomes 5, and only 5 rows
                    // are kept.
                    if (resultData.Metadata?.Series?.MoreSeriesThanInConfig != true &&
                        grouped.Count() > VisualizationSettings.Value.MaxSeriesLimit &&
                        VisualizationSettings.Value.MaxSeriesLimit > 0)
                    {
                        (resultData.Metadata ??= new Metadata()).Series
                            ??= new Series();

                        resultData.Metadata.Series.MoreSeriesThanInConfig = true;
                        resultData.Metadata.Series.SeriesLimit = VisualizationSettings.Value.MaxSeriesLimit;
                    }
                    var categoryElement = new CategoryElement() { Name = grouped.Key };

                    // Rows are ordered by their series value as strings; a limit of zero or less
                    // keeps every row of the group.
                    foreach (var row in grouped.OrderBy(row => row[seriesIndex])
                        .Take(VisualizationSettings.Value.MaxSeriesLimit > 0 ? VisualizationSettings.Value.MaxSeriesLimit : grouped.Count()))
                    {
                        categoryElement.CustomHints.AddRange(GetCustomHintsList(row));

                        var seriesName = row[seriesIndex];
                        var valueX = row[valueIndex];

                        AddSeries(commonGraphData, categoryElement, row, seriesName, valueX);
                    }

                    categoryElements.Add(categoryElement);
                }

                // This is the same config as valueDataConfig; the id of its first entry is matched
                // against the sort settings.
                var valueConfig = DataConfigs.GetValueOrDefault("values")!;

                var valuesFieldId = valueConfig.Data.First()
                                .Properties.Id;
                //when sorting series by value change categories also
                //first sort then reposition the categories
                if (DataConfigAdditional.DataSort is not null &&
                    DataConfigAdditional.DataSort.Any(a => a.Properties.Id == valuesFieldId) &&
                    DataConfigAdditional.DataTop is not null)
                {
                    // Both this removal and the DataSort pruning below change the handler's shared
                    // configs before ExecuteQueryAsync, and neither is undone afterwards.
                    DataConfigs.Remove("series");

                    var seriesTitles = seriesDataConfig.Data.Select(s => s.Properties.Title)
                                .ToArray();

                    DataConfigAdditional.DataSort.RemoveAll(x => seriesTitles.Contains(x.Properties.Title));

                    var tempQueryResult = await ExecuteQueryAsync();
                    var queryData = tempQueryResult.QueryData;
                    queryData.TrimStringValuesByMaxLength(TraceEventsLogger);
                    resultData.QueryStrings.Add(tempQueryResult.ExecutedQueryString);

                    // The category column is looked up again by alias, because the second query's
                    // field layout can differ from the first.
                    var sortCategoryIndex = queryData.FieldData.FindIndex(f => f.ColumnAlias == categoryColumnName);
                    var categoryOrder = queryData.QueryResult.Values.Select(s => s[sortCategoryIndex])
                                            .ToArray();

                    // A category absent from the second result gets index -1 and moves ahead of
                    // all found ones; OrderBy is stable, so ties keep their grouped order.
                    categoryElements = categoryElements.OrderBy(o => Array.IndexOf(categoryOrder, o.Name))
                                        .ToList();
                }


                commonGraphData.Categories.AddRange(categoryElements);
            }
            else if (seriesDataConfig?.Data == null || seriesDataConfig.Data.Count == 0)
            {
                // Without a series config, every value column becomes its own series named by its
                // title. For example, values Sales and Cost add two SeriesElements per row, and
                // rows that share a category all add to the same element.
                foreach (var grouped in QueryResult.QueryData.QueryResult.Values
                                      .GroupBy(g => g[categoryIndexes[0]]))
                {
                    var categoryElement = new CategoryElement() { Name = grouped.Key };

                    foreach (var row in grouped)
                    {
                        categoryElement.CustomHints.AddRange(GetCustomHintsList(row));

                        foreach (var valueConfig in valueDataConfig.Data)
                        {
                            var valueColumnName = valueConfig.Properties.Title;
                            var valueIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == valueColumnName);
                            AddSeries(commonGraphData, categoryElement, row, valueColumnName, row[valueIndex]);
                        }
                    }

                    commonGraphData.Categories.Add(categoryElement);
                }
            }

            // An empty format map is sent as null rather than as an empty object.
            commonGraphData.Formats = commonGraphData.Formats.Any() ? commonGraphData.Formats : null!;
            resultData.Data = commonGraphData;

            return resultData;
        }

        /// <summary>
        /// The format map for a series name is stored only once, so the first row that yields
        /// formats for that name decides the shared entry. The element's own Format stays null when
        /// no source fields are configured, and is an empty map when rules are checked but none
        /// match.
        /// </summary>
        protected virtual void AddSeries(CommonGraphResult commonGraphData, CategoryElement categoryElement, string[] row, string name, string value)
        {
            Dictionary<string, FormatValue>? itemFormat =null;
            var clasors = DataConfigAdditional?.ConditionalFormatSourceFields;
            if (clasors != null && clasors.Count > 0)
            {
                itemFormat = GetFormats(row, name);
                if (itemFormat.Count > 0)
                    commonGraphData.Formats.TryAdd(name, itemFormat);
            }

            categoryElement.Series.Add(new SeriesElement
            {
                Name = name,
                Value = value,
                Format = itemFormat!
            });
        }

        protected Dictionary<string, FormatValue> GetFormats(string[] row, string columnName)
        {
            return GetFormats(QueryResult.QueryData.FieldData, row, columnName);
        }

        /// <summary>
        /// One dictionary per row of the given data (the handler's own result when null), keyed by
        /// column name: each value with its conditional formats and data type, as
        /// BaseTableGraphTypeHandler gives table rows. With extra hints configured, the extra-hint
        /// columns get no cell of their own.
        /// </summary>
        protected List<Dictionary<string, GraphResultValue>> GetQueryResultRepresentation(QueryData? queryData = null)
        {
            queryData ??= QueryResult.QueryData;
            var fieldData = queryData.FieldData;

            return queryData.QueryResult.Values
                .Select(row => fieldData
                    .Select((field, index) => (Field: field, Value: row[index]))
                    .Where(cell => DataConfigAdditional.ExtraHints == null
                                   || !cell.Field.ColumnName.Contains("_ExtraHints_", StringComparison.Ordinal))
                    .ToDictionary(cell => cell.Field.ColumnName, cell =>
                    {
                        var formats = GetFormats(fieldData, row, cell.Field.ColumnName);
                        return new GraphResultValue
                        {
                            Value = cell.Value,
                            Format = formats.Count > 0 ? formats : null,
                            DataType = cell.Field.DataType.ToString()
                        };
                    }))
                .ToList();
        }
        /// <summary>
        /// Returns formats keyed by GraphConfigPropertyKey for one cell, each holding the matching
        /// rule's key and the value of that rule's formula column in the row. No formats are
        /// returned when ConditionalFormatViewModels is null.
        /// </summary>
        public Dictionary<string, FormatValue> GetFormats(List<QueryFieldData> fieldData, string[] row, string columnName)
        {
            var formats = new Dictionary<string, FormatValue>();
            if (DataConfigAdditional.ConditionalFormatViewModels == null)
                return formats;

            // The titles of every data config entry decide which columns "global" targets apply
            // to.
            var series = DataConfigs.Values.SelectMany(s => s.Data).Select(s => s.Properties.Title).ToArray();
            foreach (var format in DataConfigAdditional.ConditionalFormatViewModels)
            {
                // When any non-global target names this column directly, the format's global
                // targets are skipped for it, so the specific target takes precedence.
                var globalHasValue = format.TargetRelated.Exists(targetRelated => !string.Equals(targetRelated.FieldKey, "global", StringComparison.Ordinal)
                    && string.Equals(targetRelated.ColumnAlias, columnName, StringComparison.Ordinal));

                foreach (var targetRelated in format.TargetRelated)
                {
                    var isGlobal = string.Equals(targetRelated.FieldKey, "global", StringComparison.Ordinal);
                    if (isGlobal && globalHasValue)
                        continue;

                    if ((isGlobal && series.Contains(columnName)) || string.Equals(targetRelated.ColumnAlias, columnName, StringComparison.Ordinal))
                    {
                        foreach (var dataRelated in targetRelated.DataRelated)
                        {
                            foreach (var rule in dataRelated.Rules)
                            {
                                // A rule's result comes from the row's cell in the column named by
                                // FormulaFieldKey, not from the cell being formatted.
                                var i = fieldData.FindIndex(x => string.Equals(x.ColumnName, rule.FormulaFieldKey, StringComparison.Ordinal));

                                // A property key already filled by an earlier rule, target or data
                                // entry is never overwritten, so the first match in iteration
                                // order wins.
                                if (ConditionalService.CheckRuleResult(row[i]) && !formats.ContainsKey(format.GraphConfigPropertyKey))
                                {
                                    formats.Add(format.GraphConfigPropertyKey, new FormatValue()
                                    {
                                        Key = rule.Key,
                                        Value = row[i]
                                    });
                                    // This leaves only the rule loop of the current data entry;
                                    // later entries still run but cannot replace this key.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return formats;
        }

        /// <summary>
        /// Keeps only the first category entry; GetResultAsync also groups by the first category
        /// only.
        /// </summary>
        protected virtual void ValidateDataConfig()
        {
            if (DataConfigs.TryGetValue("categories", out var categoryDataConfigValue))
            {
                if (categoryDataConfigValue.Data is { Count: > 0 })
                {
                    categoryDataConfigValue.Data = categoryDataConfigValue.Data!.Take(1)
                                                            .ToList();
                }
            }
        }

        protected override void PrepareDataConfigs(bool exportMode)
        {
            // Trimming runs before the base preparation, so that step sees a single category.
            ValidateDataConfig();
            base.PrepareDataConfigs(exportMode);
        }
    }
}

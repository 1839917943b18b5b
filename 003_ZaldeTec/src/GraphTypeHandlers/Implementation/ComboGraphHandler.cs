/*
 * Builds a combo chart of bars and lines from an already executed query result by grouping rows on
 * the configured category column. With exactly one series column, each category's bars come from
 * the "values_bar" column split by series value and capped at the visualization series limit. In
 * that case the lines come from a second query that leaves the series column out, and they follow
 * the bar categories' order. With no series column, every row adds one bar point per "values_bar"
 * column and one line point per "values_line" column. Reference lines are added last, and each
 * executed query string is collected in the result.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class ComboGraphHandler : GraphWithReferenceLineHandler
{
    public ComboGraphHandler(
        Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public ComboGraphHandler()
    {
    }

    public override GraphType GraphType
    {
        get => GraphType.combo;
    }

    public override async Task<BaseGraphResult> GetResultAsync()
    {
        // The primary query string goes in first, and the extra line query string from
        // GetLineWithoutSeries is appended after it.
        var resultData = new BaseGraphResult
        {
            QueryStrings = [QueryString]
        };

        if (DataConfigAdditional?.ExtraHints?.FlatDataConfigs is { Count: > 0 } additionalDataConfigs)
        {
            List<int> customHints = [];
            customHints.AddRange(
                additionalDataConfigs.Values.Select(customHint =>
                    QueryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == customHint.Properties.Title)));
        }

        ComboGraphResult comboGraphResultData = new ComboGraphResult();

        // If the "categories" config is missing or empty, or its column is not among the result
        // fields, the method returns early with only the query string and no Data, and no
        // reference lines are added.
        if (!DataConfigs.TryGetValue("categories", out DataConfig catConfig) || catConfig.Data == null || catConfig.Data.Count == 0)
        {
            return resultData;
        }

        // Only the first category entry is used, and result columns are matched by alias against
        // its title.
        string categoryColumnName = catConfig.Data[0].Properties.Title;
        int categoryIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == categoryColumnName);
        if (categoryIndex == -1)
        {
            return resultData;
        }

        // This branch needs exactly one series column. With none, the else branch runs; with two
        // or more, neither branch runs, and the result holds an empty combo object plus reference
        // lines.
        if (DataConfigs.TryGetValue("series", out var serConfig) && serConfig.Data is { Count: 1 })
        {
            string seriesColumnName = serConfig.Data[0].Properties.Title;
            int seriesIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == seriesColumnName);
            if (seriesIndex == -1)
            {
                return resultData;
            }
            // Either config may remain null here, and the bar block and the line block below each
            // check for that separately.
            DataConfigs.TryGetValue("values_line", out DataConfig? valLineConfig);
            DataConfigs.TryGetValue("values_bar", out DataConfig? valBarConfig);
            // Rows are grouped by category value in first-seen order, which fixes the order of
            // Categories and, through it, the order of the line points.
            foreach (var catGroup in QueryResult.QueryData.QueryResult.Values.GroupBy(g => g[categoryIndex]))
            {
                CategoryElement category = new()
                {
                    Name = catGroup.Key,
                };

                List<CustomHintElement> customHints = [];
                if (valBarConfig?.Data != null && valBarConfig.Data.Count > 0)
                {
                    string valuesBarColumnName = valBarConfig.Data[0].Properties.Title;
                    int valuesBarIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == valuesBarColumnName);
                    // The limit flag is written at most once for the whole chart, by the first
                    // category holding more rows than a positive MaxSeriesLimit. For example, with
                    // a limit of 5, a category of 8 rows sets MoreSeriesThanInConfig and
                    // SeriesLimit to 5. A limit of 0 or less disables both the flag and the cap.
                    if (resultData.Metadata?.Series?.MoreSeriesThanInConfig != true && catGroup.Count() > VisualizationSettings.Value.MaxSeriesLimit && VisualizationSettings.Value.MaxSeriesLimit > 0)
                    {
                        resultData.Metadata ??= new Metadata();
                        resultData.Metadata.Series ??= new Series();
                        resultData.Metadata.Series.MoreSeriesThanInConfig = true;
                        resultData.Metadata.Series.SeriesLimit = VisualizationSettings.Value.MaxSeriesLimit;
                    }
                    // Rows are sorted by series value before the cap, so with a limit of 5 each
                    // category keeps the five lowest-sorting series names. A limit of 0 or less
                    // takes the whole group.
                    foreach (string[] row in catGroup.OrderBy(row => row[seriesIndex]).Take(VisualizationSettings.Value.MaxSeriesLimit > 0 ? VisualizationSettings.Value.MaxSeriesLimit : catGroup.Count() ))
                    {
                        string? value = row[valuesBarIndex];
                        // A row whose bar value is null adds neither a series point nor custom
                        // hints.
                        if (value != null)
                        {
                            customHints.AddRange(GetCustomHintsList(row));
                            category.Series.Add(new SeriesElement
                            {
                                Name = row[seriesIndex],
                                Value = value,
                            });
                        }
                    }
                }

                category.CustomHints = customHints;
                // A category is left out when every row was skipped or there is no bar config, and
                // leaving it out also removes it from the line alignment below.
                if (category.Series.Count != 0)
                {
                    comboGraphResultData.Categories.Add(category);
                }
            }

            // When no bar category survived, null is passed, so the line query's own row order is
            // used instead of the bar order.
            if (valLineConfig?.Data != null && valLineConfig.Data.Count > 0)
            {
                var valueResult = await GetLineWithoutSeries(comboGraphResultData.Categories.Count > 0
                    ? comboGraphResultData.Categories.Select(s => s.Name)
                    : null);

                List<CategoryElement> values = valueResult.Item1;
                string query = valueResult.Item2;

                comboGraphResultData.Lines.AddRange(values);
                resultData.QueryStrings.Add(query);
            }
        }
        else if (serConfig == null || serConfig.Data == null || serConfig.Data.Count == 0)
        {
            // Without a series column, each row expands into one point per configured value
            // column. For example, a category of 3 rows with 2 bar columns gets 6 bar points,
            // named after the columns rather than after a series value.
            foreach (var catGroup in QueryResult.QueryData.QueryResult.Values.GroupBy(g => g[categoryIndex]))
            {
                CategoryElement valueCategory = new CategoryElement
                {
                    Name = catGroup.Key,
                };
                CategoryElement lineCategory = new CategoryElement
                {
                    Name = catGroup.Key,
                };

                // The same hint list instance is assigned to both the bar and the line category,
                // so the two share it.
                List<CustomHintElement> customHints = [];
                foreach (string[] row in catGroup)
                {
                    customHints.AddRange(GetCustomHintsList(row));
                    if (DataConfigs.TryGetValue("values_bar", out DataConfig? valBarConfig))
                    {
                        foreach (DataConfigItem val in valBarConfig.Data)
                        {
                            string valueColumnName = val.Properties.Title;
                            int valueBarIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == valueColumnName);
                            // A configured column that is missing from the result still adds a
                            // point, with an empty string as its value.
                            valueCategory.Series.Add(new SeriesElement
                            {
                                Name = valueColumnName,
                                Value = valueBarIndex == -1 ? string.Empty : row[valueBarIndex],
                            });
                        }
                    }

                    if (DataConfigs.TryGetValue("values_line", out DataConfig? valLineConfig))
                    {
                        foreach (DataConfigItem val in valLineConfig.Data)
                        {
                            string valueColumnName = val.Properties.Title;
                            int valueLineIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == valueColumnName);

                            lineCategory.Series.Add(new SeriesElement
                            {
                                Name = valueColumnName,
                                Value = valueLineIndex == -1 ? string.Empty : row[valueLineIndex],
                            });
                        }
                    }
                }

                valueCategory.CustomHints = customHints;
                lineCategory.CustomHints = customHints;
                if (valueCategory.Series.Count != 0)
                {
                    comboGraphResultData.Categories.Add(valueCategory);
                }

                if (lineCategory.Series.Count != 0)
                {
                    comboGraphResultData.Lines.Add(lineCategory);
                }
            }
        }

        await AddReferenceLinesAsync(comboGraphResultData, DataConfigAdditional, FlatDataConfigs);
        resultData.Data = comboGraphResultData;
        return resultData;
    }

    /// <summary>
    /// Runs a second query holding only the category and "values_line" columns, so the line values
    /// are computed per category rather than per category and series. When categorySortOrder is
    /// given, one element is built per listed name from the first row matching that name, and names
    /// without a row are skipped. Otherwise each row becomes one element in query order. The method
    /// returns the elements with the executed query string and needs "categories", "values_line"
    /// and "series" entries, because it reads them with the indexer.
    /// </summary>
    private async Task<(List<CategoryElement>, string)> GetLineWithoutSeries(IEnumerable<string>? categorySortOrder)
    {
        var result = new List<CategoryElement>();

        Dictionary<string, DataConfig> dataConfigValue = new()
        {
            { "categories", DataConfigs["categories"] },
            { "values_line", DataConfigs["values_line"] },
        };

        // The series field's id is read so that sort entries on it can be dropped, since the
        // reduced query no longer selects that column.
        int seriesFieldId = DataConfigs["series"].Data.First().Properties.Id;

        // The with expression makes a copy of the record, so the handler's own
        // DataConfigAdditional keeps its full sort list.
        DataConfigAdditional dataConfigAdditionalValue = DataConfigAdditional with
        {
            DataSort = DataConfigAdditional.DataSort.Where(w => w.Properties.Id != seriesFieldId).ToList(),
        };

        QueryResult queryData = await ExecuteQueryAsync(dataConfigValue, dataConfigAdditionalValue);
        var valueQueryData = queryData.QueryData;
        dataConfigValue.TryGetValue("categories", out DataConfig categories);
        string categoryColumnName = categories.Data[0].Properties.Title;
        int categoryIndex = valueQueryData.FieldData.FindIndex(f => f.ColumnAlias == categoryColumnName);

        dataConfigValue.TryGetValue("values_line", out DataConfig values);

        // Distinct collapses repeated titles, so a column listed twice yields only one series
        // point per element. Alias matching here is ordinal.
        List<(string, int)> valueIndexes = values.Data
            .Select(l => l.Properties.Title)
            .Distinct()
            .ToArray()
            .Select(name => (name, valueQueryData.FieldData.FindIndex(f => string.Equals(f.ColumnAlias, name, StringComparison.Ordinal))))
            .ToList();

        if (categorySortOrder != null)
        {
            foreach (string item in categorySortOrder)
            {
                string[]? categorieRow = valueQueryData.QueryResult.Values.FirstOrDefault(f => f[categoryIndex] == item);
                if (categorieRow != null)
                {
                    CategoryElement lineElement = new()
                    {
                        Name = categorieRow[categoryIndex],
                    };
                    lineElement.CustomHints.AddRange(GetCustomHintsList(categorieRow));
                    valueIndexes.ForEach(line => lineElement.Series.Add(new SeriesElement
                    {
                        Name = line.Item1,
                        Value = categorieRow[line.Item2]
                    }));
                    result.Add(lineElement);
                }
            }
        }
        else
        {
            foreach (string[] row in valueQueryData.QueryResult.Values)
            {
                CategoryElement lineElement = new()
                {
                    Name = row[categoryIndex],
                };
                lineElement.CustomHints.AddRange(GetCustomHintsList(row));
                valueIndexes.ForEach(line => lineElement.Series.Add(new SeriesElement
                {
                    Name = line.Item1,
                    Value = row[line.Item2]
                }));
                result.Add(lineElement);
            }
        }

        return (result, queryData.ExecutedQueryString);
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new ComboGraphResult();
    }
}

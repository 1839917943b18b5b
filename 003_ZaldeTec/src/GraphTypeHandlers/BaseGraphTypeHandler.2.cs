/*
 * Builds a chart result of categories and named series from the query result held by the handler.
 * GetResultAsync needs non-empty "categories" and "values" configurations and groups rows by the
 * first category column. With exactly one series column, each row adds one series named by its
 * series value. With no series column, each row adds one series per value column, named by that
 * column. AddSeries attaches conditional formats from GetFormats and collects them by series name
 * in the shared Formats dictionary, and PrepareDataConfigs trims categories to one before the base
 * preparation.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.GraphTypeHandlers.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services;

namespace ZaldeTec.GraphTypeHandlers;

public abstract class BaseGraphTypeHandler : AbstractExtraHintedGraphTypeHandler, IConditionalFormatGraph
{
    public BaseGraphTypeHandler(
        Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        QueryResult queryResult
    ) : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public BaseGraphTypeHandler()
    {
    }

    public override async Task<BaseGraphResult> GetResultAsync()
    {
        // The executed query string goes in first; a second query may append its own string later.
        var resultData = new BaseGraphResult
        {
            QueryStrings = [QueryString],
        };
        
        var commonGraphData = new CommonGraphResult
        {
            Formats = new Dictionary<string, Dictionary<string, FormatValue>>()
        };

        // Without categories or values the result carries only the query string, and Data is never
        // assigned.
        if (!DataConfigs.TryGetValue("categories", out var categories) ||
            categories.Data is not { Count: > 0 })
            return resultData;

        if (!DataConfigs.TryGetValue("values", out var values) ||
            values.Data is not { Count: > 0 })
            return resultData;

        // Kept to find the same category column in the re-run query further down.
        var categoryColumnName = categories.Data[0].Properties.Title;
        // FindIndex gives -1 for a title with no matching column alias; only the first index is
        // used for grouping.
        var categoryIndexes = categories.Data.Select(category =>
                QueryResult.QueryData.FieldData.FindIndex(f =>
                    f.ColumnAlias == category.Properties.Title
                )
            )
            .ToList();

        var categoryElements = new List<CategoryElement>();

        // With more than one series column neither branch runs, so Categories stays empty.
        if (DataConfigs.TryGetValue("series", out var series) && series.Data is { Count: 1 })
        {
            var seriesColumnName = series.Data[0].Properties.Title;
            var seriesIndex =
                QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == seriesColumnName);

            var valueColumnName = values.Data[0].Properties.Title;
            var valueIndex =
                QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == valueColumnName);
            
            // GroupBy keeps first-appearance order of keys: rows (A,x), (B,y), (A,z) give category
            // A, then B.
            foreach (var row in QueryResult.QueryData.QueryResult.Values.GroupBy(g =>
                         g[categoryIndexes[0]]))
            {
                var categoryElement = new CategoryElement
                {
                    Name = row.Key
                };
                
                // Ordering by the series value keeps a category's series sorted by name regardless
                // of row order.
                foreach (var value in row.OrderBy(r => r[seriesIndex]))
                {
                    categoryElement.CustomHints.AddRange(GetCustomHintsList(value));
                    
                    var name = value[seriesIndex];
                    var val = value[valueIndex];
                    
                    AddSeries(commonGraphData, categoryElement, value, name, val);
                }

                categoryElements.Add(categoryElement);
            }

            var valuesConfig = DataConfigs.GetValueOrDefault("values");
            var valuesFieldId = valuesConfig!.Data.First().Properties.Id;

            // A second query runs only when a sort targets the value field and a top limit is set;
            // its row order then defines the category order.
            if (DataConfigAdditional.DataSort != null &&
                DataConfigAdditional.DataSort.Any(a => a.Properties.Id == valuesFieldId) &&
                DataConfigAdditional.DataTop != null)
            {
                // DataConfigs is changed before ExecuteQueryAsync, so that call and any later use
                // of this handler see no "series" entry.
                DataConfigs.Remove("series");

                var queryResult = await ExecuteQueryAsync();
                var queryData = queryResult.QueryData;
                // Trimming matches the string handling applied to category names, so IndexOf below
                // can find them.
                queryData.TrimStringValuesByMaxLength();

                resultData.QueryStrings.Add(queryResult.ExecutedQueryString);

                var sortCategoryIndex = queryData.FieldData.FindIndex(f =>
                    f.ColumnAlias == categoryColumnName
                );
                var categoryOrder = queryData.QueryResult.Values.Select(s => s[sortCategoryIndex])
                    .ToArray();
                // Array.IndexOf gives -1 for a name absent from the re-run rows, so such
                // categories sort first: with order [C, A], elements A, B, C become B, C, A;
                // OrderBy is stable among ties.
                categoryElements = categoryElements
                    .OrderBy(o => Array.IndexOf(categoryOrder, o.Name)).ToList();
            }

            commonGraphData.Categories.AddRange(categoryElements);
        }

        else if (series is not { Data.Count: > 0 })
        {
            foreach (var row in QueryResult.QueryData.QueryResult.Values.GroupBy(g =>
                         g[categoryIndexes[0]]))
            {
                var categoryElement = new CategoryElement
                {
                    Name = row.Key
                };
                // Every row of the group adds a series per value column, so a category with
                // several rows holds repeated series names.
                foreach (var value in row)
                {
                    categoryElement.CustomHints.AddRange(GetCustomHintsList(value));
                    
                    foreach (var x in values.Data)
                    {
                        var valueColumnName = x.Properties.Title;
                        var valueIndex =
                            QueryResult.QueryData.FieldData.FindIndex(f =>
                                f.ColumnAlias == valueColumnName
                            );
                    
                        AddSeries(
                            commonGraphData,
                            categoryElement,
                            value,
                            valueColumnName,
                            value[valueIndex]
                        );
                    }
                }
                
                commonGraphData.Categories.Add(categoryElement);
            }
        }

        // An empty Formats dictionary is replaced by null.
        commonGraphData.Formats = commonGraphData.Formats.Any()
            ? commonGraphData.Formats
            : null;

        resultData.Data = commonGraphData;

        return resultData;
    }
    
    /// <summary>
    /// Formats are computed only when conditional format source fields exist; otherwise the series
    /// Format is null. When present it may be an empty dictionary.
    /// </summary>
    protected virtual void AddSeries(CommonGraphResult commonGraphData,
        CategoryElement categoryElement, string[] row, string name, string value)
    {
        Dictionary<string, FormatValue>? formats = null;
        var fieldIds = DataConfigAdditional?.ConditionalFormatSourceFields;
        if (fieldIds is { Count: > 0 })
        {
            formats = GetFormats(row, name);
            if (formats.Count > 0)
            {
                // TryAdd keeps the first formats seen for a series name; later rows with the same
                // name do not replace them.
                commonGraphData.Formats.TryAdd(name, formats);
            }
        }

        categoryElement.Series.Add(new SeriesElement
        {
            Name = name,
            Value = value,
            Format = formats
        });
    }
    
    protected Dictionary<string, FormatValue> GetFormats(string[] row, string columnName)
    {
        return GetFormats(QueryResult.QueryData.FieldData, row, columnName);
    }

    /// <summary>
    /// A target applies when its FieldKey is "global" and the column is one of the configured
    /// titles, or when its ColumnAlias equals the column name. Each format rule reads the row cell
    /// whose column name equals the rule's formula field key and passes it to
    /// ConditionalService.CheckRuleResult.
    /// </summary>
    public Dictionary<string, FormatValue> GetFormats(List<QueryFieldData> fieldData, string[] row, string columnName)
    {
        var newFormats = new Dictionary<string, FormatValue>();
        var columnNames = DataConfigs.Values.SelectMany(s => s.Data).Select(s => s.Properties.Title);
        foreach (var rule in DataConfigAdditional.ConditionalFormatViewModels)
        {
            foreach (var target in rule.TargetRelated)
            {
                if (!(string.Equals(target.FieldKey, "global", StringComparison.Ordinal) &&
                      columnNames.Contains(columnName)) &&
                    !string.Equals(target.ColumnAlias, columnName, StringComparison.Ordinal))
                    continue;
                
                foreach (var dataRelated in target.DataRelated)
                foreach (var formatRule in dataRelated.Rules)
                {
                    var fieldIndex = fieldData.FindIndex(f =>
                        string.Equals(f.ColumnName, formatRule.FormulaFieldKey, StringComparison.Ordinal));
                    // The first passing rule per GraphConfigPropertyKey wins; later rules cannot
                    // overwrite it.
                    if (ConditionalService.CheckRuleResult(row[fieldIndex]) &&
                        !newFormats.ContainsKey(rule.GraphConfigPropertyKey))
                    {
                        newFormats.Add(rule.GraphConfigPropertyKey, new FormatValue
                        {
                            Key = formatRule.Key,
                            Value = row[fieldIndex]
                        });
                        // This break leaves only the rules of the current data group; other groups
                        // and targets are still visited, but the ContainsKey check blocks them
                        // from adding for this key.
                        break;
                    }
                }
            }
        }

        return newFormats;
    }

    protected virtual void ValidateDataConfig()
    {
        // Only the first category is kept, matching GetResultAsync, which groups by
        // categoryIndexes[0] alone.
        if (DataConfigs.TryGetValue("categories", out var categories))
            if (categories.Data is { Count: > 0 })
                categories.Data = categories.Data.Take(1).ToList();
    }

    protected override void PrepareDataConfigs(bool exportMode)
    {
        // Trimming runs before the base preparation so that it sees a single category.
        ValidateDataConfig();
        base.PrepareDataConfigs(exportMode);
    }
}

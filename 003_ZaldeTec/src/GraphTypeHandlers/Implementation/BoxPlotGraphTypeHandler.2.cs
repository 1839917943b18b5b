/*
 * Builds box-plot results from query rows whose columns are found by alias. For each row, the
 * Median, Q1, Q3, Min and Max columns are converted to numbers or to Unix-second timestamps,
 * depending on the first series field. Outliers are parsed from an optional bracketed list column,
 * with names taken from another optional column. ValidateDataConfig limits categories to two
 * items, and a second category item supplies each box's name from its column. Reference lines are
 * added once all categories are built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.SerializationTypes.QueryResult;
using QLicenseCore.Helpers;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public class BoxPlotGraphTypeHandler : GraphWithReferenceLineHandler
{
    public BoxPlotGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional,
        QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public BoxPlotGraphTypeHandler()
    {
    }
    
    public override GraphType GraphType => GraphType.boxPlot;
    
    public override async Task<BaseGraphResult> GetResultAsync()
    {
        var resultData = new BaseGraphResult();
        // Without a non-empty categories config, only QueryStrings is set and Data stays unset.
        if (DataConfigs.TryGetValue(nameof(BoxPlotGraphDataConfigKey.categories), out var dataConfig) 
            && dataConfig.Data is {Count: > 0})
        {
            // When the series config is not applicable, the result is returned before QueryStrings
            // is assigned.
            if (!DataConfigs.IsBoxPlotApplicable(out var serieDataConfig))
                return resultData;

            var serieDataConfigProps = serieDataConfig.Data.First().Properties;
            var resultDataType = serieDataConfigProps.IsDate()
                ? DataSetFieldDataType.dateTime
                : DataSetFieldDataType.numeric;
            // For dates, the text is cut at the first ',' or '.' and the integer part is read as
            // Unix seconds, so "12.9" becomes 12 seconds after the epoch. Numbers are read as
            // decimals using the en-US separator.
            var convertFunc = serieDataConfigProps.IsDate() ? 
                (Func<string, object>)(s => DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(s?.Split(',', '.')[0], new CultureInfo("en-US"))))
                : s => Convert.ToDecimal(s, new CultureInfo("en-US"));
            var dataConfigsCount = dataConfig.Data.Count;
            // After ValidateDataConfig there are at most two category items, and only the second
            // item provides a name column.
            var needParseNameAlias = dataConfigsCount == 2;

            // Maps each column alias to its index; duplicate aliases make ToDictionary throw, and
            // an alias missing from the fixed lookups below throws KeyNotFoundException.
            var fieldDict = QueryResult.QueryData.FieldData.Select((data, index) => new { data.ColumnAlias, index }).ToDictionary(d => d.ColumnAlias, d => d.index);

            var graphResult = new BoxPlotGraphResult();
            foreach (var row in QueryResult.QueryData.QueryResult.Values)
            {
                var emissions = BuildEjections(fieldDict, row, resultDataType);
                List<CustomHintElement> customHintsList = GetCustomHintsList(row);
                var category = new CategoryBoxPlotElement
                {
                    Name = needParseNameAlias ? row[fieldDict[DataConfigs[nameof(BoxPlotGraphDataConfigKey.categories)].Data[1].Properties.Title]] : "",
                    Median = new BoxPlotGraphResultValue<object>{ Value = convertFunc.Invoke(row[fieldDict[nameof(BoxPlotGraphDataConfigKey.Median)]])},
                    Q1 = new BoxPlotGraphResultValue<object>{ Value = convertFunc.Invoke(row[fieldDict[nameof(BoxPlotGraphDataConfigKey.Q1)]])},
                    Q3 = new BoxPlotGraphResultValue<object>{ Value = convertFunc.Invoke(row[fieldDict[nameof(BoxPlotGraphDataConfigKey.Q3)]])},
                    Min = new BoxPlotGraphResultValue<object>{ Value = convertFunc.Invoke(row[fieldDict[nameof(BoxPlotGraphDataConfigKey.Min)]])},
                    Max = new BoxPlotGraphResultValue<object>{ Value = convertFunc.Invoke(row[fieldDict[nameof(BoxPlotGraphDataConfigKey.Max)]])},
                    Ejections = emissions,
                    CustomHints = customHintsList,
                };
                graphResult.Categories.Add(category);
            }
            await AddReferenceLinesAsync(graphResult, DataConfigAdditional, FlatDataConfigs);
            resultData.Data = graphResult; 
        }
        // QueryStrings is also set when the categories config is empty.
        resultData.QueryStrings = new[] { QueryString };
        return resultData;
    }
    
    /// <summary>
    /// Outliers are optional: when the column is missing, out of range or blank after trimming
    /// brackets and braces, an empty array is returned.
    /// </summary>
    private static EjectionBoxPlotElement[] BuildEjections(
        IReadOnlyDictionary<string, int> fieldDict,
        string[] row,
        DataSetFieldDataType dataType)
    {
        if (!fieldDict.TryGetValue(nameof(BoxPlotGraphDataConfigKey.Emissions), out int emissionsIndex))
            return Array.Empty<EjectionBoxPlotElement>();

        string emissionsValue = row.ElementAtOrDefault(emissionsIndex) ?? string.Empty;
        emissionsValue = emissionsValue.Trim('[', ']', '{', '}');

        if (string.IsNullOrWhiteSpace(emissionsValue))
            return Array.Empty<EjectionBoxPlotElement>();

        string[] namesEmissions = Array.Empty<string>();

        if (fieldDict.TryGetValue(nameof(BoxPlotGraphDataConfigKey.Names_Emissions), out int namesEmissionsIndex))
        {
            string namesEmissionsValue = row.ElementAtOrDefault(namesEmissionsIndex) ?? string.Empty;
            namesEmissionsValue = namesEmissionsValue.Trim('[', ']', '{', '}');

            if (!string.IsNullOrWhiteSpace(namesEmissionsValue))
            {
                // Names are matched to values by position. For example, values "[3,7]" with names
                // "{a}" give ("a", 3) and ("", 7).
                namesEmissions = namesEmissionsValue.Split(
                    ',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
        }

        // Each comma-separated entry is parsed as the series data type with en-US culture; empty
        // entries are dropped.
        object[] parsedEmissions = emissionsValue
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => Core.Infrastructure.Helpers.Parser.Parse(item, dataType, false, new CultureInfo("en-US")))
            .ToArray();

        if (parsedEmissions.Length == 0)
            return Array.Empty<EjectionBoxPlotElement>();

        var emissions = new EjectionBoxPlotElement[parsedEmissions.Length];

        for (int i = 0; i < parsedEmissions.Length; i++)
        {
            emissions[i] = new EjectionBoxPlotElement
            {
                Title = i < namesEmissions.Length ? namesEmissions[i] : string.Empty,
                Value = parsedEmissions[i]
            };
        }

        return emissions;
    }
    
    public override IBaseGraphData GetEmptyGraphData()
    {
        return new BoxPlotGraphResult();
    }
    
    /// <summary>
    /// Keeps at most the first two category items; one item is copied as it is, and an empty list
    /// is left unchanged.
    /// </summary>
    protected override void ValidateDataConfig()
    {
        if (DataConfigs.TryGetValue(nameof(GraphDataConfigKey.categories), out var config))
        {
            config.Data = config.Data.Count switch
            {
                >= 2 => config.Data.Take(2).ToList(),
                1 => config.Data.Take(1).ToList(),
                _ => config.Data
            };
        }
    }
}

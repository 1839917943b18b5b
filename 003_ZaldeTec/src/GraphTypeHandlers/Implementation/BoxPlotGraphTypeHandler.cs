/*
 * Turns a box-plot query result into a BoxPlotGraphResult with one category element for each
 * result row. GetResultAsync maps each column alias from the query's field metadata to its index.
 * It reads the Median, Q1, Q3, Min and Max columns of every row through a mapper chosen from the
 * first value field's type. BuildEjections parses the optional Emissions and Names_Emissions list
 * columns into outlier points. ValidateDataConfig trims the "categories" config to at most two
 * items, and GetResultAsync treats exactly two items as meaning that the second one names each
 * box.
 */
namespace ZaldeTec.GraphTypeHandlers.Implementation;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Enums;
using Core.Infrastructure.Extensions;
using Core.Infrastructure.Helpers;
using Core.SerializationTypes.DashboardItem;
using Database.Models.DashboardItem;
using Database.Models.Enums;
using SerializationTypes;
using SerializationTypes.GraphResults;
using SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;

/// <summary>
/// Specific graph type handler for boxPlot graph type
/// </summary>
public class BoxPlotGraphTypeHandler : GraphWithReferenceLineHandler
{
    public BoxPlotGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult)
        : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public BoxPlotGraphTypeHandler()
    {
    }

    public override GraphType GraphType => GraphType.boxPlot;

    public override async Task<BaseGraphResult> GetResultAsync()
    {
        BaseGraphResult resultData = new BaseGraphResult();

        // Without a non-empty categories config, no Data is set and only the query string is
        // returned.
        if (DataConfigs.TryGetValue("categories", out DataConfig configs) && configs.Data?.Count > 0)
        {
            // When the configs are reported unsuitable, the empty result is returned early, before
            // QueryStrings is assigned.
            if (!DataConfigs.IsBoxPlotApplicable(out DataConfig configFormat))
                return resultData;
            
            DataConfigItemProperties valueProperties = configFormat.Data[0].Properties;
            DataSetFieldDataType dataType = valueProperties.IsDate() ? DataSetFieldDataType.DateTime : DataSetFieldDataType.Numeric;
            // Dates arrive as Unix seconds and are cut at the first comma or period, so "12.5"
            // becomes 12 seconds. Numbers are parsed as decimal, and both branches use en-US
            // culture whatever the server culture is.
            Func<string, object> mapper = valueProperties.IsDate() ? s => DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(s?.Split(',', '.')[0], new System.Globalization.CultureInfo("en-US"))) : s => Convert.ToDecimal(s, new System.Globalization.CultureInfo("en-US"));
            
            // With two category items, the second item's column gives each box its name; with one
            // item, every Name is empty.
            bool boxPlotHasCategories = configs.Data.Count == 2;
            // ToDictionary throws if two fields share a ColumnAlias, and the indexer lookups below
            // throw if a fixed column such as "Median" or "Q1" is absent.
            Dictionary<string, int> mapFieldNameToColumnIndex = QueryResult.QueryData.FieldData.Select((field, index) => 
                new { field.ColumnAlias, index }).ToDictionary(d => d.ColumnAlias, d => d.index);

            BoxPlotGraphResult commonGraphResult = new BoxPlotGraphResult();
            
            foreach (string[] row in QueryResult.QueryData.QueryResult.Values)
            {
                EjectionBoxPlotElement[] ejections = BuildEjections(mapFieldNameToColumnIndex, row, dataType);
                List<CustomHintElement> customHints = GetCustomHintsList(row);
                CategoryBoxPlotElement elementData = new CategoryBoxPlotElement
                {
                    Name = boxPlotHasCategories ? row[mapFieldNameToColumnIndex[DataConfigs["categories"].Data[1].Properties.Title]] : "",
                    Median = new BoxPlotGraphResultValue<object>
                    {
                        Value = mapper(row[mapFieldNameToColumnIndex["Median"]])
                    },
                    Q1 = new BoxPlotGraphResultValue<object>
                    {
                        Value = mapper(row[mapFieldNameToColumnIndex["Q1"]])
                    },
                    Q3 = new BoxPlotGraphResultValue<object>
                    {
                        Value = mapper(row[mapFieldNameToColumnIndex["Q3"]])
                    },
                    Min = new BoxPlotGraphResultValue<object>
                    {
                        Value = mapper(row[mapFieldNameToColumnIndex["Min"]])
                    },
                    Max = new BoxPlotGraphResultValue<object>
                    {
                        Value = mapper(row[mapFieldNameToColumnIndex["Max"]])
                    },
                    Ejections = ejections,
                    CustomHints = customHints,
                };
                
                commonGraphResult.Categories.Add(elementData);
            }
            
            // Reference lines are added only after every row's box is in Categories.
            await AddReferenceLinesAsync(commonGraphResult, DataConfigAdditional, FlatDataConfigs);
            resultData.Data = commonGraphResult;
        }

        resultData.QueryStrings = [ this.QueryString ];
        return resultData;
    }

    public override IBaseGraphData GetEmptyGraphData()
        => new BoxPlotGraphResult();

    protected override void ValidateDataConfig()
    {
        // Keeps the first item when there is one, and the first two when there are two or more, so
        // three items become two. An empty list is left unchanged.
        if (DataConfigs.TryGetValue("categories", out DataConfig config))
        {
            config.Data = config.Data.Count switch
            {
                1 => config.Data.Take(1).ToList(),
                >= 2 => config.Data.Take(2).ToList(),
                _ => config.Data
            };
        }
    }

    /// <summary>
    /// Returns an empty array when the Emissions column is absent, blank, or yields no entries.
    /// Names pair with values by position: emissions "[1,2,3]" with names "{a,b}" give the titles
    /// a, b and "" for the third point.
    /// </summary>
    private static EjectionBoxPlotElement[] BuildEjections(
        IReadOnlyDictionary<string, int> fieldDict,
        string[] row,
        DataSetFieldDataType dataType)
    {
        if (!fieldDict.TryGetValue("Emissions", out int emissionsIndex))
            return [];

        // ElementAtOrDefault returns null instead of throwing when the index lies past the end of
        // the row.
        string rawEmissions = row.ElementAtOrDefault(emissionsIndex) ?? string.Empty;
        // Surrounding brackets or braces are stripped, so "{3,7}" becomes "3,7" before splitting.
        rawEmissions = rawEmissions.Trim('[', ']', '{', '}');
        if (string.IsNullOrWhiteSpace(rawEmissions))
            return [];

        string[] names = [];
        if (fieldDict.TryGetValue("Names_Emissions", out int namesIndex))
        {
            string rawNames = row.ElementAtOrDefault(namesIndex) ?? string.Empty;
            rawNames = rawNames.Trim('[', ']', '{', '}');
            if (!string.IsNullOrWhiteSpace(rawNames))
            {
                names = rawNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
        }

        // Each trimmed, non-empty entry is parsed by the shared Parser using the chosen data type
        // and en-US culture.
        object[] values = rawEmissions
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Parser.Parse(s, dataType, false, new System.Globalization.CultureInfo("en-US")))
            .ToArray();

        if (values.Length == 0)
            return [];

        EjectionBoxPlotElement[] ejections = new EjectionBoxPlotElement[values.Length];

        for (int i = 0; i < values.Length; i++)
        {
            ejections[i] = new EjectionBoxPlotElement
            {
                Title = i < names.Length ? names[i] : string.Empty,
                Value = values[i],
            };
        }

        return ejections;
    }
}

/*
 * Builds a bubble chart by grouping result rows on the value of the first category column and
 * emitting one bubble per row. Each bubble takes its X, Y and Z text from the first fields of the
 * values_x, values_y and values configs. PrepareDataConfigs trims categories to a single item and
 * replaces the additional sort with a descending sort on the first values_x field. The handler
 * reports a QueryLimit of 1000, and its empty placeholder is a CommonGraphResult.
 */
using ZaldeTec.SerializationTypes;
namespace ZaldeTec.GraphTypeHandlers.Implementation;

using Core.Enums;
using Core.SerializationTypes.DashboardItem;
using Database.Models.DashboardItem;
using Database.Models.Enums;
using SerializationTypes.GraphResults;
using SerializationTypes.GraphResults.Concrete;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Specific graph type handler for bubble graph type
/// </summary>
public sealed class BubbleGraphTypeHandler : GraphWithReferenceLineHandler
{
    public override GraphType GraphType => GraphType.bubble;

    public override int? QueryLimit => 1000;

    public override async Task<BaseGraphResult> GetResultAsync()
    {
        BaseGraphResult resultData = new BaseGraphResult();

        if (DataConfigs.TryGetValue("categories", out DataConfig categories) && categories.Data != null && categories.Data.Count > 0)
        {
            BubbleGraphResult commonGraphResult = new BubbleGraphResult();
            // Finds the category column by an exact ordinal match between the column alias and the
            // first category item's title.
            int categoryIndex = QueryResult.QueryData.FieldData.FindIndex(f => string.Equals(f.ColumnAlias, DataConfigs["categories"].Data[0].Properties.Title, StringComparison.Ordinal));
            DataConfigs.TryGetValue("values_x", out DataConfig valueXCategory);
            DataConfigs.TryGetValue("values_y", out DataConfig valueYCategory);
            DataConfigs.TryGetValue("values", out DataConfig valueCategory);
            
            // Counts the groups as they are visited, so that each group's hints come from the raw
            // result row at the same ordinal position.
            int gg = 0;
            foreach (IGrouping<string, string[]> group in QueryResult.QueryData.QueryResult.Values.GroupBy(g => g[categoryIndex]))
            {
                Dictionary<string, FormatValue> formats = new Dictionary<string, FormatValue>();
                foreach (string[] row in group)
                {
                    Dictionary<string, FormatValue> curFormat = GetFormats(row, QueryResult.QueryData.FieldData[categoryIndex].ColumnName);
                    // Merges the format dictionaries of all rows in the group. The merged result
                    // is shared as the Name format by every bubble in the group, and ToDictionary
                    // throws if two rows yield the same key.
                    formats = formats.Concat(curFormat).ToDictionary(k => k.Key, v => v.Value);
                }

                // One hint list is built per group and attached to every bubble in that group.
                List<CustomHintElement> customHints = GetCustomHintsList(QueryResult.QueryData.QueryResult[gg]);
                foreach (string[] row in group)
                {
                    CategoryBubbleElement categoryElement = new CategoryBubbleElement
                    {
                        Name = new GraphResultValue
                        {
                            Format = formats,
                            Value = group.Key,
                        },
                        X = new GraphResultValue
                        {
                            Value = GetValueFromRow(row, valueXCategory),
                        },
                        Y = new GraphResultValue
                        {
                            Value = GetValueFromRow(row, valueYCategory),
                        },
                        Z = new GraphResultValue
                        {
                            Value = GetValueFromRow(row, valueCategory)
                        },
                        CustomHints = customHints,
                    };

                    commonGraphResult.Categories.Add(categoryElement);
                }

                gg++;
            }

            await AddReferenceLinesAsync(commonGraphResult, DataConfigAdditional, FlatDataConfigs);
            resultData.Data = commonGraphResult;
        }

        resultData.QueryStrings = [this.QueryString];
        return resultData;
    }
    
    /// <summary>
    /// Returns the raw cell text for the first field of the given config. It returns an empty
    /// string when the config is null or has no items, or when no column alias matches.
    /// </summary>
    private string GetValueFromRow(string[] row, DataConfig dataConfig)
    {
        if (dataConfig == null || dataConfig.Data.Count == 0)
            return string.Empty;
        
        string columnAlias = dataConfig.Data[0].Properties.Title;
        int columnIndex = QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == columnAlias);

        if (columnIndex <= -1)
            return string.Empty;

        return row[columnIndex];
    }

    protected override void PrepareDataConfigs(bool exportMode)
    {
        // The base preparation runs first, so the trimming and the sort below override its result.
        base.PrepareDataConfigs(exportMode);
        
        // Without a values_x field, neither the categories nor the sort are changed.
        if (!DataConfigs.TryGetValue("values_x", out DataConfig valuesConfig) || valuesConfig.Data.Count == 0)
            return;

        if (DataConfigs.TryGetValue("categories", out DataConfig cat) && cat.Data != null && cat.Data.Count > 0)
            cat.Data = cat.Data.Take(1).ToList();
        
        // The sort item copies the first values_x field's identity and formula data, so results
        // come ordered by X descending.
        List<DataConfigItem> dataSortConfigItems = [
            new DataConfigItem(
                ConfigValueType.sort, new DataConfigItemProperties
                {
                    Id = valuesConfig.Data[0].Properties.Id,
                    Title = valuesConfig.Data[0].Properties.Title,
                    SortType = ConfigSortType.Desc,
                    Type = valuesConfig.Data[0].Type,
                    Formula = valuesConfig.Data[0].Properties.Formula,
                    OriginalFormula = valuesConfig.Data[0].Properties.OriginalFormula,
                    FormulaExpressionPropertiesList = valuesConfig.Data[0].Properties.FormulaExpressionPropertiesList,
                    FieldIds = valuesConfig.Data[0].Properties.FieldIds
                })
        ];

        // Replaces any sort configured earlier rather than appending to it.
        DataConfigAdditional.DataSort = dataSortConfigItems;
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new CommonGraphResult();
    }
}

/*
 * Turns raw query rows into per-cell dictionaries keyed by column name, attaching
 * conditional-format values and extra hint values to each cell. GetQueryResultRepresentation
 * drives this and calls GetFormats for every cell; GetFormats walks the conditional formats in
 * DataConfigAdditional and keeps at most one format per graph config property key.
 * ConvertToDecimal parses numbers written with either a dot or a comma separator. For min/max
 * bounds, GetMinMaxValuesForHistogramQueryResultAsync queries just the bound source fields, and
 * ReplaceHistogramMinMaxFieldsValue then writes those values into every result row.
 */
using System.Globalization;
using NLog;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.GraphTypeHandlers.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.GraphTypeHandlers;

/// <summary>
/// Abstract base for table handlers that implements IConditionalFormatGraph on top of the query
/// state (DataConfigs, DataConfigAdditional, QueryResult) held by the base class.
/// </summary>
public abstract class BaseTableGraphTypeHandler : AbstractExtraHintedGraphTypeHandler, IConditionalFormatGraph
{
    public BaseTableGraphTypeHandler(ZaldeTecDatabaseContext db, Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional,
        DashboardItemViewOptionsViewModel viewOptions, QueryResult queryResult, bool exportMode) : base(db, dataConfigs, dataConfigAdditional, viewOptions, queryResult, exportMode)
    {
    }

    public BaseTableGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public BaseTableGraphTypeHandler()
    {
    }

    protected List<Dictionary<string, GraphResultValue>> GetQueryResultRepresentation(QueryData queryData = null)
    {
        // Falls back to the handler's own query data, so callers can also pass other query data,
        // such as a separate min/max query.
        if (queryData == null)
            queryData = QueryResult.QueryData;

        var fieldData = queryData.FieldData;
        var queryResult = queryData.QueryResult;
        List<Dictionary<string, GraphResultValue>> result = new(queryResult.Values.Count);

        foreach (var row in queryResult.Values)
        {
            Dictionary<string, GraphResultValue> rowResult = new(row.Length) { };

            // Pairs each cell with the field metadata at the same position, which assumes row
            // values and fieldData are in the same order.
            int valuesIndex = 0;
            foreach (string value in row)
            {
                Dictionary<string, FormatValue> formats = GetFormats(fieldData, row, fieldData[valuesIndex].ColumnName);
                List<CustomHintElement> customHintValues = new();
                if (DataConfigAdditional.ExtraHints != null)
                {
                    // Columns carrying "_ExtraHints_" are hint sources: they are left out of the
                    // row output, but the index still advances to keep the alignment.
                    if (fieldData[valuesIndex].ColumnName.Contains("_ExtraHints_", StringComparison.Ordinal))
                    {
                        valuesIndex++;
                        continue;
                    }

                    // Each current hint key is looked up, its column is found by title, and that
                    // column's value from this same row is attached under the hint's FormatName.
                    foreach (string dataConfigName in DataConfigAdditional.ExtraHints.CurrentKeys)
                    {
                        if (!DataConfigAdditional.ExtraHints.FlatDataConfigs.TryGetValue(dataConfigName, out var customHint))
                            continue;

                        int dataIndex = fieldData.FindIndex(x => x.ColumnName == customHint.Properties.Title);
                        string dataColumnName = customHint.Properties.FormatName;
                        customHintValues.Add(new CustomHintElement
                        {
                            Name = dataColumnName,
                            Value = row[dataIndex],
                            DataType = fieldData[dataIndex].DataType.ToString()
                        });
                    }
                }

                GraphResultValue val = new()
                {
                    Value = value,
                    Format = formats.Count > 0 ? formats : null,
                    CustomHints = customHintValues,
                    DataType = fieldData[valuesIndex].DataType.ToString()
                };
                // Dictionary.Add throws if two fields share a column name.
                rowResult.Add(fieldData[valuesIndex].ColumnName, val);
                valuesIndex++;
            }

            result.Add(rowResult);
        }

        return result;
    }

    public Dictionary<string, FormatValue> GetFormats(List<QueryFieldData> fieldData, string[] row, string columnName)
    {
        Dictionary<string, FormatValue> rowResult = new();
        // Titles of all data items across every data config; a "global" target applies to a column
        // only if the column is one of these.
        var exportColumnTitles = DataConfigs.Values.SelectMany(s => s.Data)
            .Select(s => s.Properties.Title).ToArray();
        if (DataConfigAdditional?.ConditionalFormatViewModels != null)
        {
            foreach (ConditionalFormatViewModel cf in DataConfigAdditional.ConditionalFormatViewModels)
            {
                // Formats with this fixed key take the numeric value of the first rule's field
                // instead of evaluating rules.
                bool isHistogramId = string.Equals(cf.GraphConfigPropertyKey, "ef19685933165fc3de2b5141", StringComparison.Ordinal);

                // True when some non-global target names this column directly, so that
                // column-specific target wins and the format's global targets are skipped.
                bool histogramAndGlobalFormatExists = cf.TargetRelated.Exists(targetRelated =>
                    !string.Equals(targetRelated.FieldKey, "global", StringComparison.Ordinal) &&
                    string.Equals(targetRelated.ColumnAlias, columnName, StringComparison.Ordinal));

                foreach (TargetFieldRelatedConditionalFormatViewModel target in cf.TargetRelated)
                {
                    bool isGlobal = string.Equals(target.FieldKey, "global", StringComparison.Ordinal);

                    // Once a format has produced an entry for its property key, its remaining
                    // targets are ignored.
                    if ((isGlobal && histogramAndGlobalFormatExists) || rowResult.ContainsKey(cf.GraphConfigPropertyKey))
                    {
                        continue;
                    }

                    if ((isGlobal && exportColumnTitles.Contains(columnName)) ||
                    string.Equals(target.ColumnAlias, columnName, StringComparison.Ordinal))
                    {
                        foreach (var dataRelated in target.DataRelated)
                        {
                            if (rowResult.ContainsKey(cf.GraphConfigPropertyKey))
                                continue;

                            foreach (var rule in dataRelated.Rules)
                            {
                                // The rule's FormulaFieldKey names the column whose value in this
                                // row is tested, which may differ from the column being formatted.
                                int index = fieldData.FindIndex(x => string.Equals(x.ColumnName, rule.FormulaFieldKey, StringComparison.Ordinal));
                                if (isHistogramId)
                                {
                                    // A null value adds no entry, so a later data-related group
                                    // can still supply one.
                                    if (row[index] == null)
                                        break;

                                    // For example, "3,5" parses to 3.5 and is stored as "3.5" in
                                    // invariant culture.
                                    var doubleValue = ConvertToDecimal(row[index]).Value;
                                    rowResult.Add(cf.GraphConfigPropertyKey, new FormatValue
                                    {
                                        Key = rule.Key,
                                        Value = doubleValue.ToString(CultureInfo.InvariantCulture)
                                    });
                                    // Only the first rule is used for these formats.
                                    break;
                                }
                                if (ConditionalService.CheckRuleResult(row[index]))
                                {
                                    // Among matching rules, the lowest SortOrder wins. If rule A
                                    // (order 2) and then rule B (order 1) both match, A is stored
                                    // first, and B replaces it because 1 < 2. An existing key not
                                    // found in this group's rules counts as int.MaxValue, so any
                                    // match replaces it.
                                    var existsPreviousRule = rowResult.TryGetValue(cf.GraphConfigPropertyKey, out var existingFormat);

                                    int sortOrder = dataRelated.Rules.FirstOrDefault(r => r.Key == existingFormat?.Key)?.SortOrder ?? int.MaxValue;

                                    if (!existsPreviousRule || rule.SortOrder < sortOrder)
                                        rowResult[cf.GraphConfigPropertyKey] = new FormatValue { Key = rule.Key, Value = row[index] };
                                }
                            }
                        }
                    }
                }
            }
        }

        return rowResult;
    }

    /// <summary>
    /// Returns null for null, empty or unparsable input.
    /// </summary>
    protected static decimal? ConvertToDecimal(string value)
    {
        // A comma anywhere switches the decimal separator to a comma: "1,25" gives 1.25, while
        // "1.25" keeps the dot.
        IFormatProvider provider = new NumberFormatInfo() { NumberDecimalSeparator = "." };
        if (!string.IsNullOrEmpty(value) && (value.Contains(',', StringComparison.Ordinal)))
            provider = new NumberFormatInfo() { NumberDecimalSeparator = "," };

        var success = decimal.TryParse(value, provider, out decimal doubleValue);

        if (!success)
            return null;

        return doubleValue;
    }

    /// <summary>
    /// For each key in minMaxValues, every row receives that value. An existing cell keeps its
    /// format and hints and has only its Value overwritten; a missing cell is created holding just
    /// the Value.
    /// </summary>
    protected void ReplaceHistogramMinMaxFieldsValue(Dictionary<string, GraphResultValue> minMaxValues, List<Dictionary<string, GraphResultValue>> result)
    {
        foreach (string valueKey in minMaxValues.Keys)
        {

            result.ForEach(row =>
            {
                if (row.TryGetValue(valueKey, out var graphValue))
                {
                    graphValue.Value = minMaxValues[valueKey].Value;

                    // Returns from the lambda only, moving on to the next row.
                    return;
                }

                row[valueKey] = new GraphResultValue()
                {
                    Value = minMaxValues[valueKey].Value
                };
            });
        }
    }

    /// <summary>
    /// Runs a query over the conditional format source fields that are used as the min and max bounds
    /// of the conditional formats, limited to the conditional formats that define such bounds.
    /// </summary>
    /// <returns>
    /// The query result holding the min and max field values.
    /// </returns>
    protected virtual async Task<QueryResult> GetMinMaxValuesForHistogramQueryResultAsync()
    {
        List<ConditionalFormatViewModel> filteredConditionalFormatViewModels = new();

        var validFieldKeys = new HashSet<string>();
        // Reuses the type of the "values" config so the reduced query has the same shape; the
        // dictionary must contain a "values" key.
        var minMaxConditionalFormatSourceFields = new DataConfig(DataConfigs["values"].Type, new List<DataConfigItem>());
        foreach (ConditionalFormatViewModel cf in DataConfigAdditional.ConditionalFormatViewModels)
        {
            bool minMaxFormatFound = false;
            foreach (var targetFieldRelated in cf.TargetRelated)
            {
                // Only the first rule of the first data-related group of each target is checked
                // for min and max field keys.
                var rule = targetFieldRelated.DataRelated?.FirstOrDefault()?.Rules?.FirstOrDefault();
                if (rule is not null && !rule.MaxFieldKey.IsNullOrEmptyString() && !rule.MinFieldKey.IsNullOrEmptyString())
                {
                    minMaxFormatFound = true;
                    validFieldKeys.Add(rule.MaxFieldKey);
                    validFieldKeys.Add(rule.MinFieldKey);
                }
            }

            if (minMaxFormatFound)
            {
                filteredConditionalFormatViewModels.Add(cf);
            }
        }

        // Source fields are matched to the collected keys by title; fields without Properties are
        // skipped.
        minMaxConditionalFormatSourceFields.Data.AddRange(DataConfigAdditional.ConditionalFormatSourceFields
                        .Where(x => x.Properties != null && validFieldKeys.Contains(x.Properties.Title))
                        .ToList());

        // The reduced config sits under the same "values" key the handler's own configs use.
        var conditionalFormatSourceFields = new Dictionary<string, DataConfig> {
                    {"values", minMaxConditionalFormatSourceFields}
                };
        var minMaxDataConfigAdditional = new DataConfigAdditional()
        {
            ConditionalFormatViewModels = filteredConditionalFormatViewModels,
            ConditionalFormatSourceFields = minMaxConditionalFormatSourceFields.Data
        };
        // Runs the query over the reduced config and the filtered formats instead of the handler's
        // own DataConfigs.
        QueryResult minMaxFormatsQueryResult = await ExecuteQueryAsync(conditionalFormatSourceFields, minMaxDataConfigAdditional, null, null, false, false);
        return minMaxFormatsQueryResult;
    }
}

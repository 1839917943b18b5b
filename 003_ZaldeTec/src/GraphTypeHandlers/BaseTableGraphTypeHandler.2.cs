/*
 * Turns a query result's positional rows into per-column dictionaries for table-style graphs, and
 * attaches conditional-format values and extra-hint cells to each value.
 * GetQueryResultRepresentation walks every row and calls GetFormats for each cell. GetFormats
 * matches the conditional-format rules in DataConfigAdditional against the column and picks one
 * format per property key, using ConvertToDecimal for the numeric branch. For histograms,
 * GetMinMaxValuesForHistogramQueryResultAsync runs a separate query limited to the min/max source
 * fields of valid rules, and ReplaceHistogramMinMaxFieldsValue writes such values into every row.
 */
using ZaldeTec.DatabaseContext;
using ZaldeTec.GraphTypeHandlers.Interfaces;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Globalization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.GraphConfigs.BasicGraph;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Dashboard.DashboardElement;
using ZaldeTec.Services;


namespace ZaldeTec.GraphTypeHandlers;

public abstract class BaseTableGraphTypeHandler : AbstractExtraHintedGraphTypeHandler, IConditionalFormatGraph
{
    /// <summary>
    /// Full constructor; passes the database context, configs, view options, query result and
    /// export flag unchanged to the base.
    /// </summary>
    public BaseTableGraphTypeHandler(
        ZaldeTecDatabaseContext db,
        Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        DashboardItemViewOptionsViewModel viewOptions,
        QueryResult queryResult,
        bool exportMode
    ) : base(db, dataConfigs, dataConfigAdditional, viewOptions, queryResult, exportMode)
    {



    }
    public BaseTableGraphTypeHandler( 
        Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        QueryResult queryResult
    ) : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public BaseTableGraphTypeHandler()
    {
    }

    /// <summary>
    /// Retrieves a representation of query result with column names intact, as opposed to working with numbered array columns.
    /// </summary>
    /// <returns>A list of dictionaries with Key being a column name and Value being the value of query result.</returns>
    protected List<Dictionary<string, GraphResultValue>>? GetQueryResultRepresentation(QueryData? queryData = null)
    {
        // When no data is passed, the handler's own query result is used, so callers can shape
        // other queries the same way.
        queryData ??= QueryResult.QueryData;

        var fieldData = queryData.FieldData;
        var queryResult = queryData.QueryResult;

        List<Dictionary<string, GraphResultValue>> queryResultRepresentation = new(queryResult.Values.Count);

        foreach (var row in queryResult.Values)
        {
            Dictionary<string, GraphResultValue> resultRow = new(row.Length);

            // i is the column index kept in step with the value being read, so fieldData[i]
            // describes value; it must advance on every path, including the skip below.
            int i = 0;
            foreach (var value in row)
            {
                // Formats are computed before the extra-hint check, so they are also evaluated for
                // columns that are then dropped.
                Dictionary<string, FormatValue> format = GetFormats(fieldData, row, fieldData[i].ColumnName);

                var customHints = new List<CustomHintElement>();

                if (DataConfigAdditional.ExtraHints != null)
                {
                    // Hint-carrying columns are removed only when extra hints are configured; they
                    // never become row keys, and their values reach the output only through
                    // CustomHints.
                    if (fieldData[i].ColumnName.Contains("_ExtraHints_", StringComparison.Ordinal))
                    {
                        i++;
                        continue;
                    }
                    // Every kept cell of a row gets the same hint list: one element per current
                    // key found in FlatDataConfigs, taking the cell whose column name equals the
                    // hint's Title and labelling it with its FormatName.
                    foreach (var key in DataConfigAdditional.ExtraHints.CurrentKeys)
                    {
                        if (DataConfigAdditional.ExtraHints.FlatDataConfigs.TryGetValue(key, out var customHint))
                        {
                            var customHintIndex = fieldData.FindIndex(x => x.ColumnName == customHint.Properties.Title);
                            var customHintTitle = customHint.Properties.FormatName;
                            customHints.Add(new CustomHintElement
                            {
                                Name = customHintTitle,
                                Value = row[customHintIndex],
                                DataType = fieldData[customHintIndex].DataType.ToString()
                            });
                        }
                    }
                }

                // Format is null rather than an empty dictionary when no rule matched.
                GraphResultValue graphResultValue = new()
                {
                    Value = value,
                    Format = format.Count > 0 ? format : null,
                    CustomHints = customHints,
                    DataType = fieldData[i].DataType.ToString() 
                };

                // Add throws on a duplicate key, so column names must be unique within fieldData.
                resultRow.Add(fieldData[i].ColumnName, graphResultValue);
                i++;
            }

            queryResultRepresentation.Add(resultRow);
        }

        return queryResultRepresentation;
    }

    /// <summary>
    /// Returns, for one cell, a map from conditional-format property key to the chosen rule key and
    /// value; an empty map means nothing matched. The whole row is needed because a rule reads its
    /// value from its FormulaFieldKey column, not from the formatted column.
    /// </summary>
    public Dictionary<string, FormatValue> GetFormats(List<QueryFieldData> fieldData, string[] row, string columnName)
    {
        Dictionary<string, FormatValue> formats = new Dictionary<string, FormatValue>();

        //Выбираем все колонки с полей данных
        IEnumerable<string> allGeneralFields = this.DataConfigs.Values.SelectMany(s => s.Data).Select(s => s.Properties.Title);

        if (this.DataConfigAdditional?.ConditionalFormatViewModels != null)
        {

            foreach (ConditionalFormatViewModel rule in this.DataConfigAdditional.ConditionalFormatViewModels)
            {
                // Rules whose property key equals this fixed key take a numeric path: the cell is
                // stored as a number instead of being tested by ConditionalService.
                bool model3FieldIsNumber = string.Equals(rule.GraphConfigPropertyKey, "ef19685933165fc3de2b5141", StringComparison.Ordinal);

                foreach (TargetFieldRelatedConditionalFormatViewModel target in rule.TargetRelated)
                {
                    // A target applies when it is global and the column belongs to any configured
                    // data field, or when its ColumnAlias names this column exactly.
                    if (string.Equals(target.FieldKey, "global", StringComparison.Ordinal) && allGeneralFields.Contains(columnName)
                        ? true
                        : string.Equals(target.ColumnAlias, columnName, StringComparison.Ordinal))
                    {
                        // Once a property key has a format, later DataRelated entries and targets
                        // for that key are skipped, so the first entry that produces a format
                        // wins.
                        foreach (var dataRelated in target.DataRelated)
                        {
                            //for every rule in rules
                            if (!formats.ContainsKey(rule.GraphConfigPropertyKey))
                            {
                                foreach (var currentRule in dataRelated.Rules)
                                {
                                    int index = fieldData.FindIndex(x => string.Equals(x.ColumnName, currentRule.FormulaFieldKey, StringComparison.Ordinal));

                                    // On the numeric path only the first rule is used; a null cell
                                    // leaves the key without a format.
                                    if (model3FieldIsNumber)
                                    {
                                        if (row[index] == null)
                                        {

                                            break;
                                        }
                                        // ToString with the invariant culture always writes a dot
                                        // as the separator, whatever separator the input used.
                                        decimal val = ConvertToDecimal(row[index]).Value;

                                        formats.Add(rule.GraphConfigPropertyKey,
                                        new FormatValue
                                        {
                                            Key = currentRule.Key,
                                            Value = val.ToString(CultureInfo.InvariantCulture),
                                        }
                                        );
                                        break;
                                    }
                                    // For ordinary rules every rule whose formula cell passes
                                    // CheckRuleResult competes, and the lowest SortOrder wins.
                                    // Example: rules A (SortOrder 2) and B (SortOrder 1) both
                                    // pass; A is stored first, then B's 1 is below 2 and replaces
                                    // it.
                                    if (ConditionalService.CheckRuleResult(row[index]))
                                    {
                                        bool formatExist = formats.TryGetValue(rule.GraphConfigPropertyKey, out var existingFormat);
                                        // If no format is stored yet, the priority is
                                        // int.MaxValue, so any passing rule is accepted.
                                        int existingFormatPriority = dataRelated.Rules.FirstOrDefault(r => r.Key == existingFormat?.Key)?.SortOrder ?? int.MaxValue;

                                        if (!formatExist || currentRule.SortOrder < existingFormatPriority)
                                        {
                                            formats[rule.GraphConfigPropertyKey] = new FormatValue
                                            {
                                                Key = currentRule.Key,
                                                Value = row[index],
                                            };
                                        }
                                    }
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
    /// Tries to convert a string to a decimal value given a number decimal separator
    /// </summary>
    protected static decimal? ConvertToDecimal(string value)
    {
        // Dot is the default separator; a value containing a comma is parsed with a comma
        // separator instead, so "3.25" is read with the dot rule.
        NumberFormatInfo numberFormatInfo = new NumberFormatInfo()
        {
            NumberDecimalSeparator = "."
        };
        if (!String.IsNullOrEmpty(value) && value.Contains(',', StringComparison.Ordinal))
        {
            numberFormatInfo = new NumberFormatInfo()
            {
                NumberDecimalSeparator = ","  
            };
        }

        // The current culture plays no part; null, empty or unparsable text returns null instead
        // of throwing.
        bool isConverted = Decimal.TryParse(value, numberFormatInfo, out decimal useFromResult);
        if (!isConverted)
        {
            return null;
        }
        return useFromResult;
    }

    /// <summary>
    /// Replaces the values in the histogram's minimum and maximum columns.
    /// </summary>
    /// <param name="result">List with the query result for the histogram</param>

    protected void ReplaceHistogramMinMaxFieldsValue(Dictionary<string, GraphResultValue> minMaxValues, List<Dictionary<string, GraphResultValue>> result)
    {
        // Every row ends up with every key of minMaxValues. Existing entries have their Value
        // overwritten and keep their Format and hints; missing ones are added with only Value set.
        foreach (var valueKey in minMaxValues.Keys)
        {
            result.ForEach(row =>
            {
                if (row.TryGetValue(valueKey, out GraphResultValue value))
                {
                    value.Value = minMaxValues[valueKey].Value;
                    return;
                }
                //row contains a value from config that doesn't exist in result
                row[valueKey] = new GraphResultValue
                {
                    Value = minMaxValues[valueKey].Value
                };
                });
        }
    }

    /// <summary>
    /// Gets the minimum and maximum values for the histogram.
    /// </summary>
    /// <returns>The minimum and maximum values for the histogram</returns>
    protected virtual async Task<QueryResult> GetMinMaxValuesForHistogramQueryResultAsync()
    {
        // Collects the min and max field keys of each rule that has both, so only those fields are
        // queried.
        var validFieldKeys = new HashSet<string>();

        var avaibleConditionalFormatsFields = new List<ConditionalFormatViewModel>();

        // Reuses the Type of the "values" config, so DataConfigs must contain that key.
        var sourceFields = new DataConfig(DataConfigs["values"].Type, new List<DataConfigItem>());

        foreach (var cf in DataConfigAdditional.ConditionalFormatViewModels)
        {
            bool conditionalFormatIsValid = false;
            foreach (var target in cf.TargetRelated)
            {
                // Only the first rule of a target's first DataRelated entry is checked; a format
                // is kept if any of its targets has both keys.
                var rule = target.DataRelated?.FirstOrDefault()?.Rules?.FirstOrDefault();
                if (rule is not null && !rule.MaxFieldKey.IsNullOrEmptyString() && !rule.MinFieldKey.IsNullOrEmptyString())
                {
                    conditionalFormatIsValid = true;
                    validFieldKeys.Add(rule.MaxFieldKey);
                    validFieldKeys.Add(rule.MinFieldKey);
                }
            }
            if (conditionalFormatIsValid)
            {
                avaibleConditionalFormatsFields.Add(cf);
            }
        }
        // Source fields without Properties are skipped; those whose Title is a collected key
        // become the query's only data fields.
        sourceFields.Data.AddRange(
            DataConfigAdditional.ConditionalFormatSourceFields.Where(x => x.Properties is not null && validFieldKeys.Contains(x.Properties.Title)).ToList());

        Dictionary<string, DataConfig> dataConfig = new Dictionary<string, DataConfig> { { "values", sourceFields } };
        
        // A fresh DataConfigAdditional carries just the valid formats and their source fields, so
        // no other handler settings affect this query.
        DataConfigAdditional dataConfigAdditional = new()
        {
            ConditionalFormatViewModels = avaibleConditionalFormatsFields,
            ConditionalFormatSourceFields = sourceFields.Data
        };

        // Runs the base ExecuteQueryAsync with these reduced configs instead of the handler's own.
        var result = await ExecuteQueryAsync(dataConfig, dataConfigAdditional);
        return result;
    }
}

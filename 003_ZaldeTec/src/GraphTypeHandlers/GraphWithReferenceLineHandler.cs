/*
 * Abstract base for graph handlers whose result can carry reference lines.
 * `AddReferenceLinesAsync` walks the configured lines and, for each one, may evaluate a display
 * condition, a line value, a mark title and conditional formats. Each of these is resolved by
 * looking up a flat data config and running it as a one-measure query through
 * `ExecuteConfigAsync`, which reads the first cell of the result. `ExecuteConfigAsync` replaces
 * the handler's shared `DataConfigAdditional` property on every call, so subclasses should build
 * their main graph data before adding reference lines.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.Services;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers;
public abstract class GraphWithReferenceLineHandler : BaseGraphTypeHandler {
    protected GraphWithReferenceLineHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional? dataConfigAdditional,
        QueryResult queryResult) : base(dataConfigs, dataConfigAdditional,
        queryResult) {
    }
    protected GraphWithReferenceLineHandler() {
    }
    /// <summary>
    /// When the config or its list is null, `lines.ReferenceLines` is left as it was. `config`
    /// keeps pointing at the object passed in even after `ExecuteConfigAsync` replaces the
    /// property, so the loop runs over the original list.
    /// </summary>
    protected async Task AddReferenceLinesAsync(IReferenceLines lines, DataConfigAdditional? config, IDictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem> flatDataConfigs) {
        if (config?.ReferenceLineViewModels != null) {
            lines.ReferenceLines = await AddReferenceLinesAsync(config.ReferenceLineViewModels, flatDataConfigs);
        }
    }
    /// <summary>
    /// Only the rules of the first target and its first data entry are read. For each rule whose
    /// flat config exists and whose query result passes `CheckRuleResult`, the passing rule with
    /// the lowest `SortOrder` wins per `GraphConfigPropertyKey`. Example: rules A (SortOrder 2) and
    /// B (SortOrder 1) both pass; A is stored first, then B replaces it because 1 &lt; 2. On equal
    /// sort orders the first stored rule stays, since the comparison is strict.
    /// </summary>
    private async Task<Dictionary<string, FormatValue>> GetFormatsAsync(List<ConditionalFormatViewModel>? formats, IDictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem> flatDataConfigs) {
        Dictionary<string, FormatValue> result = new Dictionary<string, FormatValue>();
        if (formats == null || formats.Count == 0) return result;

        foreach (var format in formats) {
            var rule = format.TargetRelated?.FirstOrDefault()?.DataRelated?.FirstOrDefault()?.Rules;

            if (rule == null || rule.Count == 0) continue;

            foreach (var item in rule) {
                if (flatDataConfigs.TryGetValue(ConditionalService.GetFlatDataKeyWithoutPrefix(item.FormulaFieldKey), out var conditionalCondifg)) {
                    var conditionalResultFormat = await ExecuteConfigAsync(conditionalCondifg);
                 

                    if (ConditionalService.CheckRuleResult(conditionalResultFormat)) {

                        if (!result.TryGetValue(format.GraphConfigPropertyKey, out var existingFormat) ) {
                            
                            result[format.GraphConfigPropertyKey] = new FormatValue {
                                Key = item.Key,
                                Value = conditionalResultFormat
                            };
                        }
                        else {
                            // The stored key is looked up in the current rule list; if an earlier
                            // format with the same property key stored it, the lookup fails, the
                            // fallback is `Int32.MaxValue` and the new passing rule replaces it.
                            var existingSortOrder = rule.FirstOrDefault(ruleVM => ruleVM.Key.Equals(existingFormat.Key))?.SortOrder ?? Int32.MaxValue;

                            if (item.SortOrder < existingSortOrder) {
                                result[format.GraphConfigPropertyKey] = new FormatValue {
                                    Key = item.Key,
                                    Value = conditionalResultFormat
                                };
                            }
                        }
                    }
                }
            }

        }

        return result;
    }
    /// <summary>
    /// Produces one entry per line, keyed by `line.Key`; a repeated key overwrites the earlier
    /// entry.
    /// </summary>
    private async Task<Dictionary<string, ReferenceLineResponse>> AddReferenceLinesAsync(List<ReferenceLineViewModel> referenceLines, IDictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem> flatDataConfigs) {
        var result = new Dictionary<string, ReferenceLineResponse>();
        foreach (var line in referenceLines) {

            // The condition is evaluated only when a conditional display model exists and the flag
            // is explicitly true; otherwise the line is shown.
            bool checkCondition = line.ConditionalDisplayViewModel != null && line.IsConditionalDisplayEnabled == true;
            bool isDisplayLine = true;
            if (checkCondition) {
                string key = ConditionalService.GetFlatDataKeyWithoutPrefix(line.ConditionalDisplayViewModel.Source);
                // The indexer throws `KeyNotFoundException` when the source key has no flat
                // config.
                string executionFormat = await ExecuteConfigAsync(flatDataConfigs[key]);
                isDisplayLine = ConditionalService.CheckRuleResult(executionFormat);
            }

            if (isDisplayLine) {
                var lineConditionals = await GetFormatsAsync(line.Line.ConditionalFormatting, flatDataConfigs);
                var markConditionals = await GetFormatsAsync(line.Mark.ConditionalFormatting, flatDataConfigs);


                string lineValue = "";
                if (!string.IsNullOrEmpty(line.Line.Value)) {
                    // The "flat:" prefix is removed by ordinal replace, e.g. "flat:total" becomes
                    // "total".
                    var valueConfigKey = line.Line.Value.Replace("flat:", string.Empty, StringComparison.Ordinal);
                    lineValue = await ExecuteConfigAsync(flatDataConfigs[valueConfigKey]);
                }

                string markTitle = "";
                if (!string.IsNullOrEmpty(line.Mark.ConditionalTitle)) {
                    var configKey = line.Mark.ConditionalTitle.Replace("flat:", string.Empty, StringComparison.Ordinal);
                    markTitle = await ExecuteConfigAsync(flatDataConfigs[configKey]);
                }


                // `IsEnabledCondition` is true for every shown line. A null value from a null
                // config becomes an empty string, and an empty evaluated title falls back to the
                // static `Mark.Title`.
                result[line.Key] = new ReferenceLineResponse {
                    IsEnabledCondition = true,
                    Line = new ReferenceLineResponse.LinePart {
                        Value = lineValue ?? String.Empty,
                        ConditionalFormating = lineConditionals
                    },
                    Mark = new ReferenceLineResponse.MarkPart {
                        Title = String.IsNullOrEmpty(markTitle) ? line.Mark.Title : markTitle,
                        ConditionalFormating = markConditionals
                    },
                };
            }
            else {
                // Hidden lines still get an entry, with only `IsEnabledCondition` set to false.
                result[line.Key] = new ReferenceLineResponse {
                    IsEnabledCondition = false,
                };
            }
        }
        return result;
    }
    /// <summary>
    /// Returns null for a null config without running a query; otherwise returns the first cell of
    /// a query that uses the config as its only measure.
    /// </summary>
    private async Task<string> ExecuteConfigAsync(Core.SerializationTypes.DashboardItem.DataConfigItem config) {

        if (config == null) {
            return null;
        }
        // Rebuilds the shared property: filter groups come from the original groups, RLS filters
        // from the original RLS filters, data filters start empty and variable overrides carry
        // over. The `new List` copies keep the source lists apart from the new object.
        DataConfigAdditional = new DataConfigAdditional {
            DataFilterGroups = DataConfigAdditional?.OriginalDataFilterGroups != null ? new List<DataFilterGroup>(DataConfigAdditional?.OriginalDataFilterGroups) : new List<DataFilterGroup>(),
            RlsFilters = DataConfigAdditional?.OriginalRlsFilters != null ? new List<DataFilterGroup>(DataConfigAdditional?.OriginalRlsFilters) : new List<DataFilterGroup>(),
            DataFilters = new List<List<Core.SerializationTypes.DashboardItem.DataConfigItem>>(),
            OriginalDataFilterGroups = DataConfigAdditional?.OriginalDataFilterGroups != null ? new List<DataFilterGroup>(DataConfigAdditional?.OriginalDataFilterGroups) : new List<DataFilterGroup>(),
            VariableOverrides = DataConfigAdditional?.VariableOverrides 
        };
        // Runs after the rebuild so that filter removal applies to the new object for this query.
        await DataConfigService.RemoveAllInapplicableFiltersAsync(DataConfigs, DataConfigAdditional, ApplicationId);

        var qResult = await ExecuteQueryAsync(new() {
            { "values", new DataConfig(GraphDataConfigSchemaType.measures, new() {
                config
            })}
        }, DataConfigAdditional);

        // Reads row 0, column 0; the query result must contain at least one row with one value.
        return qResult.QueryData.QueryResult[0][0];
    }
}

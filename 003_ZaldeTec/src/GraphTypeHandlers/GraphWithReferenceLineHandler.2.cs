/*
 * Builds the reference-line part of graph results for handlers that derive from this class. The
 * protected AddReferenceLinesAsync reads ReferenceLineViewModels from the config it is given and
 * passes them to the private overload. That overload works out each line's display condition,
 * value, mark title and conditional formats by running single-measure queries through
 * ExecuteConfigAsync. GetFormatsAsync uses the same query path to choose, for each graph property,
 * the passing rule with the lowest SortOrder. Each query first replaces the handler's
 * DataConfigAdditional with a copy rebuilt from the original filter groups, so evaluating a line
 * changes that property as a side effect.
 */
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZaldeTec.SerializationTypes.QueryResult.Building;
using System.Linq;
using ZaldeTec.SerializationTypes.Query.Building;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.SerializationTypes.BusinessLogic.Generation;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Services;
using DataConfigAdditional = ZaldeTec.SerializationTypes.DashboardItem.DataConfigAdditional;

namespace ZaldeTec.GraphTypeHandlers;

/// <summary>
/// Base for handlers whose result objects implement IReferenceLines; the bar and box-plot handlers
/// call AddReferenceLinesAsync after they have built their own data.
/// </summary>
public abstract class GraphWithReferenceLineHandler : BaseGraphTypeHandler
{
    protected GraphWithReferenceLineHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult)
        : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    protected GraphWithReferenceLineHandler()
    {
    }

    protected async Task AddReferenceLinesAsync(
        IReferenceLines lines,
        DataConfigAdditional config,
        IDictionary<string, DataConfigItem> flatDataConfigs)
    {
        // When config or its view models are null, nothing is assigned, so lines.ReferenceLines
        // keeps its earlier value.
        if (config?.ReferenceLineViewModels != null)
        {
            lines.ReferenceLines = await AddReferenceLinesAsync(
            config.ReferenceLineViewModels,
            flatDataConfigs);
        }
    }

    /// <summary>
    /// Returns a map from GraphConfigPropertyKey to the winning rule's key and its computed value;
    /// an empty map results from null or empty input.
    /// </summary>
    private async Task<Dictionary<string, FormatValue>> GetFormatsAsync(List<ConditionalFormatViewModel> formats, IDictionary<string, DataConfigItem> flatDataConfigs)
    {
        Dictionary<string, FormatValue> result = new();
        if (formats is not { Count: > 0 })
            return result;

        foreach (ConditionalFormatViewModel format in formats)
        {
            // Only the rules under the first TargetRelated entry's first DataRelated entry are
            // looked at; later entries are ignored.
            List<ConditionalFormatRuleViewModel>? rules = format.TargetRelated?
                .FirstOrDefault()?.DataRelated?.FirstOrDefault()?.Rules;
            if (rules is not { Count: > 0 })
                continue;

            FormatValue? existingFormat = null;
            foreach (ConditionalFormatRuleViewModel rule in rules)
            {

                string flatKey = ConditionalService.GetFlatDataKeyWithoutPrefix(rule.FormulaFieldKey);

                // A rule whose field is absent from the flat configs is skipped without error,
                // unlike the direct indexing used for reference lines.
                if (!flatDataConfigs.TryGetValue(flatKey, out DataConfigItem? conditionDataConfigItem))
                    continue;

                string refL = await ExecuteConfigAsync(conditionDataConfigItem);
                // The rule's field is queried, and the rule counts only when CheckRuleResult
                // accepts that value.
                if (ConditionalService.CheckRuleResult(refL))
                {
                    if (!result.TryGetValue(format.GraphConfigPropertyKey, out existingFormat))
                    {
                        result[format.GraphConfigPropertyKey] = new FormatValue
                        {
                            Key = rule.Key,
                            Value = refL
                        };
                    }
                    else
                    {
                        // Looks up the stored rule's SortOrder in this format's own rules; if it
                        // is not found there (for example, stored by an earlier format with the
                        // same property key), int.MaxValue lets the new rule win. Example: rules A
                        // (SortOrder 2) and B (SortOrder 1) both pass, so A is stored first and B
                        // then replaces it because 1 < 2; with equal orders the earlier rule
                        // stays.
                        var existingKey = rules.FirstOrDefault(ruleVM => ruleVM.Key.Equals(existingFormat.Key))?.SortOrder ?? int.MaxValue;
                        if (rule.SortOrder < existingKey)
                        {
                            result[format.GraphConfigPropertyKey] = new FormatValue 
                            { 
                                Key = rule.Key, 
                                Value = refL
                            };
                        }
                    }
                }
            }
        }

        return result;
    }



    /// <summary>
    /// Callers must not pass null referenceLines, because they are enumerated directly; the public
    /// overload checks for this first.
    /// </summary>
    private async Task<Dictionary<string, ReferenceLineResponse>> AddReferenceLinesAsync(
        List<ReferenceLineViewModel>? referenceLines,
        IDictionary<string, DataConfigItem> flatDataConfigs)
    {
        Dictionary<string, ReferenceLineResponse> result = new();

        foreach (ReferenceLineViewModel line in referenceLines)
        {
            // Conditional display applies only when a view model is present and the flag is
            // explicitly true.
            bool isConditionDisplayEnabled = line.ConditionalDisplayViewModel != null && line.IsConditionalDisplayEnabled is true;
            // This starts as true, so a line is shown unless an active display condition evaluates
            // false.
            bool isConditionalEnabled = !isConditionDisplayEnabled || true;
            if (isConditionDisplayEnabled)
            {
                // The condition's Source must name a key that exists in flatDataConfigs, because
                // the indexer throws when the key is missing.
                string flatKey = ConditionalService.GetFlatDataKeyWithoutPrefix(line.ConditionalDisplayViewModel!.Source!);
                isConditionalEnabled = ConditionalService.CheckRuleResult(await ExecuteConfigAsync(flatDataConfigs[flatKey]));
            }

            if (isConditionalEnabled)
            {

                Dictionary<string, FormatValue> lineConditionals = await GetFormatsAsync(line.Line.ConditionalFormatting, flatDataConfigs);
                Dictionary<string, FormatValue> markConditionals = await GetFormatsAsync(line.Mark.ConditionalFormatting, flatDataConfigs);
                // An empty value or an empty ConditionalTitle means no query is run for that part.
                string calculatedLineValue = "";
                if (!string.IsNullOrEmpty(line.Line.Value))
                {
                    // The line value holds a flat-config reference with a "flat:" prefix; only an
                    // exact ordinal match of that prefix is removed.
                    string lineFlatKey = line.Line.Value.Replace("flat:", string.Empty, StringComparison.Ordinal);
                    calculatedLineValue = await ExecuteConfigAsync(flatDataConfigs[lineFlatKey]);
                }

                string conditionalTitle = "";
                if (!string.IsNullOrEmpty(line.Mark.ConditionalTitle))
                {
                    string markFlatKey = line.Mark.ConditionalTitle.Replace("flat:", string.Empty, StringComparison.Ordinal);
                    conditionalTitle = await ExecuteConfigAsync(flatDataConfigs[markFlatKey]);
                }

                // Results are keyed by line.Key, so a later line with a duplicate key overwrites
                // an earlier one.
                result[line.Key] = new ReferenceLineResponse
                {
                    IsEnabledCondition = true,
                    Line = new ReferenceLineResponse.LinePart()
                    {
                        Value = calculatedLineValue ?? string.Empty,
                        ConditionalFormating = lineConditionals
                    },
                    Mark = new ReferenceLineResponse.MarkPart
                    {
                        Title = string.IsNullOrEmpty(conditionalTitle) ? line.Mark.Title : conditionalTitle,
                        ConditionalFormating = markConditionals
                    },
                };
            }
            else
            {
                // Hidden lines still appear in the result, with only the disabled flag set.
                result[line.Key] = new ReferenceLineResponse { IsEnabledCondition = false };
            }
        }

        return result;
    }

    /// <summary>
    /// Runs one measure as its own query and returns the first cell of the first row, or null when
    /// no config is given.
    /// </summary>
    private async Task<string?> ExecuteConfigAsync(DataConfigItem? config)
    {
        if (config is null)
            return null;
        // The handler's DataConfigAdditional is replaced with a copy whose filter groups and RLS
        // filters come from the originals and whose DataFilters are empty. This means each
        // evaluation starts from the original filters, whatever an earlier call removed.
        DataConfigAdditional = new DataConfigAdditional()
        {
            DataFilterGroups = DataConfigAdditional?.OriginalDataFilterGroups != null 
                ? new List<DataFilterGroup>(DataConfigAdditional?.OriginalDataFilterGroups) 
                : new List<DataFilterGroup>(),
            RlsFilters = DataConfigAdditional?.OriginalRlsFilters != null 
                ? new List<DataFilterGroup>(DataConfigAdditional?.OriginalRlsFilters) 
                : new List<DataFilterGroup>(),
            DataFilters = new List<List<DataConfigItem>>(),
            OriginalDataFilterGroups = DataConfigAdditional?.OriginalDataFilterGroups != null 
                ? new List<DataFilterGroup>(DataConfigAdditional?.OriginalDataFilterGroups) 
                : new List<DataFilterGroup>(),
            VariableOverrides = DataConfigAdditional?.VariableOverrides
        };
        // Filters that do not apply to the current DataConfigs are removed from the fresh copy
        // before the query runs.
        DataConfigService.RemoveAllInapplicableFilters(DataConfigs, DataConfigAdditional, ApplicationId);
        // The query has a single "values" measures entry containing only this config, so [0][0] is
        // that measure's value.
        return (await ExecuteQueryAsync(
            new Dictionary<string, DataConfig>()
            {
                {
                    "values", new DataConfig(
                        GraphDataConfigSchemaType.measures,
                        new List<DataConfigItem>()
                        {
                            config
                        })
                }
            },
            DataConfigAdditional,
            null
            )).QueryData.QueryResult[0][0];
    }
}

/*
 * Holds the optional extra settings of a dashboard item create request in one immutable record
 * that System.Text.Json reads and writes under the given JSON names. Every property is nullable
 * and init-only. All but one are skipped on write when null, so a payload lists only the settings
 * that were set. Two list properties go through custom converters instead of the default ones.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateDataConfigAdditional
{
    /// <summary>
    /// Each inner list is one group of filter items, and the outer list may be empty or absent.
    /// </summary>
    [JsonPropertyName("data_filters")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<List<ExternalAdminDashboardItemCreateDataConfigItem>>? DataFilters { get; init; }

    [JsonPropertyName("applied_drill")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalAdminDashboardItemCreateDataConfigItem>? AppliedDrill { get; init; }

    [JsonPropertyName("data_sort")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalAdminDashboardItemCreateDataConfigItem>? DataSort { get; init; }

    [JsonPropertyName("card_sort")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalAdminDashboardItemCreateDataConfigItem>? CardSort { get; init; }
    
    /// <summary>
    /// The JSON key conditionalFormatObsolete binds to this property, not conditionalFormat.
    /// Renaming the property leaves the wire name unchanged, because the attribute sets it.
    /// </summary>
    [JsonPropertyName("conditionalFormatObsolete")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalAdminDashboardItemCreateConditionalFormat>? ConditionalFormat { get; init; }
    
    /// <summary>
    /// Holds the conditionalFormat key, which the custom converter parses. It has no
    /// WhenWritingNull rule, so the serializer options in use decide whether a null is written.
    /// </summary>
    [JsonPropertyName("conditionalFormat")]
    [JsonConverter(typeof(ExternalAdminDashboardItemCreateConditionalFormatConverter))]
    public List<ExternalAdminDashboardItemCreateConditionalFormatViewModel>? ConditionalFormatViewModels { get; init; }

    /// <summary>
    /// The values reuse the data-config record, so each entry's Data list reads back as an empty
    /// list rather than null when it is missing or null.
    /// </summary>
    [JsonPropertyName("exploration")]  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ExternalAdminDashboardItemCreateDataConfig>? Exploration { get; init; }
    
    [JsonPropertyName("exploration_configs")]  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateExploration? ExplorationConfigs { get; init; }

    [JsonPropertyName("uploads")]  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Uploads { get; init; }

    [JsonPropertyName("data_top")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateDataConfigItem? DataTop { get; init; }

    [JsonPropertyName("pivot_table")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreatePivotTableConfigs? PivotTable { get; init; }

    /// <summary>
    /// The _old key maps to IsEnabledCondition and the plain key maps to IsEnabledConditionNew, and
    /// the two have different types. A payload may carry either one or both.
    /// </summary>
    [JsonPropertyName("is_enabled_condition_old")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateDataConfigItem? IsEnabledCondition { get; init; }

    [JsonPropertyName("is_enabled_condition")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateConditionalFormat? IsEnabledConditionNew { get; init; }

    [JsonPropertyName("conditionalDisplay")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateConditionalDisplay? ConditionalDisplayViewModel { get; init; }

    [JsonPropertyName("custom_hints")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalAdminDashboardItemCreateDataConfigItem>? CustomHints { get; init; }

    [JsonPropertyName("extra_hints")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateExtraHint? ExtraHints { get; init; }

    [JsonPropertyName("variableOverrides")]  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalAdminDashboardItemCreateVariableOverride>? VariableOverrides { get; init; }

    [JsonPropertyName("geoLayers")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalAdminDashboardItemCreateGeoLayer>? GeoLayers { get; init; }

    /// <summary>
    /// Holds sort items as a keyed lookup, alongside the list-shaped DataSort under data_sort.
    /// </summary>
    [JsonPropertyName("flatDataSort")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ExternalAdminDashboardItemCreateDataConfigItem>? FlatDataSort { get; init; }

    [JsonPropertyName("custom_values_config")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ExternalAdminDashboardItemCreateCustomTypeProperties>? CustomValuesConfig { get; init; }

    /// <summary>
    /// Reference lines use their own converter on read and write. A null list is still dropped on
    /// write by the ignore rule.
    /// </summary>
    [JsonPropertyName("referenceLines")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(ExternalAdminDashboardItemCreateReferenceLineConverter))]
    public List<ExternalAdminDashboardItemCreateReferenceLine>? ReferenceLineViewModels { get; init; }

    /// <summary>
    /// String keys map to ExternalTotalsMode values. No converter is given here, so the serializer
    /// options set the enum's JSON form, unlike Type in the data-config record.
    /// </summary>
    [JsonPropertyName("totalsMode")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ExternalTotalsMode>? TotalsMode { get; init; }
}

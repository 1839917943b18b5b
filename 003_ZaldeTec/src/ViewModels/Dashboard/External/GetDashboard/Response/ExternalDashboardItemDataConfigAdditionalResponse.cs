/*
 * Describes the optional extra configuration sections of a dashboard item in the external
 * get-dashboard response. Every property is marked to be omitted when null, so the serialized
 * object carries only the sections that were set, while empty collections are still written. JSON
 * keys come from the attributes and mix snake_case and camelCase as given, so renaming a C#
 * property does not change the wire format. Custom values link to the custom type properties
 * record by string key. Two lists, conditional formats and reference lines, take their JSON shape
 * from dedicated converter types rather than default list handling.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

/// <summary>
/// Every property is required yet nullable, so each object initializer that builds this record must
/// assign all eighteen members, using null for an absent section. Adding a property here stops
/// every construction site from compiling until it is set. DataFilters is a list of lists, so
/// filters nest two levels deep as JSON arrays.
/// </summary>
public sealed record ExternalDashboardItemDataConfigAdditionalResponse
{
    /// <summary>
    /// Data filters
    /// </summary>
    [JsonPropertyName("data_filters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required List<List<ExternalDashboardItemDataFilterResponse>>? DataFilters { get; init; }

    /// <summary>
    /// Data sort
    /// </summary>
    [JsonPropertyName("data_sort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required List<ExternalDashboardItemSortResponse>? DataSortList { get; init; }

    /// <summary>
    /// Conditional display
    /// </summary>
    [JsonPropertyName("conditionalDisplay")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required ExternalDashboardItemConditionalDisplayResponse? ConditionalDisplayViewModel { get; init; }

    /// <summary>
    /// Variable overrides
    /// </summary>
    [JsonPropertyName("variableOverrides")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required List<ExternalDashboardItemVariableOverrideResponse>? VariableOverrides { get; init; }

    /// <summary>
    /// Pivot table configs view model
    /// </summary>
    [JsonPropertyName("pivot_table")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required ExternalDashboardItemPivotTableConfigsResponse? PivotTable { get; init; }

    /// <summary>
    /// Geo layers
    /// </summary>
    [JsonPropertyName("geoLayers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required List<ExternalDashboardItemGeoLayerResponse>? GeoLayers { get; init; }

    /// <summary>
    /// Extra hints
    /// </summary>
    [JsonPropertyName("extra_hints")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required ExternalDashboardItemExtraHintsResponse? TypedExtraHints { get; init; }

    /// <summary>
    /// Exploration configs
    /// </summary>
    [JsonPropertyName("exploration_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required ExternalDashboardItemTypedExplorationResponse? TypedExplorationConfigs { get; init; }

    /// <summary>
    /// Data top
    /// </summary>
    [JsonPropertyName("data_top")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required ExternalDashboardItemDataTopResponse? DataTop { get; init; }

    /// <summary>
    /// Conditional format
    /// </summary>
    [JsonPropertyName("conditionalFormat")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(ExternalDashboardItemConditionalFormatResponseConverter))]
    public required List<ExternalDashboardItemConditionalFormatViewModelResponse>? ConditionalFormatViewModels { get; init; }

    /// <summary>
    /// Reference lines
    /// </summary>
    [JsonPropertyName("referenceLines")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(ExternalDashboardItemReferenceLineResponseConverter))]
    public required List<ExternalDashboardItemReferenceLineResponse>? ReferenceLineViewModels { get; init; }

    /// <summary>
    /// Card sort
    /// </summary>
    [JsonPropertyName("card_sort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required List<ExternalDashboardItemSortResponse>? CardSort { get; init; }

    /// <summary>
    /// Applied drills
    /// </summary>
    [JsonPropertyName("applied_drill")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required List<ExternalDashboardItemAppliedDrillResponse>? AppliedDrill { get; init; }

    /// <summary>
    /// Totals mode
    /// </summary>
    [JsonPropertyName("totalsMode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required Dictionary<string, ExternalTotalsMode>? TotalsMode { get; init; }

    /// <summary>
    /// Variable controls
    /// </summary>
    [JsonPropertyName("variableControl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required ExternalDashboardItemVariableControlResponse? VariableControls { get; init; }

    /// <summary>
    /// Upload entries are plain strings. A null list drops the uploads key, but an empty list is
    /// still written as an empty array because only null is skipped.
    /// </summary>
    [JsonPropertyName("uploads")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required List<string>? Uploads { get; init; }

    /// <summary>
    /// Dictionary of Custom Values
    /// </summary>
    [JsonPropertyName("custom_values_config")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required Dictionary<string, ExternalDashboardItemCustomTypePropertiesResponse>? CustomValuesConfig { get; init; }

    /// <summary>
    /// Each string key maps to one sort entry of the same type used by data_sort and card_sort. An
    /// empty dictionary is written as an empty JSON object rather than omitted.
    /// </summary>
    [JsonPropertyName("flatDataSort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required Dictionary<string, ExternalDashboardItemSortResponse>? FlatDataSort { get; init; }
}

/*
 * Holds the optional extra settings of a dashboard data config in an external PUT request, as an
 * immutable record bound to JSON through System.Text.Json attributes. Every property is init-only,
 * starts as null and carries WhenWritingNull, so a setting left unset is dropped from serialized
 * output instead of being written as null. Two lists go through custom converters.
 */
using ZaldeTec.Core.Enums.External;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    /// <summary>
    /// Records compare by value, but the generated equality compares these list and dictionary
    /// properties by reference, so two requests holding equal but separately built lists are not
    /// equal.
    /// </summary>
    public sealed record ExternalDashboardChangeDataConfigAdditionalRequest
    {
        /// <summary>
        /// A list of lists, with each inner list forming one group of filters. An empty outer list
        /// still serializes as [] because only null is skipped.
        /// </summary>
        [JsonPropertyName("data_filters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<List<ExternalDashboardChangeDataFilterRequest>> DataFilters { get; init; } = null;

        [JsonPropertyName("data_sort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ExternalDashboardChangeSortRequest> DataSortList { get; init; } = null;

        /// <summary>
        /// The JSON names mix snake_case and camelCase, so every property sets its name explicitly
        /// with JsonPropertyName.
        /// </summary>
        [JsonPropertyName("conditionalDisplay")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangeConditionalDisplayRequest ConditionalDisplayViewModel { get; init; } = null;

        [JsonPropertyName("variableOverrides")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ExternalDashboardChangeVariableOverrideRequest> VariableOverrides { get; init; } = null;

        [JsonPropertyName("pivot_table")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangePivotTableConfigsRequest PivotTable { get; init; } = null;

        [JsonPropertyName("geoLayers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ExternalDashboardChangeGeoLayerRequest> GeoLayers { get; init; } = null;

        [JsonPropertyName("extra_hints")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangeExtraHintsRequest TypedExtraHints { get; init; } = null;

        [JsonPropertyName("exploration_configs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangeTypedExplorationRequest TypedExplorationConfigs { get; init; } = null;

        [JsonPropertyName("data_top")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangeDataTopRequest DataTop { get; init; } = null;

        /// <summary>
        /// Here and on referenceLines, a custom converter handles the list instead of the default
        /// serializer. A null list is still omitted on write.
        /// </summary>
        [JsonPropertyName("conditionalFormat")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(ExternalDashboardChangeConditionalFormatRequestConverter))]
        public List<ExternalDashboardChangeConditionalFormatViewModelRequest> ConditionalFormatViewModels { get; init; } = null;

        [JsonPropertyName("referenceLines")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(ExternalDashboardChangeReferenceLineRequestConverter))]
        public List<ExternalDashboardChangeReferenceLineRequest> ReferenceLineViewModels { get; init; } = null;

        /// <summary>
        /// Uses the same sort request type as data_sort and flatDataSort. flatDataSort keys its
        /// entries by string instead of listing them.
        /// </summary>
        [JsonPropertyName("card_sort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ExternalDashboardChangeSortRequest> CardSort { get; init; } = null;

        [JsonPropertyName("applied_drill")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ExternalDashboardChangeAppliedDrillRequest> AppliedDrill { get; init; } = null;

        /// <summary>
        /// No JsonStringEnumConverter is attached here, unlike Type on the data-config request, so
        /// how these enum values are read depends on the serializer options in use.
        /// </summary>
        [JsonPropertyName("totalsMode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, ExternalTotalsMode> TotalsMode { get; init; } = null;

        [JsonPropertyName("variableControl")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangeVariableControlRequest VariableControls { get; init; } = null;

        [JsonPropertyName("uploads")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> Uploads { get; init; } = null;

        [JsonPropertyName("custom_values_config")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, ExternalDashboardChangeCustomTypePropertiesRequest> CustomValuesConfig { get; init; } = null;

        [JsonPropertyName("flatDataSort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, ExternalDashboardChangeSortRequest> FlatDataSort { get; init; } = null;
    }
}

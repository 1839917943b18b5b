/*
 * A sort entry for a measure formula: it keeps every inherited measure-formula property, adds a
 * sort type and a value type, and fills the sort-properties interface slot.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public record ExternalDashboardItemSortMeasureFormulaPropertiesResponse
    : ExternalDashboardItemMeasureFormulaPropertiesResponse, IExternalDashboardItemSortPropertiesResponse
{
    /// <summary>
    /// Serialized under "sort" through a custom enum converter, not the standard string-enum
    /// converter used for "type".
    /// </summary>
    [JsonPropertyName("sort")]
    [JsonConverter(typeof(ExternalDashboardItemUpperCaseEnumResponseConverter<ExternalConfigSortType>))]
    public required ExternalConfigSortType SortType { get; init; }

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalTypePropertiesValue Type { get; init; }
}

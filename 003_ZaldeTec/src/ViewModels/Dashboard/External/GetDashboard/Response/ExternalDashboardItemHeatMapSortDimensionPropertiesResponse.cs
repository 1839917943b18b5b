/*
 * Heat-map form of the sort-dimension properties that adds the axis the sort applies to.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemHeatMapSortDimensionPropertiesResponse :
    ExternalDashboardItemSortDimensionPropertiesResponse
{
    /// <summary>
    /// Read and written under the JSON key "axis" as the enum member's name rather than its number,
    /// through JsonStringEnumConverter.
    /// </summary>
    [JsonPropertyName("axis")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalSortAxis ApplyForAxis { get; init; }
}

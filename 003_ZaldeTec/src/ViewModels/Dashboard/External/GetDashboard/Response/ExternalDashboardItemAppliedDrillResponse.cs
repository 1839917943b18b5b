/*
 * Immutable record for a drill applied to a dashboard item, pairing a type with dimension
 * properties.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemAppliedDrillResponse
{
    /// <summary>
    /// JsonStringEnumConverter reads and writes the enum member's name rather than its number.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypePropertiesValue Type { get; init; }

    [JsonPropertyName("properties")]
    public ExternalDashboardItemDimensionPropertiesResponse Properties { get; init; }
}

/*
 * Pairs a type name with field properties read by a custom converter, so "type" and "properties"
 * are both required in the body.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeTypePropertiesRequest
{
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalTypePropertiesValue Type { get; init; }

    /// <summary>
    /// The declared type is concrete, yet the converter still decides how the "properties" object
    /// is read.
    /// </summary>
    [JsonPropertyName("properties")]
    [JsonConverter(
        typeof(ExternalDashboardChangeFieldPropertiesRequestConverter)
    )]
    public required ExternalDashboardChangeFieldPropertiesRequest Properties { get; init; }
}

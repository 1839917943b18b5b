/*
 * Pairs a custom value's kind, which is written to JSON as the enum member name rather than a
 * number, with its formula properties object.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

public sealed record ExternalDashboardItemCustomTypePropertiesResponse
{
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalTypePropertiesValue Type { get; init; }

    [JsonPropertyName("properties")]
    public required ExternalDashboardItemCustomValueFormulaPropertiesResponse Properties { get; init; }
}

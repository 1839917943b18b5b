/*
 * Pairs a custom value type with its formula properties, both under lowercase JSON names.
 */
using ZaldeTec.Core.Enums.External;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeCustomTypePropertiesRequest
{
    /// <summary>
    /// The converter writes the enum by name rather than number, and reads names back.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypePropertiesValue Type { get; init; }

    [JsonPropertyName("properties")]
    public ExternalDashboardChangeCustomValueFormulaPropertiesRequest Properties { get; init; } = null!;
}

/*
 * Request entry overriding one variable, read from JSON keys "id" and "value"; JsonIgnore excludes
 * Title from serialization despite its name attribute.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeVariableOverrideRequest
{
    [JsonPropertyName("id")]
    public int ExpressionId { get; init; }

    [JsonPropertyName("value")]
    public string Value { get; init; }

    [JsonIgnore]
    [JsonPropertyName("title")]
    public string Title { get; init; }
}

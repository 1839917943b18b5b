/*
 * The C# property Source maps to the JSON key "formula" in this conditional display record.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemConditionalDisplayResponse
{
    [JsonPropertyName("formula")]
    public string Source { get; init; }
}

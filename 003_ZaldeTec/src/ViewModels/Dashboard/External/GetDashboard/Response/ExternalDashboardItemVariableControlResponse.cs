/*
 * Identifies a variable control. Only the nullable Id is serialized, and the required Name stays
 * out of JSON.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemVariableControlResponse
{
    [JsonPropertyName("id")]
    public int? Id { get; init; }

    [JsonIgnore]
    public required string Name { get; init; }
}

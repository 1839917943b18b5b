/*
 * Identifies a variable control by a nullable id.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeVariableControlRequest
{
    /// <summary>
    /// Required but nullable: "id" must be present, yet may be null.
    /// </summary>
    [JsonPropertyName("id")]
    public required int? Id { get; init; }

    [JsonIgnore]
    public required string? Name { get; init; }
}

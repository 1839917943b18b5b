/*
 * One settings action for a dashboard item: an id string and a type string under lowercase JSON
 * keys.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemSettingActionResponse
{
    [JsonPropertyName("id")] public string Id { get; init; } = default!;

    [JsonPropertyName("type")] public string Type { get; init; } = default!;
}

/*
 * Holds a dashboard item's settings actions as one list read from the JSON key "action".
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemSettingActionsResponse
{
    [JsonPropertyName("action")] public List<ExternalDashboardItemSettingActionResponse> Action { get; init; } = default!;
}

/*
 * Carries the JSON body that pairs a target dashboard id with the single item to create in it.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DashboardItemCreateRequest
{
    [JsonPropertyName("dashboardId")]
    public int DashboardId { get; set; }

    [JsonPropertyName("dashboardItem")]
    public DashboardItemViewModelOld DashboardItem { get; set; }
}

/*
 * Request body that pairs one dashboard id with the item to create, bound from camelCase JSON
 * names.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DashboardItemCreateRequest
{
    [JsonPropertyName("dashboardId")]
    public int DashboardId{ get; set; }

    [JsonPropertyName("dashboardItem")]
    public DashboardItemViewModelOld DashboardItem{ get; set; } = null!;
}

/*
 * Typed counterpart of the older input shape: it adds the item's own id, its dashboard id, chart
 * type and view options to the typed base fields, under snake_case names.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public record DashboardItemInputViewModelTyped : DashboardItemBaseViewModelTyped
{
    [JsonPropertyName("id")]
    public int Id{ get; set; }

    [JsonPropertyName("dashboard_id")]
    public int DashboardId{ get; set; }

    [JsonPropertyName("graph_type_id")]
    public GraphType GraphType{ get; set; }

    [JsonPropertyName("options")]
    public DashboardItemViewOptionsViewModel ViewOptions{ get; set; }
}

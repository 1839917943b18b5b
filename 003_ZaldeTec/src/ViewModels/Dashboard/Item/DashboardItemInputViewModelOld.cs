/*
 * Input shape for an older dashboard item: it adds the owning dashboard id, chart type, view
 * options and a key to the shared base fields, read from snake_case JSON names.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Dashboard.Item
{
    public sealed record DashboardItemInputViewModelOld : DashboardItemBaseViewModelOld
    {
        [JsonPropertyName("dashboard_id")]
        public int DashboardId{ get; set; }

        [JsonPropertyName("graph_type_id")]
        public GraphType GraphType{ get; set; }

        [JsonPropertyName("options")]
        public DashboardItemViewOptionsViewModel ViewOptions{ get; set; }

        [JsonPropertyName("key")]
        public string Key { get; set; } = null!;
    }
}

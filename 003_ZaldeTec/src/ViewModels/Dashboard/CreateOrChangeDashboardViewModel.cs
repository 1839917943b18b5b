using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.Element;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ViewModels.Dashboard;

/// <summary>
/// Request to create or change a dashboard with its items. Keys mix snake_case and camelCase, as
/// the clients send them.
/// </summary>
public sealed class CreateOrChangeDashboardViewModel
{
    /// <summary>
    /// External id of the application.
    /// </summary>
    [JsonPropertyName("application_id")]
    public Guid ApplicationId { get; set; }

    [JsonPropertyName("selectedThemeId")]
    public int? SelectedThemeId { get; set; }

    /// <summary>
    /// Chart settings of the application.
    /// </summary>
    [JsonPropertyName("application_flat_graph_configs")]
    public JsonDocument? ApplicationFlatGraphConfig { get; set; }

    [JsonPropertyName("dashboard")]
    public DashboardElementViewModel? Element { get; set; }

    [JsonPropertyName("items")]
    public DashboardItemViewModelTyped[]? Items { get; set; }
}

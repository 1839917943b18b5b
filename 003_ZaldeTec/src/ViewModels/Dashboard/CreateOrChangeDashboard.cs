/*
 * Holds the JSON body for creating or changing a dashboard; explicit property names map mixed
 * snake_case and camelCase keys, and chart configurations stay an unparsed JsonDocument.
 */
using ZaldeTec.ViewModels.Dashboard.Element;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard;

public sealed class CreateOrChangeDashboard
{
    [JsonPropertyName("application_id")]
    public int ApplicationId { get; set; }

    /// <summary>
    /// Nullable, so an absent or null key stays null instead of becoming zero.
    /// </summary>
    [JsonPropertyName("selectedThemeId")]
    public int? SelectedThemeId { get; set; }

    /// <summary>
    /// blob chart configurations
    /// </summary>
    [JsonPropertyName("application_flat_graph_configs")]
    public JsonDocument ApplicationFlatGraphConfig { get; set; } = null!;

    [JsonPropertyName("dashboard")]
    public DashboardElementViewModel Element { get; set; } = null!;

    [JsonPropertyName("items")]
    public DashboardItemViewModel[] Items { get; set; } = null!;
}

using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

/// <summary>
/// Dashboard item as sent with a whole dashboard (<see cref="CreateOrChangeDashboard.Items"/>): the
/// old-style configs together with the item's place on the dashboard grid.
/// </summary>
public sealed record DashboardItemViewModel : DashboardItemBaseViewModelOld
{
    [JsonPropertyName("graph_type_id")]
    public int GraphTypeId { get; set; }

    /// <summary>
    /// Key of the parent filter item; empty for a top-level item.
    /// </summary>
    [JsonPropertyName("parentKey")]
    public string? ParentKey { get; set; }

    /// <summary>
    /// Key by which child items name this item as their parent.
    /// </summary>
    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    /// <summary>
    /// Width on the grid; 0 is rejected when the item is created.
    /// </summary>
    [JsonPropertyName("width")]
    public int Width { get; set; }

    /// <summary>
    /// Height on the grid; 0 is rejected when the item is created.
    /// </summary>
    [JsonPropertyName("height")]
    public int Height { get; set; }
}

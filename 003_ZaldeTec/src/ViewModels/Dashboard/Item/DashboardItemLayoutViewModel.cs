/*
 * Describes where a dashboard item sits on the grid: an x/y position, its width and height, and a
 * stacking order in ZIndex.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;


public sealed class DashboardItemLayoutViewModel
{
    /// <summary>
    /// Id and DashboardItemId have no JsonPropertyName, so the serializer's naming policy decides
    /// their JSON keys.
    /// </summary>
    public int Id { get; set; }

    public int DashboardItemId { get; set; }

    [JsonPropertyName("position")]
    public DashboardItemLayoutPositionViewModel Position { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    [JsonPropertyName("zIndex")]
    public int ZIndex { get; set; }
}

public sealed class DashboardItemLayoutPositionViewModel
{
    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }
}

/*
 * Carries one dashboard item's new placement in a layout change: its position, width, height and
 * stacking order, along with two integer identifiers.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeLayoutRequest
{
    /// <summary>
    /// Id and DashboardItemId have no JSON name attribute, so the serializer options decide their
    /// JSON names.
    /// </summary>
    public int Id { get; init; }

    public int DashboardItemId { get; init; }

    [JsonPropertyName("position")]
    public ExternalDashboardChangePositionRequest Position { get; init; } = null!;

    [JsonPropertyName("width")]
    public int Width { get; init; }

    [JsonPropertyName("height")]
    public int Height { get; init; }

    [JsonPropertyName("zIndex")]
    public int ZIndex { get; init; }
}

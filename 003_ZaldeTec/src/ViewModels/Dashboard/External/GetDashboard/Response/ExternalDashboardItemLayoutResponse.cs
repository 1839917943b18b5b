/*
 * Layout of one dashboard item: a position object, width, height and stacking order, plus its own
 * Id and the dashboard item's Id.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemLayoutResponse
{
    /// <summary>
    /// Id and DashboardItemId have no JsonPropertyName, so they serialize under their C# names as
    /// shaped by the serializer's naming policy, unlike the explicitly named members below.
    /// </summary>
    public required int Id { get; init; }
    public required int DashboardItemId { get; init; }

    [JsonPropertyName("position")]
    public required ExternalDashboardItemPositionResponse Position { get; init; }

    [JsonPropertyName("width")]
    public required int Width { get; init; }

    [JsonPropertyName("height")]
    public required int Height { get; init; }

    [JsonPropertyName("zIndex")]
    public required int ZIndex { get; init; }
}

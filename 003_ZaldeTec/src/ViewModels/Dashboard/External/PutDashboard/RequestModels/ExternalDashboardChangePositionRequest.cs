/*
 * Holds a layout item's X and Y coordinates, serialized as lowercase x and y.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangePositionRequest
{
    [JsonPropertyName("x")]
    public int X { get; init; }

    [JsonPropertyName("y")]
    public int Y { get; init; }
}

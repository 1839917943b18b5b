/*
 * Three nullable strings for coordinates, labels and size; each must be set at creation, even when
 * null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemGeoShelvesResponse
{
    public required string? Coordinates { get; init; }
    public required string? Labels { get; init; }
    public required string? Size { get; init; }
}

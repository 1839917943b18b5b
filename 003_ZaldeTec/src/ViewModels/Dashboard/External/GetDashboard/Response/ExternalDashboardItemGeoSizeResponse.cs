/*
 * Size record pairing a flag named IsEnabledRange with an optional exact value and optional Min
 * and Max bounds; all four are set at creation.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemGeoSizeResponse
{
    public required bool IsEnabledRange { get; init; }
    public required int? ExactValue { get; init; }
    public required int? Min { get; init; }
    public required int? Max { get; init; }
}

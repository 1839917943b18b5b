/*
 * Carries a geo size setting: a range flag, an optional exact value, and optional min and max
 * bounds.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;


public sealed record ExternalAdminDashboardItemCreateGeoSize
{
    public bool IsEnabledRange { get; init; }
    public int? ExactValue { get; init; }
    public int? Min { get; init; }
    public int? Max { get; init; }
}

/*
 * Holds three strings for a geo view's coordinates, labels and size shelves.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;


public sealed record ExternalAdminDashboardItemCreateGeoShelves
{
    public string Coordinates { get; init; }
    public string Labels { get; init; }
    public string Size { get; init; }
}

using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// Look of the points of a point layer.
/// </summary>
public sealed class Point
{
    public PointFormType Type { get; set; }

    public string Color { get; set; }
}

using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>The marker form and colour of a point layer.</summary>
public sealed class Point
{
    public PointFormType Type { get; set; }

    public string? Color { get; set; }
}

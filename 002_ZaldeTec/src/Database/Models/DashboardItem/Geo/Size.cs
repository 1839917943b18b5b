namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// Size of the points of a point layer: one exact value, or a range from Min to Max when
/// IsEnabledRange is set.
/// </summary>
public sealed class Size
{
    public bool IsEnabledRange { get; set; }

    public int? ExactValue { get; set; }

    public int? Min { get; set; }

    public int? Max { get; set; }
}

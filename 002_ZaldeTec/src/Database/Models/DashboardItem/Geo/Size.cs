namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// Marker size of a point layer: one exact value, or a Min..Max range scaled by the size field
/// when IsEnabledRange is set.
/// </summary>
public sealed class Size
{
    public bool IsEnabledRange { get; set; }

    public int? ExactValue { get; set; }

    public int? Min { get; set; }

    public int? Max { get; set; }
}

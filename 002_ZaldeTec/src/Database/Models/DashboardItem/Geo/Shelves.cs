namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// The fields a point or line layer reads, each as a flat-config key ("flat:" plus the key): the
/// coordinates, the labels and, for points, the marker size.
/// </summary>
public sealed class Shelves
{
    public string? Coordinates { get; set; }

    public string? Labels { get; set; }

    public string? Size { get; set; }
}

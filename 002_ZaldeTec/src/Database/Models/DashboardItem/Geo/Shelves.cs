namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// Fields of a layer: where its coordinates, labels and sizes come from.
/// </summary>
public sealed class Shelves
{
    public string Coordinates { get; set; }

    public string Labels { get; set; }

    public string Size { get; set; }
}

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// Legend of a layer.
/// </summary>
public sealed class Legend
{
    public bool Enabled { get; set; }

    public bool RowSplit { get; set; }

    public string Font { get; set; }

    public int FontSize { get; set; }

    public string FontColor { get; set; }
}

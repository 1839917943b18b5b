namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>The legend of a geo map layer and its font.</summary>
public sealed class Legend
{
    public bool Enabled { get; set; }

    public bool RowSplit { get; set; }

    public string? Font { get; set; }

    public int FontSize { get; set; }

    public string? FontColor { get; set; }
}

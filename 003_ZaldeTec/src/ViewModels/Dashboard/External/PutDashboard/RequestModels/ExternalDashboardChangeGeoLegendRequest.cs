/*
 * Holds legend display settings for a geo map: whether it is shown, row splitting, and the font's
 * name, size and color.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeGeoLegendRequest
{
    public bool Enabled { get; init; }
    public bool RowSplit { get; init; }
    public string? Font { get; init; }
    public int FontSize { get; init; }
    public string? FontColor { get; init; }
}

/*
 * Holds the legend settings of a geo layer's parameters: an enabled flag, a row-split flag and
 * optional font details.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemGeoLegendResponse
{
    public bool Enabled { get; init; }
    
    public bool RowSplit { get; init; }
    
    public string? Font { get; init; }
    
    public int FontSize { get; init; }
    
    public string? FontColor { get; init; }
};

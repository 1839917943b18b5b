/*
 * Legend display options with no JSON attributes, so their names follow the serializer's naming
 * settings; Font and FontColor start as null.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateGeoLegend
{
    public bool Enabled { get; init; } = default;

    public bool RowSplit { get; init; } = default;

    public string Font { get; init; } = null!;

    public int FontSize { get; init; } = default;

    public string FontColor { get; init; } = null!;
}

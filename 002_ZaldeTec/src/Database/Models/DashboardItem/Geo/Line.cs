using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>The stroke of a line layer and the shapes drawn at its ends.</summary>
public sealed class Line
{
    public int Thickness { get; set; }

    public EdgeShape? StartSymbol { get; set; }

    public EdgeShape? EndSymbol { get; set; }

    public string? Color { get; set; }
}

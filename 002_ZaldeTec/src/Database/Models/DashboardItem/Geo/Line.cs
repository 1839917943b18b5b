using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// Look of the lines of a line layer; the end symbols are optional.
/// </summary>
public sealed class Line
{
    public int Thickness { get; set; }

    public EdgeShape? StartSymbol { get; set; }

    public EdgeShape? EndSymbol { get; set; }

    public string Color { get; set; }
}

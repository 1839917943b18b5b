/*
 * Holds a map line's thickness, its color and optional start and end edge shapes; the shapes are
 * written to JSON as enum member names.
 */
using ZaldeTec.Core.Enums.External;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateGeoLine
{
    public int Thickness { get; init; } = default;

    /// <summary>
    /// Stays null when no start shape is given.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalEdgeShape? StartSymbol { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalEdgeShape? EndSymbol { get; set; }

    public string Color { get; set; } = null!;
}

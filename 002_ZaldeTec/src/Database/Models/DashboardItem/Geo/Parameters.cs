using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// The "params" object of a geo map layer. Which members are set depends on the layer type
/// (size and point for point layers, line for line layers, the GeoServer, its layers or a URL for
/// map layers); members the typed ones do not cover are kept as they come and written back
/// unchanged.
/// </summary>
public sealed class Parameters
{
    public Size? Size { get; set; }

    public Point? Point { get; set; }

    public Line? Line { get; set; }

    public Shelves? Fields { get; set; }

    public Legend? Legend { get; set; }

    public int? GeoServerId { get; set; }

    public GenerationSourceType? Type { get; set; }

    public List<string>? Layers { get; set; }

    public string? Url { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Values { get; set; } = new();
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// The "params" object of a geo map layer. Which sections are set depends on the layer type: point
/// and line styling, the flat-config keys of the fields a layer reads (Fields), its legend, and for
/// GeoServer layers the server, source type, layer names and URL. Members not declared here are
/// kept as they come and written back unchanged.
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

using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Groups;

/// <summary>
/// GET of one layer group's link.
/// </summary>
public class LayerGroupResponce
{
    [JsonPropertyName("layerGroup")]
    public LayerGroup LayerGroup { get; set; }
}

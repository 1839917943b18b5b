using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Layers;

/// <summary>
/// The "layers" object of GET /rest/layers: links to every layer.
/// </summary>
public class LayersResponseNesting
{
    [JsonPropertyName("layer")]
    public List<GeoLink> Layers { get; set; }
}

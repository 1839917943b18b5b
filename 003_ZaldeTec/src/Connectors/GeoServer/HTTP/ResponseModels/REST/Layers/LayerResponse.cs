/*
 * Wraps the single layer object found under the top-level "layer" property of a REST layer detail
 * response.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Layers;

public class LayerResponse
{
    [JsonPropertyName("layer")]
    public Layer Layer { get; set; }
}

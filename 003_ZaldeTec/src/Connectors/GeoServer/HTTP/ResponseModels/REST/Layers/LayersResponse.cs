/*
 * Top-level wrapper for a layer listing; the "layers" property holds a nesting object whose Layers
 * list RestWebService reads.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Layers;

public class LayersResponse
{
    [JsonPropertyName("layers")]
    public LayersResponseNesting Nesting { get; set; }
}

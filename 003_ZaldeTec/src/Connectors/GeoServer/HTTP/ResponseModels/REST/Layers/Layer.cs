/*
 * Deserialization shape for one entry of a REST layer response, binding its name, path, type and
 * resource link by JSON property name.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Layers;

public class Layer
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("resource")]
    public ResourceLink Resource { get; set; }
}

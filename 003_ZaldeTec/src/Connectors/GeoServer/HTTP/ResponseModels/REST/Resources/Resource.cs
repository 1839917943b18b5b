/*
 * Fields shared by feature and coverage responses, all nullable; RestWebService caches these
 * objects per layer href and reads only Title from them.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Resources;

public class Resource
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("nativeName")]
    public string? NativeName { get; set; }

    [JsonPropertyName("namespace")]
    public GeoLink? Namespace { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }
}

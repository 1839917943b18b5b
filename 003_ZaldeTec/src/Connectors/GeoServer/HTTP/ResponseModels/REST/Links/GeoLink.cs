/*
 * Base link shape: a name plus an href, the URL that RestWebService follows to fetch the linked
 * object.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;

public class GeoLink
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("href")]
    public string Href { get; set; }
}

/*
 * Maps a style listing: top-level "styles" holds an object whose "style" array becomes a list of
 * name-and-href links.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Styles;

public class StylesResponse
{
    [JsonPropertyName("styles")]
    public StylesResponseNesting Nesting { get; set; }
}

public class StylesResponseNesting
{
    [JsonPropertyName("style")]
    public List<GeoLink> Styles { get; set; }
}

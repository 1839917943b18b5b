/*
 * Holds a group's published entries; a custom converter reads the "published" property into a list
 * of typed links, which RestWebService walks to build each group's subtree.
 */
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json;
using System.Text.Json.Serialization;

using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.JsonConverters;
namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Others;

public class Publishables
{
    [JsonPropertyName("published")]
    [JsonConverter(typeof(PublicationsPropertyJsonConverter))]
    public List<TypedLink> Publications { get; set; }
}

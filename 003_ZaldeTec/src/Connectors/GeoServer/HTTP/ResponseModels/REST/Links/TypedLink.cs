/*
 * Link whose "@type" string is parsed by enum name into GeoLinkType, letting group traversal tell
 * nested groups from plain layers.
 */
using ZaldeTec.SerializationTypes.Enums.GeoServer;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;

public class TypedLink : GeoLink
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("@type")]
    public GeoLinkType Type { get; set; }
}

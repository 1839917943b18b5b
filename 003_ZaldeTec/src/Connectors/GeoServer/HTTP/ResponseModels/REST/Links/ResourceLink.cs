/*
 * Link to a layer's resource; its "@class" value is read by enum name into LayerResourceType,
 * which chooses feature or coverage fetching.
 */
using ZaldeTec.SerializationTypes.Enums.GeoServer;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;

public class ResourceLink : GeoLink
{
    [JsonPropertyName("@class")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LayerResourceType Type { get; set; }
}

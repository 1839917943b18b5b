using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Links;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.JsonConverters;

/// <summary>
/// GeoServer writes "published" as an object when a group holds one publication and as an array
/// when it holds more; both are read as a list.
/// </summary>
public sealed class PublicationsPropertyJsonConverter : JsonConverter<List<TypedLink>>
{
    public override List<TypedLink> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartArray:
                return JsonSerializer.Deserialize<List<TypedLink>>(ref reader, options) ?? new List<TypedLink>();
            case JsonTokenType.StartObject:
                var single = JsonSerializer.Deserialize<TypedLink>(ref reader, options);
                return single is null ? new List<TypedLink>() : new List<TypedLink> { single };
            case JsonTokenType.Null:
                return new List<TypedLink>();
            default:
                throw new JsonException($"Unexpected token {reader.TokenType} for the published layers.");
        }
    }

    public override void Write(Utf8JsonWriter writer, List<TypedLink> value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}

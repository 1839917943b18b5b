using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.DashboardItem;

/// <summary>
/// Reads an array whose items are strings or arrays of strings into a list of lists: a string item
/// becomes a list of that one string, an array item a list of its strings. Writes the list of lists
/// as an array of arrays.
/// </summary>
public sealed class StringOrStringArrayToListOfListConverter : JsonConverter<List<List<string>>>
{
    /// <exception cref="JsonException">The value is not an array, or an item is neither a string
    /// nor an array of strings.</exception>
    public override List<List<string>> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException($"Expected an array, got {reader.TokenType}.");

        var result = new List<List<string>>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    result.Add(new List<string> { reader.GetString()! });
                    break;
                case JsonTokenType.StartArray:
                    var inner = new List<string>();
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        if (reader.TokenType != JsonTokenType.String)
                            throw new JsonException($"Expected a string, got {reader.TokenType}.");
                        inner.Add(reader.GetString()!);
                    }
                    result.Add(inner);
                    break;
                default:
                    throw new JsonException($"Expected a string or an array of strings, got {reader.TokenType}.");
            }
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<List<string>> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var inner in value)
        {
            writer.WriteStartArray();
            foreach (var item in inner)
                writer.WriteStringValue(item);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }
}

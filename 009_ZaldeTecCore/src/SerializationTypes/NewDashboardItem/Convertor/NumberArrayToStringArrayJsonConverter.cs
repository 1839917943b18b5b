/*
 * Reads a JSON array of strings and integers into a list of strings, so [1, "a"] becomes ["1",
 * "a"], and writes the list back as an array of strings only.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class NumberArrayToStringArrayJsonConverter : JsonConverter<List<string>>
{
    public override List<string> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("values is not array");
        var list = new List<string>();
        while (reader.Read())
            switch (reader.TokenType)
            {
                case JsonTokenType.EndArray:
                    return list;
                case JsonTokenType.String:
                    list.Add(reader.GetString()!);
                    break;
                case JsonTokenType.Number:
                    // GetInt32 throws FormatException for numbers outside Int32 or with a
                    // fraction, such as 1.5.
                    list.Add(reader.GetInt32().ToString());
                    break;
                // Nested arrays, objects, booleans and null are rejected.
                default:
                    throw new JsonException("Incorrect type. Value may be number or string");
            }
        // Reached only when the data ends before the closing bracket.
        throw new JsonException();
    }

    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var item in value) writer.WriteStringValue(item);
        writer.WriteEndArray();
    }
}

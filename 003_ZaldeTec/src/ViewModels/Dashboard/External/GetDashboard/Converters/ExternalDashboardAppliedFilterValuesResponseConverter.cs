/*
 * Reads a JSON array of filter values, whose items may be strings or numbers, into a list of
 * strings, and writes the list back as an array of strings only, so a number read in comes back
 * out quoted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardAppliedFilterValuesResponseConverter : JsonConverter<List<string>>
{
    public override List<string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The reader must sit on an opening bracket, so a bare string or number is rejected.
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("values is not array");
        var result = new List<string>();
        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.EndArray:
                    return result;
                case JsonTokenType.String:
                    result.Add(reader.GetString()!);
                    break;
                case JsonTokenType.Number:
                    // A number such as 42 becomes "42" through the invariant culture. A fractional
                    // or out-of-range number makes GetInt32 throw.
                    result.Add(reader.GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new JsonException("Incorrect type. Value may be number or string");
            }
        }

        // Reached only when the input ends before the closing bracket.
        throw new JsonException();
    }

    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var valueItem in value) writer.WriteStringValue(valueItem);
        writer.WriteEndArray();
    }
}

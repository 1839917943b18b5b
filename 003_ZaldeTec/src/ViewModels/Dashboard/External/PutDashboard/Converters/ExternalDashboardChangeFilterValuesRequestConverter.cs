/*
 * Reads a JSON array whose items may be strings or numbers into a list of strings, and writes the
 * list back as an array of strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeFilterValuesRequestConverter : JsonConverter<List<string>>
{
    public override List<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Read must start on the array's opening token; anything else, including null, is
        // rejected.
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException("values is not array");
        }

        List<string> values = new();

        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                // Returning here leaves the reader on the closing token, as a converter must.
                case JsonTokenType.EndArray:
                    return values;

                case JsonTokenType.String:
                    values.Add(reader.GetString()!);
                    break;

                case JsonTokenType.Number:
                    // Numbers go through GetInt32, so 42 becomes "42" in invariant culture, while
                    // a fractional or out-of-range number throws.
                    values.Add(reader.GetInt32().ToString(CultureInfo.InvariantCulture));
                    break;

                default:
                    throw new JsonException("Incorrect type. Value may be number or string");
            }
        }

        // Reached only when the input ends before the array closes.
        throw new JsonException();
    }

    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (string item in value)
        {
            writer.WriteStringValue(item);
        }
        writer.WriteEndArray();
    }
}

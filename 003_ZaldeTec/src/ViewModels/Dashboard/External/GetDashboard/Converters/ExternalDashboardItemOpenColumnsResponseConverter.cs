/*
 * Reads open columns as rows of strings from several shapes: null gives null, a bare number gives
 * one single-item row, and an array of arrays gives one row per inner array. An array whose first
 * item is anything else reads as empty. Writing always emits the nested array form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemOpenColumnsResponseConverter
    : JsonConverter<List<List<string>>>
{
    public override List<List<string>>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType == JsonTokenType.Number)
        {
            // A bare number becomes one row holding one item, formatted with the invariant
            // culture. For example, 5 gives [["5"]] and 2.5 gives [["2.5"]].
            return [[reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture)]];
        }

        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException($"Неожиданный токен {reader.TokenType} при чтении открытых столбцов.");

        if (!reader.Read())
            throw new JsonException("Неожиданный конец массива открытых столбцов.");

        // The first item decides the shape. An array or null means rows follow. Anything else,
        // including the closing bracket of [], is read up to an EndArray and yields an empty list.
        if (reader.TokenType is not JsonTokenType.StartArray and not JsonTokenType.Null)
        {
            while (reader.TokenType != JsonTokenType.EndArray)
            {
                if (!reader.Read())
                    throw new JsonException("Неожиданный конец массива открытых столбцов.");
            }

            return [];
        }

        var result = new List<List<string>>();
        do
        {
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                var row = new List<string>();
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray)
                    {
                        result.Add(row);
                        break;
                    }

                    // Nulls inside a row are dropped, so ["a", null] reads as ["a"]. Any other
                    // non-string item throws.
                    if (reader.TokenType == JsonTokenType.Null)
                        continue;

                    if (reader.TokenType != JsonTokenType.String)
                        throw new JsonException("В открытых столбцах ожидалась строка.");

                    row.Add(reader.GetString()!);
                }

                // In a do-while loop, continue runs the condition, which reads past the row's
                // closing bracket to the next outer item.
                continue;
            }

            // Stopping on the outer closing bracket leaves the reader where the serializer expects
            // it. Outer nulls between rows are passed over.
            if (reader.TokenType == JsonTokenType.EndArray)
                break;
        } while (reader.Read());

        return result;
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<List<string>> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartArray();

        // Each row is written as it stands, so an empty row becomes [].
        foreach (var row in value)
        {
            writer.WriteStartArray();

            foreach (var item in row)
                writer.WriteStringValue(item);

            writer.WriteEndArray();
        }

        writer.WriteEndArray();
    }
}

/*
 * Reads drill-through open columns as a list of string lists and accepts a nested-array form plus
 * two older shapes. It always writes the nested form. Read walks the reader token by token and
 * must end on the outer array's closing token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeOpenColumnsRequestConverter : JsonConverter<List<List<string>?>?>
{
    public override List<List<string>?>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        List<List<string>?> openColumns = [];

        // legacy version
        if (reader.TokenType == JsonTokenType.Number)
        {
            // A bare number is wrapped as one column with one key, so 5 reads as [["5"]] and 2.5
            // as [["2.5"]].
            return [[reader.GetDouble().ToString(CultureInfo.InvariantCulture)]];
        }

        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException($"Неожиданный токен {reader.TokenType} при чтении открытых столбцов.");
        }

        if (!reader.Read())
        {
            throw new JsonException("Неожиданный конец массива открытых столбцов.");
        }

        // If the first element is neither an array nor null, the flat form is assumed. Its tokens
        // are skipped up to the closing bracket and an empty list is returned, so ["a","b"] reads
        // as [].
        if (reader.TokenType != JsonTokenType.StartArray && reader.TokenType != JsonTokenType.Null)
        {
            // legacy version
            while (reader.TokenType != JsonTokenType.EndArray)
            {
                if (!reader.Read())
                {
                    throw new JsonException("Неожиданный конец массива открытых столбцов.");
                }
            }

            return [];
        }

        // The reader already sits on the first element, hence do-while. Top-level nulls match
        // neither branch and are skipped.
        do
        {
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                List<string> drillThroughColumn = [];

                // Null keys inside a column are skipped and any non-string throws, so
                // [["a",null,"b"],null,[]] reads as [["a","b"],[]].
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray)
                    {
                        openColumns.Add(drillThroughColumn);
                        break;
                    }

                    if (reader.TokenType == JsonTokenType.Null)
                    {
                        continue;
                    }

                    if (reader.TokenType != JsonTokenType.String)
                    {
                        throw new JsonException("В открытых столбцах ожидалась строка.");
                    }

                    drillThroughColumn.Add(reader.GetString() ?? "");
                }
            }
            else if (reader.TokenType == JsonTokenType.EndArray)
            {
                // Breaking on the outer closing token leaves the reader where the serializer
                // expects it.
                break;
            }
        } while (reader.Read());

        return openColumns;
    }

    public override void Write(Utf8JsonWriter writer, List<List<string>?>? value, JsonSerializerOptions options)
    {
        // Always writes an array of arrays, so a number read in the older form goes back out as
        // [["5"]].
        writer.WriteStartArray();
        foreach (List<string>? drillThroughColumn in value!)
        {
            writer.WriteStartArray();
            foreach (string fieldKey in drillThroughColumn!)
            {
                writer.WriteStringValue(fieldKey);
            }
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }
}

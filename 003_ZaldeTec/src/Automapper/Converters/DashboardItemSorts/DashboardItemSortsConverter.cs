/*
 * Reads a list of dashboard item sort export views from JSON that holds either an array or a
 * single object, and wraps a lone object in a one-element list so callers always get a list. A
 * JSON null yields null, and any other starting token yields an empty list. Writing serializes the
 * list with the given options.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.Converters.DashboardItemSorts
{
    public sealed class DashboardItemSortsConverter : JsonConverter<List<DashboardItemSortExportView>>
    {
        public override List<DashboardItemSortExportView> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            // An array goes back to the serializer, which deserializes each element with the same
            // options.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                return JsonSerializer.Deserialize<List<DashboardItemSortExportView>>(ref reader, options);
            }
            else if (reader.TokenType == JsonTokenType.StartObject)
            {
                // A single object is accepted where a list is expected, for example a sort stored
                // as one object.
                DashboardItemSortExportView singleItem = JsonSerializer.Deserialize<DashboardItemSortExportView>(ref reader, options);

                if (singleItem != null)
                {
                    // A single object therefore comes back as a list with exactly one entry.
                    return [singleItem];
                }
                else
                {
                    return [];
                }
            }

            // Tokens such as strings or numbers land here and produce an empty list rather than an
            // error.
            return [];
        }

        public override void Write(Utf8JsonWriter writer, List<DashboardItemSortExportView> value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, options);
        }
    }
}

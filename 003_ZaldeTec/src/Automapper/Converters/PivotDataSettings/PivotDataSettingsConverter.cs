/*
 * Reads a list of dashboard item pivot data settings export views from JSON that holds either an
 * array or a single object, and turns a lone object into a one-element list. A JSON null gives
 * null. A JsonException on either path, or any other starting token, gives an empty list instead
 * of failing. Writing emits an explicit JSON null for a null list and otherwise serializes the
 * list with the given options.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.Converters.PivotDataSettings
{
    public sealed class PivotDataSettingsConverter : JsonConverter<List<DashboardItemPivotDataSettingsExportView>>
    {
        public override List<DashboardItemPivotDataSettingsExportView> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            // The single-object path and unrecognized tokens both return this list.
            var result = new List<DashboardItemPivotDataSettingsExportView>();

            try
            {
                if (reader.TokenType == JsonTokenType.StartArray)
                {
                    return JsonSerializer.Deserialize<List<DashboardItemPivotDataSettingsExportView>>(ref reader, options);
                }
                else if (reader.TokenType == JsonTokenType.StartObject)
                {
                    var filerCriteria = JsonSerializer.Deserialize<DashboardItemPivotDataSettingsExportView>(ref reader, options);
                    // A deserialized null is dropped, so the list stays empty.
                    if (filerCriteria != null)
                    {
                        result.Add(filerCriteria);
                    }

                    return result;
                }
            }
            catch (JsonException)
            {
                // A JsonException from either the array or the object path is absorbed here and
                // becomes an empty list.
                return [];
            }

            return result;
        }

        public override void Write(Utf8JsonWriter writer, List<DashboardItemPivotDataSettingsExportView> value, JsonSerializerOptions options)
        {
            // A null list is written as the JSON null literal.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            JsonSerializer.Serialize(writer, value, options);
        }
    }
}

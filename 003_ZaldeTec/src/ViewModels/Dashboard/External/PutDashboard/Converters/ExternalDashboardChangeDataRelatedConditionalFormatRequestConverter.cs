/*
 * Maps a JSON object of data-related formats, keyed by data name, to a list of requests whose Data
 * holds that name, and back.
 */
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeDataRelatedConditionalFormatRequestConverter : JsonConverter<List<ExternalDashboardChangeDataRelatedConditionalFormatRequest>>
{
    public override List<ExternalDashboardChangeDataRelatedConditionalFormatRequest>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        List<ExternalDashboardChangeDataRelatedConditionalFormatRequest> requests = [];
        using JsonDocument json = JsonDocument.ParseValue(ref reader);
        foreach (JsonProperty dataForm in json.RootElement.EnumerateObject())
        {
            // Values are deserialized with the caller's options. A null value is dropped rather
            // than added, so the list can be shorter than the object's property count.
            ExternalDashboardChangeDataRelatedConditionalFormatRequest? form = JsonSerializer.Deserialize<ExternalDashboardChangeDataRelatedConditionalFormatRequest>(dataForm.Value, options);
            if (form != null)
            {
                // The with copy sets Data from the property name and overrides whatever the
                // payload carried, so {"sales":{...}} gives Data "sales".
                requests.Add(form with { Data = dataForm.Name });
            }
        }
        return requests;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardChangeDataRelatedConditionalFormatRequest> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (ExternalDashboardChangeDataRelatedConditionalFormatRequest item in value)
        {
            // Write inverts Read: Data becomes the property name and the item becomes the value.
            // Serializing single items avoids re-entering this list converter.
            writer.WritePropertyName(item.Data);
            JsonSerializer.Serialize(writer, item, options);
        }
        writer.WriteEndObject();
    }
}

/*
 * Maps a JSON object of named reference lines to a list of reference-line requests and back,
 * carrying each property name in Key.
 */
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeReferenceLineRequestConverter : JsonConverter<List<ExternalDashboardChangeReferenceLineRequest>>
{
    public override List<ExternalDashboardChangeReferenceLineRequest>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        List<ExternalDashboardChangeReferenceLineRequest> requests = [];
        using JsonDocument json = JsonDocument.ParseValue(ref reader);
        foreach (JsonProperty referenceLinePayload in json.RootElement.EnumerateObject())
        {
            // Values use the caller's options, and null values are dropped, so {"l1":null} reads
            // as an empty list.
            ExternalDashboardChangeReferenceLineRequest? referenceLine = JsonSerializer.Deserialize<ExternalDashboardChangeReferenceLineRequest>(referenceLinePayload.Value, options);
            if (referenceLine != null)
            {
                // The with copy sets Key from the property name and replaces any key in the
                // payload.
                requests.Add(referenceLine with { Key = referenceLinePayload.Name });
            }
        }
        return requests;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardChangeReferenceLineRequest> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (ExternalDashboardChangeReferenceLineRequest item in value)
        {
            // Key becomes the property name and the item becomes its value. Each item is
            // serialized as the element type, so this list converter is not re-entered.
            writer.WritePropertyName(item.Key);
            JsonSerializer.Serialize(writer, item, options);
        }
        writer.WriteEndObject();
    }
}

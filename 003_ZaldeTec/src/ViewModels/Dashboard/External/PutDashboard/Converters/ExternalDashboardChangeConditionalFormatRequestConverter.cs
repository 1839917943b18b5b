/*
 * Converts between a JSON object keyed by graph-config property and a list of conditional-format
 * view-model requests, one request per property. Read buffers the whole object, deserializes each
 * property value as a list of target-field formats and puts the property name on the request.
 * Write emits the reverse shape. Both directions use a copy of the caller's options with the
 * target-field converter added, so the nested entries go through that converter.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeConditionalFormatRequestConverter : JsonConverter<List<ExternalDashboardChangeConditionalFormatViewModelRequest>>
{
    public override List<ExternalDashboardChangeConditionalFormatViewModelRequest>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Copying the options leaves the caller's instance unchanged; adding a converter to
        // options that a serializer call is already using would throw.
        JsonSerializerOptions embededOptions = new(options);
        embededOptions.Converters.Add(new ExternalDashboardChangeTargetFieldConditionalFormatRequestConverter());

        List<ExternalDashboardChangeConditionalFormatViewModelRequest> viewModelRequests = [];

        using JsonDocument json = JsonDocument.ParseValue(ref reader);
        foreach (JsonProperty property in json.RootElement.EnumerateObject())
        {
            // A null property value yields a null list and becomes a null TargetRelated rather
            // than being skipped. Example: {"color":[...]} gives one request with
            // GraphConfigPropertyKey "color".
            List<ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest>? payloadRequest = JsonSerializer.Deserialize<List<ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest>>(property.Value, embededOptions);

            viewModelRequests.Add(new ExternalDashboardChangeConditionalFormatViewModelRequest
            {
                GraphConfigPropertyKey = property.Name,
                TargetRelated = payloadRequest?.OrderBy(format => format.FieldKey).ToList(),
            });
        }
        return viewModelRequests;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardChangeConditionalFormatViewModelRequest> value, JsonSerializerOptions options)
    {
        JsonSerializerOptions embededOptions = new(options);
        embededOptions.Converters.Add(new ExternalDashboardChangeTargetFieldConditionalFormatRequestConverter());

        writer.WriteStartObject();
        foreach (ExternalDashboardChangeConditionalFormatViewModelRequest item in value)
        {
            writer.WritePropertyName(item.GraphConfigPropertyKey);
            JsonSerializer.Serialize(writer, item.TargetRelated, embededOptions);
        }
        writer.WriteEndObject();
    }
}

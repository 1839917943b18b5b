/*
 * Handles the same request list as the conditional-format converter above, but for reference
 * lines, where each property value is a single data-related format rather than a list of
 * target-field formats. Read wraps that one format in a single target entry with empty FieldKey
 * and ColumnAlias, and Write unwraps it again.
 */
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeReferenceLineConditionalFormatRequestConverter : JsonConverter<List<ExternalDashboardChangeConditionalFormatViewModelRequest>>
{
    public override List<ExternalDashboardChangeConditionalFormatViewModelRequest>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        List<ExternalDashboardChangeConditionalFormatViewModelRequest> viewModelRequests = [];

        using JsonDocument json = JsonDocument.ParseValue(ref reader);
        foreach (JsonProperty property in json.RootElement.EnumerateObject())
        {
            // A null value still produces a request, with an empty DataRelated list.
            ExternalDashboardChangeDataRelatedConditionalFormatRequest? payloadRequest = JsonSerializer.Deserialize<ExternalDashboardChangeDataRelatedConditionalFormatRequest>(property.Value, options);

            viewModelRequests.Add(new ExternalDashboardChangeConditionalFormatViewModelRequest
            {
                GraphConfigPropertyKey = property.Name,
                TargetRelated =
                [
                    new()
                    {
                        // A reference-line format belongs to no field.
                        FieldKey = string.Empty,
                        ColumnAlias = string.Empty,
                        DataRelated = payloadRequest == null ? [] : [payloadRequest],
                    },
                ],
            });
        }
        return viewModelRequests;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardChangeConditionalFormatViewModelRequest> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (ExternalDashboardChangeConditionalFormatViewModelRequest item in value)
        {
            writer.WritePropertyName(item.GraphConfigPropertyKey);
            // Only the first target's first data-related entry is written, which matches the
            // single entry Read creates; any extra entries are not written. Example: {"avg":{...}}
            // reads to one nested entry and writes back as {"avg":{...}}.
            JsonSerializer.Serialize(writer, item.TargetRelated?[0].DataRelated?[0], options);
        }
        writer.WriteEndObject();
    }
}

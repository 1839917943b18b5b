/*
 * Maps a JSON object of named rules to a list of rule requests and back, carrying each property
 * name in the request's Key.
 */
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeConditionalFormatRuleRequestConverter : JsonConverter<List<ExternalDashboardChangeConditionalFormatRuleRequest>>
{
    public override List<ExternalDashboardChangeConditionalFormatRuleRequest>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        List<ExternalDashboardChangeConditionalFormatRuleRequest> requests = [];
        using JsonDocument json = JsonDocument.ParseValue(ref reader);
        // Each property value is deserialized with the same options, and null values are dropped,
        // so {"r1":null,"r2":{...}} yields a single request.
        foreach (JsonProperty rulePayload in json.RootElement.EnumerateObject())
        {
            ExternalDashboardChangeConditionalFormatRuleRequest? rule = JsonSerializer.Deserialize<ExternalDashboardChangeConditionalFormatRuleRequest>(rulePayload.Value, options);
            if (rule != null)
            {
                // The with expression copies the record and overwrites Key with the property name,
                // so any Key inside the payload itself is replaced.
                requests.Add(rule with { Key = rulePayload.Name });
            }
        }
        return requests;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardChangeConditionalFormatRuleRequest> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (ExternalDashboardChangeConditionalFormatRuleRequest item in value)
        {
            // Key becomes the property name and the whole item is serialized as its value;
            // serializing the element type rather than the list keeps this converter from being
            // re-entered.
            writer.WritePropertyName(item.Key);
            JsonSerializer.Serialize(writer, item, options);
        }
        writer.WriteEndObject();
    }
}

/*
 * Maps between a JSON object keyed by field key, whose values are lists of data-related
 * conditional-format rules, and a list of per-field entries. Read turns each property into one
 * entry, so {"f1":[...],"f2":[...]} yields two entries with FieldKey f1 and f2, while Write emits
 * one property per entry in list order. Both directions add
 * ExternalDashboardChangeDataRelatedConditionalFormatRequestConverter to a copy of the options for
 * the inner lists. ColumnAlias is not written, so after a round trip it comes back empty.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

/// <summary>
/// Конвертер списка правил оформления для поля.
/// </summary>
public sealed class ExternalDashboardChangeTargetFieldConditionalFormatRequestConverter
    : JsonConverter<List<ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest>>
{
    /// <inheritdoc />
    public override List<ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest>? Read(
        ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // Для каждого поля, используем конвертер, который определен для него.
        var serializeOptionsClone = new JsonSerializerOptions(options);
        // The converter is added to a copy because options that have already been used become
        // read-only, and this also leaves the caller's options unchanged.
        serializeOptionsClone.Converters.Add(
            new ExternalDashboardChangeDataRelatedConditionalFormatRequestConverter());
        
        var targetFieldRelatedConditionalFormats =
            new List<ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest>();
        
        // A root that is not a JSON object makes EnumerateObject throw InvalidOperationException.
        using var jsonDocument = JsonDocument.ParseValue(ref reader);
        
        // В JSON содержатся ключи полей.
        foreach (JsonProperty targetProperty in jsonDocument.RootElement.EnumerateObject())
        {
            // A property whose value is JSON null yields a null DataRelated; duplicate keys each
            // produce their own entry.
            var conditionalFormatForData = JsonSerializer
                .Deserialize<List<ExternalDashboardChangeDataRelatedConditionalFormatRequest>>(
                    targetProperty.Value, serializeOptionsClone);
            
            targetFieldRelatedConditionalFormats.Add(
                new ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest
                {
                    FieldKey = targetProperty.Name,
                    // The JSON carries only the field key; the alias is not part of it.
                    ColumnAlias = string.Empty,
                    DataRelated = conditionalFormatForData
                });
        }

        return targetFieldRelatedConditionalFormats;
    }

    /// <inheritdoc />
    public override void Write(
        Utf8JsonWriter writer, List<ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest> value,
        JsonSerializerOptions options)
    {
        var serializeOptionsClone = new JsonSerializerOptions(options);
        
        serializeOptionsClone.Converters.Add(
            new ExternalDashboardChangeDataRelatedConditionalFormatRequestConverter());
        
        writer.WriteStartObject();

        foreach (ExternalDashboardChangeTargetFieldRelatedConditionalFormatRequest targetFieldRelatedConditionalFormat in value)
        {
            // Entries sharing a FieldKey are written as repeated property names in the same
            // object.
            writer.WritePropertyName(targetFieldRelatedConditionalFormat.FieldKey);

            JsonSerializer.Serialize(
                writer, targetFieldRelatedConditionalFormat.DataRelated, serializeOptionsClone);
        }
        
        writer.WriteEndObject();
    }
}

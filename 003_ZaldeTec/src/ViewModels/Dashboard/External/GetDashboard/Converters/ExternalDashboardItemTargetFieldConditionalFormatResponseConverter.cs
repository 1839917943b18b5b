/*
 * Maps a JSON object whose keys are field keys and whose values are arrays of data-related
 * conditional formats to a list with one entry per field, and back. For example,
 * {"f1":[...],"f2":[...]} reads as two entries with FieldKey "f1" and "f2", in object order. Read
 * and Write each copy the caller's options and add the data-related converter, so the array items
 * go through that converter while the shared options stay unchanged.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemTargetFieldConditionalFormatResponseConverter : JsonConverter<List<ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse>>
{
    public override List<ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Options in use can no longer be changed, so the extra converter goes into a fresh copy.
        var innerOptions = new JsonSerializerOptions(options);
        innerOptions.Converters.Add(new ExternalDashboardItemDataRelatedConditionalFormatResponseConverter());

        var result = new List<ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse>();

        using var jdoc = JsonDocument.ParseValue(ref reader);

        foreach (var prop in jdoc.RootElement.EnumerateObject())
        {
            var value = JsonSerializer.Deserialize<List<ExternalDashboardItemDataRelatedConditionalFormatResponse>>(prop.Value, innerOptions);
            // The JSON holds no alias, so ColumnAlias is always empty after reading; DataRelated
            // is null when the property value is JSON null.
            result.Add(new ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse { FieldKey = prop.Name, ColumnAlias = string.Empty, DataRelated = value });
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse> value, JsonSerializerOptions options)
    {
        var innerOptions = new JsonSerializerOptions(options);
        innerOptions.Converters.Add(new ExternalDashboardItemDataRelatedConditionalFormatResponseConverter());

        writer.WriteStartObject();

        // Each entry becomes one property named by FieldKey; ColumnAlias is not written.
        foreach (var cf in value)
        {
            writer.WritePropertyName(cf.FieldKey);
            JsonSerializer.Serialize(writer, cf.DataRelated, innerOptions);
        }

        writer.WriteEndObject();
    }
}

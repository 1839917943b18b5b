/*
 * Converts a JSON object of data-related conditional formats into a list of records, moving each
 * property name into the record's Data. It writes the list back as an object keyed by Data, so
 * list order becomes property order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemDataRelatedConditionalFormatResponseConverter :
    JsonConverter<List<ExternalDashboardItemDataRelatedConditionalFormatResponse>>
{
    public override List<ExternalDashboardItemDataRelatedConditionalFormatResponse> Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new List<ExternalDashboardItemDataRelatedConditionalFormatResponse>();
        using var doc = JsonDocument.ParseValue(ref reader);
        foreach (var formatDataPropertyConfig in doc.RootElement.EnumerateObject())
        {
            var formatDataPropertyViewModel = JsonSerializer.Deserialize<ExternalDashboardItemDataRelatedConditionalFormatResponse>(formatDataPropertyConfig.Value, options);
            // Properties whose value deserializes to null, such as a literal JSON null, are
            // dropped.
            if (formatDataPropertyViewModel is null)
                continue;
            // The with expression copies the record with Data set from the property name,
            // replacing any Data read from the value itself.
            result.Add(formatDataPropertyViewModel with { Data = formatDataPropertyConfig.Name });
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardItemDataRelatedConditionalFormatResponse> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var formatDataPropertyViewModel in value)
        {
            writer.WritePropertyName(formatDataPropertyViewModel.Data);
            // The caller's options do not route back here, because this converter handles only the
            // list type and not a single record.
            JsonSerializer.Serialize(writer, formatDataPropertyViewModel, options);
        }
        writer.WriteEndObject();
    }
}

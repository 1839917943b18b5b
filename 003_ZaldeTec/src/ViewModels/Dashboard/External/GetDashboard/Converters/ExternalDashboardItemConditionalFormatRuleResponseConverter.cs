/*
 * Converts a JSON object of conditional-format rules into a list of rule records, moving each
 * property name into the record's Key. It writes the list back as an object keyed by Key, so list
 * order becomes property order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemConditionalFormatRuleResponseConverter :
    JsonConverter<List<ExternalDashboardItemConditionalFormatRuleResponse>>
{
    public override List<ExternalDashboardItemConditionalFormatRuleResponse> Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new List<ExternalDashboardItemConditionalFormatRuleResponse>();
        using var doc = JsonDocument.ParseValue(ref reader);
        foreach (var formatConfigPropertyConfig in doc.RootElement.EnumerateObject())
        {
            var formatConfigPropertyViewModel = JsonSerializer.Deserialize<ExternalDashboardItemConditionalFormatRuleResponse>(formatConfigPropertyConfig.Value, options);
            // Properties whose value deserializes to null, such as a literal JSON null, are
            // dropped.
            if (formatConfigPropertyViewModel is null)
                continue;
            // The with expression copies the record with Key set from the property name, replacing
            // any Key read from the value itself.
            result.Add(formatConfigPropertyViewModel with { Key = formatConfigPropertyConfig.Name });
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardItemConditionalFormatRuleResponse> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var formatConfigPropertyViewModel in value)
        {
            writer.WritePropertyName(formatConfigPropertyViewModel.Key);
            // Passing the caller's options on does not lead back here, because this converter
            // handles only the list type and not a single rule.
            JsonSerializer.Serialize(writer, formatConfigPropertyViewModel, options);
        }
        writer.WriteEndObject();
    }
}

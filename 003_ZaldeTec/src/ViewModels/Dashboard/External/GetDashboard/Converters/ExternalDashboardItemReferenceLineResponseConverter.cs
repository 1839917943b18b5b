/*
 * Converts a JSON object of reference lines into a list of records, moving each property name into
 * the record's Key. It writes the list back as an object keyed by Key, so list order becomes
 * property order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemReferenceLineResponseConverter :
    JsonConverter<List<ExternalDashboardItemReferenceLineResponse>>
{
    public override List<ExternalDashboardItemReferenceLineResponse> Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        var result = new List<ExternalDashboardItemReferenceLineResponse>();
        using var doc = JsonDocument.ParseValue(ref reader);
        foreach (var referenceLineConfig in doc.RootElement.EnumerateObject())
        {
            var formatConfigPropertyViewModel = JsonSerializer.Deserialize<ExternalDashboardItemReferenceLineResponse>(referenceLineConfig.Value, options);
            // Properties whose value deserializes to null, such as a literal JSON null, are
            // skipped.
            if (formatConfigPropertyViewModel is null)
                continue;
            // The with expression copies the record with Key set from the property name, replacing
            // any Key read from the value.
            result.Add(formatConfigPropertyViewModel with { Key = referenceLineConfig.Name });
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardItemReferenceLineResponse> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var referenceLineViewModel in value)
        {
            writer.WritePropertyName(referenceLineViewModel.Key);
            // The caller's options do not lead back here, because this converter handles only the
            // list type and not a single reference line.
            JsonSerializer.Serialize(writer, referenceLineViewModel, options);
        }
        writer.WriteEndObject();
    }
}

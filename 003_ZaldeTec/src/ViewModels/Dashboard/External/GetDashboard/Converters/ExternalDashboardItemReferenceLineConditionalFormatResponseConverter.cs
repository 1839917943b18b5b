/*
 * Adapts reference-line conditional formats, stored as an object mapping each graph config key to
 * one data-related format, to the view model used for field-based formats. On read, each entry
 * becomes a single target with empty FieldKey and ColumnAlias, whose DataRelated holds that one
 * format, or nothing when the value is null. Writing unwraps the entry again.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemReferenceLineConditionalFormatResponseConverter :
    JsonConverter<List<ExternalDashboardItemConditionalFormatViewModelResponse>>
{
    public override List<ExternalDashboardItemConditionalFormatViewModelResponse> Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        // Based on old version JSON where presence condition insert in data elements instead as in new one
        // We need move data elements condition into target.ref_line and remove target.fld key that don't exist here
        var result = new List<ExternalDashboardItemConditionalFormatViewModelResponse>();
        using var doc = JsonDocument.ParseValue(ref reader);
        foreach (var formatConfig in doc.RootElement.EnumerateObject())
        {
            // The value is read with the caller's options as a single data-related format, not as
            // a list of targets.
            var dataPropertyViewModel = JsonSerializer.Deserialize<ExternalDashboardItemDataRelatedConditionalFormatResponse>(formatConfig.Value, options);
            result.Add(new ExternalDashboardItemConditionalFormatViewModelResponse
            {
                GraphConfigPropertyKey = formatConfig.Name,
                TargetRelated = [new ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse
                {
                    // A reference-line format belongs to no field.
                    FieldKey = string.Empty,
                    ColumnAlias = string.Empty,
                    DataRelated = dataPropertyViewModel is not null ? [dataPropertyViewModel] : [],
                }]
            });
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardItemConditionalFormatViewModelResponse> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var formatItem in value)
        {
            writer.WritePropertyName(formatItem.GraphConfigPropertyKey);
            // Only the first data-related item of the first target is written, and any further
            // items are not written. A null at either level writes JSON null.
            JsonSerializer.Serialize(writer, formatItem.TargetRelated?[0].DataRelated?[0], options);
        }
        writer.WriteEndObject();
    }
}

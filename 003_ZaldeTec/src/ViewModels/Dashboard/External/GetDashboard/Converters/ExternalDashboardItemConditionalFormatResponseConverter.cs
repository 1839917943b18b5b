/*
 * Maps a JSON object, keyed by graph config property, to a list of view models. Each model holds
 * its key and the list of field-related formats read from its value. Inner lists are read and
 * written with a copy of the caller's options that adds
 * ExternalDashboardItemTargetFieldConditionalFormatResponseConverter. On read, each list is sorted
 * by FieldKey. On write, list order becomes property order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemConditionalFormatResponseConverter :
    JsonConverter<List<ExternalDashboardItemConditionalFormatViewModelResponse>>
{
    public override List<ExternalDashboardItemConditionalFormatViewModelResponse> Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        // Важно, чтобы JsonSerializerOptions.ReferenceHandler не был IgnoreCycles
        var optionsCycle = new JsonSerializerOptions(options);
        // The copy lets the converter be added without changing the caller's options, which reject
        // new converters once they are in use. The copy is rebuilt on every call.
        optionsCycle.Converters.Add(new ExternalDashboardItemTargetFieldConditionalFormatResponseConverter());
        var result = new List<ExternalDashboardItemConditionalFormatViewModelResponse>();
        using var doc = JsonDocument.ParseValue(ref reader);
        foreach (var formatConfig in doc.RootElement.EnumerateObject())
        {
            var targetFormatValues  = JsonSerializer.Deserialize<List<ExternalDashboardItemTargetFieldRelatedConditionalFormatResponse>>(formatConfig.Value, optionsCycle);
            // A null value gives a null TargetRelated. Otherwise entries are sorted by FieldKey,
            // so keys "b", "a" are stored as "a", "b".
            result.Add(new ExternalDashboardItemConditionalFormatViewModelResponse
            {
                GraphConfigPropertyKey = formatConfig.Name,
                TargetRelated = targetFormatValues?.OrderBy(format => format.FieldKey).ToList(),
            });
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalDashboardItemConditionalFormatViewModelResponse> value, JsonSerializerOptions options)
    {
        // Важно, чтобы JsonSerializerOptions.ReferenceHandler не был IgnoreCycles
        var optionsCycle = new JsonSerializerOptions(options);
        optionsCycle.Converters.Add(new ExternalDashboardItemTargetFieldConditionalFormatResponseConverter());
        writer.WriteStartObject();
        foreach (var formatItem in value)
        {
            writer.WritePropertyName(formatItem.GraphConfigPropertyKey);
            // A null TargetRelated is written as JSON null under its key.
            JsonSerializer.Serialize(writer, formatItem.TargetRelated, optionsCycle);
        }
        writer.WriteEndObject();
    }
}

/*
 * Reads a JSON object whose properties each hold one data-related conditional format, wrapping
 * each in a ConditionalFormatViewModel keyed by the property name, with a single TargetRelated
 * entry holding a single DataRelated entry. Write reverses this, so {"line1": {...}} round-trips
 * through a one-item list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ReferenceLine;

public class ReferenceLineConditionalFormatViewModelConverter : JsonConverter<List<ConditionalFormatViewModel>>
{
    public override List<ConditionalFormatViewModel> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // ToList forces the lazy Select before the using statement disposes the document, after
        // which its JsonElements could no longer be read.
        return root.EnumerateObject().Select(property => new ConditionalFormatViewModel
        {
            GraphConfigPropertyKey = property.Name,
            TargetRelated = new List<TargetFieldRelatedConditionalFormatViewModel>
            {
                new()
                {
                    DataRelated = new List<DataRelatedConditionalFormatViewModel>
                    {
                        JsonSerializer.Deserialize<DataRelatedConditionalFormatViewModel>(property.Value, options)!
                    }
                }
            }
        }).ToList();
    }

    public override void Write(Utf8JsonWriter writer, List<ConditionalFormatViewModel> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value)
        {
            writer.WritePropertyName(item.GraphConfigPropertyKey);
            // Only the first DataRelated of the first TargetRelated is written; an empty list at
            // either level throws.
            writer.WriteRawValue(JsonSerializer.Serialize(item.TargetRelated[0].DataRelated[0], options));
        }
        writer.WriteEndObject();
    }
}

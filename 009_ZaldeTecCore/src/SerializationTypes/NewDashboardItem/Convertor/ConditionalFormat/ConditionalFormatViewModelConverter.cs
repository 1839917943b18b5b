using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ConditionalFormat;

/// <summary>
/// Reads nested JSON objects keyed by graph config property, then by field key, then by data, as
/// {"graphKey": {"fieldKey": {"data": {...}}}}: each level's property name becomes
/// GraphConfigPropertyKey, FieldKey and Data (all three are JsonIgnore on the models). Write rebuilds
/// the objects from those keys, so list order becomes property order.
/// </summary>
public class ConditionalFormatViewModelConverter : JsonConverter<List<ConditionalFormatViewModel>>
{
    public override List<ConditionalFormatViewModel> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return doc.RootElement.EnumerateObject().Select(graphProperty => new ConditionalFormatViewModel
        {
            GraphConfigPropertyKey = graphProperty.Name,
            TargetRelated = graphProperty.Value.EnumerateObject().Select(fieldProperty =>
                new TargetFieldRelatedConditionalFormatViewModel
                {
                    FieldKey = fieldProperty.Name,
                    DataRelated = fieldProperty.Value.EnumerateObject().Select(dataProperty =>
                    {
                        var dataRelated = JsonSerializer.Deserialize<DataRelatedConditionalFormatViewModel>(dataProperty.Value, options)!;
                        // Data is set after deserializing, so the property name wins.
                        dataRelated.Data = dataProperty.Name;
                        return dataRelated;
                    }).ToList()
                }).ToList()
        }).ToList();
    }

    public override void Write(Utf8JsonWriter writer, List<ConditionalFormatViewModel> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value)
        {
            writer.WritePropertyName(item.GraphConfigPropertyKey);
            writer.WriteStartObject();
            foreach (var target in item.TargetRelated ?? [])
            {
                writer.WritePropertyName(target.FieldKey);
                writer.WriteStartObject();
                foreach (var data in target.DataRelated ?? [])
                {
                    writer.WritePropertyName(data.Data);
                    JsonSerializer.Serialize(writer, data, options);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }
}

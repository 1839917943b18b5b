/*
 * Maps a JSON object keyed by rule onto a list of ConditionalFormatRuleViewModel and back: Read
 * copies each property name into the rule's Key, and Write emits each Key as the property name
 * with the serialized rule as its value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ConditionalFormat;

public class ConditionalFormatRuleViewModelConverter : JsonConverter<List<ConditionalFormatRuleViewModel>>
{
    public override List<ConditionalFormatRuleViewModel> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var list = new List<ConditionalFormatRuleViewModel>();
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // The value must be a JSON object, because EnumerateObject throws
        // InvalidOperationException for any other kind; property order becomes list order.
        foreach (var item in root.EnumerateObject())
        {
            var rule = JsonSerializer.Deserialize<ConditionalFormatRuleViewModel>(item.Value, options);
            rule.Key = item.Name;
            list.Add(rule);
        }
        return list;
    }

    public override void Write(Utf8JsonWriter writer, List<ConditionalFormatRuleViewModel> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value)
        {
            writer.WritePropertyName(item.Key);
            writer.WriteRawValue(JsonSerializer.Serialize(item, options));
        }
        writer.WriteEndObject();
    }
}

/*
 * Maps a JSON object keyed by reference line onto a list of ReferenceLineViewModel, storing each
 * property name in the line's Key on read and writing each Key back as the property name on write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ReferenceLine;

public class ReferenceLineViewModelConverter : JsonConverter<List<ReferenceLineViewModel>>
{
    public override List<ReferenceLineViewModel> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var list = new List<ReferenceLineViewModel>();
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        foreach (var item in root.EnumerateObject())
        {
            var refLine = JsonSerializer.Deserialize<ReferenceLineViewModel>(item.Value, options);
            refLine.Key = item.Name;
            list.Add(refLine);
        }
        return list;
    }

    public override void Write(Utf8JsonWriter writer, List<ReferenceLineViewModel> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value)
        {
            writer.WritePropertyName(item.Key);
            // The item is serialized separately with the same options and inserted as raw JSON; as
            // a single ReferenceLineViewModel it does not match this list converter.
            writer.WriteRawValue(JsonSerializer.Serialize(item, options));
        }
        writer.WriteEndObject();
    }
}

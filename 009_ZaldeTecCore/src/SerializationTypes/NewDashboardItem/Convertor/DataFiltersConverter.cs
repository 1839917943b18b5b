/*
 * Deserializes a DataFilters object from the buffered JSON value and runs DataFiltersValidator on
 * it before returning; Write passes the value straight to the serializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class DataFiltersConverter : JsonConverter<DataFilters>
{
    public override DataFilters Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, leaving the reader on its last token as a
        // converter's Read must.
        using var doc = JsonDocument.ParseValue(ref reader);
        var obj = JsonSerializer.Deserialize<DataFilters>(doc.RootElement, options);
        var validator = new DataFiltersValidator();
        validator.Validate(obj!);
        return obj!;
    }

    public override void Write(Utf8JsonWriter writer, DataFilters value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}

/*
 * Reads a DataFilters value from JSON, runs DataFiltersValidator over it and writes it back out as
 * is.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class DataFiltersConverter : JsonConverter<DataFilters>
{
    /// <summary>
    /// ParseValue consumes the whole JSON value, which leaves the reader positioned where the
    /// serializer expects after Read.
    /// </summary>
    public override DataFilters Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);

        var result = JsonSerializer.Deserialize<DataFilters>(document.RootElement, options);
        
        new DataFiltersValidator().Validate(result);
        return result!;
    }

    public override void Write(Utf8JsonWriter writer, DataFilters value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}

/*
 * Reads and writes a filter option as its bare wrapped value, with no surrounding object. Reading
 * deserializes a T from the current token and wraps it; writing emits the inner value, or a JSON
 * null when the option holds none.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.Converters;

/// <summary>
/// Определяет, методы преобразования в JSON и из JSON объекта <see cref="ExternalDataSetPageFilterOption{T}"/>.
/// </summary>
/// <typeparam name="T">Тип значения.</typeparam>
public sealed class ExternalDataSetPageFilterOptionJsonConverter<T> : JsonConverter<ExternalDataSetPageFilterOption<T>>
{
    public override ExternalDataSetPageFilterOption<T> Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Deserialize consumes the whole value, so for T = string[] the entire JSON array is read
        // and wrapped.
        return new ExternalDataSetPageFilterOption<T>(JsonSerializer.Deserialize<T>(ref reader, options));
    }

    public override void Write(Utf8JsonWriter writer, ExternalDataSetPageFilterOption<T> value,
        JsonSerializerOptions options)
    {
        if (value.TryGetValue(out var result))
        {
            JsonSerializer.Serialize(writer, result, options);
            return;
        }

        // Request properties carry WhenWritingDefault, so options equal to their default are
        // skipped before reaching here.
        writer.WriteNullValue();
    }
} 

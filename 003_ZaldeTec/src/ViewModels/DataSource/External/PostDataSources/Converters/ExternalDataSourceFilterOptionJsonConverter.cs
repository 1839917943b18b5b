/*
 * Lets System.Text.Json read and write ExternalDataSourceFilterOptionRequest<T> as its bare inner
 * value rather than as an object. The factory accepts any closed form of that generic and builds a
 * typed converter for its type argument. That converter unwraps the value on write and wraps it on
 * read, handing the inner value to the serializer with the same options.
 */
namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.Converters;

using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

public sealed class ExternalDataSourceFilterOptionJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(ExternalDataSourceFilterOptionRequest<>);
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // For ExternalDataSourceFilterOptionRequest<string[]> this is string[], so the converter
        // created is ExternalDataSourceFilterOptionJsonConverter<string[]>.
        var innerType = typeToConvert.GetGenericArguments()[0];
        return (JsonConverter)Activator.CreateInstance(
            typeof(ExternalDataSourceFilterOptionJsonConverter<>).MakeGenericType(innerType)
        )!;
    }
}

public sealed class ExternalDataSourceFilterOptionJsonConverter<T> : JsonConverter<ExternalDataSourceFilterOptionRequest<T>>
{
    public override ExternalDataSourceFilterOptionRequest<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Reads the same JSON that T alone would accept, using the caller's options so that nested
        // converters still apply, then wraps the result.
        return new ExternalDataSourceFilterOptionRequest<T>(JsonSerializer.Deserialize<T>(ref reader, options)!);
    }

    public override void Write(Utf8JsonWriter writer, ExternalDataSourceFilterOptionRequest<T> value, JsonSerializerOptions options)
    {
        if (value.TryGetValue(out var innerValue))
        {
            JsonSerializer.Serialize(writer, innerValue, options);
        }
        else
        {
            // An option that reports no value is written as JSON null, so the property shows up as
            // null here instead of being dropped.
            writer.WriteNullValue();
        }
    }
}

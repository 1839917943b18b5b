/*
 * Lets System.Text.Json handle ExternalUserPageFilterOption<T>: the factory accepts any closed
 * form of that generic type and builds a typed converter that reads and writes the option as a
 * bare T value.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

namespace ZaldeTec.ViewModels.Users.External.PostUsers.Converters;

public sealed class ExternalUserPageFilterOptionJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType &&
        typeToConvert.GetGenericTypeDefinition() == typeof(ExternalUserPageFilterOption<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // For ExternalUserPageFilterOption<int>, valueType is int, and reflection creates
        // ExternalUserPageFilterOptionJsonConverter<int>.
        Type valueType = typeToConvert.GetGenericArguments()[0];
        return (JsonConverter)Activator.CreateInstance(typeof(ExternalUserPageFilterOptionJsonConverter<>).MakeGenericType(valueType))!;
    }
}

public sealed class ExternalUserPageFilterOptionJsonConverter<T> : JsonConverter<ExternalUserPageFilterOption<T>>
{
    /// <summary>
    /// The whole JSON value is deserialized as T with the same options, then wrapped in a new
    /// option.
    /// </summary>
    public override ExternalUserPageFilterOption<T> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    ) =>
        new(JsonSerializer.Deserialize<T>(ref reader, options));

    public override void Write(
        Utf8JsonWriter writer,
        ExternalUserPageFilterOption<T> value,
        JsonSerializerOptions options
    )
    {
        // An option holding a value writes it as plain T; an empty option writes JSON null.
        if (value.TryGetValue(out T? val))
        {
            JsonSerializer.Serialize(writer, val, options);
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}

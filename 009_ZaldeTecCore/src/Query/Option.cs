using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Query;

/// <summary>
/// An optional filter value. Both new() and default mean "not set", while new(null) is a set null,
/// so an explicit null differs from an absent criterion. In JSON a present property (even null)
/// becomes a set option; an absent property keeps the default.
/// </summary>
[JsonConverter(typeof(OptionJsonConverterFactory))]
public readonly struct Option<T>
{
    private readonly T _value;

    public Option()
    {
        _value = default!;
        HasValue = false;
    }

    public Option(T value)
    {
        _value = value;
        HasValue = true;
    }

    public bool HasValue { get; }

    public bool TryGetValue(out T value)
    {
        value = HasValue ? _value : default!;
        return HasValue;
    }

    /// <exception cref="KeyNotFoundException">The option is not set.</exception>
    public T GetValue()
    {
        if (!HasValue) throw new KeyNotFoundException();
        return _value;
    }

    public static implicit operator Option<T>(T value) => new(value);

    public override string ToString() => HasValue ? $"Some({_value})" : "None";
}

/// <summary>
/// Builds the <see cref="Option{T}"/> converter for each value type.
/// </summary>
public sealed class OptionJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Option<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(
            typeof(OptionJsonConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;

    private sealed class OptionJsonConverter<T> : JsonConverter<Option<T>>
    {
        public override bool HandleNull => true;

        public override Option<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            new(JsonSerializer.Deserialize<T>(ref reader, options)!);

        /// <summary>
        /// An unset option is written as null; properties marked WhenWritingDefault are skipped instead.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Option<T> value, JsonSerializerOptions options)
        {
            if (value.TryGetValue(out var result))
            {
                JsonSerializer.Serialize(writer, result, options);
                return;
            }

            writer.WriteNullValue();
        }
    }
}

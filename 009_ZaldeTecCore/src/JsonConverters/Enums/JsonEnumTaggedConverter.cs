using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.JsonConverters.Enums;

/// <summary>
/// Writes and reads an enum by the <see cref="JsonEnumName"/> aliases of one tag. A member
/// without an alias of the tag is written by its name; reading compares aliases and names
/// ignoring case.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class JsonEnumTaggedConverterAttribute<TEnum>(string tag) : JsonConverterAttribute
    where TEnum : struct, Enum
{
    public override JsonConverter CreateConverter(Type typeToConvert) => new JsonEnumTaggedConverter<TEnum>(tag);
}

/// <inheritdoc cref="JsonEnumTaggedConverterAttribute{TEnum}"/>
public sealed class JsonEnumTaggedConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    private readonly Dictionary<TEnum, string> _aliases;

    public JsonEnumTaggedConverter(string tag)
    {
        _aliases = Enum.GetValues<TEnum>().ToDictionary(
            value => value,
            value => typeof(TEnum).GetField(value.ToString())!
                .GetCustomAttributes<JsonEnumName>(false)
                .FirstOrDefault(a => a.Tag == tag)?.Alias ?? value.ToString());
    }

    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        foreach (var (value, alias) in _aliases)
        {
            if (string.Equals(alias, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        throw new JsonException($"'{text}' is not a value of {typeof(TEnum).Name}.");
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options) =>
        writer.WriteStringValue(_aliases.TryGetValue(value, out var alias) ? alias : value.ToString());
}

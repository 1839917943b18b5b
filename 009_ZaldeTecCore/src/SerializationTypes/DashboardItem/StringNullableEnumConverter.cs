using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.DashboardItem;

/// <summary>
/// Writes a nullable enum (T is for example <c>AutoDrillType?</c>) as its member name and reads a
/// name in any case; JSON null and null stay null.
/// </summary>
public sealed class StringNullableEnumConverter<T> : JsonConverter<T>
{
    private static readonly Type EnumType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

    public override bool HandleNull => true;

    /// <exception cref="ArgumentException">The text names no member.</exception>
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return default!;

        return (T)Enum.Parse(EnumType, reader.GetString()!, ignoreCase: true);
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(value.ToString());
    }
}

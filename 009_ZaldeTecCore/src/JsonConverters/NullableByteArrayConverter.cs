using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.JsonConverters;

/// <summary>
/// Reads and writes a byte array (an icon of an exported application) as Base64 text. A JSON null
/// or an empty string reads as null; null is written as JSON null.
/// </summary>
public sealed class NullableByteArrayConverter : JsonConverter<byte[]?>
{
    public override bool HandleNull => true;

    /// <exception cref="FormatException">The text is not Base64.</exception>
    public override byte[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        var text = reader.GetString();
        return string.IsNullOrEmpty(text) ? null : Convert.FromBase64String(text);
    }

    public override void Write(Utf8JsonWriter writer, byte[]? value, JsonSerializerOptions options)
    {
        if (value is null)
            writer.WriteNullValue();
        else
            writer.WriteBase64StringValue(value);
    }
}

/*
 * Reads a nullable enum. A number token, a null string or an empty string reads as null, and any
 * other string must name a member. Write emits the member name, or JSON null when there is no
 * value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public class ExternalDashboardNullableEnumResponseConverter<TEnum> : JsonConverter<TEnum?>
    where TEnum : struct, System.Enum
{
    public override TEnum? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A numeric token yields null, not the member with that number.
        if (reader.TokenType == JsonTokenType.Number)
        {
            return null;
        }

        var enumString = reader.GetString();

        if (string.IsNullOrEmpty(enumString))
        {
            return null;
        }

        // An exact match is tried first, then a case-insensitive one, so "bar" still reads as Bar.
        if (Enum.TryParse(enumString, out TEnum result) || Enum.TryParse(enumString, ignoreCase: true, out result))
        {
            return result;
        }

        // A string that matches no member in either case ends up here and throws JsonException.
        throw new JsonException($"Unable to convert \"{enumString}\" to enum \"{typeof(TEnum)}\".");
    }

    public override void Write(Utf8JsonWriter writer, TEnum? value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value?.ToString());
    }
}

/*
 * Reads enum names without regard to case and writes them upper-cased, so a member Bar is written
 * as "BAR", and "bar" or "BAR" reads back as Bar.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemUpperCaseEnumResponseConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : System.Enum
{
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A null string becomes empty, which Enum.Parse rejects by throwing.
        return (TEnum)Enum.Parse(typeof(TEnum), reader.GetString() ?? string.Empty, true);
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString().ToUpperInvariant());
    }
}

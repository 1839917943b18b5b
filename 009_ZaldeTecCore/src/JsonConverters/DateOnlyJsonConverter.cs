using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.JsonConverters;

/// <summary>
/// Reads and writes a <see cref="DateOnly"/> as the text "yyyy-MM-dd" (the web app adds it to the
/// controllers' JSON options in Startup).
/// </summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    private const string Format = "yyyy-MM-dd";

    /// <exception cref="FormatException">The text is not a date in the form yyyy-MM-dd.</exception>
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return DateOnly.ParseExact(reader.GetString()!, Format, CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
    }
}

/*
 * Reads enum values from strings case-insensitively and writes them as upper-case names, so a
 * member named Asc is written as ASC and read back from asc, Asc or ASC.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

/// <summary>
/// Конвертер перечисления в верхний регистр.
/// </summary>
public sealed class ExternalDashboardChangeUpperCaseEnumRequestConverter<TEnum>
    : JsonConverter<TEnum> where TEnum : Enum
{
    /// <inheritdoc />
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null becomes an empty string, which Enum.Parse rejects with ArgumentException.
        var enumResult = Enum.Parse(typeof(TEnum), reader.GetString() ?? string.Empty, true);

        return (TEnum)enumResult;
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString().ToUpperInvariant());
    }
}

/*
 * Reads enum names case-insensitively and writes them in upper case, so for a member named Active
 * both "active" and "ACTIVE" read as Active, and it writes as "ACTIVE".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class UpperCaseEnumConverter<TIn> : JsonConverter<TIn> where TIn : Enum
{
    public override TIn Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return (TIn)Enum.Parse(typeof(TIn), reader.GetString() ?? string.Empty, true);
    }

    public override void Write(Utf8JsonWriter writer, TIn value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString().ToUpper());
    }
}

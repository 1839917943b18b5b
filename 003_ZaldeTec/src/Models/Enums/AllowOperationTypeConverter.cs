/*
 * A System.Text.Json converter for AllowOperationType. It reads a JSON string and looks it up by
 * description, and it writes the text that NamingHelper gives for the value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Models.Enums;

public sealed class AllowOperationTypeConverter : JsonConverter<AllowOperationType>
{
    public override AllowOperationType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return NamingHelper.GetEnumByDescription<AllowOperationType>(reader.GetString()!);
    }

    public override void Write(Utf8JsonWriter writer, AllowOperationType value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(NamingHelper.GetEnumDescriptionOrName(value));
    }
}

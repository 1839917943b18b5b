using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.DataConfigsAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ConditionalFormat;

/// <summary>
/// The flags are written as an array of lower-case single-flag names (Values|Total as
/// ["values","total"]) and read back by OR-ing the names; JSON null stays null.
/// </summary>
public sealed class ConditionalFormatTargetsConverter : JsonConverter<ConditionalFormatTargets?>
{
    public override bool HandleNull => true;

    /// <exception cref="ArgumentException">An array element names no member.</exception>
    public override ConditionalFormatTargets? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        using var document = JsonDocument.ParseValue(ref reader);
        ConditionalFormatTargets targets = 0;
        foreach (var element in document.RootElement.EnumerateArray())
        {
            targets |= Enum.Parse<ConditionalFormatTargets>(element.GetString()!, ignoreCase: true);
        }

        return targets;
    }

    public override void Write(Utf8JsonWriter writer, ConditionalFormatTargets? value, JsonSerializerOptions options)
    {
        if (value is not { } targets)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (var flag in Enum.GetValues<ConditionalFormatTargets>())
        {
            if (BitOperations.IsPow2((int)flag) && targets.HasFlag(flag))
                writer.WriteStringValue(flag.ToString().ToLowerInvariant());
        }
        writer.WriteEndArray();
    }
}

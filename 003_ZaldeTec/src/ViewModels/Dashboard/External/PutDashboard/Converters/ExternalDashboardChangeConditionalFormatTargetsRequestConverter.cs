/*
 * Reads a JSON array of target names into one combined flags value, and writes a flags value back
 * as an array of lowercase names.
 */
using ZaldeTec.Core.Enums.External;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeConditionalFormatTargetsRequestConverter : JsonConverter<ExternalConditionalFormatTargets>
{
    public override ExternalConditionalFormatTargets Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument json = JsonDocument.ParseValue(ref reader);

        // Starts from zero, so an empty array returns default. Each name is parsed ignoring case
        // and OR-ed in, so ["A","b"] gives A | B. An unknown name makes Enum.Parse throw.
        ExternalConditionalFormatTargets combinedTargets = default;
        foreach (JsonElement targetJson in json.RootElement.EnumerateArray())
        {
            combinedTargets |= Enum.Parse<ExternalConditionalFormatTargets>(targetJson.GetString()!, ignoreCase: true);
        }
        return combinedTargets;
    }

    public override void Write(Utf8JsonWriter writer, ExternalConditionalFormatTargets value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();

        // Writes every defined member contained in value except value itself, so a combined value
        // is expanded into its parts.
        foreach (ExternalConditionalFormatTargets item in Enum.GetValues<ExternalConditionalFormatTargets>().Where(target => target != value && value.HasFlag(target)))
        {
            writer.WriteStringValue(item.ToString().ToLowerInvariant());
        }

        // Value is written as itself only when it is a single defined member that contains no
        // other member. A composite is never written under its own name, even when it is defined.
        if (Enum.IsDefined(value) && !Enum.GetValues<ExternalConditionalFormatTargets>().Any(target => target != value && value.HasFlag(target)))
        {
            writer.WriteStringValue(value.ToString().ToLowerInvariant());
        }

        writer.WriteEndArray();
    }
}

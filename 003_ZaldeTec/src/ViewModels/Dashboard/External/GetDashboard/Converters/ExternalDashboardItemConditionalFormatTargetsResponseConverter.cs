using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class
    ExternalDashboardItemConditionalFormatTargetsResponseConverter : JsonConverter<ExternalConditionalFormatTargets>
{
    /// <summary>
    /// Names are parsed case-insensitively and ORed together. An empty array gives the zero value,
    /// and an unknown name throws.
    /// </summary>
    public override ExternalConditionalFormatTargets Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var resultTarget = default(ExternalConditionalFormatTargets);
        foreach (var target in doc.RootElement.EnumerateArray())
        {
            resultTarget |= Enum.Parse<ExternalConditionalFormatTargets>(target.GetString()!, true);
        }

        return resultTarget;
    }

    public override void Write(Utf8JsonWriter writer, ExternalConditionalFormatTargets value, JsonSerializerOptions options)
    {
        // получим все флаги которые могут содержать флаги All и None. Их запишем только если указаны и нет других флагов.
        // остальные флаги запишем независимо от этого (при условии что они указаны) - сработают только флаги содержащие другие значения.
        // сперва обработаем комбинированные флаги.
        writer.WriteStartArray();
        // Writes each defined member, other than value itself, whose bits value contains. For
        // example, A|B writes "a" and "b", not the combined name.
        foreach (var combinedTarget in Enum.GetValues<ExternalConditionalFormatTargets>().Where(target => target != value && value.HasFlag(target)))
        {
            // Names are lower-cased, and Read's case-insensitive parse accepts them back.
            writer.WriteStringValue(combinedTarget.ToString().ToLowerInvariant());
        }
        // запишем одиночные флаги (All, None)
        if (Enum.IsDefined(value) && !Enum.GetValues<ExternalConditionalFormatTargets>().Any(target => target != value && value.HasFlag(target)))
        {
            writer.WriteStringValue(value.ToString().ToLowerInvariant());
        }
        writer.WriteEndArray();
    }
}

/*
 * System.Text.Json converters that turn a JSON object keyed by name into a list of records, each
 * holding its key in a property, and write such lists back as keyed objects. Each Read parses the
 * current value into a JsonDocument, walks the root object's properties, deserializes each
 * property value and puts the property name into the result. Each Write starts an object, writes
 * each item's key as a property name and serializes the item, or part of it, as that property's
 * value. One further converter maps a JSON string array to and from a combined flags enum value.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Converters;
public sealed class ExternalAdminDashboardItemCreateConditionalFormatConverter
    : JsonConverter<List<ExternalAdminDashboardItemCreateConditionalFormatViewModel>>
{
    public override List<ExternalAdminDashboardItemCreateConditionalFormatViewModel>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Read and Write add the target-field converter to a copy of the options, so the caller's
        // options are never changed. Options that have already been used for serialization can't
        // be changed anyway.
        JsonSerializerOptions clonedOptions = new(options);
        clonedOptions.Converters.Add(new ExternalAdminDashboardItemCreateTargetFieldConditionalFormatConverter());
        List<ExternalAdminDashboardItemCreateConditionalFormatViewModel> conditionalFormatList = new();
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // A JSON null value still adds an entry, with TargetRelated left null. A non-null list
            // is sorted by FieldKey, so the result does not depend on the input order. OrderBy is
            // stable, so equal keys keep their original order.
            var targetRelated = JsonSerializer.Deserialize<List<ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat>>(property.Value, clonedOptions);
            conditionalFormatList.Add(new()
            {
                GraphConfigPropertyKey = property.Name,
                TargetRelated = targetRelated?.OrderBy(format => format.FieldKey).ToList()
            });
        }
        return conditionalFormatList;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalAdminDashboardItemCreateConditionalFormatViewModel>? value, JsonSerializerOptions options)
    {
        JsonSerializerOptions clonedOptions = new(options);
        clonedOptions.Converters.Add(new ExternalAdminDashboardItemCreateTargetFieldConditionalFormatConverter());
        writer.WriteStartObject();
        foreach (var item in value!)
        {
            // The key is written as the property name and the nested list is serialized under it.
            // Duplicate keys in the list would produce duplicate JSON properties.
            writer.WritePropertyName(item.GraphConfigPropertyKey);
            JsonSerializer.Serialize(writer, item.TargetRelated, clonedOptions);
        }
        writer.WriteEndObject();
    }
}
public sealed class ExternalAdminDashboardItemCreateConditionalFormatRuleConverter
    : JsonConverter<List<ExternalAdminDashboardItemCreateConditionalFormatRule>>
{
    public override List<ExternalAdminDashboardItemCreateConditionalFormatRule>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        List<ExternalAdminDashboardItemCreateConditionalFormatRule> conditionalFormatList = new();
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Each property value is read as one rule. Null values are skipped, unlike the
            // conditional-format list converter above, which keeps them.
            var conditionalFormat = JsonSerializer.Deserialize<ExternalAdminDashboardItemCreateConditionalFormatRule>(property.Value, options);
            if (conditionalFormat is not null)
            {
                // The `with` expression copies the record and sets Key from the property name,
                // replacing any Key read from the value.
                conditionalFormatList.Add(conditionalFormat with { Key = property.Name });
            }
        }
        return conditionalFormatList;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalAdminDashboardItemCreateConditionalFormatRule>? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value!)
        {
            // Each rule's Key becomes the property name, which reverses Read's step of taking the
            // key from the name.
            writer.WritePropertyName(item.Key);
            JsonSerializer.Serialize(writer, item, options);
        }
        writer.WriteEndObject();
    }
}
public sealed class ExternalAdminDashboardItemCreateConditionalFormatTargetsConverter
    : JsonConverter<ExternalConditionalFormatTargets>
{
    public override ExternalConditionalFormatTargets Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        // Starts from no flags and ORs in each array entry, parsed by name and ignoring case. For
        // example, an array of two member names gives the bitwise OR of both, and an empty array
        // gives 0. An unknown name makes Enum.Parse throw, and a non-string element makes
        // GetString throw.
        ExternalConditionalFormatTargets conditionalFormatTargets = 0;
        var rootElement = document.RootElement;
        foreach (var jsonElement in rootElement.EnumerateArray())
        {
            conditionalFormatTargets |= Enum.Parse<ExternalConditionalFormatTargets>(jsonElement.GetString()!, ignoreCase: true);
        }
        return conditionalFormatTargets;
    }

    public override void Write(Utf8JsonWriter writer, ExternalConditionalFormatTargets value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // Picks every defined member contained in value, except value itself. If the enum defines
        // a zero member, HasFlag is true for it, so that member is listed for any non-zero value.
        var flags = Enum.GetValues<ExternalConditionalFormatTargets>()
            .Where(target => target != value && value.HasFlag(target))
            .ToArray();
        foreach (var target in flags)
        {
            writer.WriteStringValue(target.ToString().ToLowerInvariant());
        }
        // The value's own name is written only when it is a defined member and contains no other
        // member, so a single flag is written as itself. A defined member made of several flags is
        // written as its parts instead. A value of 0 that is not defined writes an empty array.
        if (Enum.IsDefined(value) && !Enum.GetValues<ExternalConditionalFormatTargets>()
            .Any(target => target != value && value.HasFlag(target)))
        {
            writer.WriteStringValue(value.ToString().ToLowerInvariant());
        }
        writer.WriteEndArray();
    }
}
public sealed class ExternalAdminDashboardItemCreateDataRelatedConditionalFormatConverter :
    JsonConverter<List<ExternalAdminDashboardItemCreateDataRelatedConditionalFormat>>
{
    public override List<ExternalAdminDashboardItemCreateDataRelatedConditionalFormat>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        List<ExternalAdminDashboardItemCreateDataRelatedConditionalFormat> list = new();
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Each property value is read as one data-related format, and null values are dropped.
            var data = JsonSerializer.Deserialize<ExternalAdminDashboardItemCreateDataRelatedConditionalFormat>(property.Value, options);
            if (data is not null)
            {
                // The property name is stored in Data, replacing any value read from the body.
                // Write uses Data as the property name again.
                list.Add(data with { Data = property.Name });
            }
        }
        return list;
    }
    public override void Write(Utf8JsonWriter writer, List<ExternalAdminDashboardItemCreateDataRelatedConditionalFormat>? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var data in value!)
        {
            writer.WritePropertyName(data.Data);
            JsonSerializer.Serialize(writer, data, options);
        }
        writer.WriteEndObject();
    }
}
public sealed class ExternalAdminDashboardItemCreateReferenceLineConditionalFormatConverter :
    JsonConverter<List<ExternalAdminDashboardItemCreateConditionalFormatViewModel>>
{
    /// <summary>
    /// Reads reference-line formats into the same view model as conditional formats. Each property
    /// value is a single data-related format, wrapped as one target holding a one-item DataRelated
    /// list. The list is empty if the value was null.
    /// </summary>
    public override List<ExternalAdminDashboardItemCreateConditionalFormatViewModel>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        List<ExternalAdminDashboardItemCreateConditionalFormatViewModel> conditionalFormatList = new();
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            var dataRelated = JsonSerializer.Deserialize<ExternalAdminDashboardItemCreateDataRelatedConditionalFormat>(property.Value, options);
            conditionalFormatList.Add(new ExternalAdminDashboardItemCreateConditionalFormatViewModel
            {
                GraphConfigPropertyKey = property.Name,
                TargetRelated = new() { new() { DataRelated = dataRelated is not null ? new() { dataRelated } : new() } }
            });
        }
        return conditionalFormatList;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalAdminDashboardItemCreateConditionalFormatViewModel>? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value!)
        {
            writer.WritePropertyName(item.GraphConfigPropertyKey);
            // Write undoes Read's wrapping. Only the first data-related entry of the first target
            // is written, and any other entries are not output. A null TargetRelated or
            // DataRelated writes JSON null.
            JsonSerializer.Serialize(writer, item.TargetRelated?[0].DataRelated?[0], options);
        }
        writer.WriteEndObject();
    }
}
public sealed class ExternalAdminDashboardItemCreateReferenceLineConverter
    : JsonConverter<List<ExternalAdminDashboardItemCreateReferenceLine>>
{
    public override List<ExternalAdminDashboardItemCreateReferenceLine>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        List<ExternalAdminDashboardItemCreateReferenceLine> referenceLineList = new();
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Each property value is read as one reference line. Null values are skipped, and Key
            // is set from the property name.
            var referenceLine = JsonSerializer.Deserialize<ExternalAdminDashboardItemCreateReferenceLine>(property.Value, options);
            if (referenceLine is not null)
            {
                referenceLineList.Add(referenceLine with { Key = property.Name });
            }
        }
        return referenceLineList;
    }

    public override void Write(Utf8JsonWriter writer, List<ExternalAdminDashboardItemCreateReferenceLine>? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var item in value!)
        {
            // The key becomes the property name, and the whole reference line is serialized as its
            // value.
            writer.WritePropertyName(item.Key);
            JsonSerializer.Serialize(writer, item, options);
        }
        writer.WriteEndObject();
    }
}

/*
 * Converts between a JSON object, whose property names are field keys and whose values are arrays,
 * and a list of target-field records. Read and Write each copy the given options and add the
 * data-related converter, which then handles every inner list. Property order is kept in both
 * directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Converters;

public sealed class ExternalAdminDashboardItemCreateTargetFieldConditionalFormatConverter
    : JsonConverter<List<ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat>> {

    public override List<ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    ) {
        // Works on a copy because options that are already in use cannot be changed.
        var contextOptions = new JsonSerializerOptions(options);
        contextOptions.Converters.Add(
            new ExternalAdminDashboardItemCreateDataRelatedConditionalFormatConverter()
        );

        var results =
            new List<ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat>();

        // Consumes the whole current value, as a converter must; the document is disposed only
        // after every inner list has been deserialized.
        using (var document = JsonDocument.ParseValue(ref reader)) {
            // The root must be an object. For example, {"a":[…],"b":[…]} yields two entries, a
            // then b, each holding its deserialized list.
            foreach (var targetProperty in document.RootElement.EnumerateObject()) {
                var dataRelated =
                    JsonSerializer
                        .Deserialize<
                            List<ExternalAdminDashboardItemCreateDataRelatedConditionalFormat>
                        >(
                            targetProperty.Value,
                            contextOptions
                        );

                results.Add(
                    new ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat {
                        FieldKey = targetProperty.Name,
                        DataRelated = dataRelated
                    }
                );
            }

            return results;
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<ExternalAdminDashboardItemCreateTargetFieldRelatedConditionalFormat> value,
        JsonSerializerOptions options
    ) {
        var contextOptions = new JsonSerializerOptions(options);
        contextOptions.Converters.Add(
            new ExternalAdminDashboardItemCreateDataRelatedConditionalFormatConverter()
        );

        // An empty list is written as {}. Each FieldKey becomes one property name.
        writer.WriteStartObject();

        foreach (var target in value) {
            writer.WritePropertyName(target.FieldKey);
            JsonSerializer
                .Serialize(
                    writer,
                    target.DataRelated,
                    contextOptions
                );
        }

        writer.WriteEndObject();
    }

}

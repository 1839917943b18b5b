/*
 * Picks the concrete type of a field-properties value. On read, the presence of a "formula"
 * property selects the measure-formula type, and otherwise the dimension type is used. On write,
 * the value is serialized by its runtime subtype.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;
public sealed class
    ExternalDashboardItemFieldPropertiesResponseConverter : JsonConverter<ExternalDashboardItemFieldPropertiesResponse>
{
    public override ExternalDashboardItemFieldPropertiesResponse
        Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        // Only presence counts, so "formula": null still selects the measure-formula type.
        // TryGetProperty matches the name case-sensitively, whatever the options say.
        return !doc.RootElement.TryGetProperty("formula", out _)
            ? JsonSerializer.Deserialize<ExternalDashboardItemDimensionPropertiesResponse>(doc.RootElement, options)!
            : JsonSerializer.Deserialize<ExternalDashboardItemMeasureFormulaPropertiesResponse>(doc.RootElement,
                options)!;
    }

    public override void Write(Utf8JsonWriter writer, ExternalDashboardItemFieldPropertiesResponse value,
        JsonSerializerOptions options)
    {
        // Serializing as the concrete subtype avoids re-entering this converter, which handles
        // only the base type. Any other subtype throws NotSupportedException.
        if (value is ExternalDashboardItemMeasureFormulaPropertiesResponse  measure)
            JsonSerializer.Serialize(writer, measure, options);
        else if (value is ExternalDashboardItemDimensionPropertiesResponse  dimension)
            JsonSerializer.Serialize(writer, dimension, options);
        else
            throw new NotSupportedException($"Тип свойств элемента данных {value.GetType().FullName} не поддерживается.");
    }
}

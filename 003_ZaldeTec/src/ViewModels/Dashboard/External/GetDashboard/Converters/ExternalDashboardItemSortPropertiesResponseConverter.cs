/*
 * Reads and writes sort properties that are declared only as an interface. Read buffers the value,
 * checks which keys are present and deserializes it as one concrete response type. Write switches
 * on the runtime type and serializes the value as that concrete type. Both go through the concrete
 * type rather than the interface, so the serializer does not pick this converter again for the
 * same value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardItemSortPropertiesResponseConverter : JsonConverter<IExternalDashboardItemSortPropertiesResponse?>
{
    public override IExternalDashboardItemSortPropertiesResponse? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value and moves the reader past it, so its keys can be
        // probed in any order; the document is disposed only after the chosen type has been
        // deserialized.
        using var jdoc = JsonDocument.ParseValue(ref reader);

        var root = jdoc.RootElement;
        // Есть и такой сценарий, когда в Накопитель БИ присылают не null, а просто пустой объект, и на это тоже нужно реагировать как на отсутствие Свойств Сортировки
        if (root.ToString().Equals("{}", StringComparison.OrdinalIgnoreCase))
        {
            // An object whose raw text is exactly "{}" means no sort properties, the same as a
            // null.
            return null;
        }

        // Any one of these three keys marks the pivot shape; "formula" then chooses measure or
        // dimension. For example, {"pivot_key":"k","formula":"f"} becomes the pivot
        // measure-formula type.
        if (root.TryGetProperty("apply_for", out _)
            || root.TryGetProperty("pivot_key", out _) // В конфигураторе графика выбрали "Сводную таблицу" График, потом нажали "Сохранить" и "Обновить дашборд"
            || root.TryGetProperty("pivot_column_stack", out _)
            ) // PIVOT
        {
            return !root.TryGetProperty("formula", out _)
                ? JsonSerializer.Deserialize<ExternalDashboardItemPivotSortDimensionPropertiesResponse>(root, options)
                : JsonSerializer.Deserialize<ExternalDashboardItemPivotSortMeasureFormulaPropertiesResponse>(root, options);
        }

        // Checked only after the pivot keys, so an object with both "apply_for" and "axis" is read
        // as pivot, not heat map.
        if (root.TryGetProperty("axis", out _))
            return JsonSerializer.Deserialize<ExternalDashboardItemHeatMapSortDimensionPropertiesResponse>(root, options);

        // Fallback for an object with no pivot keys and no "axis": "formula" present gives the
        // measure-formula type, otherwise the dimension type.
        return !root.TryGetProperty("formula", out _)
            ? JsonSerializer.Deserialize<ExternalDashboardItemSortDimensionPropertiesResponse>(root, options)
            : JsonSerializer.Deserialize<ExternalDashboardItemSortMeasureFormulaPropertiesResponse>(root, options);
    }

    public override void Write(Utf8JsonWriter writer, IExternalDashboardItemSortPropertiesResponse? value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case ExternalDashboardItemPivotSortDimensionPropertiesResponse pivotSortDimensionPropertiesResponse:
                JsonSerializer.Serialize(writer, pivotSortDimensionPropertiesResponse, options);
                break;
            case ExternalDashboardItemPivotSortMeasureFormulaPropertiesResponse pivotSortMeasureFormulaPropertiesResponse:
                JsonSerializer.Serialize(writer, pivotSortMeasureFormulaPropertiesResponse, options);
                break;
            case ExternalDashboardItemHeatMapSortDimensionPropertiesResponse heatMapSortDimensionPropertiesResponse:
                JsonSerializer.Serialize(writer, heatMapSortDimensionPropertiesResponse, options);
                break;
            case ExternalDashboardItemSortMeasureFormulaPropertiesResponse sortMeasureFormulaPropertiesResponse:
                JsonSerializer.Serialize(writer, sortMeasureFormulaPropertiesResponse, options);
                break;
            case ExternalDashboardItemSortDimensionPropertiesResponse sortDimensionPropertiesResponse:
                JsonSerializer.Serialize(writer, sortDimensionPropertiesResponse, options);
                break;
            default:
                // Any runtime type not matched above ends up here and throws
                // NotSupportedException.
                throw new NotSupportedException($"Тип сортировки {value!.GetType().FullName} не поддерживается.");
        }
    }
}

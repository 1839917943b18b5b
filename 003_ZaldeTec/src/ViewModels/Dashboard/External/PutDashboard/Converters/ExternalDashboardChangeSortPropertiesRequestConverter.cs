/*
 * Turns a JSON sort object into one of five concrete sort-request classes by testing which
 * property names it has, and writes those classes back. Read checks in a fixed order: the empty
 * object, then the pivot keys apply_for, pivot_key and pivot_column_stack without and then with
 * formula, then axis, then formula alone, with a dimension sort as the fallback. Only the last two
 * outcomes pass through a validator. Write dispatches on the runtime type of the value.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Validators;
// ReSharper disable StringLiteralTypo

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

/// <summary>
/// Конвертер <see cref="IExternalDashboardChangeSortPropertiesRequest"/> для External.
/// </summary>
public sealed class ExternalDashboardChangeSortPropertiesRequestConverter
    : JsonConverter<IExternalDashboardChangeSortPropertiesRequest>
{
    /// <inheritdoc />
    public override IExternalDashboardChangeSortPropertiesRequest? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffering the whole value lets the property tests below probe it repeatedly; root
        // depends on jsonDocument, which stays alive until Read returns.
        using var jsonDocument = JsonDocument.ParseValue(ref reader);
        JsonElement root = jsonDocument.RootElement;
        
        // Сортировка отсутствует.
        if (root.ToString().Equals("{}", StringComparison.OrdinalIgnoreCase))
        {
            // Matches only the exact raw text {}; an object such as { } with whitespace inside
            // falls through to the checks below.
            return null;
        }

        // Сортировка для раскладки.
        // Для сортировки раскладки нет правила:
        // - в котором есть свойство 'formula'.
        if (
            (root.TryGetProperty("apply_for", out JsonElement _) ||
             root.TryGetProperty("pivot_key", out JsonElement _) ||
             root.TryGetProperty("pivot_column_stack", out JsonElement _))
            && !root.TryGetProperty("formula", out JsonElement _))
        {
            // The pivot tests run before axis, so an object carrying both apply_for and axis
            // becomes a pivot sort; {"pivot_key": "k"} with no formula lands here.
            return JsonSerializer.Deserialize<ExternalDashboardChangePivotSortDimensionPropertiesRequest>(root, options);
        }
        // Сортировка для раскладки по показателю.
        if (
            (root.TryGetProperty("apply_for", out JsonElement _) ||
             root.TryGetProperty("pivot_key", out JsonElement _) ||
             root.TryGetProperty("pivot_column_stack", out JsonElement _))
            && root.TryGetProperty("formula", out JsonElement _))
        {
            return JsonSerializer.Deserialize<ExternalDashboardChangePivotSortMeasureFormulaPropertiesRequest>(root, options);
        }

        // Сортировка для тепловой карты.
        if (root.TryGetProperty("axis", out JsonElement _))
        {
            // Checked before formula, so an object with axis and formula but no pivot keys becomes
            // a heat-map sort and skips the measure validator.
            return JsonSerializer.Deserialize<ExternalDashboardChangeHeatMapSortDimensionPropertiesRequest>(root, options);
        }

        // Сортировка по мере.
        // Для сортировки по мере есть правило:
        // - свойство 'formula' предопределенно.
        if (root.TryGetProperty("formula", out JsonElement _))
        {
            ExternalDashboardChangeSortMeasureFormulaPropertiesRequest sortMeasureFormula =
                JsonSerializer.Deserialize<ExternalDashboardChangeSortMeasureFormulaPropertiesRequest>(root, options)!;
            
            // The validation result and the raw root go to ThrowIfInvalid together before the
            // object is returned.
            ExternalDashboardChangeConverterValidation.ThrowIfInvalid(
                new ExternalDashboardChangeSortMeasureFormulaPropertiesRequestValidator().Validate(sortMeasureFormula),
                root);
            
            return sortMeasureFormula;
        }

        // Сортировка по размерности.
        ExternalDashboardChangeSortDimensionPropertiesRequest sortDimension =
            JsonSerializer.Deserialize<ExternalDashboardChangeSortDimensionPropertiesRequest>(root, options)!;

        // Reached by any object with none of apply_for, pivot_key, pivot_column_stack, axis or
        // formula.
        ExternalDashboardChangeConverterValidation.ThrowIfInvalid(
            new ExternalDashboardChangeSortDimensionPropertiesRequestValidator().Validate(sortDimension),
            root);

        return sortDimension;
    }
    
    /// <inheritdoc />
    public override void Write(
        Utf8JsonWriter writer, IExternalDashboardChangeSortPropertiesRequest value, JsonSerializerOptions options)
    {
        // Each case serializes through the concrete generic type, so the serializer uses that
        // class's own contract rather than re-entering this interface converter.
        switch (value)
        {
            case ExternalDashboardChangePivotSortDimensionPropertiesRequest sortDimensionPivotCrossTable:
                JsonSerializer.Serialize(writer, sortDimensionPivotCrossTable, options);
                return;
            case ExternalDashboardChangePivotSortMeasureFormulaPropertiesRequest sortMeasureFormulaPivot:
                JsonSerializer.Serialize(writer, sortMeasureFormulaPivot, options);
                return;
            case ExternalDashboardChangeHeatMapSortDimensionPropertiesRequest sortDimensionHeatMap:
                JsonSerializer.Serialize(writer, sortDimensionHeatMap, options);
                return;
            case ExternalDashboardChangeSortMeasureFormulaPropertiesRequest sortMeasureFormula:
                JsonSerializer.Serialize(writer, sortMeasureFormula, options);
                return;
            case ExternalDashboardChangeSortDimensionPropertiesRequest sortDimension:
                JsonSerializer.Serialize(writer, sortDimension, options);
                return;
            default:
                // Any other implementation raises NotSupportedException naming its full type.
                throw new NotSupportedException(
                    $"Тип сортировки {value.GetType().FullName} не поддерживается.");
        }
    }
}

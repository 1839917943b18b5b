/*
 * Picks the concrete ISortProperties class for a sort JSON object from the properties it carries,
 * and writes each known class back under its own type. Pivot markers are tested first, then axis,
 * then formula, with SortDimensionProperties as the fallback, so the order of these checks decides
 * the type when several markers appear together. Only the plain measure-formula branch is
 * validated, through ExceptionConvertorHelper.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation.Results;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.Helpers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class DataSortConvertor : JsonConverter<ISortProperties>
{
    public override ISortProperties? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // An object whose raw text is exactly {} means no sort and returns null.
        if (root.ToString().Equals("{}", StringComparison.OrdinalIgnoreCase))
            return null;
        // Any one of apply_for, pivot_key or pivot_column_stack marks a pivot sort; within it
        // formula separates measure from dimension, so {"pivot_key": "k", "formula": "f"} becomes
        // PivotSortMeasureFormulaProperties.
        if (root.TryGetProperty("apply_for", out var _) || root.TryGetProperty("pivot_key", out var _) || root.TryGetProperty("pivot_column_stack", out var _))
        {
            if (root.TryGetProperty("formula", out var _))
                return JsonSerializer.Deserialize<PivotSortMeasureFormulaProperties>(root, options);
            return JsonSerializer.Deserialize<PivotSortDimensionProperties>(root, options);
        }
        // Reached only without pivot markers; axis wins over formula here, so {"axis": "x",
        // "formula": "f"} becomes HeatMapSortDimensionProperties.
        if (root.TryGetProperty("axis", out var _))
            return JsonSerializer.Deserialize<HeatMapSortDimensionProperties>(root, options);
        if (root.TryGetProperty("formula", out var _))
        {
            var formula = JsonSerializer.Deserialize<SortMeasureFormulaProperties>(root, options);
            Validate(formula, root);
            return formula;
        }
        // Any other object that is not {} ends here without validation.
        return JsonSerializer.Deserialize<SortDimensionProperties>(root, options);
    }

    public override void Write(Utf8JsonWriter writer, ISortProperties value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case PivotSortDimensionProperties dim:
                JsonSerializer.Serialize(writer, dim, options);
                break;
            case PivotSortMeasureFormulaProperties form:
                JsonSerializer.Serialize(writer, form, options);
                break;
            case HeatMapSortDimensionProperties heat:
                JsonSerializer.Serialize(writer, heat, options);
                break;
            case SortMeasureFormulaProperties smf:
                JsonSerializer.Serialize(writer, smf, options);
                break;
            case SortDimensionProperties sd:
                JsonSerializer.Serialize(writer, sd, options);
                break;
            default:
                throw new NotSupportedException("Type not supported for serialization.");
        }
    }

    /// <summary>
    /// Checks a plain sort with its FluentValidation validator and throws ValidationException
    /// carrying the raw JSON on failure; Read calls it only for SortMeasureFormulaProperties.
    /// </summary>
    public void Validate(ISortProperties itemProperties, JsonElement rootElement)
    {
        ValidationResult result;
        switch (itemProperties)
        {
            case SortDimensionProperties dim:
                var dimValidator = new SortDimensionFormulaDataConfigItemPropertiesValidator();
                result = dimValidator.Validate(dim);
                break;
            case SortMeasureFormulaProperties form:
                var formValidator = new SortMeasureFormulaDataConfigItemPropertiesValidator();
                result = formValidator.Validate(form);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(itemProperties));
        }
        ExceptionConvertorHelper.ThrowException(result, rootElement);
    }
}

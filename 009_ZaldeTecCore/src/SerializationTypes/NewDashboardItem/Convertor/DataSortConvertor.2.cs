/*
 * Converts sort settings between JSON and four concrete ISortProperties types, chosen by which
 * keys the object contains. An object whose raw text is exactly "{}" reads as null. Objects with a
 * pivot key are pivot sorts and the rest are plain sorts; within each group, a "formula" key
 * selects the measure-formula variant and its absence the dimension variant. Only plain
 * measure-formula sorts are passed to Validate. Write serializes each of the four types as its
 * concrete class.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation.Results;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.Helpers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace  ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class DataSortConvertor: JsonConverter<ISortProperties>
{
    public override ISortProperties? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);

        JsonElement rootElement = document.RootElement;

        // For an object, ToString returns the raw JSON text, so only the exact text "{}" matches;
        // "{ }" with a space goes on to the key checks and ends up as SortDimensionProperties.
        if (rootElement.ToString().Equals("{}"))
        {
           return null;
        }
        
        // Any one of these three keys marks a pivot sort, and this is checked before "formula". An
        // object with both "pivot_key" and "formula" is therefore a
        // PivotSortMeasureFormulaProperties.
        if (rootElement.TryGetProperty("apply_for", out _)
            || rootElement.TryGetProperty("pivot_key", out _)
            || rootElement.TryGetProperty("pivot_column_stack", out _))
        {
            if (rootElement.TryGetProperty("formula", out _))
            {
                return JsonSerializer.Deserialize<PivotSortMeasureFormulaProperties>(rootElement, options);
            }

            // Pivot results are returned straight from deserialization, without the Validate step.
            return JsonSerializer.Deserialize<PivotSortDimensionProperties>(rootElement, options);
        }
        
        // Only the non-pivot formula variant reaches Validate.
        if (rootElement.TryGetProperty("formula", out _))
        {
            SortMeasureFormulaProperties result =
                JsonSerializer.Deserialize<SortMeasureFormulaProperties>(rootElement, options);
            Validate(result,rootElement);
            return result;
        }
        
        // Non-pivot objects without "formula" also return without validation.
        return JsonSerializer.Deserialize<SortDimensionProperties>(rootElement, options);
    }

    public override void Write(Utf8JsonWriter writer, ISortProperties value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case PivotSortDimensionProperties pivotSortDimensionProperties:
                JsonSerializer.Serialize(writer, pivotSortDimensionProperties, options);
                break;
            case PivotSortMeasureFormulaProperties pivotSortMeasureFormulaProperties:
                JsonSerializer.Serialize(writer, pivotSortMeasureFormulaProperties, options);
                break;
            case SortMeasureFormulaProperties sortMeasureFormulaProperties:
                JsonSerializer.Serialize(writer, sortMeasureFormulaProperties, options);
                break;
            case SortDimensionProperties sortDimensionProperties:
                JsonSerializer.Serialize(writer, sortDimensionProperties, options);
                break;
            default:
                throw new NotSupportedException("Type not supported for serialization.");
        }
    }

    /// <summary>
    /// Dispatches on the runtime type to the validator for plain dimension or measure-formula
    /// sorts. Any other ISortProperties, including the pivot types, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public void Validate(ISortProperties itemProperties, JsonElement rootElement)
    {
        ValidationResult validationResult = itemProperties switch
        {
            SortDimensionProperties sortDimensionProperties => new
                    SortDimensionFormulaDataConfigItemPropertiesValidator()
                .Validate(sortDimensionProperties),
            SortMeasureFormulaProperties sortMeasureFormulaProperties => new
                SortMeasureFormulaDataConfigItemPropertiesValidator()
                .Validate(sortMeasureFormulaProperties),
            _ => throw new ArgumentOutOfRangeException(nameof(itemProperties))
        };

        ExceptionConvertorHelper.ThrowException(validationResult, rootElement);
    }
}

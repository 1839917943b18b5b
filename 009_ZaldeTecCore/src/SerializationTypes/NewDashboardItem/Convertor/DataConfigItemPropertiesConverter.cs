/*
 * Reads a data-config item's properties as either a measure-formula or a dimension variant, chosen
 * by whether a formula property is present, and validates the result with the matching
 * FluentValidation validator before returning it. A failed validation becomes a
 * ValidationException through ExceptionConvertorHelper, whose message includes the raw JSON of the
 * item. Write serializes the two known variants by their concrete types and rejects anything else.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;
using FluentValidation.Results;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.Helpers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class DataConfigItemPropertiesConverter : JsonConverter<AbstractFieldDataConfigItemProperties>
{
    public override AbstractFieldDataConfigItemProperties Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        // Only the presence of formula decides, even when its value is null: {"formula": null}
        // yields MeasureFormulaDataConfigItemProperties, while an object without it yields
        // DimensionDataConfigItemProperties.
        if (root.TryGetProperty("formula", out _))
        {
            // Deserializing as the concrete type does not re-enter this converter, since a
            // JsonConverter<T> matches only T itself.
            var measure = JsonSerializer.Deserialize<MeasureFormulaDataConfigItemProperties>(root, options);
            Validate(typeof(MeasureFormulaDataConfigItemProperties), measure!, root);
            return measure;
        }
        var dimension = JsonSerializer.Deserialize<DimensionDataConfigItemProperties>(root, options);
        Validate(typeof(DimensionDataConfigItemProperties), dimension!, root);
        return dimension;
    }

    public void Validate(Type type, AbstractBaseDataConfigItemProperties itemProperties, JsonElement rootElement)
    {
        ValidationResult result;
        switch (itemProperties)
        {
            case DimensionDataConfigItemProperties dimension:
                var dimValidator = new DimensionDataConfigItemPropertiesValidator();
                result = dimValidator.Validate(dimension);
                break;
            case MeasureFormulaDataConfigItemProperties measure:
                var measureValidator = new MeasureFormulaDataConfigItemPropertiesValidator();
                result = measureValidator.Validate(measure);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(itemProperties));
        }
        // Throws when the result has errors; the parsed root is passed so the message can show the
        // offending JSON.
        ExceptionConvertorHelper.ThrowException(result, rootElement);
    }

    public override void Write(Utf8JsonWriter writer, AbstractFieldDataConfigItemProperties value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case MeasureFormulaDataConfigItemProperties measure:
                JsonSerializer.Serialize(writer, measure, options);
                break;
            case DimensionDataConfigItemProperties dimension:
                JsonSerializer.Serialize(writer, dimension, options);
                break;
            default:
                throw new NotSupportedException("Type not supported for serialization.");
        }
    }
}

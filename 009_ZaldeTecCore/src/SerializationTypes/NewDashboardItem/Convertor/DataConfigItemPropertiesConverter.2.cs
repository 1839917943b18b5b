/*
 * Converts the JSON for a data-config item into one of two concrete property types chosen by the
 * object's shape, then validates it. Read parses the value once and checks for a "formula" key: if
 * it is present the object becomes MeasureFormulaDataConfigItemProperties, and otherwise it
 * becomes DimensionDataConfigItemProperties. Either result is passed with the source element to
 * Validate, which runs the matching FluentValidation validator and passes the outcome to
 * ExceptionConvertorHelper.ThrowException. Write dispatches on the runtime type and serializes the
 * value as its concrete class.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation.Results;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.Helpers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class DataConfigItemPropertiesConverter : JsonConverter<AbstractFieldDataConfigItemProperties>
{
    public override AbstractFieldDataConfigItemProperties Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);

        JsonElement rootElement = document.RootElement;
        // Only the presence of the key matters, even a null value counts, and the match is
        // case-sensitive, so an object with "Formula" takes the dimension path.
        if (rootElement.TryGetProperty("formula", out _))
        {
            MeasureFormulaDataConfigItemProperties result =
                JsonSerializer.Deserialize<MeasureFormulaDataConfigItemProperties>(rootElement, options);
            Validate(typeof(MeasureFormulaDataConfigItemProperties), result!, rootElement);
            return result;
        }

        // Any object without "formula" lands here; no other discriminator is checked.
        var resultDimension = JsonSerializer
            .Deserialize<DimensionDataConfigItemProperties>(rootElement, options);
        Validate(typeof(DimensionDataConfigItemProperties), resultDimension!, rootElement);
        return resultDimension!;
    }

    /// <summary>
    /// The switch works on the runtime type of itemProperties, so any subclass other than the two
    /// handled here throws ArgumentOutOfRangeException.
    /// </summary>
    public void Validate(Type type, AbstractBaseDataConfigItemProperties itemProperties, JsonElement rootElement)
    {
        ValidationResult validationResult = itemProperties switch
        {
            DimensionDataConfigItemProperties dimensionDataConfigItemProperties => new
                DimensionDataConfigItemPropertiesValidator()
                .Validate(dimensionDataConfigItemProperties),
            MeasureFormulaDataConfigItemProperties measureDataConfigItemProperties => new
                MeasureFormulaDataConfigItemPropertiesValidator()
                .Validate(measureDataConfigItemProperties),
            _ => throw new ArgumentOutOfRangeException(nameof(itemProperties))
        };
        
        // The source element goes along with the result so the helper can refer to the JSON that
        // produced it.
        ExceptionConvertorHelper.ThrowException(validationResult, rootElement);
    }

    public override void Write(
        Utf8JsonWriter writer,
        AbstractFieldDataConfigItemProperties value,
        JsonSerializerOptions options)
    {
        // Serializing the concrete type, not the abstract one, makes the writer emit the
        // subclass's own properties.
        switch (value)
        {
            case MeasureFormulaDataConfigItemProperties measureDataConfig:
                JsonSerializer.Serialize(writer, measureDataConfig, options);
                break;
            
            case DimensionDataConfigItemProperties dimensionDataConfigItemProperties:
                JsonSerializer.Serialize(writer, dimensionDataConfigItemProperties, options);
                break;
            
            default:
                throw new NotSupportedException("Type not supported for serialization.");
        }
    }

}

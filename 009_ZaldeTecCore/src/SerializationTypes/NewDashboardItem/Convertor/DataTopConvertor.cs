/*
 * Reads every top-N JSON value as a DataTopNMeasureFormula and runs DataTopMeasureFormulaValidator
 * on it; Write accepts only that class and throws NotSupportedException for any other IDataTopN.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class DataTopConvertor : JsonConverter<IDataTopN>
{
    public override IDataTopN? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        // No property is inspected here, unlike the sort and relation converters, so the JSON's
        // shape never changes the resulting type.
        var obj = JsonSerializer.Deserialize<DataTopNMeasureFormula>(doc.RootElement, options);
        var validator = new DataTopMeasureFormulaValidator();
        validator.Validate(obj!);
        return obj;
    }

    public override void Write(Utf8JsonWriter writer, IDataTopN value, JsonSerializerOptions options)
    {
        if (value is DataTopNMeasureFormula dtm)
            JsonSerializer.Serialize(writer, dtm, options);
        else
            throw new NotSupportedException("Type not supported for serialization.");
    }
}

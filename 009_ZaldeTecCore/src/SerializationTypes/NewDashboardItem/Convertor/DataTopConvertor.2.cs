/*
 * Reads and writes top-N settings for a data item. Read always produces a DataTopNMeasureFormula,
 * whatever keys the JSON holds, and runs DataTopMeasureFormulaValidator on it. Write accepts only
 * that same concrete type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation.Results;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.Helpers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

public sealed class DataTopConvertor : JsonConverter<IDataTopN>
{
    public override IDataTopN Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using (JsonDocument document = JsonDocument.ParseValue(ref reader))
        {
           // There is no shape check, so every JSON object is treated as the measure-formula form.
           var result = JsonSerializer.Deserialize<DataTopNMeasureFormula>(document.RootElement, options);

           new DataTopMeasureFormulaValidator().Validate(result);
           return result;
        }
    }

    /// <summary>
    /// DataTopNMeasureFormula is the only implementation handled here; any other IDataTopN throws
    /// NotSupportedException.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, IDataTopN value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case DataTopNMeasureFormula dataTopNMeasureFormula:
                JsonSerializer.Serialize(writer, dataTopNMeasureFormula, options);
                break;
            
            default:
                throw new NotSupportedException("Type not supported for serialization.");
        }
    }
}

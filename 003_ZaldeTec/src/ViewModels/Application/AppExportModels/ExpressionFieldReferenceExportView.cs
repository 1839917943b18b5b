using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a link between an expression and a data set field. Both ids are the exporting
/// server's ids; the importer maps them to the new ids before the reference is saved.
/// </summary>
public sealed class ExpressionFieldReferenceExportView : IImportable<ExpressionFieldReference>
{
    [JsonPropertyName("expressionId")]
    public int ExpressionId { get; set; }

    [JsonPropertyName("dataSetFieldId")]
    public int DataSetFieldId { get; set; }

    public ExpressionFieldReference Import(IMapper mapper)
    {
        return new ExpressionFieldReference
        {
            ExpressionId = ExpressionId,
            DataSetFieldId = DataSetFieldId
        };
    }
}

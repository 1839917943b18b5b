using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of an expression used by an application (a formula or a variable). Import leaves
/// ApplicationId and ExpressionId for the importer, which sets the new ids.
/// </summary>
public sealed class ExpressionApplicationReferenceExportView : IImportable<ExpressionApplicationReference>
{
    [JsonPropertyName("expressionId")]
    public int ExpressionId { get; set; }

    [JsonPropertyName("expression")]
    public ExpressionExportView? Expression { get; set; }

    [JsonPropertyName("isVariable")]
    public bool IsVariable { get; set; }

    public ExpressionApplicationReference Import(IMapper mapper)
    {
        return new ExpressionApplicationReference
        {
            ExpressionId = ExpressionId,
            IsVariable = IsVariable
        };
    }
}

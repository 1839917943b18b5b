using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of an expression (formula). Import builds a new expression without an id and
/// without field references: the importer restores the references itself once the fields are mapped.
/// </summary>
public sealed class ExpressionExportView : IImportable<Expression>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("formulaText")]
    public string FormulaText { get; set; }

    [JsonPropertyName("fieldReferences")]
    public List<ExpressionFieldReferenceExportView>? FieldReferences { get; set; }

    [JsonPropertyName("isSqlMode")]
    public bool IsSqlMode { get; set; }

    public Expression Import(IMapper mapper)
    {
        return new Expression
        {
            Title = Title,
            FormulaText = FormulaText,
            IsSqlMode = IsSqlMode
        };
    }
}

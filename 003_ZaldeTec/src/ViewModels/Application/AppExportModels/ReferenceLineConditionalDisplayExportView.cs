using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a reference line's conditional display.
/// </summary>
public sealed class ReferenceLineConditionalDisplayExportView : IImportable<ReferenceLineConditionalDisplay>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("sourceFieldId")]
    public int SourceFieldId { get; set; }

    public ReferenceLineConditionalDisplay Import(IMapper mapper)
    {
        return mapper.Map<ReferenceLineConditionalDisplay>(this);
    }
}

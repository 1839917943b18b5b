/*
 * Variable control view settings in export form. They point to an expression by nullable id and
 * also hold it as a nested ExpressionExportView, and AutoMapper builds the entity from both.
 */
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemVariableControlViewSettingsExportView : IImportable<DashboardItemVariableControlViewSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("expressionId")]
    public int? ExpressionId { get; set; }

    /// <summary>
    /// Has no JsonPropertyName, so its JSON name comes from the serializer options.
    /// </summary>
    public ExpressionExportView Expression { get; set; }

    public DashboardItemVariableControlViewSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemVariableControlViewSettings>(this);
    }
}

/*
 * Export form of a dashboard item measure: the measure type plus its expression, given both as
 * ExpressionId and as a full nested ExpressionExportView. Import passes the whole object, nested
 * expression included, to AutoMapper to build a DashboardItemMeasure.
 */
using AutoMapper;
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemMeasureExportView : IImportable<DashboardItemMeasure>
{
    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("expressionId")]
    public int ExpressionId { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("expression")]
    public ExpressionExportView Expression { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("measureType")]
    public MeasureType MeasureType { get; set; }

    public DashboardItemMeasure Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemMeasure>(this);
    }
}

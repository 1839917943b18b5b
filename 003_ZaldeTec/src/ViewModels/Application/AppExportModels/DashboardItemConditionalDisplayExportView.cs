using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget's conditional display. The ids are the exporting server's ids; the
/// importer maps them to the new ones.
/// </summary>
public sealed class DashboardItemConditionalDisplayExportView : IImportable<DashboardItemConditionalDisplay>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("dashboardItemId")]
    public int DashboardItemId { get; set; }

    [JsonPropertyName("sourceFieldId")]
    public int SourceFieldId { get; set; }

    public DashboardItemConditionalDisplay Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemConditionalDisplay>(this);
    }
}

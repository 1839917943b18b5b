using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a button widget's settings. Id is kept so the importer can remap the actions
/// that point at the button.
/// </summary>
public sealed class DashboardItemButtonViewSettingsExportView : IImportable<DashboardItemButtonViewSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    public DashboardItemButtonViewSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemButtonViewSettings>(this);
    }
}

using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a container widget's settings.
/// </summary>
public sealed class DashboardItemContainerViewSettingExportView : IImportable<DashboardItemContainerViewSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("selectedTabIndex")]
    public int SelectedTabIndex { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    public DashboardItemContainerViewSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemContainerViewSettings>(this);
    }
}

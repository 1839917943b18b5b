/*
 * Navigation action in export form, which links by nullable id to a target dashboard item and to
 * button or image view settings. AutoMapper builds the NavigationAction entity from it.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemNavigationActionExportView : IImportable<NavigationAction>
{
    /// <summary>
    /// Serialized as "dashboardItemId" even though the property is named DashboardId.
    /// </summary>
    [JsonPropertyName("dashboardItemId")]
    public int? DashboardId { get; set; }

    [JsonPropertyName("buttonViewSettings")]
    public int? DashboardItemButtonViewSettingsId { get; set; }

    [JsonPropertyName("imageViewSettings")]
    public int? DashboardItemImageViewSettingsId { get; set; }


    public NavigationAction Import(IMapper mapper)
    {
        return mapper.Map<NavigationAction>(this);
    }
}

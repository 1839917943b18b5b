using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget action that applies a filter bookmark. The ids are the exporting
/// server's ids; the importer maps them to the new ones.
/// </summary>
public sealed class DashboardItemBookmarkActionExportView : IImportable<DashboardItemBookmarkAction>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("dashboardItemActionType")]
    public DashboardItemActionType DashboardItemActionType { get; set; }

    [JsonPropertyName("dashboardItemButtonViewSettingsId")]
    public int? DashboardItemButtonViewSettingsId { get; set; }

    [JsonPropertyName("dashboardItemImageViewSettingsId")]
    public int? DashboardItemImageViewSettingsId { get; set; }

    [JsonPropertyName("filterBookmarkId")]
    public int? FilterBookmarkId { get; set; }

    public DashboardItemBookmarkAction Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemBookmarkAction>(this);
    }
}

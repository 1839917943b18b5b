/*
 * Export form of image view settings, with the uploads kept as a single string as read from JSON.
 * Import maps it with AutoMapper into a DashboardItemImageViewSettings entity.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemImageViewSettingsExportView : IImportable<DashboardItemImageViewSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("uploads")]
    public string Uploads { get; set; }

    public DashboardItemImageViewSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemImageViewSettings>(this);
    }
}

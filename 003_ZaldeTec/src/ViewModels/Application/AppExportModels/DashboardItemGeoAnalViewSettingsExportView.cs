/*
 * Export form of geo-analysis view settings whose layers stay as raw JSON in a JsonDocument, which
 * may be null. AutoMapper turns the object into a DashboardItemGeoAnalViewSettings entity.
 */
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemGeoAnalViewSettingsExportView : IImportable<DashboardItemGeoAnalViewSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("geoLayers")]
    public JsonDocument? GeoLayers { get; set; }

    public DashboardItemGeoAnalViewSettings Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemGeoAnalViewSettings>(this);
    }
}

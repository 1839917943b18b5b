/*
 * Keeps geo layer configuration as a JsonDocument for a dashboard item's base view settings, and
 * exports it through AutoMapper.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ViewSettings;

public sealed class DashboardItemGeoAnalViewSettings : IExportable<DashboardItemGeoAnalViewSettingsExportView>
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }

    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }

    /// <summary>
    /// Stored in a jsonb column, so the layer content is only parsed as JSON and is not checked
    /// against any shape here.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public JsonDocument GeoLayers { get; set; }

    public DashboardItemGeoAnalViewSettingsExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        return mapper.Map<DashboardItemGeoAnalViewSettingsExportView>(this);
    }
}

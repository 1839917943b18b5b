/*
 * Geo-analysis view settings that link base view settings to the item's map layers, kept as one
 * jsonb JSON document.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

public sealed class DashboardItemGeoAnalViewSettings
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }
    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }

    /// <summary>
    /// JSON-массив слоев карт для данного элемента панели
    /// </summary>
    [Column(TypeName = "jsonb")]
    public JsonDocument GeoLayers { get; set; }
}

/*
 * Non-sealed base for per-field data settings; heat-map, KPI and pivot subclasses add sort links
 * to the one dashboard item field.
 */
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;

public class DashboardItemFieldBaseDataSettings
{
    public int Id { get; set; }
    
    /// <summary>
    /// Internal link
    /// </summary>
    public int DashboardItemFieldId { get; set; }
    public DashboardItemField DashboardItemField { get; set; }
}

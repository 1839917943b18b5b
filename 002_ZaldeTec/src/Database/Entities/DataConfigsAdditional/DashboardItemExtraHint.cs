using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional;

public class DashboardItemExtraHint
{
    public int Id { get; set; }
    
    /// <summary>
    /// Internal link
    /// </summary>
    public int DashboardItemFieldId { get; set; }
    /// <summary>
    /// DashboardItemFieldId is not nullable, so every hint belongs to exactly one field.
    /// </summary>
    public DashboardItemField DashboardItemField { get; set; }
    
    /// <summary>
    /// Order priority in Dimension
    /// </summary>
    public int Order { get; set; }
    
    /// <summary>
    /// Avk.Key in Database
    /// </summary>
    public string Key { get; set; }
}

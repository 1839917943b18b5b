using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional;

public class DashboardItemDrillState
{
    public int Id { get; set; }
    
    /// <summary>
    /// Link to Dashboard Item
    /// </summary>
    public int DashboardItemId { get; set; }
    public DashboardItem DashboardItem { get; set; }
    
    /// <summary>
    /// Link to Dashboard Item Field
    /// </summary>
    public int DashboardItemFieldId { get; set; }
    /// <summary>
    /// Both keys are non-nullable, so a drill state always needs both a dashboard item and a field.
    /// </summary>
    public DashboardItemField DashboardItemField { get; set; }
    
    /// <summary>
    /// How fields were sorted at the moment
    /// </summary>
    public int SortOrder { get; set; }
}

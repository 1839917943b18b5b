namespace ZaldeTec.Database.Entities;

/// <summary>
/// Opens a dashboard. Deleting the target dashboard, or the item the action belongs to, deletes
/// the action.
/// </summary>
public class NavigationAction : DashboardItemAction
{
    public int? DashboardId { get; set; }
    public Dashboard? Dashboard { get; set; }

    public int? DashboardItemId { get; set; }
    public DashboardItem? DashboardItem { get; set; }
}

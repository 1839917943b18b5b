/*
 * Conditional display owned by a dashboard item, adding a DashboardItemId link to the base record.
 */
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;

public sealed class DashboardItemConditionalDisplay : Abstract.ConditionalDisplay
{
    public DashboardItem DashboardItem { get; set; }
    public int DashboardItemId { get; set; }
}

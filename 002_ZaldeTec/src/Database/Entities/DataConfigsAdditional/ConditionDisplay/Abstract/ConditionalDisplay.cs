/*
 * Abstract base for conditional-display records, each tied by SourceFieldId to one dashboard item
 * field.
 */
using ZaldeTec.Database.Entities.DataConfigs;
 

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay.Abstract;

public abstract class ConditionalDisplay
{
    public int Id { get; set; }

    public DashboardItemField SourceField { get; set; }
    public int SourceFieldId { get; set; }
}

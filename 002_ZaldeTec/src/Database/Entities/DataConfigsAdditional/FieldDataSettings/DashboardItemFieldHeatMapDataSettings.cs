/*
 * Heat-map settings for a field: a required sort record and the axis that sort applies to.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;

public sealed class DashboardItemFieldHeatMapDataSettings: DashboardItemFieldBaseDataSettings
{
    public int SortId { get; set; }
    public DashboardItemSort Sort { get; set; }
    public SortAxis ApplyForAxis { get; set; }
}

/*
 * Describes one dimension of a dashboard item: its DimensionType and an optional DataSetField,
 * whose id is null when unset.
 */
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.Enums.DataConfigsAdditional;
namespace ZaldeTec.Database.Entities.DataConfigs;

public sealed class DashboardItemDimension
{
    public int Id { get; set; }
    
    public int? DataSetFieldId { get; set; }
    public DataSetField? DataSetField { get; set; }
    
    public DimensionType DimensionType { get; set; }
}

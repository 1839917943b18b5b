using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional;

/// <summary>
/// Type of sorting for the field
/// </summary>
public sealed class DashboardItemSort
{
    public int Id { get; set; }
    
    /// <summary>
    /// Internal link
    /// </summary>
    public int DashboardItemFieldId { get; set; }
    /// <summary>
    /// This is the owning field, which is distinct from TargetField further down.
    /// </summary>
    public DashboardItemField DashboardItemField { get; set; }
    
    /// <summary>
    /// Sort type
    /// </summary>
    public ConfigSortType SortType { get; set; }
    
    /// <summary>
    /// Internal link to sort target field
    /// </summary>
    public int? TargetFieldId { get; set; }
    /// <summary>
    /// This is a second, optional link to DashboardItemField. A null TargetFieldId means the sort
    /// has no target field.
    /// </summary>
    public DashboardItemField TargetField { get; set; }
    
    /// <summary>
    /// Whether the target is field from related Dimension
    /// </summary>
    public bool IsTargetRelated { get; set; }
}

using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional;

/// <summary>
/// Additional settings for field sortings
/// </summary>
public sealed class DashboardItemTopN
{
    public int Id { get; set; }
    
    /// <summary>
    /// Internal link
    /// </summary>
    public int DashboardItemFieldId { get; set; }
    /// <summary>
    /// This is the field that owns this Top N setting. MergeOther defaults to false, and OtherAlias
    /// is nullable, so a merged group may have no name.
    /// </summary>
    public DashboardItemField DashboardItemField { get; set; }
    
    /// <summary>
    /// Count of the fields, that we need to display exactly
    /// </summary>
    public int Count { get; set; }
    
    /// <summary>
    /// Do we need to merge unselected fields
    /// </summary>
    public bool MergeOther { get; set; } = false;
    
    /// <summary>
    /// Name of merged not selected fields
    /// </summary>
    public string? OtherAlias { get; set; }
    
    /// <summary>
    /// Sort type for the Totals functionality
    /// </summary>
    public ConfigSortType SortType { get; set; }
}

using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;

/// <summary>
/// Settings for the Dashboard Filed Item
/// </summary>
public sealed class DashboardItemDataSettings
{
    [Key]
    public int Id { get; set; }

    public DashboardItem DashboardItem { get; set; }
    /// <summary>
    /// The key is required, and TotalModeDataSettings refers to this entity.
    /// </summary>
    public int DashboardItemId { get; set; }
}

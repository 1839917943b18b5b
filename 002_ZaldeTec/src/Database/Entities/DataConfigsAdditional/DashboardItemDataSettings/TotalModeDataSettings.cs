using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;

/// <summary>
/// Settings for the Totals mode at the view level of the dashboard field
/// </summary>
public sealed class TotalModeDataSettings
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// This is required, so the owner must be set at construction. No foreign key property for it
    /// is declared here.
    /// </summary>
    public required DashboardItemDataSettings DashboardItemDataSettings { get; set; }

    /// <summary>
    /// General Total mode type (Only Total or Sub Total)
    /// </summary>
    public TotalsModeType ModeType { get; set; }

    /// <summary>
    /// Concrete Total mode (Level, Self, Dimension)
    /// </summary>
    public TotalsMode TotalMode { get; set; }

    /// <summary>
    /// Reference to a field (set when TotalMode == Dimension)
    /// </summary>
    public DashboardItemField? DashboardItemField { get; set; }
    public int? DashboardItemFieldId { get; set; }
}

/*
 * Flat view of one total-mode setting, combining parent, field and mode values. The repository
 * returns it and takes it as input for updates.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public record TotalModeDataSettingsRepositoryModel
    : IDashboardItemDataSettingsRepositoryModel
{
    /// <summary>
    /// Holds the parent DashboardItemDataSettings id, which UpdateRangeAsync uses to find the row.
    /// </summary>
    public int Id { get; set; }

    public int DashboardItemId { get; set; }

    public TotalsModeType ModeType { get; set; }

    public TotalsMode TotalMode { get; set; }

    public int? DashboardItemFieldId { get; set; }
    
    /// <summary>
    /// Copied from the linked field when it is loaded; null otherwise.
    /// </summary>
    public string? FlatDataKey { get; set; }
}

using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <inheritdoc cref="IDashboardItemDataSettingsRepositoryModel" />
public record TotalModeDataSettingsRepositoryModel : IDashboardItemDataSettingsRepositoryModel
{
    /// <inheritdoc />
    public int Id { get; set; }

    /// <inheritdoc />
    public int DashboardItemId { get; set; }

    /// <inheritdoc />
    public TotalsModeType ModeType { get; set; }

    /// <inheritdoc />
    public TotalsMode TotalMode { get; set; }

    /// <inheritdoc />
    public int? DashboardItemFieldId { get; set; }

    /// <inheritdoc />
    public string? FlatDataKey { get; set; }
}

/// <inheritdoc />
public sealed record CreateTotalModeDataSettings : TotalModeDataSettingsRepositoryModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CreateTotalModeDataSettings"/> class.
    /// </summary>
    /// <param name="dashboardItemId"></param>
    /// <param name="modeType"></param>
    /// <param name="totalsMode"></param>
    public CreateTotalModeDataSettings(int dashboardItemId, TotalsModeType modeType, TotalsMode totalsMode)
    {
        // Id, DashboardItemFieldId and FlatDataKey keep their defaults. CreateRangeAsync reads
        // only DashboardItemId, DashboardItemFieldId, ModeType and TotalMode, so the field id must
        // be set through its setter when needed.
        DashboardItemId = dashboardItemId;
        ModeType = modeType;
        TotalMode = totalsMode;
    }
}

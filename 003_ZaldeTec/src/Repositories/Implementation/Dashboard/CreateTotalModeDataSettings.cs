/*
 * Carries the values for one new total-mode setting. The constructor sets the dashboard item, mode
 * type and total mode; it does not set DashboardItemFieldId, so that stays null.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record CreateTotalModeDataSettings
    : TotalModeDataSettingsRepositoryModel
{
    public CreateTotalModeDataSettings(
        int dashboardItemId,
        TotalsModeType modeType,
        TotalsMode totalsMode)
    {
        DashboardItemId = dashboardItemId;
        ModeType = modeType;
        TotalMode = totalsMode;
    }
}

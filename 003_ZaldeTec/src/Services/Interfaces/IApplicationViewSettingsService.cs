/*
 * Declares reading view settings by int application id, and creating or updating them by Guid
 * application id with a selected theme id.
 */
using ZaldeTec.Models.GraphConfigs;

namespace ZaldeTec.Services.Interfaces;

public interface IApplicationViewSettingsService
{
    Task<ApplicationViewSettings> GetByApplicationIdAsync(int applicationId, CancellationToken cToken);
    Task<ApplicationViewSettings> CreateOrUpdateAsync(Guid applicationId, int selectedThemeId, CancellationToken cToken);
}

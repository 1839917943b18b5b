/*
 * Declares reading view settings by int application id, and creating or updating them with a theme
 * by Guid. Both results may be null.
 */
using ZaldeTec.Database.Entities.GraphConfigs;

namespace ZaldeTec.Services.Interfaces.ApplicationServices
{
	public interface IApplicationViewSettingsService
	{
		Task<ApplicationViewSettings?> GetByApplicationIdAsync(int applicationId, CancellationToken cToken);
		Task<ApplicationViewSettings?> CreateOrUpdateAsync(Guid applicationId, int selectedThemeId, CancellationToken cToken);
	}
}

/*
 * Saves a user's active tab from a view model and deletes saved tabs by dashboard id.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.UserActiveTabs;

namespace ZaldeTec.Services.Interfaces;

public interface IUsersActiveTabsService
{
    Task<IOperationResult> SaveUserActiveTabAsync(ActiveTabViewModel model);
    Task<IOperationResult> DeleteSavedUserTabsAsync(int dashboardId);
}

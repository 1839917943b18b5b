using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.UserActiveTabs;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Neither method takes a user id or a cancellation token, so saving depends only on the view
/// model.
/// </summary>
public interface IUsersActiveTabsService
{
    /// <summary>
    /// Сохраняет открытые пользователем вкладки Dataset и Анкеты
    /// </summary>
    /// <param name="model"> Модель с информацией, которую нужно сохранить</param>
    public Task<IOperationResult> SaveUserActiveTabAsync(ActiveTabViewModel model);

    /// <summary>
    /// Удаляет открытые пользователем вкладки Dataset и Анкеты, которые были раньше сохранены для данного отчёта
    /// </summary>
    /// <param name="dashboardId"> id отчета</param>
    public Task<IOperationResult> DeleteSavedUserTabsAsync(int dashboardId);
}

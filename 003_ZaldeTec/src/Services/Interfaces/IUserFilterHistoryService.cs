/*
 * Reads and writes filter history for each user and application pair. Each history holds nested
 * lists of data config items.
 */
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.UserFilters;

namespace ZaldeTec.Services.Interfaces;

public interface IUserFilterHistoryService
{
    /// <summary>
    /// The result is nullable, so a user and application pair with no stored history may yield
    /// null.
    /// </summary>
    Task<History<List<List<DataConfigItem>>>?> GetUserFilterHistoryAsync(string userId, int appId,
        CancellationToken cToken = default);

    Task UpdateUserFilterHistoryAsync(string userId, int appId, List<List<DataConfigItem>> userFilters,
        CancellationToken cToken = default);

    /// <summary>
    /// Builds a filters view model from the history, steered by a user action value.
    /// </summary>
    Task<UserFiltersViewModel> GetUserFiltersFromHistoryAsync(string userId, int appId,
        Core.Enums.UserAction userAction, CancellationToken cToken = default);
}

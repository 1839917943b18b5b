/*
 * Keeps a per-user, per-application undo/redo history of applied filter sets inside the user's
 * session. The history for an app is created lazily on first access and seeded with the filters
 * the filter service reports as currently applied. Later calls either push a new filter set or
 * step back and forward through the history. Every public method goes through
 * GetUserFilterHistoryAsync, so they all share the same History instance held in the session.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Exceptions.Concrete.OperationExceptions;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.ViewModels.UserFilters;
using System.Security.Claims;

namespace ZaldeTec.Services;

public class UserFilterHistoryService : IUserFilterHistoryService
{
    private readonly IUsersService _usersService;
    private readonly IUserSessionManager _userSessionManager;
    private readonly IFilterService _filterService;
    public UserFilterHistoryService(IUsersService usersService, IUserSessionManager userSessionManager, IFilterService filterService)
    {
        _usersService = usersService;
        _userSessionManager = userSessionManager;
        _filterService = filterService;
    }
    public async Task<History<List<List<DataConfigItem>>>> GetUserFilterHistoryAsync(string userId, int appId, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(userId);

        var userSession = await _userSessionManager.GetOrCreateSessionAsync(userId, cToken);

        // The session dictionary is keyed by appId, so each application keeps its own independent
        // history for the same user.
        if (!userSession.UserFilterHistory.TryGetValue(appId, out History<List<List<DataConfigItem>>> appliedFilters))
        {
            var currentState = await GetAppliedFiltersAsync(userId, appId, cToken);
            // When no filters are found, the seeded state is null, which
            // GetUserFiltersFromHistoryAsync later turns into an empty list.
            appliedFilters = new History<List<List<DataConfigItem>>>(50, currentState);
            userSession.UserFilterHistory.Add(appId, appliedFilters);
        }

        return appliedFilters;
    }
     public async Task UpdateUserFilterHistoryAsync( string userId, int appId, List<List<DataConfigItem>> userFilters, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(userId);
        ArgumentNullException.ThrowIfNull(userFilters);

        var appliedFilters = await GetUserFilterHistoryAsync(userId, appId, cToken);

        // Because the history object is the one stored in the session, recording the new filter
        // set here changes what later undo and redo calls see.
        appliedFilters.Do(userFilters);
    }
    public async Task<UserFiltersViewModel> GetUserFiltersFromHistoryAsync(string userId, int appId, UserAction userAction, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(userId);

        var appliedFilters = await GetUserFilterHistoryAsync(userId, appId, cToken);

        // Actions other than Undo and Redo leave the history untouched and just return its current
        // state.
        switch (userAction)
        {
            case UserAction.Undo:
               appliedFilters.Undo();
                break;
            case UserAction.Redo:
               appliedFilters.Redo();
                break;
        }

        var filters = appliedFilters.CurrentState ?? new List<List<DataConfigItem>>();

        var viewModel = new UserFiltersViewModel
        {
            Filters = filters,
            HasFilterUndo = appliedFilters.CanUndo,
            HasFilterRedo = appliedFilters.CanRedo
        };
        return viewModel;
    }
    private async Task<List<List<DataConfigItem>>> GetAppliedFiltersAsync(string userId, int appId, CancellationToken cToken)
    {
        ClaimsPrincipal claimsPrincipal = await _usersService.GetClaimsPrincipalByUserIdAsync(userId);

        var filterResult = await _filterService.GetAppliedFiltersAsync(appId, 0, userId, claimsPrincipal, cToken);

        // NotFound maps to null, so a first visit with no stored filters still gets a history;
        // every other non-success status raises NotSuccessfulOperationException with the service's
        // message and exception.
        switch (filterResult.Status)
        {
            case StatusOperation.Success:
                return filterResult.Result.MapToDataFilterDataConfigItem();
            case StatusOperation.NotFound:
                return null;
            default: throw new NotSuccessfulOperationException(filterResult.ResultMessage, filterResult.Exception);
        }
    }

}

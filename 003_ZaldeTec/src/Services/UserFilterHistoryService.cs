/*
 * Keeps an undo/redo history of a user's filter sets for each application, stored on the user's
 * session from IUserSessionManager. The get-or-create method attaches a History with capacity 50
 * to the session the first time it is needed. Every other method that changes state goes through
 * that same object. Updating compares the new filters with the current ones as serialized JSON and
 * records a step only when they differ. Reading from history can first apply Undo or Redo, then
 * returns the current filters with the undo and redo flags. A read-only lookup returns a detached
 * history when the session has none.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.UserFilters;

namespace ZaldeTec.Services;

public class UserFilterHistoryService : IUserFilterHistoryService
{
    /// <summary>
    /// Histories live on the session objects this manager returns; the service holds no history
    /// state itself.
    /// </summary>
    private readonly IUserSessionManager _userSessionManager;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public UserFilterHistoryService(IUserSessionManager userSessionManager,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _userSessionManager = userSessionManager;
        _traceLogger = traceLogger;
    }

    public async Task<History<List<List<DataConfigItem>>>>
        GetOrCreateUserFilterHistoryAsync(string userId, int appId,
            List<List<DataConfigItem>>? initialState = null, CancellationToken cToken = default)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope(
            $"{nameof(UserFilterHistoryService)}.{nameof(GetOrCreateUserFilterHistoryAsync)}");

        ArgumentNullException.ThrowIfNull(userId);

        var userSession = await _userSessionManager.GetOrCreateSessionAsync(userId, appId, cToken);
        // ??= creates and stores a history only when the session has none, so initialState takes
        // effect only on that first call and is ignored afterwards.
        return userSession.UserFilterHistory ??=
            new History<List<List<DataConfigItem>>>(capacity: 50,
                initialState);
    }

    public async Task<History<List<List<DataConfigItem>>>>
        UpdateUserFilterHistoryAsync(string userId, int appId, List<List<DataConfigItem>> newFilters,
            CancellationToken cToken = default)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope(
            $"{nameof(UserFilterHistoryService)}.{nameof(UpdateUserFilterHistoryAsync)}");

        ArgumentNullException.ThrowIfNull(userId);
        ArgumentNullException.ThrowIfNull(newFilters);

        // When no history exists yet, it is created with newFilters as its initial state, which
        // the comparison below then sees as the current state.
        var historyRecord = await GetOrCreateUserFilterHistoryAsync(userId, appId, initialState: newFilters, cToken);

        // we check if the submitted filters are the same as current filters
        // otherwise we update the filter history.
        var currentFilters = historyRecord.CurrentState;
        // Filters are compared as serialized strings because List equality is by reference; the
        // same items in a different order serialize differently and count as a change.
        var jsonFilters = Serializer.Serialize(newFilters);
        var jsonCurrentFilters = Serializer.Serialize(currentFilters);
        if (!string.Equals(jsonFilters, jsonCurrentFilters, StringComparison.Ordinal))
            historyRecord.Do(newFilters);

        return historyRecord;
    }


    public async Task<UserFiltersViewModel>
        GetUserFiltersFromHistoryAsync(string userId, int appId,
            UserAction userAction = UserAction.None, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(userId);

        // A null initial state means a history created here starts with no filters.
        var historyRecord = await GetOrCreateUserFilterHistoryAsync(userId, appId, initialState: null, cToken);

        // Undo and Redo change the history stored on the session, so the move persists for later
        // calls; None and any unlisted value leave it unchanged.
        switch (userAction)
        {
            case UserAction.None:
                break;
            case UserAction.Undo:
                historyRecord.Undo();
                break;
            case UserAction.Redo:
                historyRecord.Redo();
                break;
        }

        // A null current state is replaced with an empty list, so Filters is never null.
        var filters = historyRecord.CurrentState ?? [];
        return new UserFiltersViewModel
        {
            Filters = filters,
            HasFilterUndo = historyRecord.CanUndo,
            HasFilterRedo = historyRecord.CanRedo,
        };
    }

    public async Task<History<List<List<DataConfigItem>>>> GetUserFilterHistoryAsync(
        string userId, int appId, List<List<DataConfigItem>>? initialState = null, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(userId);
        using var tScope = _traceLogger.DeriveTraceEventsLogScope(
            $"{nameof(UserFilterHistoryService)}.{nameof(GetUserFilterHistoryAsync)}");

        // Unlike the get-or-create method, this never creates a session or stores a history; a
        // history built below for a missing session or history is not kept, and a null
        // initialState becomes an empty list.
        var currentSession = await _userSessionManager.GetSessionOrDefaultAsync(userId, appId, cToken: cToken);
        return currentSession?.UserFilterHistory
               ?? new History<List<List<DataConfigItem>>>(capacity: 50,
                   initialState ?? []);
    }
}

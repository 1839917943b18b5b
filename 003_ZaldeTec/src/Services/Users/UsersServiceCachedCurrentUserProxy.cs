using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;

namespace ZaldeTec.Services.Users;

/// <summary>
/// A decorator that handles caching <see cref="UsersService.GetUserIdByName"/> and <see cref="UsersService.IsUserAdmin"/>
/// for a current user context during one http request or scheduled job.
/// Synchronization is not a concern, since each http request has its own context,
/// and for a scheduled job the context will switch to the job's user at the beginning
/// </summary>
public sealed class UsersServiceCachedCurrentUserProxy : UsersServiceProxyBase
{
    private string? _currentUserName;
    private string? _currentUserId;
    private bool? _currentUserIsAdmin;

    public UsersServiceCachedCurrentUserProxy(IUsersService usersService) : base(usersService)
    {
        // The current user name is read only once, so an instance should live for one request or
        // job.
        _currentUserName = usersService.GetCurrentUserName();
    }

    public override async Task<string> GetUserIdByName(string userName)
    {
        // Served from cache only when both name and id are known. Names compare case-sensitively.
        if (!string.IsNullOrEmpty(_currentUserId) && !string.IsNullOrEmpty(_currentUserName)
                                                  && string.Equals(_currentUserName, userName,
                                                      StringComparison.Ordinal)) return _currentUserId;

        var userId = await UsersService.GetUserIdByName(userName);

        CacheUserNameIfCurrentAndNotSaved(userName, userId);
        CacheUserIdIfCurrentAndNotSaved(userName, userId);

        return userId;
    }

    private void CacheUserNameIfCurrentAndNotSaved(string userName, string userId)
    {
        //If we don't have the current user name, but the userId corresponds to the current user, cache the current user name
        if (string.IsNullOrEmpty(_currentUserName) && !string.IsNullOrEmpty(_currentUserId)
                                                   && string.Equals(_currentUserId, userId,
                                                       StringComparison.Ordinal))
            _currentUserName = userName;
    }

    private void CacheUserIdIfCurrentAndNotSaved(string userName, string userId)
    {
        //If we don't have the current user id, but the userName corresponds to the current user, cache the current user id
        if (string.IsNullOrEmpty(_currentUserId) && !string.IsNullOrEmpty(_currentUserName)
                                                 && string.Equals(_currentUserName, userName,
                                                     StringComparison.Ordinal))
            _currentUserId = userId;
    }

    public override async Task<bool> IsUserAdmin(string userId)
    {
        // Only the current user's flag is cached, and only after their id is known. A false result
        // is cached as well, because the field is nullable.
        if (string.IsNullOrEmpty(_currentUserId) || !string.Equals(_currentUserId, userId, StringComparison.Ordinal))
            return await UsersService.IsUserAdmin(userId);

        //If the current user is in question, cache them
        return _currentUserIsAdmin ??= await UsersService.IsUserAdmin(userId);
    }

    public override async Task<string> GetCurrentUserIdAsync(CancellationToken cancellationToken = default)
    {
        //cache current user id since the user won't change during the request anyway
        if (_currentUserId == null)
            _currentUserId = await ((ICurrentUserProvider)UsersService).GetCurrentUserIdAsync(cancellationToken);

        return _currentUserId;
    }

    public override async Task<string> GetCurrentUserIdAsync(string token, CancellationToken cancellationToken = default)
    {
        //cache current user id since the user won't change during the request anyway
        if (_currentUserId == null) _currentUserId = await UsersService.GetCurrentUserIdAsync(token, cancellationToken);

        return _currentUserId;
    }
}

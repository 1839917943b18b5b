/*
 * Wraps another current-user provider so callers can temporarily act as a different user. While an
 * override id is set, it is returned without asking the wrapped provider. Resetting the override
 * returns to delegating.
 */
#region

using ZaldeTec.Services.Interfaces.Users;

#endregion

namespace ZaldeTec.Services.Users;

public sealed class CurrentUserSwitcherProviderProxy : ICurrentUserProvider
{
    /// <summary>
    /// Null means no override is active. Setting it through OverrideCurrentUserId rejects null,
    /// empty or whitespace ids, so an active override is never blank.
    /// </summary>
    private string? _overriddenIdCurrentUser;
    private readonly ICurrentUserProvider _originalCurrentUserProvider;

    public CurrentUserSwitcherProviderProxy(ICurrentUserProvider originalCurrentUserProvider)
    {
        _originalCurrentUserProvider = originalCurrentUserProvider;
    }

    #region ICurrentUserProvider Members

    public async Task<string> GetCurrentUserIdAsync(CancellationToken cancellationToken = default)
    {
        return _overriddenIdCurrentUser ?? await _originalCurrentUserProvider.GetCurrentUserIdAsync(cancellationToken);
    }

    #endregion

    public void OverrideCurrentUserId(string newIdCurrentUser)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newIdCurrentUser);

        _overriddenIdCurrentUser = newIdCurrentUser;
    }

    public void ResetOverriddenIdCurrentUser()
    {
        _overriddenIdCurrentUser = null;
    }
}

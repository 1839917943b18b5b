using ZaldeTec.Services.Interfaces.Users;
using System.Security.Claims;


namespace ZaldeTec.Services.Users;


/// <summary>
/// A decorator to <see cref="CurrentUserProvider"/> to adjust <see cref="CurrentUserProvider.GetCurrentUserIdAsync(CancellationToken)"/> output during report generation.
/// </summary>
public sealed class CurrentUserSwitcherProviderProxy : ICurrentUserProvider
{
    /// <summary>
    /// Null means no override is set, and the wrapped provider answers.
    /// </summary>
    private string _overriddenIdCurrentUser;
    private readonly ICurrentUserProvider _originalCurrentUserProvider;


    public CurrentUserSwitcherProviderProxy(ICurrentUserProvider originalCurrentUserProvider)
    {
        _originalCurrentUserProvider = originalCurrentUserProvider;
    }


    public async Task<string> GetCurrentUserIdAsync(CancellationToken cancellationToken = default)
    {
        // A set override wins without calling the wrapped provider.
        return _overriddenIdCurrentUser ?? await _originalCurrentUserProvider.GetCurrentUserIdAsync(cancellationToken);
    }


    /// <summary>
    /// To allow report's creator to load items and their filters that were unavailable to him/her, but where available to report's initiator.
    /// </summary>
    /// <param name="newIdCurrentUser"></param>
    public void OverrideCurrentUserId(string newIdCurrentUser)
    {
        // Null or blank ids are rejected, so only ResetOverriddenIdCurrentUser clears an override.
        ArgumentException.ThrowIfNullOrWhiteSpace(newIdCurrentUser);
        _overriddenIdCurrentUser = newIdCurrentUser;
    }


    /// <summary>
    /// Until this is called, every call on this instance returns the overridden id.
    /// </summary>
    public void ResetOverriddenIdCurrentUser()
    {
        _overriddenIdCurrentUser = null;
    }
}

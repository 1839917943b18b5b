namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Background job queued after a user's groups were changed: it applies the user's new group
/// membership to what depends on it (licenses, admin accesses, security rule and user info caches).
/// </summary>
public interface IPutParticipantsInGroupsJob
{
    /// <summary>
    /// An unknown user id does nothing.
    /// </summary>
    Task ExecuteAsync(string userId);
}

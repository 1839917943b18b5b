/*
 * Gets or creates a session for a user id, and clears a user's session.
 */
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces;

public interface IUserSessionManager
{
    Task<UserSession> GetOrCreateSessionAsync(string userId, CancellationToken cToken = default);
    Task ClearSessionAsync(string userId, CancellationToken cToken = default);
}

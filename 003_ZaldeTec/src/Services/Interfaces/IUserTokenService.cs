/*
 * Declares the asynchronous token operations callers use. A user's access and refresh token pair
 * is recorded together with its AuthenticationType. Tokens are then checked or looked up by user
 * id, by access token or by refresh token. The boolean checks come in pairs, and the second
 * overload of each pair also narrows the check to one AuthenticationType.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.ViewModels.UserActiveTabs;

namespace ZaldeTec.Services.Interfaces;

public interface IUserTokenService
{
    Task AddNewUserTokenAsync(string userId, string accessToken, string refreshToken, AuthenticationType authenticationType, CancellationToken cancellationToken = default);

    Task ClearUserTokensAsync(CancellationToken cancellationToken = default);

    Task BlockActiveTokensAsync(string userId, CancellationToken cancellationToken = default);

    Task<bool> HasActiveTokensAsync(string userId, CancellationToken cancellationToken = default);

    Task ClearScheduledJobsWithExpiredTokensAsync(CancellationToken cancellationToken = default);

    Task<bool> IsRefreshTokenBlockedAsync(string refreshToken, CancellationToken cancellationToken = default);

    Task<bool> HasActiveTokensAsync(string userId, AuthenticationType authenticationType, CancellationToken cancellationToken = default);

    Task<bool> HasActiveTokensByAccessTokenAsync(string accessToken, CancellationToken cancellationToken = default);

    Task<bool> HasActiveTokensByAccessTokenAsync(string accessToken, AuthenticationType authenticationType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other lookups, this one returns the stored UserToken entity wrapped in
    /// IOperationResult rather than a bare value, so the caller reads the entity from the result.
    /// </summary>
    Task<IOperationResult<UserToken>> GetUserTokenByRefreshToken(string refreshToken, CancellationToken cancellationToken = default);
}

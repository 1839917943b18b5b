/*
 * Tracks users' access and refresh tokens. It stores a new pair with its authentication type and
 * can block or clear tokens. It checks whether active tokens exist, either by user id or by access
 * token.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces;

public interface IUserTokenService
{
    Task AddNewUserTokenAsync(string userId, string accessToken, string refreshToken, AuthenticationType authenticationType,
        CancellationToken cancellationToken = default);

    Task ClearUserTokensAsync(CancellationToken cancellationToken = default);
    Task BlockActiveTokensAsync(string userId, CancellationToken cancellationToken = default);
    Task<bool> HasActiveTokensAsync(string userId, CancellationToken cancellationToken = default);
    Task ClearScheduledJobsWithExpiredTokensAsync(CancellationToken cancellationToken = default);

    Task<bool> IsRefreshTokenBlockedAsync(string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload of the user-id check that also matches the authentication type.
    /// </summary>
    Task<bool> HasActiveTokensAsync(string userId, AuthenticationType authenticationType,
        CancellationToken cancellationToken = default);
    
    Task<bool> HasActiveTokensByAccessTokenAsync(string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// Overload of the access-token check that also matches the authentication type.
    /// </summary>
    Task<bool> HasActiveTokensByAccessTokenAsync(string accessToken, AuthenticationType authenticationType, CancellationToken cancellationToken = default);
    
    Task ClearUserKerberosTicketsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// This lookup wraps its answer in an operation result, while the other queries return bare
    /// bools.
    /// </summary>
    Task<IOperationResult<UserToken>> GetUserTokenByRefreshToken(string refreshToken, CancellationToken cancellationToken = default);
}

using System.Security.Claims;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Jwt токен
/// </summary>
public interface IJwtSecurityTokenService
{
    /// <summary>
    /// Создание jwt сур токен для авторизации заказа
    /// </summary>
    /// <param name="expires">Время жизни</param>
    /// <param name="cancellationToken"></param>
    string CreateNewTicketUser(DateTime expires, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить новую пару токенов (Access, Refresh)
    /// </summary>
    /// <param name="user">Данные пользователя</param>
    /// <param name="cancellationToken"></param>
    Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(
        ZaldeTecUser user,
        CancellationToken cancellationToken = default,
        bool report = false
    );

    /// <summary>
    /// Получить новую пару токенов (Access, Refresh)
    /// </summary>
    /// <param name="user">Данные пользователя</param>
    /// <param name="cancellationToken"></param>
    Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(
        ZaldeTecUser user,
        int lifetime,
        CancellationToken cancellationToken = default,
        bool report = false
    );

    /// <summary>
    /// Получить новую пару токенов (Access, Refresh)
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="cancellationToken"></param>
    Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(
        string userId,
        CancellationToken cancellationToken = default,
        bool report = false
    );

    /// <summary>
    /// Получить новую пару токенов (Access, Refresh)
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="cancellationToken"></param>
    Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(
        string userId,
        int lifetime,
        CancellationToken cancellationToken = default,
        bool report = false 
    );

    /// <summary>
    /// Takes an already issued token string and returns its claims as a ClaimsPrincipal. This is
    /// the reverse direction of the token-creating members.
    /// </summary>
    ClaimsPrincipal GetUserClaimsFromToken(string jwtToken);
    
    /// <summary>
    /// Returns only an access token, and its lifetime is given in minutes. The
    /// GetNewAccessAndRefreshTokensAsync overloads with report set to true return an access and
    /// refresh pair instead.
    /// </summary>
    Task<string> GetAccessTokenForReportAsync(string userId, int lifetimeInMinutes);
}

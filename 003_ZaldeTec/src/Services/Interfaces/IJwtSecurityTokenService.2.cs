using ZaldeTec.Models.IdentityModel;
using System.Security.Claims;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// In every token-pair overload, cancellationToken comes before the optional report flag. A caller
/// who sets report must therefore name it, or pass the token positionally first.
/// </summary>
public interface IJwtSecurityTokenService
{
   /// <summary>
   /// Создание тикета для аутентификации
   /// </summary>
   public string CreateNewTicketUser(DateTime expires, CancellationToken cancellationToken = default);

   /// <summary>
   /// Сохраняет refresh токен в БД и возвращает новый.
   /// </summary>
   Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(ZaldeTecUser user, CancellationToken cancellationToken = default, bool report = false);
   /// <summary>
   /// Сохраняет refresh токен в БД и возвращает новый.
   /// </summary>
   Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(ZaldeTecUser user, int lifetime, CancellationToken cancellationToken = default, bool report = false);
   /// <inheritdoc cref="GetNewAccessAndRefreshTokensAsync(ZaldeTecUser, CancellationToken, bool)"/>
   Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(string userId, CancellationToken cancellationToken = default, bool report = false);
   /// <inheritdoc cref="GetNewAccessAndRefreshTokensAsync(ZaldeTecUser, int, CancellationToken, bool)"/>
   Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(string userId, int lifetime, CancellationToken cancellationToken = default, bool report = false);

   /// <summary>
   /// Получает пользовательские <see cref="Claim"/> из JWT токена.
   /// </summary>
   ClaimsPrincipal GetUserClaimsFromToken(string jwtToken);

   /// <summary>
   /// This method takes an explicit lifetimeInMinutes, while the overloads above take lifetime as a
   /// plain int.
   /// </summary>
   Task<string> GetAccessTokenForReportAsync(string userId, int lifetimeInMinutes);
}

/*
 * Checks a Bearer authorization header. A header without the scheme tag returns an Error rather
 * than a denial, so the caller can move on to another header check. Tokens carrying a Report claim
 * set to "true" pass at once. When a ticket user is present, the token must still give access to a
 * shared resource; otherwise the token must be one of the user's active tokens. Any exception,
 * including an unreadable JWT, becomes an access-denied result with a localized message.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.UserAuth.Verifications;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth.Verifications.Enums;
using ZaldeTec.UserAuth.Verifications.Interfaces;

namespace ZaldeTec.UserAuth.Verifications;

public sealed class BearerVerificator : IAuthenticationHeaderVerificator
{
    private readonly IUserTokenService _userTokenService;
    private readonly ISharedResourcesService _sharedResourcesService;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IStringLocalizer<BearerVerificator> _localizer;
    private readonly ILogger<BearerVerificator> _logger;
    private readonly ITicketUserProvider _ticketUserProvider;

    public BearerVerificator(
        IUserTokenService userTokenService,
        ISharedResourcesService sharedResourcesService,
        IHttpContextAccessor httpContextAccessor,
        IStringLocalizer<BearerVerificator> localizer,
        ILogger<BearerVerificator> logger,
        ITicketUserProvider ticketUserProvider)
    {
        _userTokenService = userTokenService;
        _sharedResourcesService = sharedResourcesService;
        _contextAccessor = httpContextAccessor;
        _localizer = localizer;
        _logger = logger;
        _ticketUserProvider = ticketUserProvider;
    }

    public async Task<IOperationResult> Verify(string authHeader, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Starting bearer auth");

            // Contains matches the scheme name anywhere in the header, not only as a prefix.
            if (!authHeader.Contains(JwtBearerDefaults.AuthenticationScheme))
            {
                // якщо токен не знайдено то переходимо до перевірки
                // заголовку authentication
                _logger.LogInformation("Return to browser auth header");

                return OperationResult.Error(
                    new VerificationException(
                        VerificationExceptionType.HeadersNotContainBearerTag,
                        _localizer["HeadersNotContainBearerTag"]
                    ));
            }

            // Drops the scheme name plus one separator character, so "Bearer abc.def.ghi" yields
            // "abc.def.ghi". This assumes the header starts with the scheme and a single space.
            var token = authHeader[(JwtBearerDefaults.AuthenticationScheme.Length + 1)..];

            _logger.LogInformation("Auth token received");

            var tokenHandler = new JwtSecurityTokenHandler();
            // ReadJwtToken only decodes the token and does not validate its signature or lifetime.
            // A malformed token throws and ends up in the catch below.
            var readToken = tokenHandler.ReadJwtToken(token);

            // якщо jwt для обмежених звітів - пропускаємо його мимо перевірок
            if (readToken.Claims.Any(c => c is { Type: "Report", Value: "true" }))
            {
                _logger.LogInformation("Claims in jwt token contains report type");

                return OperationResult.Success();
            }

            // A ticket user takes precedence: the shared-resource check replaces the active-token
            // check rather than being added to it.
            if (_ticketUserProvider.TryGetUserTicket(out var ticket))
            {
                // токен обмеженого користувача
                if ((await _sharedResourcesService.HasAccessibleByTicketAsync(token, cancellationToken)) is false)
                {
                    _logger.LogInformation("Shared resource is no longer accessible");

                    return OperationResult.AccessDenied(
                        (Exception)new VerificationException(
                            VerificationExceptionType.NotHasAccessibleSharedResourceForThisTicket,
                            _localizer["NotHasAccessibleSharedResourceForThisTicket"]));
                }
                
                _logger.LogInformation("Token is ticket by access shared resource");

            }
            else if ((await _userTokenService.HasActiveTokensByAccessTokenAsync(token, cancellationToken)) is false)
            {
                // Користувач не має активного токена - значить що його вилкинули по якійсь причині
                _logger.LogInformation("The token is not active or does not exist");

                // The token was not found among active tokens, so access is denied instead of
                // reporting an error.
                return OperationResult.AccessDenied(
                    (Exception)new VerificationException(
                        VerificationExceptionType.NotActiveJwtToken,
                        _localizer["NotActiveJwtToken"]));
            }

            // Reached by both a ticket user with an accessible resource and a user whose token is
            // active.
            return OperationResult.Success();
        }
        catch (Exception e)
        {
            // Every failure, whether parsing or a service call, becomes the same generic denial;
            // the details go only to the log.
            _logger.LogError(e, "An error occurred while verification token");

            return OperationResult.AccessDenied(
                new Exception(_localizer["VerificationError"]));
        }
    }
}

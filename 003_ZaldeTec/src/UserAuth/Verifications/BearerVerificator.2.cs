/*
 * Checks an Authorization header value that carries a bearer JWT and reports the outcome as an
 * IOperationResult instead of throwing. After the scheme is stripped, the token is parsed only to
 * read its claims. A Report claim equal to "true" passes at once. Otherwise, if the ticket user
 * provider has a ticket, access is checked against shared resources, and in every other case the
 * token must be active in the user token service. Any exception during these steps becomes
 * AccessDenied with a localized message.
 */
using ZaldeTec.Exceptions.UserAuth.Verifications;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth.Verifications.Enums;
using ZaldeTec.UserAuth.Verifications.Interfaces;

namespace ZaldeTec.UserAuth.Verifications;

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Verify bearer token
/// </summary>
public sealed class BearerVerificator : IAuthenticationHeaderVerificator
{
    private readonly IUserTokenService _userTokenService;
    private readonly ISharedResourcesService _sharedResourcesService;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IStringLocalizer<BearerVerificator> _localizer;
    private readonly ILogger<BearerVerificator> _logger;
    private readonly ITicketUserProvider _ticketUserProvider;

    public BearerVerificator(IUserTokenService userTokenService,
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

            // This is a Contains test, not a prefix test, so the tag may appear anywhere in the
            // header. A missing tag yields Error rather than AccessDenied, which sets it apart
            // from a rejected token.
            if (!authHeader.Contains("Bearer"))
            {
                _logger.LogInformation("Return to browser auth header");
                return OperationResult.Error(new VerificationException
                                             (
                                              VerificationExceptionType.HeadersNotContainBearerTag,
                                              _localizer["HeadersNotContainBearerTag"].ToString()
                                             ));
            }

            // Skips the scheme name and one separator character: "Bearer abc" yields "abc". A
            // header shorter than seven characters throws here and ends in the catch block.
            var token = authHeader[("Bearer".Length + 1)..];

            _logger.LogInformation("Auth token received");

            var jwtHandler = new JwtSecurityTokenHandler();
            // ReadJwtToken only parses the token; the signature and lifetime are not validated at
            // this step.
            var decodedToken = jwtHandler.ReadJwtToken(token);
            var reportTypeExists = decodedToken.Claims.Any(c => c.Type == "Report" && c.Value == "true");

            // A report token returns success without the shared-resource or active-token lookups.
            if (reportTypeExists)
            {
                _logger.LogInformation("Claims in jwt token contains report type");
                return OperationResult.Success();
            }
            else if (_ticketUserProvider.TryGetUserTicket(out _))
            {
                var tokenIsAccessibleByShareResource = await _sharedResourcesService
                .HasAccessibleByTicketAsync(token, cancellationToken);

                if (!tokenIsAccessibleByShareResource)
                {
                    _logger.LogInformation("Shared resource is no longer accessible");

                    return OperationResult.AccessDenied(
                        new VerificationException(VerificationExceptionType.NotHasAccessibleSharedResourceForThisTicket,
                            _localizer["NotHasAccessibleSharedResourceForThisTicket"].ToString()));
                }
                _logger.LogInformation("Token is ticket by access shared resource");
            }
            else
            {
                // Ordinary tokens must match an active token record found by the access-token
                // string.
                var internalTicketExists = await _userTokenService.HasActiveTokensByAccessTokenAsync(token,
                    cancellationToken);

                if (!internalTicketExists)
                {
                    _logger.LogInformation("The token is not active or does not exist");

                    return OperationResult.AccessDenied(
                        new VerificationException(VerificationExceptionType.NotActiveJwtToken,
                            _localizer["NotActiveJwtToken"].ToString()));
                }
            }

            return OperationResult.Success();
        }
        catch(Exception exception)
        {
            _logger.LogError(exception, "An error occurred while verification token");
            return OperationResult.AccessDenied(new Exception(_localizer["VerificationError"].ToString()));
        }
    }
}

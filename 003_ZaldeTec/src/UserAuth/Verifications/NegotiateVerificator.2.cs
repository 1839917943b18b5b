/*
 * Checks an Authorization header value carrying a Negotiate (Kerberos) ticket and returns an
 * IOperationResult rather than throwing. The text after the scheme goes to the Kerberos
 * authenticator. A null identity, or one not marked authenticated, is denied with a specific
 * VerificationException. Any exception is logged and turned into AccessDenied with the localized
 * VerificationError message.
 */
using ZaldeTec.Exceptions.UserAuth.Verifications;
using ZaldeTec.Core.Operations;
using ZaldeTec.UserAuth.Kerberos.Interfaces;
using ZaldeTec.UserAuth.Verifications.Enums;
using ZaldeTec.UserAuth.Verifications.Interfaces;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.UserAuth.Verifications;

using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Verify negotiate token
/// </summary>
public sealed class NegotiateVerificator : IAuthenticationHeaderVerificator
{
    private readonly IKerberosTicketAuthenticator _authenticator;
    private readonly IStringLocalizer<NegotiateVerificator> _localizer;
    private readonly ILogger<NegotiateVerificator> _logger;

    public NegotiateVerificator(IKerberosTicketAuthenticator authenticator,
                                IStringLocalizer<NegotiateVerificator> localizer, ILogger<NegotiateVerificator> logger)
    {
        _authenticator = authenticator;
        _localizer = localizer;
        _logger = logger;
    }
    
    public async Task<IOperationResult> Verify(string authHeader, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Starting negotiate auth");
            
            // A missing tag returns Error, not AccessDenied, which keeps it apart from a rejected
            // ticket.
            if (!authHeader.Contains("Negotiate"))
            {
                _logger.LogInformation("Return to browser auth header");
                return OperationResult.Error(new VerificationException
                                             (
                                              VerificationExceptionType.HeadersNotContainNegotiateTag,
                                              _localizer["HeadersNotContainNegotiateTag"].ToString()
                                             ));
            }

            // Skips "Negotiate" plus one separator: "Negotiate abc" yields "abc". A header shorter
            // than ten characters throws here and is caught below.
            var ticket = authHeader[("Negotiate".Length + 1)..];

            _logger.LogInformation("Auth ticket received");
            
            // A null return is treated as an invalid ticket. Exceptions thrown by the
            // authenticator are handled by the catch block.
            var identity = await _authenticator.AuthenticeAsync(ticket, cancellationToken);

            if (identity is null )
            {
                _logger.LogError("Ticket is not valid");
                return OperationResult.AccessDenied(new VerificationException
                                                    (
                                                     VerificationExceptionType.KerberosTicketNotValid,
                                                     _localizer["TicketNotValid"].ToString()
                                                    ));
            }
            
            _logger.LogInformation("Ticket is valid!");

            // The principal is built only to read Identity, which returns its primary identity,
            // here the one just received. It is local, so the success result carries no user data.
            var principal = new ClaimsPrincipal(identity);
            if (principal.Identity?.IsAuthenticated != true)
            {
                // The null-coalescing fallbacks keep the log call from failing when Identity or
                // its name is null.
                _logger.LogError("Error while get user data from ticket.\nIsAuth: {IsAuth}\nUserName: {UserName}",
                    principal.Identity?.IsAuthenticated ?? false, principal.Identity?.Name ?? string.Empty);
                
                return OperationResult.AccessDenied(new VerificationException
                                                    (
                                                     VerificationExceptionType.FailKerberosGettingDataUser,
                                                     _localizer["FailKerberosGettingDataUser"].ToString()
                                                    ));
            }
            
            _logger.LogInformation("Successfully getting info from kerberos ticket." +
                                   "\nIsAuth: {IsAuth}" +
                                   "\nUserName: {UserName}", principal.Identity.IsAuthenticated,
                principal.Identity.Name);
            
            _logger.LogInformation("Ticket verified");
            
            return OperationResult.Success();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An error occurred while verification ticket");
            // The caller gets a generic Exception with a localized message, while the original
            // exception details go only to the log.
            return OperationResult.AccessDenied(new Exception(_localizer["VerificationError"].ToString()));
        }
    }
}

/*
 * Checks a Negotiate authorization header by stripping the scheme name, passing the rest as a
 * Kerberos ticket to the authenticator, and requiring the returned identity to be authenticated. A
 * header without the scheme tag returns an Error rather than a denial, which lets the caller try
 * another header check. An invalid ticket, an unauthenticated identity or any exception produces
 * an access-denied result with a localized message. The identity is only checked here and is not
 * passed back to the caller.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.UserAuth.Verifications;
using ZaldeTec.UserAuth.Kerberos.Interfaces;
using ZaldeTec.UserAuth.Verifications.Enums;
using ZaldeTec.UserAuth.Verifications.Interfaces;

namespace ZaldeTec.UserAuth.Verifications;

public sealed class NegotiateVerificator : IAuthenticationHeaderVerificator
{
    // the scheme name of Microsoft.AspNetCore.Authentication.Negotiate (NegotiateDefaults.AuthenticationScheme); that package is served
    // only at 10.x, which needs System.DirectoryServices.Protocols 10.x against the central 9.0.23
    private static class NegotiateDefaults { public const string AuthenticationScheme = "Negotiate"; }

    private readonly IKerberosTicketAuthenticator _authenticator;
    private readonly IStringLocalizer<NegotiateVerificator> _localizer;
    private readonly ILogger<NegotiateVerificator> _logger;

    public NegotiateVerificator(
        IKerberosTicketAuthenticator authenticator,
        IStringLocalizer<NegotiateVerificator> localizer,
        ILogger<NegotiateVerificator> logger)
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

            // Contains matches the scheme name anywhere in the header, not only as a prefix.
            if (!authHeader.Contains(NegotiateDefaults.AuthenticationScheme))
            {
                // якщо токен не знайдено то переходимо до перевірки
                // заголовку authentication
                _logger.LogInformation("Return to browser auth header");

                return OperationResult.Error(
                    new VerificationException(
                        VerificationExceptionType.HeadersNotContainNegotiateTag,
                        _localizer["HeadersNotContainNegotiateTag"]
                    ));
            }

            // Drops "Negotiate" plus one separator character, so "Negotiate <ticket>" yields
            // "<ticket>".
            var ticket = authHeader[(NegotiateDefaults.AuthenticationScheme.Length + 1)..];

            _logger.LogInformation("Auth ticket received");

            var identity = await _authenticator.AuthenticeAsync(ticket, cancellationToken);

            // A null identity is how the authenticator reports a ticket that failed validation.
            if (identity is null)
            {
                _logger.LogError("Ticket is not valid");

                // тикет перевірку не пройшов. Нема доступу
                return OperationResult.AccessDenied(
                    (Exception)new VerificationException(
                        VerificationExceptionType.KerberosTicketNotValid,
                        _localizer["TicketNotValid"]
                    ));
            }

            _logger.LogInformation("Ticket is valid!");

            // The identity is wrapped in a principal so that its authentication state can be read
            // through the standard ClaimsPrincipal API.
            var principal = new ClaimsPrincipal(identity);

            // The pattern "is not true" also treats a null Identity as a failure.
            if (principal.Identity?.IsAuthenticated is not true)
            {
                _logger.LogError(
                    "Error while get user data from ticket.\nIsAuth: {IsAuth}\nUserName: {UserName}",
                    principal.Identity?.IsAuthenticated ?? false,
                    principal.Identity?.Name ?? string.Empty);

                return OperationResult.AccessDenied(
                    (Exception)new VerificationException(
                        VerificationExceptionType.FailKerberosGettingDataUser,
                        _localizer["FailKerberosGettingDataUser"]
                    ));
            }

            _logger.LogInformation(
                "Successfully getting info from kerberos ticket.\nIsAuth: {IsAuth}\nUserName: {UserName}",
                principal.Identity.IsAuthenticated, principal.Identity.Name);
            _logger.LogInformation("Ticket verified");
  

            // Success carries no user data, so the principal built above is used only for the
            // check.
            return OperationResult.Success();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while verification ticket");

            // Exceptions from the authenticator or elsewhere become a generic denial, with the
            // details only in the log.
            return OperationResult.AccessDenied(
                new Exception(_localizer["VerificationError"]));
        }
    }
}

/*
 * Checks how NegotiateVerificator turns a header value into a result. It uses a local
 * authenticator that records the ticket it was given and returns a fixed identity, and a localizer
 * that returns each key as its own text. A Ticket that is still null after a call shows Kerberos
 * was never asked.
 */
using System.Security.Claims;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.UserAuth.Verifications;
using ZaldeTec.UserAuth.Kerberos.Interfaces;
using ZaldeTec.UserAuth.Verifications;
using ZaldeTec.UserAuth.Verifications.Enums;

namespace ZaldeTec.Tests.WebApp;

public sealed class NegotiateVerificatorTests
{
    [Fact]
    public async Task NegotiateHeader_TicketAfterTheSchemeIsAuthenticated()
    {
        // ClaimsIdentity reports IsAuthenticated as true when it has a non-empty authentication
        // type, here "Kerberos".
        var authenticator = new Authenticator(new ClaimsIdentity([new Claim(ClaimTypes.Name, "ivan")], "Kerberos"));
        var verificator = new NegotiateVerificator(authenticator, new Localizer(), NullLogger<NegotiateVerificator>.Instance);

        var result = await verificator.Verify("Negotiate YIIGdgYGKwYBBQUC");

        Assert.Equal(StatusOperation.Success, result.Status);
        // Only the text after "Negotiate " is passed to the authenticator; the scheme word and the
        // space are stripped.
        Assert.Equal("YIIGdgYGKwYBBQUC", authenticator.Ticket);
    }

    [Fact]
    public async Task HeaderWithoutNegotiate_IsRefusedWithoutAskingKerberos()
    {
        // No identity is supplied because the authenticator is expected never to be called.
        var authenticator = new Authenticator(null);
        var verificator = new NegotiateVerificator(authenticator, new Localizer(), NullLogger<NegotiateVerificator>.Instance);

        var result = await verificator.Verify("Bearer eyJhbGciOi");

        Assert.False(result.IsSuccess);
        Assert.Equal(VerificationExceptionType.HeadersNotContainNegotiateTag, Assert.IsType<VerificationException>(result.Exception).Type);
        // A null Ticket proves the header was refused before the authenticator was reached.
        Assert.Null(authenticator.Ticket);
    }

    [Fact]
    public async Task UnauthenticatedIdentity_IsAccessDenied()
    {
        // An identity with no authentication type has IsAuthenticated false, which must give
        // AccessDenied rather than success.
        var verificator = new NegotiateVerificator(new Authenticator(new ClaimsIdentity()), new Localizer(), NullLogger<NegotiateVerificator>.Instance);

        var result = await verificator.Verify("Negotiate YIIGdgYGKwYBBQUC");

        Assert.Equal(StatusOperation.AccessDenied, result.Status);
        Assert.Equal(VerificationExceptionType.FailKerberosGettingDataUser, Assert.IsType<VerificationException>(result.Exception).Type);
    }

    private sealed class Authenticator(ClaimsIdentity? identity) : IKerberosTicketAuthenticator
    {
        public string? Ticket { get; private set; }

        /// <summary>
        /// Records the ticket on every call and returns the constructor's identity as is.
        /// </summary>
        public Task<ClaimsIdentity> AuthenticeAsync(string ticket, CancellationToken cancellationToken = default)
        {
            Ticket = ticket;
            return Task.FromResult(identity!);
        }
    }

    private sealed class Localizer : IStringLocalizer<NegotiateVerificator>
    {
        /// <summary>
        /// Both indexers use the key itself as the text, so messages come out as their resource
        /// names.
        /// </summary>
        public LocalizedString this[string name] => new(name, name);
        public LocalizedString this[string name, params object[] arguments] => new(name, name);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }
}

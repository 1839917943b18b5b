/*
 * Resolves a shared-resource ticket taken from the request's "pix-auth" header against the
 * SharedResources set of the database context. Both methods follow the same path: a null request
 * or context and a missing or empty header become Error results, an unmatched ticket becomes a
 * NotFound result, and a match becomes Success. IsTicketUser only reports true, while
 * GetSharedResource returns the matching entity. Neither method reads the ClaimsPrincipal it
 * extends.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

namespace ZaldeTec.Infrastructure.Extensions;

public static class ClaimPrincipalExtensions {
    public static async Task<OperationResult<bool>> IsTicketUser(
        this ClaimsPrincipal claimsPrincipal, HttpRequest request,
        ZaldeTecDatabaseContext dbContext,
        IStringLocalizer<SharedResource> _localizer, CancellationToken cToken) {

        // Argument problems are returned as Error results instead of being thrown, and each result
        // is cast to the typed form the method declares.
        if (request == null) {
            return (OperationResult<bool>)OperationResult.Error(
                new ArgumentNullException(nameof(request)));
        }

        if (dbContext == null) {
            return (OperationResult<bool>)OperationResult.Error(
                new ArgumentNullException(nameof(dbContext)));
        }

        // TryGetValue fails only when the header is absent; a header that is present with an empty
        // value passes here and is caught by the next check.
        if (!request.Headers.TryGetValue("pix-auth",
                out var resourceTicket)) {
            return (OperationResult<bool>)OperationResult.Error(
                new ArgumentException(_localizer["UnableToGetTicket"]));
        }

        // StringValues.ToString yields the header text (several values are joined with commas),
        // and that same text is what gets matched against Ticket below.
        if (string.IsNullOrEmpty(resourceTicket.ToString())) {
            return (OperationResult<bool>)OperationResult.Error(
                new ArgumentException(_localizer["TicketIsNull"]));
        }

        // FirstOrDefaultAsync gives the first row whose Ticket equals the header text, or null; no
        // ordering is applied if several rows share a ticket.
        ZaldeTec.Models.SharedResource? sharedResource =
            await dbContext.SharedResources.FirstOrDefaultAsync(
                x => x.Ticket == resourceTicket.ToString(), cToken);

        if (sharedResource == null) {
            return (OperationResult<bool>)OperationResult.NotFound(
                new ResourceNotFoundException(_localizer["NotFound"]));
        }

        return OperationResult.Success(true);
    }

    public static async Task<OperationResult<ZaldeTec.Models.SharedResource>> GetSharedResource(
        this ClaimsPrincipal claimsPrincipal, HttpRequest request,
        ZaldeTecDatabaseContext dbContext,
        IStringLocalizer<SharedResource> _localizer, CancellationToken cToken) {

        if (request == null) {
            return (OperationResult<ZaldeTec.Models.SharedResource>)OperationResult.Error(
                new ArgumentNullException(nameof(request)));
        }

        if (dbContext == null) {
            return (OperationResult<ZaldeTec.Models.SharedResource>)OperationResult.Error(
                new ArgumentNullException(nameof(dbContext)));
        }

        if (!request.Headers.TryGetValue("pix-auth",
                out var resourceTicket)) {
            return (OperationResult<ZaldeTec.Models.SharedResource>)OperationResult.Error(
                new ArgumentException(_localizer["UnableToGetTicket"]));
        }

        if (string.IsNullOrEmpty(resourceTicket.ToString())) {
            return (OperationResult<ZaldeTec.Models.SharedResource>)OperationResult.Error(
                new ArgumentException(_localizer["TicketIsNull"]));
        }

        // Same lookup as in IsTicketUser, but here the found entity itself is handed back to the
        // caller.
        ZaldeTec.Models.SharedResource? sharedResource =
            await dbContext.SharedResources.FirstOrDefaultAsync(
                x => x.Ticket == resourceTicket.ToString(), cToken);

        if (sharedResource == null) {
            return (OperationResult<ZaldeTec.Models.SharedResource>)OperationResult.NotFound(
                new ResourceNotFoundException(_localizer["NotFound"]));
        }

        return OperationResult.Success(sharedResource);
    }
}

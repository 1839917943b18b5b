/*
 * Matches the "evvivio-auth" request header against the Ticket column of SharedResources, either
 * as a yes/no check or by returning the matched entity. Both methods run the same sequence: reject
 * a null request or dbContext, read the header, reject an empty value, then query for the first
 * row with an equal ticket. Failures come back as OperationResult error or not-found values rather
 * than thrown exceptions. The ClaimsPrincipal receiver is not read by either method, and messages
 * are looked up through _localizer.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class ClaimPrincipalExtensions
    {
        /// <summary>
        /// Succeeds only when the "evvivio-auth" header holds a ticket stored in SharedResources.
        /// Every failure comes back as an error or not-found result, never as false.
        /// </summary>
        public static async Task<OperationResult<bool>> IsTicketUser(this ClaimsPrincipal claimsPrincipal, HttpRequest request, ZaldeTecDatabaseContext dbContext, IStringLocalizer<SharedResource> _localizer, CancellationToken cToken)
        {
            if (request is null)
                return OperationResult.Error(new ArgumentNullException(nameof(request)));

            if (dbContext is null)
                return OperationResult.Error(new ArgumentNullException(nameof(dbContext)));

            // TryGetValue is false only when the header is absent, which is reported separately
            // from a header that is present but empty.
            if (!request.Headers.TryGetValue("evvivio-auth", out Microsoft.Extensions.Primitives.StringValues resourceTicket))
                return OperationResult.Error(new ArgumentException(_localizer["UnableToGetTicket"]));

            // StringValues.ToString joins several header values with commas, so a repeated header
            // is treated as one combined ticket string here and in the query.
            if (string.IsNullOrEmpty(resourceTicket.ToString()))
                return OperationResult.Error(new ArgumentException(_localizer["TicketIsNull"]));

            // FirstOrDefaultAsync returns null when no row matches; if several rows share a
            // ticket, one of them is taken. cToken cancels the database query.
            var _sharedResource = await dbContext
                .SharedResources
                .FirstOrDefaultAsync(x => x.Ticket == resourceTicket.ToString(), cToken);

            if (_sharedResource == null)
                return OperationResult.NotFound<bool>(new ResourceNotFoundException(_localizer["NotFound"]));

            return OperationResult.Success(true);
        }

        /// <summary>
        /// Runs the same checks and lookup as IsTicketUser but hands back the matched
        /// SharedResource entity instead of true.
        /// </summary>
        public static async Task<OperationResult<ZaldeTec.Database.Entities.SharedResource>> GetSharedResource(this ClaimsPrincipal claimsPrincipal, HttpRequest request, ZaldeTecDatabaseContext dbContext, IStringLocalizer<SharedResource> _localizer, CancellationToken cToken)
        {
            if (request is null)
                return OperationResult.Error(new ArgumentNullException(nameof(request)));

            if (dbContext is null)
                return OperationResult.Error(new ArgumentNullException(nameof(dbContext)));

            if (!request.Headers.TryGetValue("evvivio-auth", out Microsoft.Extensions.Primitives.StringValues resourceTicket))
                return OperationResult.Error(new ArgumentException(_localizer["UnableToGetTicket"]));

            if (string.IsNullOrEmpty(resourceTicket.ToString()))
                return OperationResult.Error(new ArgumentException(_localizer["TicketIsNull"]));

            var _sharedResource = await dbContext
                .SharedResources
                .FirstOrDefaultAsync(x => x.Ticket == resourceTicket.ToString(), cToken);

            if (_sharedResource == null)
                return OperationResult.NotFound<ZaldeTec.Database.Entities.SharedResource>(new ResourceNotFoundException(_localizer["NotFound"]));

            return OperationResult.Success(_sharedResource);
        }
    }
}

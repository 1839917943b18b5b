/*
 * Authorization filter that resolves the database context, ticket provider and ticket validator
 * from the request services for each request to an annotated controller or action. A missing
 * bearer token gives 401, and an authenticated Report claim of true skips every later check. A
 * token marked blocked in the token table gives 403 when a ticket is present and 401 when not.
 * Otherwise a present ticket that fails validation gives 403. Leaving context.Result unset lets
 * the request continue.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Core.Responses;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace ZaldeTec.UserAuth
{
    /// <summary>
    /// Rejects requests without a usable bearer token or with an invalid user ticket.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class TicketUserAttribute : Attribute, IAsyncAuthorizationFilter
    {
        /// <summary>
        /// Rejects requests without a usable bearer token or with an invalid user ticket.
        /// </summary>
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var databaseContext = context.HttpContext.RequestServices.GetService<ZaldeTecDatabaseContext>();
            var ticketUserProvider = context.HttpContext.RequestServices.GetService<ITicketUserProvider>();
            var ticketUserValidator = context.HttpContext.RequestServices.GetService<ITicketUserValidator>();

            var bearerToken = Parser.GetTokenFromAuthHeaderValueOrDefault(context.HttpContext.Request.Headers.Authorization);

            if (string.IsNullOrEmpty(bearerToken))
            {
                SetUnauthorized(context);
            }
            else
            {
                {
                    // Report tokens are recognised by a claim whose type is exactly Report and
                    // whose value is true, ignoring case. This check runs before the blocked-token
                    // lookup, so that lookup is never reached for them.
                    var user = context.HttpContext.User;
                    string reportClaim = user?.Identity?.IsAuthenticated == true
                        ? user.Claims.FirstOrDefault(c => string.Equals(c.Type, "Report", StringComparison.Ordinal))?.Value
                        : null;
                    if (string.Equals(reportClaim, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        return; //report token, don't check ticket user
                    }
                }

                //blocked token
                if (await databaseContext.EvvivioUserTokens
                        .AsNoTracking()
                        .AnyAsync(a => a.AccessToken == bearerToken && a.IsBlocked, context.HttpContext.RequestAborted))
                {

                    // The token is blocked: with a ticket the caller gets 403, without one the
                    // caller is treated as unauthenticated and gets 401.
                    if (ticketUserProvider.TryGetUserTicket(out var ticket))
                    {
                        SetForbidden(context);
                    }
                    else
                    {
                        SetUnauthorized(context);
                    }
                }
                else
                {
                    // The token is not blocked: a request without a ticket passes, and a ticket is
                    // rejected only when the validator returns false. RequestAborted cancels the
                    // query and the validation if the client disconnects.
                    if (ticketUserProvider.TryGetUserTicket(out var ticket1) && !await ticketUserValidator.ValidateTicketAsync(ticket1, context.HttpContext.RequestAborted))
                    {
                        SetForbidden(context);
                    }
                }
            }
        }

        /// <summary>
        /// Setting Result short-circuits the pipeline with a JSON ErrorResponse and the given
        /// status code.
        /// </summary>
        private static void SetUnauthorized(AuthorizationFilterContext context)
        {
            context.Result = new JsonResult(new ErrorResponse("Unauthorized")) { StatusCode = (int)HttpStatusCode.Unauthorized };
        }
        private static void SetForbidden(AuthorizationFilterContext context)
        {
            context.Result = new JsonResult(new ErrorResponse("Shared resource needs authorization")) { StatusCode = (int)HttpStatusCode.Forbidden };
        }

    }
}

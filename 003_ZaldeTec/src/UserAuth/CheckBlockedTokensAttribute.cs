/*
 * Authorization filter that checks each request's bearer token. A missing token gives 401, and a
 * token whose Report claim is "true" (compared case-insensitively) passes with no database check.
 * Any other token is looked up among the stored user tokens. An unknown or blocked token, or a
 * request for which a user ticket is found, is rejected unless the endpoint carries
 * TicketUserAttribute.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace ZaldeTec.UserAuth;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class CheckBlockedTokensAttribute : Attribute, IAsyncAuthorizationFilter
{
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        string? bearerToken;
        var traceEventsLogger = context.HttpContext.RequestServices.GetService<ITraceEventsLogger<TraceEventsLog>>();
        using var validateAccessTokenScope = traceEventsLogger.DeriveTraceEventsLogScope("Validate access token");
        {
            var dbContext = context.HttpContext.RequestServices.GetService<ZaldeTecDatabaseContext>();
            var ticketUserProvider = context.HttpContext.RequestServices.GetService<ITicketUserProvider>();


            bearerToken = Parser.GetTokenFromAuthHeaderValueOrDefault(context.HttpContext.Request.Headers.Authorization);
            if (string.IsNullOrEmpty(bearerToken))
            {
                SetUnauthorized(context);
                return;
            }

            // ReadJwtToken only parses the token: signature and lifetime are not checked here, and
            // a malformed token throws.
            var jwtSecurityToken = new JwtSecurityTokenHandler().ReadJwtToken(bearerToken);
            if (string.Equals(
                jwtSecurityToken.Claims.FirstOrDefault(c => string.Equals(c.Type, "Report", StringComparison.Ordinal))?.Value,
                "true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The row is only read, so it is not tracked, and the query is cancelled if the
            // request is aborted.
            var token = await dbContext.EvvivioUserTokens.AsNoTracking().FirstOrDefaultAsync(a => a.AccessToken == bearerToken, context.HttpContext.RequestAborted);
            // A found user ticket also sends the request here, even when the stored token is valid
            // and not blocked.
            if (token == null || token.IsBlocked || ticketUserProvider.TryGetUserTicket(out _))
            {
                // Endpoints marked with TicketUserAttribute accept these cases, so Result stays
                // unset and the request goes on.
                var ticketAllowed = context.ActionDescriptor.EndpointMetadata.OfType<TicketUserAttribute>().Any();
                if (!ticketAllowed)
                {
                    SetUnauthorized(context);
                }
            }
        }
    }

    /// <summary>
    /// The function default response.
    /// </summary>
    /// <param name="context">The context parameter is of type AuthorizationFilterContext, which provides the
    /// necessary information for the authorization process.</param>
    private static void SetUnauthorized(AuthorizationFilterContext context)
    {
        context.Result = new JsonResult(new { message = "Unauthorized" })
        {
            StatusCode = StatusCodes.Status401Unauthorized
        };
    }
}

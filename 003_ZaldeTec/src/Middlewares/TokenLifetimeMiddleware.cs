/*
 * For requests outside the token endpoints that resolve no user ticket but carry a user token and
 * are not automatic requests, asks the token lifetime service to block the token if its user is
 * inactive, then passes the request on.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Middlewares;

public sealed class TokenLifetimeMiddleware(RequestDelegate next)
{
    private readonly RequestDelegate _next = next;

    public async Task InvokeAsync(HttpContext context, ITokenLifetimeService tokenLifetimeService,
        ITicketUserProvider ticketUserProvider, ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        if (!context.Request.Path.StartsWithSegments("/api/v0/token", StringComparison.Ordinal))
        {
            using var scope = traceEventsLogger.DeriveTraceEventsLogScope("Token lifetime middleware");

            if (!ticketUserProvider.TryGetUserTicket(out _))
            {
                if (context.Request.Headers.TryGetUserToken(out var token) 
                    && !ApiMethodsMethodHelper.IsAutoRequest(context))
                {
                    await tokenLifetimeService.BlockTokenIfUserNotActiveAsync(token);
                }
            }
        }

        // Runs even after a token is blocked, so this middleware never short-circuits the request.
        await _next(context);
    }
}

/*
 * Copies the evvivio-auth header into the Authorization header as a Bearer value, so later
 * authentication sees the token the usual way.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.Middlewares;

public sealed class RestoringBearerTokenMiddleware
{
    private readonly RequestDelegate _next;

    public RestoringBearerTokenMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task InvokeAsync(HttpContext context)
    {
        var headers = context.Request.Headers;

        // Passes the request on unchanged when Authorization is already set, the path matches a
        // skip entry, or evvivio-auth is missing or empty.
        if (!StringValues.IsNullOrEmpty(headers.Authorization)
            || ShouldSkipRestore(context.Request.Path)
            || !headers.TryGetValue("evvivio-auth", out var alternativeAuthHeaderValue)
            || StringValues.IsNullOrEmpty(alternativeAuthHeaderValue))
        {
            return _next(context);
        }

        headers.Authorization = "Bearer " + alternativeAuthHeaderValue.ToString();

        return _next(context);
    }

    /// <summary>
    /// Ordinal substring test of the path against each entry of
    /// Constants.APIS_WITHOUT_RESTORE_TOKEN; a path without a value never skips.
    /// </summary>
    private static bool ShouldSkipRestore(PathString path)
    {
        if (!path.HasValue)
            return false;

        var span = path.Value.AsSpan();

        foreach (var skip in Constants.APIS_WITHOUT_RESTORE_TOKEN)
        {
            if (span.Contains(skip.AsSpan(), StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}

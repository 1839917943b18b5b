/*
 * Reads the current request's X-Request-ID header once, when constructed, and exposes it as Value,
 * throwing if it exceeds 100 characters; GetRequestId can also be called statically with any
 * context.
 */
using ZaldeTec.Database.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public sealed class RequestId : IRequestId {
    const int REQUEST_ID_STRING_MAX_LENGTH = 100;

    public RequestId (IHttpContextAccessor httpContextAccessor) {
        var requestId = GetRequestId (httpContextAccessor.HttpContext);
        // A missing header or absent context yields null, which passes this check.
        if (requestId != null && requestId.Length > REQUEST_ID_STRING_MAX_LENGTH) {
            throw new ArgumentException (
                $"The http header X-Request-ID is too long (longer than {REQUEST_ID_STRING_MAX_LENGTH} characters)"
            );
        }
        Value = requestId;
    }

    public static string? GetRequestId (HttpContext? context) {
        if (context != null && context.Request.Headers.TryGetValue ("X-Request-ID", out var requestId)) {
            // If the header repeats, the values are joined with commas into one string.
            return (string) requestId;
        }
        return null;
    }

    public string? Value { get; }
}

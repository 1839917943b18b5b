/*
 * Reads the X-Request-ID header of the current HTTP request once, at construction, and exposes it
 * as Value. Value is null when there is no context or no header, and a value over 100 characters
 * makes construction throw ArgumentException.
 */
using Microsoft.AspNetCore.Http;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public sealed class RequestId : IRequestId
{
    private const int REQUEST_ID_STRING_MAX_LENGTH = 100;

    public RequestId(IHttpContextAccessor httpContextAccessor)
    {
        var ridFromHeader = GetRequestId(httpContextAccessor.HttpContext);

        if (ridFromHeader is not null && ridFromHeader.Length > REQUEST_ID_STRING_MAX_LENGTH)
        {
            throw new ArgumentException($"The http header X-Request-ID is too long (longer than {REQUEST_ID_STRING_MAX_LENGTH} characters)");
        }

        Value = ridFromHeader;
    }

    public static string? GetRequestId(HttpContext? context)
    {
        // Comparing with true sends both a null context and a missing header to the null return.
        if (context?.Request.Headers.TryGetValue("X-Request-ID", out var rid) == true)
        {
            return rid!;
        }

        return null;
    }

    public string? Value { get; }
}

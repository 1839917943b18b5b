/*
 * Reads a user token from the request headers. It tries a custom auth header and the Authorization
 * header with its "Bearer " prefix removed, and it treats any value containing "Negotiate" as
 * unusable.
 */
using System.Security.Authentication;

using Microsoft.AspNetCore.Http;

using ZaldeTec.Core.Infrastructure.Extensions;

namespace ZaldeTec.Core.Extensions;

public static class HeaderExtensions
{
    public static string GetUserToken(this IHeaderDictionary headerDictionary)
    {
        // A "evvivio-auth" header, matched case-insensitively, takes precedence. Otherwise the
        // Authorization value is used with "Bearer " stripped.
        string token = (string?)headerDictionary.FirstOrDefault(h => h.Key.ToLower().Equals("evvivio-auth")).Value
                       ?? headerDictionary.Authorization.ToString().Remove("Bearer ");

        // A value containing "Negotiate" anywhere throws instead of being returned.
        if (token.Contains("Negotiate"))
        {
            throw new AuthenticationException("Token is missing");
        }

        return token;
    }

    public static bool TryGetUserToken(this IHeaderDictionary headerDictionary, out string token)
    {
        // The two methods use the headers in opposite order. Here the custom header is only a
        // fallback, used when the Authorization value contains "Negotiate", and it may be null
        // when the header is absent.
        string prevToken = headerDictionary.FirstOrDefault(h => h.Key.ToLower().Equals("evvivio-auth")).Value!;

        token = headerDictionary.Authorization.ToString().Remove("Bearer ");
        if (token.Contains("Negotiate"))
        {
            token = prevToken;
        }

        // Returns false when the result is null or empty; for example, with no Authorization
        // header the value is "" and the method returns false.
        return !string.IsNullOrEmpty(token);
    }
}

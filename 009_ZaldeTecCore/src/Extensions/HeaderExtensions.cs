using System.Security.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace ZaldeTec.Core.Extensions;

public static class HeaderExtensions
{
    /// <summary>
    /// First tries to get special token from evvivio-auth, and then from Authorization. 
    /// Cleans bearer from the result of searching and rejects a negotiate token.
    /// </summary>
    /// <exception cref="AuthenticationException"></exception>
    public static string GetUserToken(this IHeaderDictionary headerDictionary)
    {
        string userToken;
        if (!headerDictionary.TryGetEvvivioAuthHeader(out string evvivioAuthHeader))
        {
            userToken = GetAuthorizationToken(headerDictionary.Authorization);
        }
        else
        {
            userToken = evvivioAuthHeader ?? string.Empty;
        }

        if (userToken.Contains("Negotiate", StringComparison.Ordinal))
        {
            throw new AuthenticationException("Token is missing");
        }

        return userToken;
    }

    /// <summary>
    /// Gets the token from Authorization, and falls back to evvivio-auth when Authorization holds a negotiate token. 
    /// Cleans bearer from the result of searching.
    /// </summary>
    public static bool TryGetUserToken(this IHeaderDictionary headerDictionary, out string token)
    {
        headerDictionary.TryGetEvvivioAuthHeader(out string evvivioAuthHeader);
        token = GetAuthorizationToken(headerDictionary.Authorization);

        if (token.Contains("Negotiate", StringComparison.Ordinal))
        {
            token = evvivioAuthHeader;
        }

        return !string.IsNullOrEmpty(token);
    }

    private static bool TryGetEvvivioAuthHeader(this IHeaderDictionary headerDictionary, out string evvivioAuthHeader)
    {
        if (headerDictionary.TryGetValue("evvivio-auth", out var header))
        {
            // StringValues.ToString joins multiple header values with commas.
            evvivioAuthHeader = header.ToString();
            return true;
        }
        else
        {
            evvivioAuthHeader = default;
            return false;
        }
    }

    private static string GetAuthorizationToken(StringValues authorizationHeader)
    {
        if (StringValues.IsNullOrEmpty(authorizationHeader))
            return string.Empty;

        string token = authorizationHeader.ToString();
        // The prefix match is case-sensitive.
        if (!token.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return token.Replace("Bearer ", string.Empty, StringComparison.Ordinal); ;
        }

        // The "Bearer " literal 
        const int prefixLength = 7;
        // "Bearer abc" yields "abc".
        return token[prefixLength..];
    }
}

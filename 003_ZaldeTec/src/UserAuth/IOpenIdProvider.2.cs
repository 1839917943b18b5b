/*
 * Declares the OpenID operations: start authentication, read user data from a token obtained with
 * an authorization code, and check a connection.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.DTOs.UsersDTOs;

namespace ZaldeTec.UserAuth;

public interface IOpenIdProvider
{
    Task AuthenticateAsync(string authorizationEndpoint, string clientId, string callbackUri,
        CancellationToken cToken = default);

    /// <summary>
    /// The entryAttributes dictionary is passed through to shape the user data that is returned.
    /// </summary>
    Task<OpenIdUserDataDTO> GetTokenUserDataAsync(string url, string code, string clientId, string clientSecret,
        string redirectUri, Dictionary<string, string> entryAttributes, CancellationToken cToken = default);

    /// <summary>
    /// Returns its result as a boolean paired with a string.
    /// </summary>
    Task<KeyValuePair<bool, string>> CheckConnection(string url, CancellationToken cToken = default);
}

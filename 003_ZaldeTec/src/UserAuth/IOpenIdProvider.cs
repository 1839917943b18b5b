/*
 * Declares the OpenID steps: starting authentication at an authorization endpoint, exchanging a
 * code for user data, and checking a connection by url.
 */
using ZaldeTec.DTOs.UsersDTOs;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace ZaldeTec.UserAuth;

public interface IOpenIdProvider
{
    Task AuthenticateAsync(string authorizationEndpoint, string clientId, string callbackUri,

        CancellationToken cToken = default);

    Task<OpenIdUserDataDTO> GetTokenUserDataAsync(string url, string code, string clientId, string clientSecret,
        string redirectUri, Dictionary<string, string> entryAttributes, CancellationToken cToken = default);
    
    /// <summary>
    /// Reports its outcome as a bool and string pair rather than an operation result.
    /// </summary>
    Task<KeyValuePair<bool, string>> CheckConnection(string url, CancellationToken cToken = default);
    
}

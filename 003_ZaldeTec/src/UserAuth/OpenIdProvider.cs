/*
 * Talks to an OpenID Connect provider over HTTP. It builds an authorization request, exchanges an
 * authorization code for tokens, and checks whether a provider's discovery document can be
 * reached. GetTokenUserDataAsync and CheckConnection both find the discovery document by appending
 * .well-known/openid-configuration to the given base URL. The token exchange then reads
 * token_endpoint from that document, posts the code with HTTP Basic client credentials, and maps
 * claims from the returned id_token onto an OpenIdUserDataDTO. Each call creates and disposes its
 * own HttpClient, and the only shared state is the localizer used for one error message.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.DTOs.UsersDTOs;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ZaldeTec.UserAuth
{
    public sealed class OpenIdProvider : IOpenIdProvider
    {
        /// <summary>
        /// Public name for this login method; nothing in this class reads it.
        /// </summary>
        public const string LOGIN_PROVIDER_NAME = "OpenID";

        /// <summary>
        /// Supplies the localized text for the error thrown when the id_token carries neither a
        /// username nor an email claim.
        /// </summary>
        private readonly IStringLocalizer<OpenIdProvider> _localizer;

        public OpenIdProvider(IStringLocalizer<OpenIdProvider> localizer) 
        {
            _localizer = localizer;
        }

        /// <summary>
        /// Builds the authorization URL from scope openid, response type code, the client id and
        /// the redirect URI, then sends a GET to it; nothing is returned to the caller.
        /// </summary>
        public async Task AuthenticateAsync(string authorizationEndpoint, string clientId, string callbackUri, CancellationToken cToken = default)
        {
            var uriBuilder = new UriBuilder(authorizationEndpoint);
            // Parsing an empty string gives an empty, writable collection whose ToString produces
            // a URL-encoded query string, so every parameter value is escaped.
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["scope"] = "openid";
            query["response_type"] = "code";
            query["client_id"] = clientId;
            query["redirect_uri"] = callbackUri;
            uriBuilder.Query = query.ToString();
            string url = uriBuilder.ToString();
            using var http = new HttpClient();
            var response = await http.GetAsync(url, cToken);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cToken);
                var doc = JsonDocument.Parse(content);
            }
        }

        /// <summary>
        /// Exchanges an authorization code for an id_token and returns the user's subject, name and
        /// email. If either the discovery request or the token request is not successful, it throws
        /// an exception carrying that response's body.
        /// </summary>
        public async Task<OpenIdUserDataDTO> GetTokenUserDataAsync(string url, string code, string clientId, string clientSecret, string redirectUri, Dictionary<string, string> entryAttributes, CancellationToken cToken = default)
        {
            // A relative URI replaces the last path segment unless the base ends in a slash: a
            // base ending in /realms/x resolves to /realms/.well-known/openid-configuration
            // without the slash, and to /realms/x/.well-known/openid-configuration with it.
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            Uri providerOptions = new Uri(new Uri(url), ".well-known/openid-configuration");
            using var http = new HttpClient();
            var response = await http.GetAsync(providerOptions, cToken);
            if (response.IsSuccessStatusCode)
            {
                var jsonDocument = await response.Content.ReadAsStringAsync(cToken);
                var metadataJsonElement = JsonDocument.Parse(jsonDocument).RootElement;
                // GetProperty throws if the discovery document has no token_endpoint member.
                var tokenEndPoint = metadataJsonElement.GetProperty("token_endpoint");
                var tokenEndpoint = tokenEndPoint.GetString();

                var values = new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "code", code },
                    { "redirect_uri", redirectUri }
                };
                // HTTP Basic client authentication joins the client id and secret with a colon and
                // Base64-encodes the result.
                var bytes = Encoding.ASCII.GetBytes($"{clientId}:{clientSecret}");
                string clientCredentials = Convert.ToBase64String(bytes);
                var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint)
                {
                    Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", clientCredentials) },
                    Content = new FormUrlEncodedContent(values)
                };

                var responseToken = await http.SendAsync(request, cToken);
                if (responseToken.IsSuccessStatusCode)
                {
                    var token = await responseToken.Content.ReadAsStringAsync(cToken);

                    var doc = JsonDocument.Parse(token).RootElement;
                    var idToken = doc.GetProperty("id_token").GetString();
                    var jwtToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(idToken);
                    string usernamePropertyName = "preferred_username";
                    // entryAttributes maps a default claim name to the claim name that should be
                    // read instead; when the dictionary is null, the default names stay.
                    entryAttributes?.TryGetValue(usernamePropertyName, out usernamePropertyName);
                    string emailPropertyName = "email";
                    entryAttributes?.TryGetValue(emailPropertyName, out emailPropertyName);

                    string username = null;
                    if (jwtToken.Payload.TryGetValue(usernamePropertyName, out var usernameObject))
                    {
                        username = usernameObject.ToString();
                    }
                    string email = null;
                    if (jwtToken.Payload.TryGetValue(emailPropertyName, out var emailObject))
                    {
                        email = emailObject.ToString();
                    }

                    // The username falls back to the part of the email before the @, so user@host
                    // gives user; with neither claim present the exchange throws the localized
                    // RequiredClaims message.
                    if (string.IsNullOrEmpty(username))
                    {
                        if (string.IsNullOrEmpty(email))
                        {
                            throw new Exception(_localizer["RequiredClaims"]);
                        }
                        username = email.Substring(0, email.IndexOf('@'));
                    }
                    // Spaces become underscores, so first last becomes first_last, and this one
                    // value fills both Name and DisplayName.
                    username = username.Replace(' ', '_');
                    return new OpenIdUserDataDTO
                    {
                        Sub = jwtToken.Payload.Sub,
                        Name = username,
                        DisplayName = username,
                        Email = email
                    };
                }
                // Reached when the token endpoint answers with a non-success status; the error
                // text is that response's body.
                throw new Exception(await responseToken.Content.ReadAsStringAsync(cToken));
            }
            throw new Exception(await response.Content.ReadAsStringAsync(cToken));
        }
        /// <summary>
        /// Reports whether the discovery document answers with a success status: (true, null) on
        /// success, (false, "Status code: ...") otherwise. Any exception, including cancellation,
        /// is returned as (false, message) rather than thrown.
        /// </summary>
        public async Task<KeyValuePair<bool, string>> CheckConnection(string url, CancellationToken cToken = default)
        {
            try
            {
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
                using var http = new HttpClient();
                Uri providerOptions = new Uri(new Uri(url), ".well-known/openid-configuration");
                var response = await http.GetAsync(providerOptions, cToken);
                if (response.IsSuccessStatusCode)
                {
                    return new KeyValuePair<bool, string>(true, null);
                }
                return new KeyValuePair<bool, string>(false, $"Status code: {response.StatusCode}");
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
    }
}

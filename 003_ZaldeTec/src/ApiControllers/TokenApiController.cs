/*
 * Exposes anonymous endpoints that issue access tokens from a user name and password, reissue them
 * from a refresh-token cookie, and prepare tokens for external resources before redirecting back
 * to a caller-supplied link. Authentication is delegated to the user auth service, which returns a
 * status with an optional result and exception, and each combination is translated into an HTTP
 * status and localized message. On success the result is mapped to a login response and the new
 * refresh token is written to a cookie through ResponseHelper. The external-resource endpoint
 * validates its callback link first, then asks the memory service to save, redirecting or
 * challenging according to the TokenMissingException action.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Licenses;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Responses;
using ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;
using ZaldeTec.ViewModels.User;

namespace ZaldeTec.ApiControllers;

/// <summary>
///     Provides methods for access tokens
/// </summary>
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Token API")]
[ApiController]
public sealed class TokenApiController : ControllerBase
{
    /// <summary>
    /// Used only by CreateTokenToExternalResource, which passes it the caller's memory key.
    /// </summary>
    private readonly IExternalTokensMemoryService _externalTokensMemoryService;

    /// <summary>
    /// Handed to ResponseHelper so it can write the refresh-token cookie onto the current response.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMapper _mapper;
    private readonly ILogger<TokenApiController> _logger;
    private readonly IStringLocalizer<TokenApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    /// <summary>
    /// Chooses an auth changer from the scheme carried by a TokenMissingException.
    /// </summary>
    private readonly IResponseAuthChangerSelectionStrategy _responseHeaderAuthChangerSelectionStrategy;

    private readonly IUserAuthService _userAuthService;

    public TokenApiController(IUserAuthService userAuthService, ILogger<TokenApiController> logger,
        IStringLocalizer<TokenApiController> localizer, IResponseAuthChangerSelectionStrategy responseHeaderAuthChangerSelectionStrategy,
        IExternalTokensMemoryService externalTokensMemoryService, IMapper mapper, IHttpContextAccessor httpContextAccessor,
        IStringLocalizer<SharedResource> sharedLocalizer)
    {
        _userAuthService = userAuthService;
        _logger = logger;
        _localizer = localizer;
        _responseHeaderAuthChangerSelectionStrategy = responseHeaderAuthChangerSelectionStrategy;
        _externalTokensMemoryService = externalTokensMemoryService;
        _mapper = mapper;
        _httpContextAccessor = httpContextAccessor;
        _sharedLocalizer = sharedLocalizer;
    }

    /// <summary>
    ///     Generates an access token to access API endpoints and returns it.
    /// </summary>
    /// <response code="200">Success username and password</response>
    /// <response code="400">Validation error</response>
    /// <response code="403">
    ///     Invalid credentials.
    ///     User blocked
    /// </response>
    /// <response code="460">User inactive</response>
    /// <response code="423">The user does not have a license to log in. He cannot enter.</response>
    [HttpPost("token")]
    [AllowAnonymous]
    public async Task<IActionResult> Token([FromBody] LoginRequest credentials,
        CancellationToken cancellationToken)
    {
        // Failures come back inside the result as a status and exception rather than being thrown,
        // so the switch below decides every response.
        var result = await _userAuthService.AuthenticateAsync(credentials.UserName, credentials.Password, cancellationToken);

        switch (result.Status)
        {
            case StatusOperation.Success:
                {
                    var dto = _mapper.Map<UserLoginResponse>(result.Result);

                    // The cookie is written only on success, so a later call to RefreshToken can
                    // authenticate from it.
                    ResponseHelper.WriteRefreshTokenCookie(_httpContextAccessor, result.Result.RefreshToken);

                    return Ok(dto);
                }

            case StatusOperation.Fail:
                switch (result.Exception)
                {
                    case InvalidPasswordException:
                        // A wrong password gets the same 403 message as the AccessDenied and
                        // NotFound statuses below.
                        return ResponseHelper.ErrorResponse(_localizer["InvalidCredentials"].ToString(), 403);

                    case AuthorizationHeaderNotFoundException:
                        // A 401 with WWW-Authenticate: Negotiate asks the client to retry using
                        // Negotiate authentication; no-cache keeps the challenge from being
                        // cached, and EmptyResult sends these headers with no body.
                        Response.StatusCode = 401;
                        Response.Headers.Append(HeaderNames.CacheControl, "no-cache");
                        Response.Headers.Append(HeaderNames.WWWAuthenticate, "Negotiate");
                        return new EmptyResult();

                    case UserBlockedException ex:
                        // BlockExpiredMinutes fills {0}, so 15 gives "User blocked on 15 min." in
                        // the default text.
                        return ResponseHelper.ErrorResponse(string.Format(_sharedLocalizer["User blocked on {0} min."], ex.BlockExpiredMinutes), 403);

                    case UserInactiveException:
                        // 460 is not a standard HTTP status, so clients must recognise it to show
                        // the inactive-user case.
                        return ResponseHelper.ErrorResponse(_localizer["UserMarkAsInactive"].ToString(), 460);

                    case UserNotHaveLicenseException:
                        return ResponseHelper.ErrorResponse(_localizer["InvalidLicense"].ToString(), 423);

                    case LdapException:
                        // The exception message itself is the localization key; when no resource
                        // matches, the localizer returns the key, so the raw message is sent.
                        return ResponseHelper.ErrorResponse(_localizer[result.Exception.Message].ToString(), 403);

                    case UpdateStartupDataSourcesException:
                        return ResponseHelper.ErrorResponse(_localizer["FailedLoadDemoData"].ToString(), 400);

                    default:
                        // Unexpected exceptions are logged with the user name and their message is
                        // returned after "Auth failed: ".
                        _logger.LogError(result.Exception, "An error occured while authenticate user with login {UserName}", credentials.UserName);
                        return ResponseHelper.ErrorResponse("Auth failed: " + result.Exception.Message, 403);
                }

            case StatusOperation.AccessDenied:
            case StatusOperation.NotFound:
                return ResponseHelper.ErrorResponse(_localizer["InvalidCredentials"].ToString(), 403);

            case StatusOperation.Abort:
                return ResponseHelper.ErrorResponse("The operation was aborted", 403);

            default:
                // Any status not listed above ends here as an exception instead of a response.
                throw new ArgumentOutOfRangeException();
        }
    }

    [HttpPost("refresh-token")]
    [AllowAnonymous]
    public async Task<IActionResult> RefreshToken(CancellationToken cToken)
    {
        // Without the cookie the service is never called.
        if (!Request.Cookies.TryGetValue("RefreshToken", out var refreshToken))
        {
            return ResponseHelper.ErrorResponse("Refresh token is missing", 401);
        }

        // This overload authenticates from the refresh token alone, with no user name or password.
        var result = await _userAuthService.AuthenticateAsync(refreshToken, cToken);

        switch (result.Status)
        {
            case StatusOperation.Success:
                {
                    var dto = _mapper.Map<UserLoginResponse>(result.Result);

                    ResponseHelper.WriteRefreshTokenCookie(_httpContextAccessor, result.Result.RefreshToken);

                    return Ok(dto);
                }

            // Unlike Token, unknown users and most failures here answer 401 rather than 403; only
            // inactive and unlicensed users keep their own codes.
            case StatusOperation.NotFound:
                return ResponseHelper.ErrorResponse(_localizer["InvalidCredentials"].ToString(), 401);

            case StatusOperation.Fail:
                return result.Exception switch
                {
                    UserInactiveException => ResponseHelper.ErrorResponse(_localizer["UserMarkAsInactive"].ToString(), 460),
                    UserNotHaveLicenseException => ResponseHelper.ErrorResponse(_localizer["InvalidLicense"].ToString(),
                        423),
                    _ => ResponseHelper.ErrorResponse(_localizer["InvalidCredentials"].ToString(), 401)
                };

            // AccessDenied and Abort are not handled by this endpoint, so they reach this throw.
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// The action answers GET, POST and PUT so the 307 redirects below can re-enter it with
    /// whatever method the caller used.
    /// </summary>
    [HttpGet("create-token-to-external-resource")]
    [HttpPost("create-token-to-external-resource")]
    [HttpPut("create-token-to-external-resource")]
    [AllowAnonymous]
    public async Task<IActionResult> CreateTokenToExternalResource(string callbackLink, string memoryKey, CancellationToken cToken)
    {
        _logger.LogTrace("A request to the API was recorded to receive tokens for external services.");

        // Checking before any token work keeps the final redirect limited to local paths or the
        // request's own host.
        if (!IsSameOriginLink(callbackLink))
        {
            return ResponseHelper.ErrorResponse("Invalid callback link", 400);
        }

        try
        {
            await _externalTokensMemoryService.SaveTGSAsync(memoryKey);
        }
        catch (TokenMissingException e) when (e.Action == ActionReceiveToken.Redirect)
        {
            _logger.LogInformation(e, "A redirect is required to receive a token.");

            // Encoding & keeps the callback's own query parameters inside callbackLink:
            // "/page?a=1&b=2" becomes "/page?a=1%26b=2" rather than adding b as a parameter of
            // this URL.
            callbackLink = callbackLink.Replace("&", "%26");
            // RedirectPreserveMethod answers 307, so the client repeats the same request against
            // this endpoint until the save succeeds or another action is raised.
            return RedirectPreserveMethod("/api/v0/create-token-to-external-resource?callbackLink=" + callbackLink + "&memoryKey=" + memoryKey);
        }
        catch (TokenMissingException e) when (e.Action == ActionReceiveToken.Unauthorize)
        {
            // The scheme from the exception picks the changer; EmptyResult adds no body, leaving
            // the status and headers to whatever Unauthorize did.
            var authChanger = _responseHeaderAuthChangerSelectionStrategy.GetResponseHeaderAuthChanger(e.Scheme);
            authChanger.Unauthorize();

            _logger.LogTrace(e, "A unauthorize is required to receive a token.");
            return new EmptyResult();
        }
        catch (Exception e)
        {
            // Other exceptions, including a TokenMissingException whose Action matches neither
            // filter, are logged and rethrown unchanged.
            _logger.LogError(e, "An error occurred while creating token to external resource.");
            throw;
        }

        _logger.LogTrace("The request is redirected to the origin. Callback: " + callbackLink);
        // Reached only after SaveTGSAsync completes, sending the caller back to its validated link
        // with the method preserved.
        return RedirectPreserveMethod(callbackLink);
    }

    private bool IsSameOriginLink(string link)
    {
        if (string.IsNullOrEmpty(link))
            return false;

        if (Url.IsLocalUrl(link))
            return true;

        return Uri.TryCreate(link, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
               && string.Equals(uri.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Issues tokens to client apps. Login delegates to the base class Token. Refresh reads the
 * RefreshToken cookie, authenticates it and rewrites the cookie on success. The external-resource
 * endpoint asks the external tokens memory service to store data under memoryKey. It turns a
 * TokenMissingException into a method-preserving redirect back to itself or into an unauthorize
 * challenge for the exception's scheme. Only after a successful save does it redirect to the
 * callback, and only when that callback points at this host. Trace scopes wrap authentication and
 * mapping whenever a trace logger was injected.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Licenses;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.Responses;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;
using ZaldeTec.ViewModels.Users;
using ZaldeTec.ViewModels;

namespace ZaldeTec.ApiControllers.Token;

/// <summary>
/// API for get token to the client app
/// </summary>
[ApiController]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Token API")]
public sealed class TokenApiController(
    IUserAuthService userAuthService,
    ILogger<TokenApiController> logger,
    IStringLocalizer<TokenApiController> localizer,
    IMapper mapper,
    IHttpContextAccessor httpContextAccessor,
    IStringLocalizer<SharedResource> sharedLocalizer,
    IResponseAuthChangerSelectionStrategy responseHeaderAuthChangerSelectionStrategy,
    IExternalTokensMemoryService externalTokensMemoryService,
    ITraceEventsLogger<TraceEventsLog>? traceEventsLogger = null)
    : TokenApiControllerBase(userAuthService, logger, localizer, mapper, httpContextAccessor, sharedLocalizer, traceEventsLogger)
{
    /// <summary>
    /// Get access token
    /// </summary>
    [AllowAnonymous]
    [HttpPost("token")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public new Task<IActionResult> Token([FromBody] LoginRequest credentials, CancellationToken cancellationToken)
        => base.Token(credentials, cancellationToken);

    /// <summary>
    /// Get refresh token
    /// </summary>
    [AllowAnonymous]
    [HttpPost("refresh-token")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> RefreshToken(CancellationToken cToken)
    {
        // This is declared outside the using block, so the trace scope is closed before the status
        // switch runs.
        IOperationResult<DTOs.UsersDTOs.AuthenticatedUserDto> operation;
        // With no trace logger, the ?. yields null and using on null is a no-op, so tracing is
        // optional.
        using (TraceEventsLogger?.DeriveTraceEventsLogScope("Authenticate refresh token"))
        {
            // A missing cookie ends the request with 401 before the auth service is called.
            if (!Request.Cookies.TryGetValue("RefreshToken", out var refreshToken))
                return ResponseHelper.ErrorResponse("Refresh token is missing", 401);

            // This overload authenticates by the refresh token string alone, with no user name or
            // password.
            operation = await UserAuthService.AuthenticateAsync(refreshToken, cToken);
        }

        switch (operation.Status)
        {
            case StatusOperation.Success:
                using (TraceEventsLogger?.DeriveTraceEventsLogScope("Map refresh token response"))
                {
                    var response = Mapper.Map<UserLoginResponse>(operation.Result);
                    // The cookie is overwritten with the refresh token from the new result, so the
                    // next refresh sends the freshly issued value.
                    ResponseHelper.WriteRefreshTokenCookie(HttpContextAccessor, operation.Result.RefreshToken);
                    return Ok(response);
                }
            case StatusOperation.AccessDenied:
                // Refresh failures answer 401, whereas password login failures in the base class
                // answer 403.
                return ResponseHelper.ErrorResponse(Localizer["InvalidCredentials"].ToString(), 401);
            case StatusOperation.Exception:
                // The exception type picks the status. For example, UserInactiveException gives
                // 460 and UserNotHaveLicenseException gives 423, and any other exception falls
                // back to 401 with InvalidCredentials.
                return operation.Exception switch
                {
                    UserInactiveException => ResponseHelper.ErrorResponse(Localizer["UserMarkAsInactive"].ToString(), 460),
                    UserNotHaveLicenseException => ResponseHelper.ErrorResponse(Localizer["InvalidLicense"].ToString(), 423),
                    _ => ResponseHelper.ErrorResponse(Localizer["InvalidCredentials"].ToString(), 401)
                };
            default:
                // Statuses not listed, such as NotFound or Aborted, throw
                // ArgumentOutOfRangeException instead of producing a response.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Get tokens to external resource (via challenge)
    /// </summary>
    [AllowAnonymous]
    [HttpGet("create-token-to-external-resource")]
    [HttpPost("create-token-to-external-resource")]
    [HttpPut("create-token-to-external-resource")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateTokenToExternalResource(string callbackLink, string memoryKey, CancellationToken cToken)
    {
        Logger.LogInformation("A request to the API was recorded to receive tokens for external services.");
        try
        {
            // Only the two filtered TokenMissingException cases below are handled. Every other
            // exception is logged and rethrown.
            await externalTokensMemoryService.SaveTGSAsync(memoryKey);
        }
        catch (TokenMissingException tokenEx) when (tokenEx.Action == ActionReceiveToken.Redirect)
        {
            Logger.LogTrace(tokenEx, "A redirect is required to receive a token.");
            // Ampersands are escaped so the callback's own query parameters stay inside
            // callbackLink. For example, "/a?x=1&y=2" becomes "/a?x=1%26y=2" instead of splitting
            // into a separate y parameter.
            callbackLink = callbackLink.Replace("&", "%26");
            // RedirectPreserveMethod keeps the HTTP verb and body on the retry, which is why this
            // action accepts GET, POST and PUT.
            return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink={callbackLink}&memoryKey={memoryKey}");
        }
        catch (TokenMissingException tokenEx) when (tokenEx.Action == ActionReceiveToken.Unauthorize)
        {
            // The exception's scheme selects which response changer performs the unauthorize. The
            // EmptyResult then writes no body over what the changer set.
            responseHeaderAuthChangerSelectionStrategy.GetResponseHeaderAuthChanger(tokenEx.Scheme).Unauthorize();
            Logger.LogTrace(tokenEx, "A unauthorize is required to receive a token.");
            return new EmptyResult();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "An error occurred while creating token to external resource.");
            // A bare throw rethrows with the original stack trace intact.
            throw;
        }

        // The callback is validated only after the save succeeded, so a rejected link still leaves
        // the saved tokens in place.
        if (!IsLocalCallback(callbackLink))
            return ResponseHelper.ErrorResponse("Callback link must point to this application", 400);

        Logger.LogTrace("The request is redirected to the origin. Callback: " + callbackLink);
        return RedirectPreserveMethod(callbackLink);
    }

    private bool IsLocalCallback(string callbackLink)
    {
        if (Url.IsLocalUrl(callbackLink))
            return true;

        return Uri.TryCreate(callbackLink, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && string.Equals(uri.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase)
            && (Request.Host.Port == null || uri.Port == Request.Host.Port);
    }
}

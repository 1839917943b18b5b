/*
 * Holds the shared password-login logic. Token calls AuthenticateToken, which authenticates the
 * user name and password, writes the refresh-token cookie on success and returns Ok wrapping the
 * raw AuthenticatedUserDto. Token then pattern-matches that result and maps it to
 * UserLoginResponse, passing every other result through unchanged. Failures are translated into
 * status codes by operation status and exception type. Dependencies are exposed as protected
 * fields for the derived controller. The shared localizer is used only through its captured
 * constructor parameter.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using ZaldeTec.Core.QueryLogs;
using System.DirectoryServices.Protocols;
using ZaldeTec.Exceptions.Licenses;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.SerializationTypes.Responses;
using ZaldeTec.ViewModels;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Users;

namespace ZaldeTec.ApiControllers.Token;

/// <summary>
/// Basic controller for handling user token requests.
/// </summary>
public abstract class TokenApiControllerBase(
    IUserAuthService userAuthService,
    ILogger<TokenApiController> logger,
    IStringLocalizer<TokenApiController> localizer,
    IMapper mapper,
    IHttpContextAccessor httpContextAccessor,
    IStringLocalizer<SharedResource> sharedLocalizer,
    ITraceEventsLogger<TraceEventsLog>? traceEventsLogger = null)
    : ControllerBase
{
    /// <summary>
    /// These are protected readonly, so the derived controller reads the same injected instances
    /// instead of keeping its own copies.
    /// </summary>
    protected readonly IUserAuthService UserAuthService = userAuthService;
    protected readonly ILogger<TokenApiController> Logger = logger;
    protected readonly IStringLocalizer<TokenApiController> Localizer = localizer;
    protected readonly IMapper Mapper = mapper;
    protected readonly IHttpContextAccessor HttpContextAccessor = httpContextAccessor;
    /// <summary>
    /// This may be null. Every use goes through ?. so tracing stays optional.
    /// </summary>
    protected readonly ITraceEventsLogger<TraceEventsLog>? TraceEventsLogger = traceEventsLogger;

    /// <summary>
    /// API to get token to the current application (other applications cannot use this method)
    /// </summary>
    protected async Task<IActionResult> Token([FromBody] LoginRequest credentials, CancellationToken cancellationToken)
    {
        var response = await AuthenticateToken(credentials.UserName, credentials.Password, cancellationToken);
        // Only an OkObjectResult whose Value is an AuthenticatedUserDto is replaced by the mapped
        // login response. Error results and EmptyResult are returned as they are.
        return response is not OkObjectResult { Value: DTOs.UsersDTOs.AuthenticatedUserDto authenticatedUser }
            ? response
            : Ok(Mapper.Map<UserLoginResponse>(authenticatedUser));
    }

    protected async Task<IActionResult> AuthenticateToken(string userName, string password, CancellationToken cancellationToken)
    {
        IOperationResult<DTOs.UsersDTOs.AuthenticatedUserDto> operation;
        using (TraceEventsLogger?.DeriveTraceEventsLogScope("Authenticate user"))
        {
            operation = await UserAuthService.AuthenticateAsync(userName, password, cancellationToken);
        }

        switch (operation.Status)
        {
            case StatusOperation.Success:
                {
                    using (TraceEventsLogger?.DeriveTraceEventsLogScope("Map token response"))
                    {
                        // The cookie is written before the result is returned, while response
                        // headers can still be changed.
                        ResponseHelper.WriteRefreshTokenCookie(HttpContextAccessor, operation.Result.RefreshToken);
                        // The raw DTO is returned here. Shaping it into the client response is
                        // left to the caller, as Token does.
                        return Ok(operation.Result);
                    }
                }
            case StatusOperation.Exception:
                {
                    switch (operation.Exception)
                    {
                        case InvalidPasswordException:
                            // A wrong password answers 403, not 401.
                            return ResponseHelper.ErrorResponse(Localizer["InvalidCredentials"].ToString(), 403);
                        case AuthorizationHeaderNotFoundException:
                            // This sends 401 with WWW-Authenticate: Negotiate, asking the client
                            // to retry with SPNEGO authentication. no-cache keeps the challenge
                            // from being cached, and EmptyResult leaves this status and these
                            // headers untouched.
                            Response.StatusCode = 401;
                            Response.Headers.Append(HeaderNames.CacheControl, "no-cache");
                            Response.Headers.Append(HeaderNames.WWWAuthenticate, "Negotiate");
                            return new EmptyResult();
                        case UserBlockedException blockedException:
                            // The shared resource is a format string. For example,
                            // BlockExpiredMinutes = 15 yields "User blocked on 15 min." when the
                            // key resolves to itself.
                            return ResponseHelper.ErrorResponse(string.Format(sharedLocalizer["User blocked on {0} min."], blockedException.BlockExpiredMinutes), 403, null);
                        case UserInactiveException:
                            return ResponseHelper.ErrorResponse(Localizer["UserMarkAsInactive"].ToString(), 460);
                        case UserNotHaveLicenseException:
                            return ResponseHelper.ErrorResponse(Localizer["InvalidLicense"].ToString(), 423);
                        case LdapException:
                            // The LDAP exception message itself is used as the resource key.
                            // Without a matching entry, the raw message text is returned.
                            return ResponseHelper.ErrorResponse(Localizer[operation.Exception.Message].ToString(), 403);
                        case UpdateStartupDataSourcesException:
                            return ResponseHelper.ErrorResponse(Localizer["FailedLoadDemoData"].ToString(), 400);
                        default:
                            // Unexpected exceptions are logged with the user name as a structured
                            // property. The reply carries the exception message after "Auth
                            // failed: ".
                            Logger.LogError(operation.Exception, "An error occured while authenticate user with login {UserName}", userName);
                            return ResponseHelper.ErrorResponse("Auth failed: " + operation.Exception.Message, 403);
                    }
                }
            // AccessDenied and NotFound share one reply, so the client cannot tell an unknown user
            // from a denied one.
            case StatusOperation.AccessDenied:
            case StatusOperation.NotFound:
                return ResponseHelper.ErrorResponse(Localizer["InvalidCredentials"].ToString(), 403);

            case StatusOperation.Aborted:
                return ResponseHelper.ErrorResponse("The operation was aborted", 403);
            default:
                // Any status not handled above throws instead of returning a response.
                throw new ArgumentOutOfRangeException();
        }
    }
}

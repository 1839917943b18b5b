/*
 * Serves the token endpoints under api/v0: credential login delegated to the base class, a refresh
 * that reads a RefreshToken cookie, and an external-resource endpoint that ends in a redirect.
 * Refresh passes the cookie value to the one-argument AuthenticateAsync overload. On success it
 * maps the result to a UserLoginResponse and writes the returned refresh token back as the cookie,
 * so each refresh stores the new token. The external-resource endpoint asks the tokens memory
 * service to save data under memoryKey. The type of TokenMissingException then decides between
 * re-entering the same endpoint by redirect and a per-scheme unauthorized response chosen by the
 * selection strategy.
 */
using System.Net;
using System.Net.Mime;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.User;
using ZaldeTec.SerializationTypes.Responses;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Exceptions.Licenses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;


namespace ZaldeTec.ApiControllers.Token;

[Route("api/v0")]
[Consumes(MediaTypeNames.Application.Json)]
[Produces(MediaTypeNames.Application.Json)]
[Tags("Token API")]
[ApiController]
public sealed class TokenApiController : TokenApiControllerBase
{
    /// <summary>
    /// Picks the response changer that sets the unauthorized response for a given authentication
    /// scheme.
    /// </summary>
    private readonly IResponseAuthChangerSelectionStrategy _responseAuthChangerSelectionStrategy;
    /// <summary>
    /// Stores data under the caller's memoryKey; its TokenMissingException controls how
    /// CreateTokenToExternalResource answers.
    /// </summary>
    private readonly IExternalTokensMemoryService _externalTokensMemoryService;

    public TokenApiController(
        IUserAuthService userAuthService,
        ILogger<TokenApiController> logger,
        IStringLocalizer<TokenApiController> localizer,
        IMapper mapper,
        IHttpContextAccessor httpContextAccessor,
        IStringLocalizer<SharedResource> sharedLocalizer,
        IResponseAuthChangerSelectionStrategy responseHeaderAuthChangerSelectionStrategy,
        IExternalTokensMemoryService externalTokensMemoryService) 
        : base(userAuthService, logger, localizer, mapper, httpContextAccessor, sharedLocalizer)
    {
        _responseAuthChangerSelectionStrategy = responseHeaderAuthChangerSelectionStrategy;
        _externalTokensMemoryService = externalTokensMemoryService;
    }

    /// <summary>
    /// Аутентификация пользователя по логину и паролю
    /// </summary>
    /// <param name="credentials"><see cref="LoginRequest"/></param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/></param>
    /// <returns><see cref="IActionResult"/></returns>
    [AllowAnonymous]
    [HttpPost("token")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new async Task<IActionResult> Token([FromBody] LoginRequest credentials, CancellationToken cancellationToken)
    {
        // Adds the Private API type attribute to the shared login; status mapping stays in the
        // base method.
        return await base.Token(credentials, cancellationToken);
    }

    /// <summary>
    /// Обновление токена
    /// </summary>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    /// <returns><see cref="IActionResult"/></returns>
    [AllowAnonymous]
    [HttpPost("refresh-token")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> RefreshToken(CancellationToken cToken)
    {
        // A request without the cookie fails with 401 before the auth service is called.
        if (!Request.Cookies.TryGetValue("RefreshToken", out var refreshToken))
        {
            return ResponseHelper.ErrorResponse("Refresh token is missing", (int)HttpStatusCode.Unauthorized);
        }

        var result = await UserAuthService.AuthenticateAsync(refreshToken, cToken);
        switch (result.Status)
        {
            case StatusOperation.Success:
            {
                var userAuth = Mapper.Map<UserLoginResponse>(result.Result);

                // The refresh token from this result replaces the cookie value, so the next
                // refresh reads the new token rather than the one just used.
                ResponseHelper.WriteRefreshTokenCookie(HttpContextAccessor, result.Result!.RefreshToken!);

                return Ok(userAuth);
            }

            // Only inactive and unlicensed users get their own status here; every other exception,
            // including a blocked user, becomes 401 with the invalid-credentials text.
            case StatusOperation.UnknownError:
            {
                if (result.Exception is UserInactiveException)
                {
                    return ResponseHelper.ErrorResponse(
                        Localizer["UserMarkAsInactive"].ToString(),
                        460);
                }
                if (result.Exception is UserNotHaveLicenseException)
                {
                    return ResponseHelper.ErrorResponse(
                        Localizer["InvalidLicense"].ToString(),
                        423);
                }
                return ResponseHelper.ErrorResponse(
                        Localizer["InvalidCredentials"].ToString(),
                        (int)HttpStatusCode.Unauthorized);
            }

            // Refresh answers an unauthorized status with 401, where the base login method answers
            // with 403.
            case StatusOperation.Unauthorized:
                return ResponseHelper.ErrorResponse(
                        Localizer["InvalidCredentials"].ToString(),
                        (int)HttpStatusCode.Unauthorized);

            // Statuses that base Token handles but this switch does not, such as UnknownIdentity
            // and Aborted, throw here instead of returning a result.
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Получение редиректа/перенаправления на нужный коннектор, в случае получения запроса с коннектора с Callback-ссылкой. Опубликован для всех типов запросов (GET, POST, PUT)
    /// </summary>
    /// <param name="callbackLink">Callback-ссылка. В случае с коннектором Airflow, нужно, чтобы данный параметр шёл последним перед memoryKey</param>
    /// <param name="memoryKey">Ключ, по которому из памяти извлекается токен или список кук во избежание лимита в 4096 байт. Если использовать, лучше указывать его в качестве последнего параметра</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    /// <returns><see cref="RedirectResult"/> или <see cref="EmptyResult"/></returns>
    [AllowAnonymous]
    [HttpGet("create-token-to-external-resource")]
    [HttpPost("create-token-to-external-resource")]
    [HttpPut("create-token-to-external-resource")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateTokenToExternalResource(string callbackLink, string memoryKey, CancellationToken cToken)
    {
        // The log entry is written before the save, so it appears even when the request is later
        // redirected or rejected.
        Logger.LogInformation("A request to the API was recorded to receive tokens for external services.");
        try
        {
            // If the save completes without an exception, control reaches the final redirect to
            // the callback link.
            await _externalTokensMemoryService.SaveTGSAsync(memoryKey);
        }
        catch(TokenMissingException ex) when (ex.Action is ActionReceiveToken.Redirect)
        {
            Logger.LogTrace(ex, "A redirect is required to receive a token.");
            // The callback link is sent as a single query value inside the redirect URL, so its
            // own & separators must be encoded as %26. For example, a link ending in ?a=1&b=2
            // becomes ?a=1%26b=2 and is not split into extra parameters.
            callbackLink = callbackLink.Replace("&", "%26"); // вынужденная мера
            // RedirectPreserveMethod keeps the original HTTP method and body, so GET, POST and PUT
            // calls re-enter this action with the same memoryKey.
            return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink={callbackLink}&memoryKey={memoryKey}");
        }
        catch (TokenMissingException ex) when (ex.Action is ActionReceiveToken.Unauthorize)
        {
            // The changer for the exception's scheme shapes the unauthorized response itself. The
            // EmptyResult that follows writes no body, so whatever the changer set is what the
            // client receives.
            _responseAuthChangerSelectionStrategy.GetResponseHeaderAuthChanger(ex.Scheme).Unauthorize();
            Logger.LogTrace(ex, "A unauthorize is required to receive a token.");
            return new EmptyResult();
        }
        catch(Exception ex)
        {
            // Any other failure is logged and rethrown, so the client is never redirected to the
            // callback link.
            Logger.LogError(ex, "An error occurred while creating token to external resource.");
            throw;
        }

        Logger.LogTrace($"The request is redirected to the origin. Callback: {callbackLink}");
        // On success the client returns to the callback link with its original method preserved.
        return RedirectPreserveMethod(callbackLink);
    }

}

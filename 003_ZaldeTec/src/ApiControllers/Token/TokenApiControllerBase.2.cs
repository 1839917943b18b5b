/*
 * Holds the shared credential login for the token controllers. Token sends the user name and
 * password to the auth service and turns the returned operation status into an HTTP result; for
 * unknown errors, the exception type decides the result. On success it returns the mapped
 * UserLoginResponse and writes the refresh token to a cookie through the HTTP context accessor.
 * Derived controllers use the service, logger, localizer, mapper and accessor through protected
 * fields, and expose Token under their own routes by hiding it with new methods.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.User;
using ZaldeTec.SerializationTypes.Responses;
using ZaldeTec.Exceptions.Licenses;

namespace ZaldeTec.ApiControllers.Token;

public abstract class TokenApiControllerBase : ControllerBase
{
    /// <summary>
    /// The shared-resource localizer is used only for the blocked-user message; every other text
    /// comes from Localizer.
    /// </summary>
    private IStringLocalizer<SharedResource> _locSharedRes;

    protected readonly IUserAuthService UserAuthService;
    protected readonly ILogger<TokenApiController> Logger;
    protected readonly IStringLocalizer<TokenApiController> Localizer;
    protected readonly IMapper Mapper;
    protected readonly IHttpContextAccessor HttpContextAccessor;

    protected TokenApiControllerBase(
        IUserAuthService userAuthService,
        ILogger<TokenApiController> logger,
        IStringLocalizer<TokenApiController> localizer,
        IMapper mapper,
        IHttpContextAccessor httpContextAccessor,
        IStringLocalizer<SharedResource> sharedLocalizer)
    {
        _locSharedRes = sharedLocalizer;
        UserAuthService = userAuthService;
        Logger = logger;
        Localizer = localizer;
        Mapper = mapper;
        HttpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Carries no route attribute of its own and is reached through the derived controllers' hiding
    /// methods.
    /// </summary>
    public async Task<IActionResult> Token([FromBody] LoginRequest credentials, CancellationToken cancellationToken)
    {
        // The two-argument overload checks credentials, while the refresh endpoint uses the
        // one-argument overload with a cookie value.
        var result = await UserAuthService.AuthenticateAsync(credentials.UserName!, credentials.Password!, cancellationToken);

        switch (result.Status)
        {
            case StatusOperation.Success:
            {
                var userAuth = Mapper.Map<UserLoginResponse>(result.Result);

                // On success the Result and its RefreshToken are taken as non-null, and the cookie
                // is written before Ok is returned.
                ResponseHelper.WriteRefreshTokenCookie(HttpContextAccessor, result.Result!.RefreshToken!);

                return Ok(userAuth);
            }

            case StatusOperation.UnknownError:
            {
                if (result.Exception is InvalidPasswordException)
                {
                    // Статус используется для того чтобы не детектировать и не инвалидировать куки
                    return ResponseHelper.ErrorResponse(
                        Localizer["InvalidCredentials"].ToString(),
                        (int)HttpStatusCode.Forbidden);
                }

                // A missing authorization header produces an empty 401 with WWW-Authenticate:
                // Negotiate and Cache-Control: no-cache. This is the standard challenge asking the
                // client to retry with Negotiate authentication.
                if(result.Exception is AuthorizationHeaderNotFoundException)
                {
                    Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    Response.Headers.Append(HeaderNames.CacheControl, "no-cache");
                    Response.Headers.Append(HeaderNames.WWWAuthenticate, "Negotiate");

                    return new EmptyResult();
                }

                // BlockExpiredMinutes fills the {0} slot of the shared message; a value of 15
                // gives the blocked text with 15 minutes.
                if (result.Exception is UserBlockedException blockedUserException)
                {
                    return ResponseHelper.ErrorResponse(
                        string.Format(_locSharedRes["User blocked on {0} min."], blockedUserException.BlockExpiredMinutes),
                        (int)HttpStatusCode.Forbidden);
                }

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

                // For LDAP errors the exception message itself is the localization key. An
                // IStringLocalizer returns the key when no entry is found, so an unmatched message
                // is shown as it is.
                if (result.Exception is LdapException)
                {
                    return ResponseHelper.ErrorResponse(
                   Localizer[result.Exception.Message].ToString(),
                   (int)HttpStatusCode.Forbidden);
                }

                //Сообщение в случае, если ошибка - неудовлетворительный ответ от сервера в процессе обновления источников данных
                if(result.Exception is UpdateStartupDataSourcesException)
                {
                    // This case returns 400, the only client-error status in this method other
                    // than 403, 460 and 423.
                    return ResponseHelper.ErrorResponse(
                    Localizer["FailedLoadDemoData"].ToString(),
                    (int)HttpStatusCode.BadRequest);
                }
                // Выводим в лог, чтобы не проверять БД на флаг IsBuiltIn
                Logger.LogError(
                    result.Exception,
                    "An error occured while authenticate user with login {UserName}",
                    credentials.UserName);

                // Выводим точную ошибку чтобы было удобно отлаживать
                return ResponseHelper.ErrorResponse(
                    $"Auth failed: {result.Exception!.Message}",
                    (int)HttpStatusCode.Forbidden);
            }

            // Unauthorized and UnknownIdentity share one response, so the client cannot tell a
            // wrong password from an unknown user.
            case StatusOperation.Unauthorized:
            case StatusOperation.UnknownIdentity:
                return ResponseHelper.ErrorResponse(
                    Localizer["InvalidCredentials"].ToString(),
                    (int)HttpStatusCode.Forbidden);

            // A cancelled or aborted authentication is reported as 403 with a fixed English text
            // instead of a localized one.
            case StatusOperation.Aborted:
                return ResponseHelper.ErrorResponse(
                    "The operation was aborted",
                    (int)HttpStatusCode.Forbidden);

            // A status with no case throws instead of returning a result.
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}

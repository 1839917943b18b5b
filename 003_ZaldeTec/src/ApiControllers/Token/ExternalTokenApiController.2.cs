/*
 * Exposes the base class's credential login under the route prefix api/external/v0. A POST to
 * api/external/v0/token therefore runs the same authentication, refresh-cookie writing and
 * error-to-status mapping as the base Token method.
 */
using System.Net.Mime;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.User;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Swagger.Attributes.ApiType;

using ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;


namespace ZaldeTec.ApiControllers.Token;

/// <summary>
/// Unlike the api/v0 controller, this one has no ApiTypeDescription attribute and no refresh or
/// external-resource endpoints.
/// </summary>
[Route("api/external/v0")]
[Consumes(MediaTypeNames.Application.Json)]
[Produces(MediaTypeNames.Application.Json)]
[Tags("Token External API")]
[ApiController]
public sealed class ExternalTokenApiController : TokenApiControllerBase
{
    /// <summary>
    /// Every dependency is forwarded unchanged, and this controller keeps no state of its own.
    /// </summary>
    public ExternalTokenApiController(
        IUserAuthService userAuthService,
        ILogger<TokenApiController> logger,
        IStringLocalizer<TokenApiController> localizer,
        IMapper mapper,
        IHttpContextAccessor httpContextAccessor,
        IStringLocalizer<SharedResource> sharedLocalizer) 
        : base(userAuthService, logger, localizer, mapper, httpContextAccessor, sharedLocalizer)
    {
    }

    /// <summary>
    /// Аутентификация пользователя по токену
    /// </summary>
    /// <param name="credentials">Данные для аунтефикации</param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/></param>
    /// <returns><see cref="IActionResult"/></returns>
    [AllowAnonymous]
    [HttpPost("token")]
    public new async Task<IActionResult> Token([FromBody] LoginRequest credentials, CancellationToken cancellationToken)
    {
        // The hiding method only attaches anonymous access and the POST route; every result is
        // chosen inside the base Token.
        return await base.Token(credentials, cancellationToken);
    }
}

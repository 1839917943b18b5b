/*
 * Records which tab a user has open. A JSON ActiveTabViewModel posted to api/v0/tabs-user is
 * handed unchanged to the users' active tabs service. ResponseHelper then turns the service's
 * result into the HTTP response, using the controller's own localized success text.
 */
using ZaldeTec.UserAuth;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Responses;
using Microsoft.Extensions.Localization;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.UserActiveTabs;

namespace ZaldeTec.ApiControllers;
/// <summary>
/// The class route is only api/v0, so each action's template supplies the rest of its path.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes(UtilConsts.ApplicationJsonContentType)]
[Produces(UtilConsts.ApplicationJsonContentType)]
[Tags("UsersActiveTabs API")]
[ApiController]
public sealed class UserActiveTabsApiController : ControllerBase
{
    private readonly IUsersActiveTabsService _usersActiveTabsService;
    private readonly IStringLocalizer<SharedResource> _sharedResourcelocalizer;
    /// <summary>
    /// Looks up strings keyed to this controller type, separately from the shared resource strings.
    /// </summary>
    private readonly IStringLocalizer<UserActiveTabsApiController> _localizer;
    public UserActiveTabsApiController(
        IUsersActiveTabsService usersActiveTabsService,
        IStringLocalizer<SharedResource> sharedResourcelocalizer,
        IStringLocalizer<UserActiveTabsApiController> localizer)
    {
        _usersActiveTabsService = usersActiveTabsService;
        _sharedResourcelocalizer = sharedResourcelocalizer;
        _localizer = localizer;
    }
    
    /// <summary>
    /// Unlike the useful-links actions, this one has no access-service check and no try/catch, so
    /// an exception from the service is not turned into an error response here; the localized text
    /// is converted to a plain string before being passed.
    /// </summary>
    [HttpPost("tabs-user")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> SaveActiveTabAsync([FromBody] ActiveTabViewModel model) =>
        ResponseHelper.CreateResponse(
            await _usersActiveTabsService.SaveUserActiveTabAsync(model), _localizer["SuccessfullySaveUserTab"].ToString());
}

/*
 * Exposes a bearer-authenticated JSON endpoint that returns one page of users, passing the request
 * and cancellation token unchanged to the base controller, which receives the constructor's
 * dependencies.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Query;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Localization;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.User;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers.Users;

[Authorize(AuthenticationSchemes = "Bearer")]
[UserAuth.CheckBlockedTokens]
[Route("api/external/v0/[action]")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("External Users API")]
[ApiController]
public class ExternalUsersApiController : UsersApiControllerBase
{
    public ExternalUsersApiController(ZaldeTecDatabaseContext db, IAdminAccessRelationshipsService accessService, IStringLocalizer<SharedResource> localizerShared, UserManager<ZaldeTecUser> userManager)
        : base(db, accessService, localizerShared, userManager) { }

    /// <summary>
    /// The action name fills the [action] route token, so this endpoint answers POST
    /// api/external/v0/users/list.
    /// </summary>
    [ActionName("users/list")]
    [ProducesResponseType(typeof(PagedList<ViewModels.Users.User>), StatusCodes.Status200OK)]
    [HttpPost]
    public new Task<IActionResult> GetUsersPage([FromBody] UserPageRequest request, CancellationToken cToken) => base.GetUsersPage(request, cToken);
}

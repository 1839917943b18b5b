/*
 * Exposes the users-list endpoint of the external bearer-token API by adapting the shared base
 * controller. The external request is converted into the base's paging request, the base runs the
 * query, and a successful page of users is reshaped into the external response type. The action
 * hides the base method with `new`, so this route takes the external request and response types
 * while the base keeps the query itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Users;
using ZaldeTec.ViewModels.Users.External.PostUsers;
using ZaldeTec.ViewModels.Users.External.PostUsers.Mappers;
using ZaldeTec.ViewModels.Paginator;

namespace ZaldeTec.ApiControllers.Users;

/// <summary>
/// Контроллер поиска пользователей через внешний API
/// </summary>
[ApiController, Route("api/external/v0/[action]"), Produces("application/json"), Consumes("application/json")]
[Authorize(AuthenticationSchemes = "Bearer"), CheckBlockedTokens]
[Tags("Users External API")]
public class ExternalUsersApiController : UsersApiControllerBase
{
    /// <summary>
    /// Only forwards its dependencies to the base constructor; this class keeps no state of its
    /// own.
    /// </summary>
    public ExternalUsersApiController(
        ZaldeTecDatabaseContext db,
        IAdminAccessRelationshipsService accessService,
        IStringLocalizer<SharedResource> localizerShared,
        UserManager<ZaldeTecUser> userManager,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger) :
        base(db: db, accessService: accessService, localizerShared: localizerShared, userManager: userManager, traceEventsLogger: traceEventsLogger)
    { }

    /// <inheritdoc cref="UsersApiControllerBase.GetUsersPage"/>
    /// <response code="200">Возвращает выборку пользователей</response>
    [HttpPost, ActionName("users/list"), ProducesResponseType(typeof(ExternalUserPageResponse), StatusCodes.Status200OK)]
    public new async Task<IActionResult> GetUsersPage([FromBody] ExternalUserPageRequest request, CancellationToken cToken)
    {
        // Mapping the request first lets the base method's query and paging run unchanged for
        // external callers.
        var response = await base.GetUsersPage(request.ToUserPageRequest(), cToken);
        // Only a 200 result carrying a PagedList<User> (the base answers with a JsonResult) is
        // translated to the external format; any other result from the base is returned unchanged.
        if (response is JsonResult { StatusCode: StatusCodes.Status200OK, Value: PagedList<User> users })
        {
            // Ok builds a new 200 result around the mapped page, so the base's JsonResult is not
            // sent.
            return Ok(users.ToExternalUserPageResponse());
        }
        return response;
    }
}

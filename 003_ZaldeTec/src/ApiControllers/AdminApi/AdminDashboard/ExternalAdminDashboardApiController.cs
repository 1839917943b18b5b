using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Dashboards;
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboard;
using ZaldeTec.ViewModels.Common.External;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDashboard;

/// <summary>
/// External Admin Dashboard API controller.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/external/v0")]
[Produces("application/json")]
[Consumes("application/json", "multipart/form-data")]
[Tags("Admin Dashboard External API")]
[ApiController]
public class ExternalAdminDashboardApiController(
    DashboardManagerService dashboardManagerService,
    IMapper mapper,
    IStringLocalizer<DashboardsApiController> localizer,
    IStringLocalizer<SharedResource> localizerShared,
    IAdminAccessRelationshipsService accessService,
    IFilesService filesService)
    : AdminDashboardApiControllerBase(dashboardManagerService, mapper, localizer, localizerShared, accessService, filesService)
{
    /// <summary>
    /// Creates a new dashboard for a specific user (only for administrators).
    /// Please, consider the username of the user as the Id of the dashboard.
    /// QS file can be uploaded as Base64 string (JSON) or as Formdata (for big files).
    /// </summary>
    /// <param name="id">Dashboard identifier (not the file). 
    /// For administrators' dashboards provide here the username. 
    /// The dashboard will be created for a specific user.</param>
    /// <param name="input">Input data - <see cref="ExternalAdminDashboardCreateRequest"/>.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <response code="200">Returns empty results.</response>
    /// <response code="400">One of the request parameters is not valid.</response>
    /// <response code="403">User doesn't have enough access rights to perform this operation.</response>
    /// <response code="404">Dashboard with the given type, ID and/or query string parameters is not found.</response>
    [HttpPost("admin/users/{id}/dashboard")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Create)]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ProducesResponseType(typeof(ExternalAdminDashboardCreateResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [CommunityAccess]
    public async Task<IActionResult> CreateDashboardAsync(
        [FromRoute] string id,
        [FromBody] ExternalAdminDashboardCreateRequest input,
        CancellationToken cancellationToken)
    {
        // The input is mapped to the internal admin request first, so the inherited
        // CreateDashboardAsync overload is chosen instead of this action calling itself.
        var response = await CreateDashboardAsync(id, ExternalAdminDashboardCreateRequestMapper.ToCreateDashboardByAdminRequest(input), cancellationToken);

        // Unlike the data set base, the dashboard base reports success as a JsonResult. That is
        // why a JsonResult is matched here, not an OkObjectResult.
        if (response is JsonResult jsonResult && jsonResult.Value is SuccessResponse internalResponse)
        {
            // A new JsonResult is built with the status pinned to 200, matching the declared 200
            // response type.
            return new JsonResult(internalResponse.ToExternalSuccessResponse<ExternalAdminDashboardCreateResponse>())
            {
                StatusCode = 200
            };
        }

        // Any result that is not a JsonResult wrapping a SuccessResponse is returned as the base
        // produced it.
        return response;
    }
}

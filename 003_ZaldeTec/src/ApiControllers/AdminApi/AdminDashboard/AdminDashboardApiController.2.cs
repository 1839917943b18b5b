/*
 * Exposes two admin dashboard endpoints under api/v0 as a thin HTTP layer. Each action carries the
 * routing, Swagger and access attributes, then passes its arguments unchanged to the inherited
 * method of AdminDashboardApiControllerBase. That base method checks permissions, calls
 * DashboardManagerService and turns the result status into a response. Constructor dependencies
 * also go straight to the base, which holds them.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.Core.Responses;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Dashboard;
using AutoMapper;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Dashboards;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.AdminPageViewModels;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDashboard
{
    /// <summary>
    /// Requests must authenticate with the Bearer scheme and pass the CheckBlockedTokens filter.
    /// The class route prefix api/v0 combines with each action template, so the create endpoint
    /// resolves to api/v0/admin/users/{id}/dashboard.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Consumes("application/json", "multipart/form-data")]
    [Produces("application/json")]
    [Tags("Admin Dashboard API")]
    [ApiController]
    public sealed class AdminDashboardApiController : AdminDashboardApiControllerBase
    {
        /// <summary>
        /// Nothing is stored here; the base constructor keeps every injected service in its
        /// readonly fields.
        /// </summary>
        public AdminDashboardApiController(
            DashboardManagerService dashboardManagerService, 
            IMapper mapper,
            IStringLocalizer<DashboardsApiController> localizer,
            IStringLocalizer<SharedResource> localizerShared,
            IAdminAccessRelationshipsService accessService) : base(dashboardManagerService, mapper, localizer, localizerShared, accessService)
        {
        }

        /// <summary>
        /// Create a dashboard for a specific user
        /// </summary>
        /// <param name="id">User Id</param>
        /// <param name="input">Model with required data for creating a dashboard</param>
        /// <param name="cancellationToken"></param>
        /// <response code="200">Dashboard has been created successfully</response>
        /// <response code="400">Wrong request</response>
        /// <response code="403">Access denied</response>
        /// <response code="404">User has not been found</response>
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Create)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        [HttpPost("admin/users/{id}/dashboard")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public Task<IActionResult> CreateDashboardAsync(
            [FromRoute] string id,
            [FromBody] CreateDashboardByAdminRequest input,
            CancellationToken cancellationToken)
        {
            // The base call returns 403 before doing any work when the caller lacks the Special
            // API Create permission. It returns 404 when the service reports that the user id from
            // the route was not found.
            return base.CreateDashboardAsync(id, input, cancellationToken);
        }
        
        /// <summary>
        /// Get dashboard with related data
        /// </summary>
        /// <param name="id">Dashboard id</param>
        /// <response code="200">Return dashboard on success</response>
        /// <response code="400">Wrong request</response>
        /// <response code="403">Access denied</response>
        [ApiTypeDescription(ApiAccessType.Private)]
        [HttpGet("admin/dashboard/{id}")]
        [ProducesResponseType(typeof(AdminDashboardRelatedViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public Task<IActionResult> GetDashboardAsync([FromRoute] int id)
        {
            // A non-numeric route segment cannot bind to int. The ApiController attribute turns
            // that binding error into a 400 response before this body runs.
            return base.GetDashboardAsync(id);
        }
    }
}

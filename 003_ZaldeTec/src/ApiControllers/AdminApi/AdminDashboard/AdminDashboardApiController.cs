/*
 * Exposes two admin dashboard endpoints under api/v0, each a one-line wrapper that forwards to
 * AdminDashboardApiControllerBase. The POST action creates a dashboard for the user whose id is in
 * the route. The GET action returns related data for a dashboard by its integer id. Access checks,
 * icon validation and the mapping of service results to HTTP responses all happen in the base
 * class. The attributes here only add routing, authentication and API-description metadata.
 */
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Dashboards;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Swagger.Attributes;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.AdminPageViewModels;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDashboard
{
    /// <summary>
    /// Class-level attributes apply to both actions: every route is prefixed with api/v0 and needs
    /// a Bearer token that also passes the CheckBlockedTokens filter.
    /// </summary>
    [Route("api/v0")]
    [ApiController]
    [Tags("Admin Dashboard API")]
    [Consumes("application/json", "multipart/form-data")]
    [Produces("application/json")]
    [CheckBlockedTokens]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public sealed class AdminDashboardApiController : AdminDashboardApiControllerBase
    {
        /// <summary>
        /// Receives the six services through dependency injection and hands them unchanged to the
        /// base constructor, which stores them in its fields.
        /// </summary>
        public AdminDashboardApiController(
            DashboardManagerService dashboardManagerService,
            IMapper mapper,
            IStringLocalizer<DashboardsApiController> localizer,
            IStringLocalizer<SharedResource> localizerShared,
            IAdminAccessRelationshipsService accessService,
            IFilesService filesService)
            : base(dashboardManagerService, mapper, localizer, localizerShared, accessService, filesService)
        {
        }

        #region Dashboard Service
        
        /// <summary>
        /// Create a dashboard by an admin for a user.
        /// </summary>
        /// <param name="id">The user id.</param>
        /// <param name="input">Resource Information.</param>
        /// <param name="cancellationToken">Cancellation Token.</param>
        /// <returns></returns>
        [ApiTypeDescription(ApiAccessType.Public)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Create)]
        [ApiSupportedUntil("1.34")]
        [HttpPost("admin/users/{id}/dashboard")]
        [CommunityAccess]
        public Task<IActionResult> CreateDashboardAsync([FromRoute] string id, [FromBody] CreateDashboardByAdminRequest input, CancellationToken cancellationToken)
            => base.CreateDashboardAsync(id, input, cancellationToken);
        #endregion
        
        /// <summary>
        /// Hides the public base method of the same signature with new, and this attributed version
        /// is the one given the HTTP GET route; the route id must parse as an int, and the base
        /// still runs its own access check before loading.
        /// </summary>
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(AdminDashboardRelatedViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [HttpGet("admin/dashboard/{id}")]
        public new Task<IActionResult> GetDashboardAsync([FromRoute] int id)
            => base.GetDashboardAsync(id);
    }
}

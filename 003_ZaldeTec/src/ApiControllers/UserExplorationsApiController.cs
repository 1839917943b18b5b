/*
 * Saves a user's exploration configuration for a dashboard item through an authenticated JSON API.
 * The single POST action rejects an exploration with no data, wraps the dashboard item id and
 * configuration in a repository model, passes it to the exploration service, and turns the
 * returned operation status into a success, not-found or error response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Dashboards;
using ZaldeTec.Core;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.UserExplorations;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Requests must carry a valid JWT bearer token and also pass the CheckBlockedTokens filter
    /// before the action runs.
    /// </summary>
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Produces("application/json")]
    [Tags("UserExploration API")]
    [ApiController]
    public sealed class UserExplorationsApiController: ControllerBase
    {
        /// <summary>
        /// Does the actual create-or-update work; the controller only validates and maps results.
        /// </summary>
        private readonly IUserExplorationsService _userExplorationsService;
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        /// <summary>
        /// Supplies the "dashboard item not found" text, so that message comes from the dashboard
        /// controller's resources.
        /// </summary>
        private readonly IStringLocalizer<DashboardsApiController> _dashboardsLocalizer;

        public UserExplorationsApiController(IUserExplorationsService userExplorationsService,
            IStringLocalizer<SharedResource> sharedLocalizer,
            IStringLocalizer<DashboardsApiController> dashboardsLocalizer)
        {
            _userExplorationsService = userExplorationsService;
            _sharedLocalizer = sharedLocalizer;
            _dashboardsLocalizer = dashboardsLocalizer;
        }

        #region Methods

        /// <summary>
        /// Create or update exploration configs
        /// </summary>
        /// <response code="200">Successful operation</response>
        /// <response code="400">Invalid request</response>
        /// <response code="401">Unauthorized</response>
        [HttpPost("exploration")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 401)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateOrUpdateExplorationAsync([FromBody] UserExplorationViewModel model,
            CancellationToken cToken)
        {
            // The request is rejected when Exploration or Schemes is null, or when every scheme
            // entry's Data is empty; for example, two schemes with no data items give an empty
            // SelectMany, so Any is false.
            if (!(model.Exploration?.Schemes?.SelectMany((x => x.Value.Data)).Any() ?? false))
            {
                return ResponseHelper.ErrorResponse("Exploration is empty");
            }
            
            var dto = new UserExplorationsRepositoryModel()
            {
                DashboardItemId = model.DashboardItemId,
                ExplorationConfigs = model.Exploration
            };
            
            // The request's cancellation token is passed on so an aborted call can stop the
            // service work.
            var result = await _userExplorationsService.CreateOrUpdateAsync(dto, cToken);
            // Any status other than Success or NotFound becomes an error response carrying the
            // operation's exception message, which is null when no exception was recorded.
            return result.Status switch
            {
                StatusOperation.Success => ResponseHelper.SuccessResponse(_sharedLocalizer["Success"]),
                StatusOperation.NotFound => ResponseHelper.NotFoundResponse(_dashboardsLocalizer["DashboardItemIsNotFound"]),
                _ => ResponseHelper.ErrorResponse(result.Exception?.Message)
            };
        }

        #endregion
    }
}

using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Users;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Users;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using AutoMapper;

namespace ZaldeTec.ApiControllers.AdminApi
{
    /// <summary>
    /// Admin User API controller
    /// </summary>
    [Route("api/v0/admin")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Tags("Admin API")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [CheckBlockedTokens]
    public sealed class AdminUserApiController : ControllerBase
    {
        private readonly IUsersService _usersService;
        private readonly BulkUserOperationsService _bulkUserOperationsService;
        private readonly IAdminAccessRelationshipsService _accessService;
        /// <summary>
        /// Typed to UsersApiController, so the keys used here (AllUsersWasUpdatedSuccessfully,
        /// AllUsersWasDeletedSuccessfully, NotFound) are looked up in that controller's resources,
        /// not in the shared ones.
        /// </summary>
        private readonly IStringLocalizer<UsersApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IMapper _mapper;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

        /// <summary>
        /// Admin User API controller constructor
        /// </summary>
        /// <param name="usersService"></param>
        /// <param name="bulkUserOperationsService"></param>
        /// <param name="accessService"></param>
        /// <param name="localizer"></param>
        /// <param name="localizerShared"></param>
        /// <param name="mapper"></param>
        /// <param name="traceEventsLogger"></param>
        public AdminUserApiController(
            IUsersService usersService,
            BulkUserOperationsService bulkUserOperationsService,
            IAdminAccessRelationshipsService accessService,
            IStringLocalizer<UsersApiController> localizer,
            IStringLocalizer<SharedResource> localizerShared,
            IMapper mapper,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            _usersService = usersService;
            _accessService = accessService;
            _localizer = localizer;
            _localizerShared = localizerShared;
            _mapper = mapper;
            _bulkUserOperationsService = bulkUserOperationsService;
            _traceEventsLogger = traceEventsLogger;
        }
        
        /// <summary>
        /// Get all users paged
        /// </summary>
        /// <param name="countOnPage">count On Page</param>
        /// <param name="page">page</param>
        /// <param name="licenseType">license Type</param>
        /// <param name="searchText">search by email</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <response code="200">
        /// Returns the paged list with users
        /// </response>
        /// <response code="400">
        /// An error response with general server error or possible error codes: 5000, 5011, 5029. See <see cref="ErrorResponse"/> for details.
        /// </response>
        /// <response code="403">
        /// An error response with access forbidden or possible error code: 100. See <see cref="ErrorResponse"/> for details.
        /// </response>
        [HttpGet("users")]
        [ProducesResponseType(typeof(PagedList<AdminPageUserViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetPagedAllUsersAsync(int countOnPage, int page, string licenseType, string searchText, CancellationToken cancellationToken = default)
        {
            // The license description is converted before the permission check, so the conversion
            // runs for every caller, including those then refused with 403.
            var lType = NamingHelper.GetEnumByDescription<QLicenseCore.BILicenseTypes>(licenseType);
            // Listing requires Update rights on the AllUsers page, not a read right. The bulk
            // endpoints below check the Users page instead, so the two grants are separate.
            if (!await _accessService.WithTrace("Check admin permissions")
                    .IsMethodAccessible(AdminPageType.Users, AllowOperationType.Update))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }
            // Declared outside the using block so the result outlives the trace scope. The mapping
            // below runs after the scope is disposed and is not counted in it.
            IOperationResult<PagedList<AdminPageUserDto>> oResult;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Querying users paged list"))
            {
                oResult =
                    await _usersService.GetPagedAllUsersAsync(countOnPage, page, lType, searchText, cancellationToken);
            }
            // The mapping is handed over as a delegate, so oResult.Result is not read here.
            // Building the view model is left to CreateResponse.
            return ResponseHelper.CreateResponse(oResult,
                () => _mapper.Map<PagedList<AdminPageUserViewModel>>(oResult.Result));
        }

        /// <summary>
        /// Update many users by provided list of users ids.
        /// This operation must be confirmed! By AdminPasswordConfirmationController.
        /// The user must enter the admin's password.
        /// </summary>
        /// <param name="updateModel">Bulk update users request</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <response code="200">
        /// Management users list updated successfully
        /// </response>
        /// <response code="400">
        /// Received models are incorrect. See <see cref="ErrorResponse"/> for details.
        /// </response>
        /// <response code="403">
        /// An error response with access forbidden or possible error codes: 100, 444. See <see cref="ErrorResponse"/> for details.
        /// </response>
        [HttpPut("users")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [CommunityAccess]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> BulkUpdateUsersAsync([FromBody] BulkUpdateUsersRequest updateModel, CancellationToken cancellationToken = default)
        {
            // Checked before the body is used, so a refused caller never reaches the bulk service,
            // whatever ids the request holds.
            if (!await _accessService.WithTrace("Check admin permissions")
                    .IsMethodAccessible(AdminPageType.Users, AllowOperationType.Update))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }
            IOperationResult oResult;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Querying bulk users update"))
            {
                // All three request fields go to the service unchanged. No id list is filtered or
                // checked in this method.
                oResult = await _bulkUserOperationsService.BulkUpdateUsersAsync(updateModel.UsersIds, updateModel.GroupsIds, 
                    updateModel.IsActive, cancellationToken);
            }
            // Only Successfully gets the localized message. Every other status, including access
            // or not-found results from the service, is shaped by CreateNotSuccessResponse.
            return oResult.Status == Core.Operations.StatusOperation.Success
                ? ResponseHelper.CreateResponse(oResult, _localizer["AllUsersWasUpdatedSuccessfully"])
                : ResponseHelper.CreateNotSuccessResponse(oResult);
        }

        /// <summary>
        /// Deletes many users by provided list of users ids
        /// </summary>
        /// <param name="deleteModel">Bulk delete users model</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <response code="200">
        /// Users list deleted successfully
        /// </response>
        /// <response code="400">
        /// Received models are incorrect. See <see cref="ErrorResponse"/> for details.
        /// </response>
        /// <response code="403">
        /// An error response with access forbidden or possible error codes: 100, 444. See <see cref="ErrorResponse"/> for details.
        /// </response>
        [HttpPost("users/delete")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> BulkDeleteUsersAsync([FromBody] BulkDeleteUsersRequest deleteModel, CancellationToken cancellationToken = default)
        {
            // Delete needs its own Delete grant on the Users page, so an Update grant that allows
            // the bulk update does not pass here. This endpoint opens no trace scope.
            if (!await _accessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Delete))
            {
                // Built directly rather than through ResponseHelper, but with the same localized
                // message and status 403 as the other refusals.
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString())) {StatusCode = 403};
            }

            // The service result can still be AccessError after this check passed, and that is
            // mapped to 403 below.
            var oResult = await _bulkUserOperationsService.BulkDeleteUsersAsync(deleteModel.UsersIds, cancellationToken);
          
            // NotFound prefers the service's own message and falls back to the generic resource
            // text for "User". OperationError reads oResult.Exception.Message, so that status must
            // come with an exception set. Any status not listed, including ones added later, ends
            // as a 404.
            return oResult.Status switch
            {
                Core.Operations.StatusOperation.Success => Ok(
                    new SuccessResponse(_localizer["AllUsersWasDeletedSuccessfully"].ToString())),
                Core.Operations.StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(
                        _localizerShared["AccessDenied"].ToString(), 403),
                Core.Operations.StatusOperation.NotFound =>
                    ResponseHelper.ErrorResponse(!string.IsNullOrWhiteSpace(oResult.Message) ? oResult.Message :
                        _localizerShared["ResourceNotFound", "User"].ToString(), 404),
                Core.Operations.StatusOperation.Exception => BadRequest(new ErrorResponse(oResult.Exception.Message)),
                _ => new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString())) {StatusCode = 404}
            };
        }
    }
}

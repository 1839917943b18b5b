/*
 * Provides admin endpoints under api/v0/admin for listing users page by page and for bulk updating
 * or deleting users. Each action asks the admin access service whether a given page and operation
 * are allowed and returns 403 if not, before calling either the users service or the bulk user
 * operations service. The listing maps its paged result through ResponseHelper.CreateResponse.
 * Bulk update adds a success message only when the operation is Ok. Bulk delete translates every
 * StatusOperation into a response itself.
 */
using ZaldeTec.Database.Models.Enums;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.User;
using QLicenseCore;

namespace ZaldeTec.ApiControllers.AdminApi
{
    /// <summary>
    /// Administrator API: controller for operations with users
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/admin")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Admin API")]
    [ApiController]
    public sealed class AdminUserApiController : ControllerBase
    {
        private readonly IUsersService _usersService;
        private readonly BulkUserOperationsService _bulkUserOperationsService;
        private readonly IAdminAccessRelationshipsService _accessService;
        /// <summary>
        /// Localizer keyed on UsersApiController resources; it supplies the bulk success texts and
        /// the fallback "NotFound" message, while the shared localizer supplies access and
        /// not-found texts.
        /// </summary>
        private readonly IStringLocalizer<ApiControllers.Users.UsersApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IMapper _mapper;

        /// <summary>
        /// Only assigns the injected services to fields; no validation is done.
        /// </summary>
        public AdminUserApiController(
            IUsersService usersService,
            BulkUserOperationsService bulkUserOperationsService,
            IAdminAccessRelationshipsService accessService,
            IStringLocalizer<ApiControllers.Users.UsersApiController> localizer,
            IStringLocalizer<SharedResource> localizerShared,
            IMapper mapper)
        {
            _usersService = usersService;
            _accessService = accessService;
            _localizer = localizer;
            _localizerShared = localizerShared;
            _mapper = mapper;
            _bulkUserOperationsService = bulkUserOperationsService;
        }


        /// <summary>
        /// Получить постраничный список пользователей
        /// </summary>
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(PagedList<AdminPageUserViewModel>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [HttpGet("users")]
        public async Task<IActionResult> GetPagedAllUsersAsync(
            int countOnPage, int page, string licenseType, string searchText, CancellationToken cancellationToken = default)
        {
            // The licenseType query string is matched against the descriptions of BILicenseTypes
            // members, and this happens before the access check.
            var lType = NamingHelper.GetEnumByDescription<BILicenseTypes>(licenseType);

            // Listing users is gated by the Update right on the Applications admin page, not on
            // the Users page.
            if (!await _accessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            // Page size, page number, license type and search text are passed through without
            // range checks here, so bounds are left to the service.
            var response = await _usersService.GetPagedAllUsersAsync(countOnPage, page, lType, searchText, cancellationToken);

            // The helper receives a delegate that maps the domain paged list to
            // PagedList<AdminPageUserViewModel>; the mapping runs only if the helper invokes that
            // delegate.
            return ResponseHelper.CreateResponse(response, () =>
            {
                var usersListModel = _mapper.Map<PagedList<AdminPageUserViewModel>>(response.Result);
                return usersListModel;
            });
        }


        /// <summary>
        /// Массовое обновление пользователей: группы и статус акипвности
        /// </summary>
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [CommunityAccess]
        [HttpPut("users")]
        public async Task<IActionResult> BulkUpdateUsersAsync([FromBody] BulkUpdateUsersRequest updateModel, CancellationToken cancellationToken = default)
        {
            // Requires the Update right on the Users admin page.
            if (!await _accessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Update))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            // The body supplies three values: user ids, group ids and an active flag, which
            // together set group membership and active status for all the listed users in one
            // call.
            var response = await _bulkUserOperationsService.BulkUpdateUsersAsync(updateModel.UsersIds, updateModel.GroupsIds, updateModel.IsActive, cancellationToken);

            // Only an Ok result carries the localized success text; any other status is turned
            // into a response by the helper's default mapping.
            if (response.Status == StatusOperation.Ok)
                return ResponseHelper.CreateResponse(response, _localizer["AllUsersWasUpdatedSuccessfully"]);

            return ResponseHelper.CreateResponse(response);
        }

        /// <summary>
        /// Массовое удаление пользователей
        /// </summary>
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [CommunityAccess]
        [HttpPost("users/delete")]
        public async Task<IActionResult> BulkDeleteUsersAsync([FromBody] BulkDeleteUsersRequest deleteModel, CancellationToken cancellationToken = default)
        {
            // Requires the Delete right on the Users page; the 403 here is built as a JsonResult
            // directly, with the same ErrorResponse body shape that the helper produces.
            if (!await _accessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Delete))
            {
                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
            }

            // Only the list of user ids is passed, together with the request's cancellation token.
            var response = await _bulkUserOperationsService.BulkDeleteUsersAsync(deleteModel.UsersIds, cancellationToken);

            switch (response.Status)
            {
                case StatusOperation.Ok:
                    return Ok(new SuccessResponse(_localizer["AllUsersWasDeletedSuccessfully"].ToString()));
                case StatusOperation.BadRequest:
                    // Expects the service to set Exception when it reports BadRequest, because its
                    // message becomes the response body.
                    return BadRequest(new ErrorResponse(response.Exception.Message));
                case StatusOperation.NotFound:
                    // Formatted with "User" only and no ids, so the client is not told which of
                    // the listed users was missing.
                    return ResponseHelper.ErrorResponse(_localizerShared["ResourceNotFound", "User"].ToString(), StatusCodes.Status404NotFound);
                case StatusOperation.Forbidden:
                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
                default:
                    // Any status not listed above falls back to 404 with the users localizer's
                    // "NotFound" text.
                    return new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString())) { StatusCode = StatusCodes.Status404NotFound };
            }
        }
    }
}

/*
 * Exposes bearer-authenticated endpoints that save, delete and read the current user's applied
 * dashboard filters and their per-application filter history. Saving can first record the filters
 * in the user's history for the dashboard's application and then persist them through the user
 * filter service; a flag on the input can switch off either step. Deletion works by dashboard id,
 * or by application id, and the by-application route answers with the application's own filters.
 * The delete and save actions turn a service result status into 404, 403, 200 or a generic
 * unexpected-error response. Lookups of the application or dashboard run first so that unknown ids
 * fail early.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.Services.ServiceModel.Applications;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.User;
using ZaldeTec.ViewModels.UserFilters;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    ///  Api for user filters
    /// </summary>
    [TagsAttribute("UsersFilters API")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Consumes("application/json", "multipart/form-data")]
    [Produces("application/json")]
    [ApiController]
    public sealed class UsersFiltersApiController : ControllerBase
    {
        /// <summary>
        /// The success messages come from this localizer, keyed to the applications controller
        /// type. Error messages come from the shared localizer.
        /// </summary>
        private readonly IStringLocalizer<ApplicationsApiController> _appLocalizer;
        private readonly IUserFilterService _userFilterService;
        private readonly IApplicationFilterService _applicationFilterService;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IApplicationRepository _appRepo;
        private readonly IUsersService _usersService;
        private readonly IDashboardRepository _dashboardRepo;
        private readonly ILogger<UsersFiltersApiController> _logger;
        private readonly IUserFilterHistoryService _userFilterHistoryService;

        /// <inheritdoc/>
        public UsersFiltersApiController(IStringLocalizer<ApplicationsApiController> appLocalizer, IStringLocalizer<SharedResource> localizerShared, IUserFilterService userFilterService, IApplicationFilterService applicationFilterService, 
            IApplicationRepository appRepo, IUsersService usersService, IDashboardRepository dashboardRepo, ILogger<UsersFiltersApiController> logger, IUserFilterHistoryService userFilterHistoryService)
        {
            // The constructor only stores the injected dependencies and does no null checks.
            _userFilterService = userFilterService;
            _applicationFilterService = applicationFilterService;
            _localizerShared = localizerShared;
            _appLocalizer = appLocalizer;
            _appRepo = appRepo;
            _usersService = usersService;
            _dashboardRepo = dashboardRepo;
            _logger = logger;
            _userFilterHistoryService = userFilterHistoryService;
        }

        /// <summary>
        ///  Saving applied user filters when export dashboard
        /// </summary>
        [HttpPost("filters-user")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> SaveAppliedApplicationUserFiltersAsync([FromBody] FilterInputViewModel filterInput, CancellationToken cToken = default)
        {
            // A missing AppliedFilters list becomes an empty list, so both the history update and
            // the save always receive a non-null collection.
            var appliedFilters = filterInput.AppliedFilters ?? new List<List<DataConfigItem>>();
            var dashboardId = filterInput.DashboardId;

            // The history step runs unless IgnoreHistory is set. If it fails, the action returns
            // before the save step, so nothing is saved.
            if (!filterInput.IgnoreHistory)
            {
                try
                {
                    var userId = await _usersService.GetCurrentUserIdAsync(cToken);
                    // The dashboard is loaded because history is kept per application, and the key
                    // is the dashboard's ApplicationId rather than the dashboard id.
                    var dashboard = await _dashboardRepo.GetDashboardOrDefaultAsync(dashboardId, cToken);
                    if (dashboard is null)
                    {
                        // A missing dashboard ends the whole request, so the save step below does
                        // not run either.
                        return ResponseHelper.ErrorResponse(_localizerShared["DashboardIsNotFound"], StatusCodes.Status404NotFound);
                    }
                    await _userFilterHistoryService.UpdateUserFilterHistoryAsync(userId, dashboard.ApplicationId, appliedFilters, cToken);
                }
                catch (Exception e)
                {
                    // This catch only covers the history step. The save step below sits outside
                    // any try, so its exceptions are not turned into this response.
                    _logger.LogError(e, e.Message);
                    return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
                }
            }

            // The save step runs unless IgnoreSave is set. If both flags are set, nothing is
            // written and the action falls through to a bare 200.
            if (!filterInput.IgnoreSave)
            {
                // The nested list of DataConfigItem is converted into the filter group service
                // models that the save call takes.
                var mappedFilters = appliedFilters.MapToFilterGroupServiceModels();
                var result = await _userFilterService.SaveAppliedApplicationUserFiltersAsync(dashboardId, mappedFilters, cToken);
                // A Fail status is reported as 403 access denied. Any status not listed here
                // yields the unexpected-error response.
                return result.Status switch
                {
                    StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizerShared["DashboardIsNotFound"], StatusCodes.Status404NotFound),
                    StatusOperation.Fail => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden),
                    StatusOperation.Ok => Ok(_appLocalizer["AppliedFiltersWereSavedSuccessfully"].ToString()),
                    _ => ResponseHelper.UnexpectedExceptionResponse(_localizerShared)
                };
            }

            // This line is reached only when IgnoreSave is true, whether or not the history was
            // updated.
            return Ok();
        }

        /// <summary>
        ///  Delete applied user filters when delete dashboard
        /// </summary>
        [HttpDelete("filters-user")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteAppliedApplicationUserFiltersAsync(int dashboard_id)
        {
            // dashboard_id is a simple parameter with no route segment, so it is bound from the
            // query string. No cancellation token is passed to the service.
            var result = await _userFilterService.DeleteUserFiltersByDashboardIdAsync(dashboard_id);
            // Here an unlisted status throws ArgumentOutOfRangeException instead of returning the
            // unexpected-error response, and no try surrounds it.
            return result.Status switch
            {
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizerShared[
                    "DashboardIsNotFound"].ToString(), StatusCodes.Status404NotFound),
                StatusOperation.Fail => ResponseHelper.ErrorResponse(_localizerShared[
                    "AccessDenied"].ToString(), StatusCodes.Status403Forbidden),
                StatusOperation.Ok => Ok(_appLocalizer["AppliedFiltersWereDeletedSuccessfully"].ToString()),
                _ => throw new ArgumentOutOfRangeException()
            };
        }


        /// <summary>
        /// Delete current user's applied filters for the specified application
        /// </summary>
        [HttpDelete("filters-user/{appId:guid}")]
        [ProducesResponseType(typeof(DeleteAppliedUserFiltersResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status500InternalServerError)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteAppliedUserFiltersAsync([FromRoute] Guid appId, CancellationToken cToken = default)
        {
            // The whole flow is wrapped, so any exception from the repository or the services is
            // logged and turned into the unexpected-error response.
            try
            {
                // The application is resolved before any deletion, so an unknown id gives 404 and
                // no service call is made.
                var app = await _appRepo.GetAppOrDefaultAsync(appId, cToken);

                if (app is null)
                {
                    return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
                }

                // The id is taken from the loaded entity, not from the route value, for the delete
                // and for the later filter fetch.
                var result = await _userFilterService.DeleteUserFiltersByAppIdAsync(app.Id, cToken);
                switch (result.Status)
                {
                    case StatusOperation.NotFound:
                        return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
                    case StatusOperation.Fail:
                        // A Fail status from the deletion is treated as an access denial.
                        return ResponseHelper.AccessDeniedResponse(_localizerShared);
                    case StatusOperation.Ok:
                        // Once the user's filters are deleted, the application-level filters are
                        // read with an access check and sent back as the response body.
                        var appliedFiltersResult = await _applicationFilterService.GetAppFiltersWithAccessCheckAsync(app.Id, cToken);
                        switch (appliedFiltersResult.Status)
                        {
                            // NotFound at this point still counts as success, because the deletion
                            // has already happened. The client receives an empty filter list
                            // instead of an error.
                            case StatusOperation.NotFound:
                                var emptyResponse = new DeleteAppliedUserFiltersResponse
                                {
                                    AppliedFilters = new List<List<DataConfigItem>>()
                                };
                                return Ok(emptyResponse);
                            case StatusOperation.Fail:
                                return ResponseHelper.AccessDeniedResponse(_localizerShared);
                            case StatusOperation.Ok:
                                // The service result is mapped back to the same list-of-lists
                                // DataConfigItem shape that the save endpoint accepts.
                                var appliedFilters = appliedFiltersResult.Result.MapToDataFilterDataConfigItem();
                                var response = new DeleteAppliedUserFiltersResponse
                                {
                                    AppliedFilters = appliedFilters
                                };
                                return Ok(response);
                            case StatusOperation.Unexpected:
                                // An Unexpected status carries the exception, which is logged with
                                // its message before the generic response is returned.
                                _logger.LogError(appliedFiltersResult.Exception, appliedFiltersResult.Exception.Message);
                                return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
                            default:
                                // Any status the inner switch does not handle is logged together
                                // with the name of the service method that returned it.
                                var methodName = nameof(_applicationFilterService.GetAppFiltersWithAccessCheckAsync);
                                _logger.LogError(ResponseHelper.UnexpectedOperationStatusLogMessage(appliedFiltersResult.Status, methodName));
                                return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
                        }
                    default:
                        // A distinct name is needed because the outer switch block encloses the
                        // inner one, and C# does not allow a nested local to reuse an enclosing
                        // local's name.
                        var methodName2 = nameof(_userFilterService.DeleteUserFiltersByAppIdAsync);
                        _logger.LogError(ResponseHelper.UnexpectedOperationStatusLogMessage(result.Status, methodName2));
                        return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
            }
        }

        /// <summary>
        /// Get user filters from history for the specified application
        /// </summary>
        [HttpPost("application/{id:guid}/filter-history")]
        public async Task<IActionResult> GetUserFiltersFromHistoryAsync([FromRoute(Name = "id")] Guid appId, [FromBody] GetUserFiltersFromHistoryViewModel input, CancellationToken cToken = default)
        {
            try
            {
                // The user id is resolved from the current request, so the history read covers
                // only the caller's own entries.
                var userId = await _usersService.GetCurrentUserIdAsync(cToken);
                // The application is looked up so that an unknown id returns 404 before the
                // history service is called.
                var app = await _appRepo.GetAppOrDefaultAsync(appId, cToken);
                if (app is null)
                {
                    return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
                }

                // UserAction from the request body is passed unchanged to the history service.
                var result = await _userFilterHistoryService.GetUserFiltersFromHistoryAsync(userId, app.Id, input.UserAction, cToken);
                // The service result goes out directly with 200. Unlike the other actions, there
                // is no status switch here, and no access description attributes are declared on
                // this action.
                return Ok(result);
            }
            catch (Exception e)
            {
                // Both the failure to resolve the user and any service exception end up here.
                _logger.LogError(e, e.Message);
                return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
            }
        }
    }
}

/*
 * Exposes HTTP endpoints under api/v0 that save, delete and read a user's applied dashboard
 * filters and the user's filter history for an application. The save action can do two independent
 * steps, each switched off by a flag on the input: record the filters in history, which needs the
 * dashboard resolved to its application, and persist them through the user filter service. Each
 * service call returns an operation result whose StatusOperation is turned into an HTTP response
 * with localized text. Deleting by application then reads back the application's filter state and
 * returns it. Trace scopes bracket the named steps of the traced actions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.UserFilters;
using ZaldeTec.ViewModels.Filters;
using ZaldeTec.ViewModels.Users;
using ZaldeTec.ApiControllers.Applications;
using Microsoft.AspNetCore.Authorization;
using ZaldeTec.UserAuth;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Requests must carry a Bearer token and pass the CheckBlockedTokens filter; every route is
    /// under api/v0, bodies may be JSON or multipart form data, and responses are JSON.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [ApiController]
    [Route("api/v0")]
    [Consumes("application/json", "multipart/form-data")]
    [Produces("application/json")]
    [Tags("UsersFilters API")]
    public sealed class UserFilterApiController : ControllerBase
    {
        /// <summary>
        /// Localizer typed on the applications controller, so it reads that controller's resource
        /// strings; here it supplies only the success messages for saving and deleting filters.
        /// </summary>
        private readonly IStringLocalizer<ApplicationsApiController> _appLocalizer;
        private readonly IUserFilterService _userFilterService;
        private readonly IApplicationFilterService _applicationFilterService;
        /// <summary>
        /// Shared strings for error texts such as DashboardIsNotFound, AccessDenied and
        /// ApplicationIsNotFound; it is also handed to ResponseHelper for its generic error
        /// responses.
        /// </summary>
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IApplicationRepository _appRepo;
        private readonly IUsersService _usersService;
        private readonly IDashboardRepository _dashboardRepo;
        private readonly ILogger<UserFilterApiController> _logger;
        /// <summary>
        /// Writes and reads filter history per user and application, which is separate from the
        /// saved filters handled by the user filter service.
        /// </summary>
        private readonly IUserFilterHistoryService _userFilterHistoryService;
        /// <summary>
        /// Each DeriveTraceEventsLogScope result is disposed by a using block, so each named step
        /// is enclosed in its own trace scope.
        /// </summary>
        private readonly ZaldeTec.Core.QueryLogs.ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;


        /// <summary>
        /// Создает экземпляр
        /// </summary>
        public UserFilterApiController(
            IStringLocalizer<ApplicationsApiController> appLocalizer,
            IStringLocalizer<SharedResource> localizerShared,
            IUserFilterService userFilterService,
            IApplicationFilterService applicationFilterService,
            IApplicationRepository appRepo,
            IUsersService usersService,
            IDashboardRepository dashboardRepo,
            ILogger<UserFilterApiController> logger,
            IUserFilterHistoryService userFilterHistoryService,
            ZaldeTec.Core.QueryLogs.ITraceEventsLogger<TraceEventsLog> traceEventsLogger
        )
        {
            // The constructor only stores the injected services; none of them is checked for null.
            _appLocalizer = appLocalizer;
            _localizerShared = localizerShared;
            _userFilterService = userFilterService;
            _applicationFilterService = applicationFilterService;
            _appRepo = appRepo;
            _usersService = usersService;
            _dashboardRepo = dashboardRepo;
            _logger = logger;
            _userFilterHistoryService = userFilterHistoryService;
            _traceEventsLogger = traceEventsLogger;
        }

        /// <summary>
        /// Сохраняет в Настройках пользователя состояния примененных фильтров
        /// для отчетов в дэшборде на указанном приложении
        /// </summary>
        [HttpPost("filters-user")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> SaveAppliedApplicationUserFiltersAsync(
            [FromBody] FilterInputViewModel filterInput,
            CancellationToken cToken = default
        )
        {
            // Any exception from the history, dashboard or save calls is caught below, logged and
            // turned into the generic unexpected-error response.
            try
            {
                // A missing AppliedFilters becomes an empty list, so both the history update and
                // the mapping get a non-null list; an empty selection is still recorded and saved,
                // not rejected.
                List<List<DataConfigItem>> appliedFilters =
                    filterInput.AppliedFilters ?? new List<List<DataConfigItem>>();

                // The same dashboard id drives the dashboard lookup for history and the save call.
                int dashboardId = filterInput.DashboardId;

                // History is written before the save step, so it may already hold the new filters
                // when the save later returns 404 or 403.
                if (!filterInput.IgnoreHistory)
                {
                    string userId;
                    ZaldeTec.Repositories.RepositoryModel.DashboardRepositoryModel? dashboard;
                    using (_traceEventsLogger.DeriveTraceEventsLogScope("Load filter history context"))
                    {
                        // The current user and the dashboard are loaded inside one trace scope.
                        userId = await _usersService.GetCurrentUserIdAsync(cToken);
                        dashboard = await _dashboardRepo.GetDashboardOrDefaultAsync(dashboardId, cToken);
                    }
                    // A missing dashboard ends the request with 404 before history or save runs;
                    // with IgnoreHistory set this lookup is skipped and a missing dashboard is
                    // left to the save service to report.
                    if (dashboard == null)
                    {
                        return ResponseHelper.NotFoundResponse(
                            _localizerShared["DashboardIsNotFound"]
                        );
                    }
                    // History is keyed by application, not dashboard, so filters from different
                    // dashboards of one application go into the same user history.
                    int applicationIdForHistory = dashboard.ApplicationId;
                    using (_traceEventsLogger.DeriveTraceEventsLogScope("Update user filter history"))
                    {
                        await _userFilterHistoryService.UpdateUserFilterHistoryAsync(
                            userId,
                            applicationIdForHistory,
                            appliedFilters,
                            cToken
                        );
                    }
                }

                // With both IgnoreHistory and IgnoreSave set nothing is written and the action
                // ends with the empty 200 below.
                if (!filterInput.IgnoreSave)
                {
                    List<ZaldeTec.Services.ServiceModel.FilterGroupServiceModel> filterGroups;
                    using (_traceEventsLogger.DeriveTraceEventsLogScope("Map applied user filters"))
                    {
                        // The nested DataConfigItem lists are converted into the service's filter
                        // group model before they are saved.
                        filterGroups = appliedFilters.MapToFilterGroupServiceModels();
                    }
                    IOperationResult result;
                    using (_traceEventsLogger.DeriveTraceEventsLogScope("Save applied user filters"))
                    {
                        result = await _userFilterService.SaveAppliedApplicationUserFiltersAsync(
                            dashboardId,
                            filterGroups,
                            cToken
                        );
                    }

                    // NotFound gives 404, AccessDenied gives 403, Success gives 200 with a
                    // localized message, and any other status, including Exception, gives the
                    // generic unexpected-error response.
                    return result.Status switch
                    {
                        StatusOperation.NotFound => ResponseHelper.ErrorResponse(
                            _localizerShared["DashboardIsNotFound"],
                            statusCode: 404
                        ),
                        StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(
                            _localizerShared["AccessDenied"],
                            statusCode: 403
                        ),
                        StatusOperation.Success => Ok(
                            _appLocalizer["AppliedFiltersWereSavedSuccessfully"].ToString()
                        ),
                        _ => ResponseHelper.UnexpectedExceptionResponse(_localizerShared)
                    };
                }

                // Reached only when IgnoreSave is set; the empty 200 looks the same whether or not
                // history was updated.
                return Ok();
            }
            catch (Exception ex)
            {
                // The exception and its message go to the log, and the client gets only the
                // generic localized error.
                _logger.LogError(ex, ex.Message);
                return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
            }
        }

        /// <summary>
        /// Удаляет в Настройках пользователя состояния примененных фильтров
        /// для отчетов в дэшборде на указанном приложении
        /// </summary>
        [HttpDelete("filters-user")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> DeleteAppliedApplicationUserFiltersAsync(int dashboard_id)
        {
            // dashboard_id is a simple parameter with no route token, so it is bound from the
            // query string.
            IOperationResult result;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Delete user filters by dashboard"))
            {
                result = await _userFilterService.DeleteUserFiltersByDashboardIdAsync(dashboard_id);
            }
            // Same mapping as the save action, except that a status other than these three throws
            // ArgumentOutOfRangeException instead of returning a response.
            return result.Status switch
            {
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(
                    _localizerShared["DashboardIsNotFound"],
                    statusCode: 404
                ),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(
                    _localizerShared["AccessDenied"],
                    statusCode: 403
                ),
                StatusOperation.Success => Ok(
                    _appLocalizer["AppliedFiltersWereDeletedSuccessfully"].ToString()
                ),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Удаляет в Настройках пользователя состояния примененных фильтров
        /// для всех отчетов и дэшбордов на указанном приложении
        /// </summary>
        /// <returns>Состояния фильтров</returns>
        [HttpDelete("filters-user/{appId:guid}")]
        [ProducesResponseType(typeof(DeleteAppliedUserFiltersResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 500)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteAppliedUserFiltersAsync(
            [FromRoute] Guid appId,
            CancellationToken cToken = default
        )
        {
            try
            {
                //--------------------------------------------------------------------------------
                // Ищем приложение
                //--------------------------------------------------------------------------------
                var app = await _appRepo.GetAppOrDefaultAsync(appId, cToken);
                // An unknown application gives 404 before any filters are touched.
                if (app == null)
                {
                    return ResponseHelper.ErrorResponse(
                        _localizerShared["ApplicationIsNotFound"],
                        statusCode: 404
                    );
                }

                //--------------------------------------------------------------------------------
                // Удаляем примененные фильтры
                //--------------------------------------------------------------------------------
                var deleteUserFiltersResult = await _userFilterService.DeleteUserFiltersByAppIdAsync(
                    app.Id,
                    cToken
                );
                // The delete status decides whether to report an error or go on to read back the
                // application's filters.
                switch (deleteUserFiltersResult.Status)
                {
                    case StatusOperation.NotFound:
                        return ResponseHelper.ErrorResponse(
                            _localizerShared["ApplicationIsNotFound"],
                            statusCode: 404
                        );
                    case StatusOperation.AccessDenied:
                        return ResponseHelper.AccessDeniedResponse(_localizerShared);
                    // On success the response is not a plain confirmation but the application's
                    // current filter state, read with an access check.
                    case StatusOperation.Success:

                        //----------------------------------------------------------------------------
                        // Строим ответ на запрос: состояния фильтров приложения
                        //----------------------------------------------------------------------------
                        var filterGroupsResult = await _applicationFilterService
                            .GetAppFiltersWithAccessCheckAsync(app.Id, cToken);
                        switch (filterGroupsResult.Status)
                        {
                            // NotFound from the filter lookup is not an error here: the client
                            // gets 200 with an empty AppliedFilters list.
                            case StatusOperation.NotFound:
                                var response = new DeleteAppliedUserFiltersResponse
                                {
                                    AppliedFilters = new List<List<DataConfigItem>>()
                                };
                                return Ok(response);
                            case StatusOperation.AccessDenied:
                                return ResponseHelper.AccessDeniedResponse(_localizerShared);
                            case StatusOperation.Success:
                                // Filter groups are mapped back into nested DataConfigItem lists,
                                // the same shape the save action takes as input.
                                List<List<DataConfigItem>> appliedFilters = filterGroupsResult.Result.MapToDataFilterDataConfigItem();
                                var response2 = new DeleteAppliedUserFiltersResponse { AppliedFilters = appliedFilters };
                                return Ok(response2);
                            // The Exception status carries its exception in the result, which is
                            // logged before the generic error is returned.
                            case StatusOperation.Exception:
                                _logger.LogError(filterGroupsResult.Exception, filterGroupsResult.Exception.Message);
                                return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
                            // Any other status is logged with the name of the called method, taken
                            // from nameof, and the client gets the generic error.
                            default:
                                {
                                    var methodName = nameof(_applicationFilterService.GetAppFiltersWithAccessCheckAsync);
                                    var logMessage = ResponseHelper.UnexpectedOperationStatusLogMessage(filterGroupsResult.Status, methodName);
                                    _logger.LogError(logMessage);
                                    return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
                                }
                        }
                    // A failure inside the delete call is reported the same way as one from the
                    // filter lookup.
                    case StatusOperation.Exception:
                        _logger.LogError(deleteUserFiltersResult.Exception, deleteUserFiltersResult.Exception.Message);
                        return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
                    // Unhandled delete statuses are logged under DeleteUserFiltersByAppIdAsync so
                    // the log shows which call returned them.
                    default:
                        {
                            var methodName = nameof(_userFilterService.DeleteUserFiltersByAppIdAsync);
                            var logMessage = ResponseHelper.UnexpectedOperationStatusLogMessage(deleteUserFiltersResult.Status, methodName);
                            _logger.LogError(logMessage);
                            return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
                        }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown outside the service results, such as from the application
                // lookup, end here.
                _logger.LogError(ex, ex.Message);
                return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
            }
        }

        /// <summary>
        /// Получает все фильтры из истории для указанного приложения
        /// </summary>
        /// <param name="appId">Идентификатор приложения</param>
        /// <param name="input">Параметры запроса</param>
        /// <param name="cToken">Токен отмены операции</param>
        /// <returns>Историю фильтров</returns>
        [HttpPost("application/{id:guid}/filter-history")]
        public async Task<IActionResult> GetUserFiltersFromHistoryAsync(
            [FromRoute(Name = "id")] Guid appId,
            [FromBody] GetUserFiltersFromHistoryViewModel input,
            CancellationToken cToken = default
        )
        {
            try
            {
                // The current user is resolved before the application check, so that call runs
                // even when the application turns out not to exist.
                var userId = await _usersService.GetCurrentUserIdAsync(cToken);
                var app = await _appRepo.GetAppOrDefaultAsync(appId, cToken);
                // A missing application gives 404 and no history is read.
                if (app == null)
                {
                    return ResponseHelper.NotFoundResponse(_localizerShared["ApplicationIsNotFound"]);
                }

                // History is read for the current user and this application only, narrowed by the
                // UserAction from the body, and the service result is returned as the 200 body
                // unchanged.
                var filtersHistoryViewModel = await _userFilterHistoryService
                    .GetUserFiltersFromHistoryAsync(userId, app.Id, input.UserAction, cToken);

                return Ok(filtersHistoryViewModel);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
            }
        }
    }
}

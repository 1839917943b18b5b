/*
 * Publishes the dashboard endpoints under api/external/v0 as thin adapters over
 * DashboardsApiControllerBase. Each action calls the base method of the same name and checks
 * whether the result holds the expected internal model. If it does, the model is mapped to an
 * external response type; any other result is returned exactly as the base produced it. The change
 * action also maps in the other direction, converting the external request into the internal model
 * before the base call. This class holds no state of its own, and every dependency is passed
 * straight to the base constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboards;
using ZaldeTec.ViewModels.Dashboard.External.GetFilterTypes;
using ZaldeTec.ViewModels.Dashboard.External.GetGraphTypes;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Mappers;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.ApiControllers.Dashboards
{
    /// <summary>
    /// Bearer authentication and the blocked-token check apply to every action here; [action] is
    /// replaced by each ActionName, so routes look like api/external/v0/dashboard/5.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/external/v0/[action]")]
    [Produces("application/json")]
    [Consumes("application/json")]
    [Tags("Dashboards External API")]
    [ApiController]
    public sealed class ExternalDashboardsApiController : DashboardsApiControllerBase
    {
        /// <summary>
        /// Parameters are forwarded unchanged, but the base call lists appRepo and commonConverter
        /// before appModifiedInfoService, so any edit to either list must follow the base
        /// constructor's parameter order.
        /// </summary>
        public ExternalDashboardsApiController(ZaldeTecDatabaseContext db, ILicensesService licensesService, IPersistentDataService persistentDataService, UsersService usersService, IAccessCheckerFacade accessCheckerFacade, IStringLocalizer<SharedResource> localizerShared, DashboardItemRepositoryService dashboardItemRepositoryService, IStringLocalizer<DashboardsApiController> localizer, DashboardService dashboardService, IMapper mapper, IApplicationViewSettingsService applicationViewSettingsService, IApplicationDataContainer applicationDataContainer, IApplicationModifiedInfoService appModifiedInfoService, IApplicationRepository appRepo, ICommonConverter commonConverter, ITraceEventsLogger<TraceEventsLog> traceLogger) 
            : base(db, licensesService, persistentDataService, usersService, accessCheckerFacade, localizerShared, dashboardItemRepositoryService, localizer, dashboardService, mapper, applicationViewSettingsService, applicationDataContainer, appRepo, commonConverter, appModifiedInfoService, traceLogger)
        {
        }

        /// <summary>
        /// Получить список доступных типов фильтров
        /// </summary>
        /// <response code="200">Список типов фильтров</response>
        [HttpGet]
        [ActionName("filter-types")]
        [ProducesResponseType(typeof(ExternalFilterTypesResponse), 200)]
        public new JsonResult GetFilterTypes()
        {
            var baseResult = base.GetFilterTypes();
            // Only the JsonResult's Value is inspected, so a base result carrying anything other
            // than FilterTypes passes through with its status and body intact.
            if (baseResult.Value is not Resources.FilterTypes internalResponse)
                return baseResult;
            // Преобразуем во внешнюю модель
            return new JsonResult(ExternalFilterTypesResponseMapper.ToExternalFilterTypesResponse(internalResponse));
        }

        /// <summary>
        /// Получить доступные типы графиков
        /// </summary>
        /// <response code="200">Список типов графиков</response>
        [HttpGet]
        [TicketUser]
        [ActionName("graph-types")]
        [ProducesResponseType(typeof(IEnumerable<ExternalGraphTypeResponse>), 200)]
        public new async Task<IActionResult> GetGraphTypesAsync()
        {
            var baseResult = await base.GetGraphTypesAsync();
            // Both checks must pass before mapping: the result must be an OkObjectResult and its
            // value a sequence of GraphTypeSchema; otherwise the base result is returned
            // unchanged.
            if (baseResult is OkObjectResult internalResponse)
            {
                // Select is lazy, so each schema is mapped only when the serializer enumerates the
                // response body, not inside this method.
                if (internalResponse.Value is IEnumerable<SerializationTypes.GraphTypeSchema> types)
                {
                    // Преобразуем каждый элемент списка
                    return Ok(types.Select(graph => 
                        ExternalGraphTypeResponseMapper.ToExternalGraphTypeResponse(graph)));
                }
            }
            return baseResult;
        }

        /// <summary>
        /// Получить список дашбордов в указанном приложении
        /// </summary>
        /// <param name="applicationId">Идентификатор приложения</param>
        /// <param name="searchText">Текст поиска дашбордов</param>
        /// <response code="200">Список дашбордов в указанном приложении</response>
        /// <response code="403">Нет доступа</response>
        /// <response code="404">Элемент не найден</response>
        [HttpGet]
        [ActionName("dashboards")]
        [TicketUser]
        [ProducesResponseType(typeof(ExternalDashboardListResponse), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 404)]
        public new async Task<JsonResult> GetDashboardsInApplication(Guid applicationId, string searchText)
        {
            var baseResult = await base.GetDashboardsInApplication(applicationId, searchText);
            // Any result whose Value is not a DashboardAppViewModel, such as an error body, is
            // returned exactly as the base built it.
            if (baseResult.Value is DashboardAppViewModel internalResponse)
            {
                // Преобразуем во внешнюю модель
                return new JsonResult(ExternalDashboardListResponseMapper.ToExternalDashboardListResponse(internalResponse));
            }
            return baseResult;
        }

        /// <summary>
        /// Получить данные дашборда
        /// </summary>
        /// <param name="id">Идентификатор дашборда</param>
        /// <param name="filterBookmark">Вид, в котором открывается дашборд</param>
        /// <param name="filter">Примененные фильтры</param>
        /// <param name="cToken">Токен отмены</param>
        /// <response code="200">Данные дашборда</response>
        /// <response code="403">Нет доступа</response>
        /// <response code="404">Элемент не найден</response>
        [HttpGet]
        [ActionName("dashboard/{id}")]
        [TicketUser]
        [ProducesResponseType(typeof(ExternalDashboardResponse), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 404)]
        public new async Task<IActionResult> GetDashboardData([FromRoute] int id, int? filterBookmark, string? filter, CancellationToken cToken)
        {
            // The route id, the optional bookmark and filter, and the cancellation token reach the
            // base unchanged; a null filterBookmark or filter is passed on as null.
            var baseResult = await base.GetDashboardData(id, filterBookmark, filter, cToken);
            // Mapping to ExternalDashboardResponse happens only for an OkObjectResult whose value
            // is a DashboardResponse.
            if (baseResult is OkObjectResult internalResponse)
            {
                if (internalResponse.Value is DashboardResponse dashboard)
                {
                    // Преобразуем во внешнюю модель
                    return Ok(ExternalDashboardResponseMapper.ToExternalDashboardResponse(dashboard));
                }
            }
            return baseResult;
        }

        /// <summary>
        /// Изменить дашборд
        /// </summary>
        /// <param name="input">Модель для изменения дашборда</param>
        /// <param name="id">Id дашборда</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <response code="200">Дашборд обновлен</response>
        /// <response code="403">Нет доступа</response>
        /// <response code="404">Дашборд не найден</response>
        [HttpPut]
        [ActionName("dashboard/{id}")]
        [ProducesResponseType(typeof(ExternalDashboardChangeResponse), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 404)]
        public new async Task<IActionResult> ChangeDashboardAsync([FromBody] ExternalDashboardChangeRequest input,
            [FromRoute] int id, CancellationToken cancellationToken)
        {
            // The external body is converted first, so the base method only sees the internal
            // create-or-change model, while binding and [ApiController] validation apply to
            // ExternalDashboardChangeRequest.
            var internalRequest = ExternalDashboardChangeRequestMapper.ToCreateOrChangeDashboardViewModel(input);
            // The route id selects the dashboard, and the request's cancellation token is handed
            // to the base update.
            var baseResult = await base.ChangeDashboardAsync(internalRequest, id, cancellationToken);
            if (baseResult is OkObjectResult internalResponse)
            {
                // Only an OkObjectResult carrying a SuccessResponse is reshaped; any other
                // outcome, including a 200 with a different body, is returned as the base produced
                // it.
                if (internalResponse.Value is Core.Responses.SuccessResponse successResponse)
                {
                    return Ok(ExternalDashboardChangeResponseMapper.ToExternalDashboardChangeResponse(successResponse));
                }
            }
            return baseResult;
        }
    }
}

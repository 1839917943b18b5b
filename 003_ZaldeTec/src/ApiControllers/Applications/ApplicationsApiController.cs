/*
 * Serves the api/v0 HTTP endpoints for applications: listing, reading, creating, changing,
 * deleting, duplicating and publishing them, plus saving their related data and applied filters.
 * The simpler actions forward to ApplicationsApiControllerBase. The rest call
 * ApplicationManagerService or the filter services and turn the returned StatusOperation into an
 * HTTP response, mostly through ResponseHelper. Most write actions first resolve the caller's id
 * through UsersService and pass it down to the service layer. Access is checked inside the
 * service, which reports AccessDenied, or directly through AccessCheckerFacade before any data is
 * changed. Several actions wrap their steps in named trace-event scopes so that each stage is
 * recorded on its own.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.GetApplicationData;
using ZaldeTec.ViewModels.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.ViewModels.Visualization;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Filters;

namespace ZaldeTec.ApiControllers.Applications
{
    /// <summary>
    /// Every action needs a caller authenticated with the Bearer scheme and must pass the
    /// CheckBlockedTokens filter before it runs. Actions marked `new` hide base methods with the
    /// same signature. Their behaviour comes from the base, while their route, response and access
    /// attributes are declared here.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Consumes("application/json", "multipart/form-data")]
    [Produces("application/json")]
    [Tags("Applications API")]
    [ApiController]
    public sealed class ApplicationsApiController : ApplicationsApiControllerBase
    {
        /// <summary>
        /// Stores application-level applied filters. Only SaveAppliedApplicationFiltersAsync uses
        /// it.
        /// </summary>
        private readonly IApplicationFilterService _applicationFiltersService;
        /// <summary>
        /// Clears the per-user filters of a dashboard before the application filters are saved over
        /// them.
        /// </summary>
        private readonly IUserFilterService _userFiltersService;
        /// <summary>
        /// Only DuplicateApplicationAsync writes to it, to log an operation status it does not
        /// expect.
        /// </summary>
        private readonly ILogger<ApplicationsApiController> _logger;

        /// <summary>
        /// Most dependencies go straight to the base class. The actions below reach them through
        /// properties such as Db, Mapper, UsersService, Localizer, LocalizerShared, AuditService,
        /// AccessCheckerFacade, ApplicationManagerService and TraceEventsLogger. Only the two
        /// filter services and the logger are kept in this class.
        /// </summary>
        public ApplicationsApiController(
            ZaldeTecDatabaseContext db,
            UsersService usersService,
            IStringLocalizer<ApplicationsApiController> localizer,
            IStringLocalizer<Directories.DirectoriesApiController> directoriesLocalizer,
            IAuditService auditService,
            IStringLocalizer<SharedResource> localizerShared,
            ApplicationManagerService applicationManagerService,
            IMapper mapper,
            IApplicationFilterService applicationFilterService,
            IUserFilterService userFilterService,
            IApplicationConverter appConverter,
            ILogger<ApplicationsApiController> logger,
            ISectionAccessTablesService sectionAccessTablesService,
            IAccessCheckerFacade accessCheckerFacade,
            IApplicationDataContainer applicationDataContainer,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
            : base(
                db,
                applicationManagerService,
                mapper,
                usersService,
                localizer,
                directoriesLocalizer,
                localizerShared,
                auditService,
                appConverter,
                sectionAccessTablesService,
                accessCheckerFacade,
                applicationDataContainer,
                traceEventsLogger)
        {
            _applicationFiltersService = applicationFilterService;
            _userFiltersService = userFilterService;
            _logger = logger;
        }

        /// <summary>
        /// Получить приложения по текущему пользователю
        /// </summary>
        /// <param name="directoryId">Id дирректории</param>
        /// <returns>Возвращает приложения по текущему пользователю</returns>
        /// <response code="200">Получены приложения</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="400">Во время выполнения запроса произошла ошибка</response>
        [HttpGet("applications")]
        [ProducesResponseType(typeof(IEnumerable<ApplicationWIthModifiersViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public new async Task<IActionResult> GetApplicationsInDirectory(
            int directoryId,
            string searchText,
            string sortBy,
            SortDirection sortDirection)
        {
            // Searching, sorting and access handling all happen in the base method, which receives
            // every query parameter unchanged.
            return await base.GetApplicationsInDirectory(directoryId, searchText, sortBy, sortDirection);
        }

        /// <summary>
        /// Получение дерева приложений
        /// </summary>
        /// <response code="200">Получено дерево приложений</response>
        /// <response code="400">Во время выполнения запроса произошла ошибка</response>
        [HttpGet("applications-tree")]
        [ProducesResponseType(typeof(List<ApplicationTreeViewModel>), 200)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [Obsolete("Нигде не используется, к удалению")]
        public async Task<IActionResult> GetDirectoryTree()
        {
            // The service is given the request's ClaimsPrincipal rather than a resolved user id,
            // unlike the create and duplicate actions. AutoMapper then turns its result into tree
            // view models.
            var directories = await ApplicationManagerService.GetApplicationsTreeAsync(User);
            var listDirectories = Mapper.Map<List<ApplicationTreeViewModel>>(directories);
            return Ok(listDirectories);
        }

        /// <summary>
        /// Получение детальной информации о приложении
        /// </summary>
        /// <response code="200">Получена информация о приложении</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Приложение не найдено</response>
        [HttpGet("application/{id:guid}")]
        [TicketUser]
        [ProducesResponseType(typeof(ApplicationInfoExportViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public new async Task<IActionResult> GetApplicationData(
            [FromRoute] Guid id,
            CancellationToken cToken)
        {
            // Passes the route Guid and the request's cancellation token straight to the base
            // implementation.
            return await base.GetApplicationData(id, cToken);
        }

        /// <summary>
        /// Создание приложения
        /// </summary>
        /// <response code="200">Приложение создано</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Приложение не найдено</response>
        [HttpPost("application")]
        [ProducesResponseType(typeof(ApplicationInfoExportViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Create)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateApplication(
            [FromBody] ApplicationViewModel applicationModel)
        {
            // Resolves the caller's id once and passes it in both user positions of
            // CreateApplicationAsync.
            var userId = await UsersService.GetCurrentUserIdAsync();
            var operation = await ApplicationManagerService.CreateApplicationAsync(applicationModel, userId, userId);

            // NotFound gives 404, AccessDenied gives 403, and Success gives 200 with data. Any
            // other status, including Exception, reaches the default branch and throws
            // ArgumentOutOfRangeException instead of producing an error response here.
            switch (operation.Status)
            {
                case StatusOperation.NotFound:
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared["ApplicationIsNotFound"].ToString(), 404);

                case StatusOperation.AccessDenied:
                    return ResponseHelper.ErrorResponse(
                        LocalizerShared["AccessDenied"].ToString(), 403);

                case StatusOperation.Success:
                    // Builds the response body with a second service call on operation.Result for
                    // the same user, not from the request model.
                    var application = await ApplicationManagerService.CreateApplicationInfoViewModel(userId, operation.Result);

                    return Ok(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(
                        Localizer["ApplicationWasCreatedSuccessfully"].ToString(),
                        "Application",
                        application));

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Изменить приложение
        /// </summary>
        /// <response code="200">Приложение изменено</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Ответ не найден</response>
        [HttpPut("application/{id:guid}")]
        [ProducesResponseType(typeof(ApplicationInfoExportViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public new async Task<IActionResult> ChangeApplication(
            [FromBody] ApplicationViewModel applicationViewModel,
            [FromRoute] Guid id)
        {
            // The body model and route id are forwarded to the base in that order, matching its
            // parameter order.
            return await base.ChangeApplication(applicationViewModel, id);
        }

        /// <summary>
        /// Удалить приложение
        /// </summary>
        /// <response code="200">Приложение удалено</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Ответ не найден</response>
        [HttpDelete("application/{id:guid}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public new async Task<IActionResult> DeleteApplicationAsync(
            [FromRoute] Guid id)
        {
            // Deletion, auditing and status mapping all live in the base implementation.
            return await base.DeleteApplicationAsync(id);
        }

        /// <summary>
        /// Дублировать приложение
        /// </summary>
        /// <response code="200">Приложение продублировано</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Приложение не найдено (не действительный ид приложения)</response>
        /// <response code="400">Есть ошибки входной модели</response>
        [HttpPost("application/duplicate")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Create)]
        [AccessesDescription(ResourceType.DataSource,   AllowOperationType.Read)]
        [AccessesDescription(ResourceType.DataSet,      AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DuplicateApplicationAsync(
            [FromBody] DuplicatingApplicationViewModel model,
            CancellationToken cToken = default)
        {
            // The cancellation token is passed on, so an aborted request can stop the id lookup as
            // well as the duplication.
            var userId = await UsersService.GetCurrentUserIdAsync(cToken);
            // Keeps a UserId the client sent and fills in the caller's id only when it is null.
            // The caller's id is still passed separately as the acting user.
            model.UserId ??= userId;

            // The literal false here is the same value GetDuplicateOptionsAsync passes for this
            // argument, so both actions call the service in the same mode.
            var result = await ApplicationManagerService.DuplicateApplicationAsync(
                model,
                userId,
                false,
                cToken);

            switch (result.Status)
            {
                case StatusOperation.Success:
                    // On success the client receives the ExternalId taken from result.Value.
                    return ResponseHelper.SuccessResponse(
                        Localizer["ApplicationDuplicateSuccessfully"],
                        result.Value.ExternalId);

                case StatusOperation.AccessDenied:
                    return ResponseHelper.AccessDeniedResponse(LocalizerShared);

                case StatusOperation.NotFound:
                    return ResponseHelper.NotFoundResponse(LocalizerShared["ApplicationIsNotFound"]);

                case StatusOperation.Exception:
                    // An Exception status becomes a server-error response carrying the service's
                    // own message.
                    return ResponseHelper.ServerErrorResponse(result.Message);

                default:
                    // Any status not listed above is logged together with the action name and
                    // answered with a generic unexpected-error response. Unlike CreateApplication,
                    // this action does not throw.
                    const string operationName = nameof(DuplicateApplicationAsync);
                    var logMessage = ResponseHelper.UnexpectedOperationStatusLogMessage(result.Status, operationName);
                    _logger.LogError(logMessage);

                    return ResponseHelper.UnexpectedExceptionResponse(LocalizerShared);
            }
        }

        /// <summary>
        /// Метод получения данных с данными на изменение полей и кэширование данных
        /// </summary>
        /// <response code="200">Возвращается объект ApplicationInfo</response>
        /// <response code="400">Ошибка в параметрах запроса</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Приложение не найдено</response>
        [HttpGet("applicationdata")]
        [TicketUser]
        [ProducesResponseType(typeof(ApplicationRelatedDataResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetApplicationRelatedData(
            Guid application_id,
            bool include_fields,
            CancellationToken cToken = default)
        {
            // Relies on the base helper for the lookup, the access check and the caching.
            // application_id and include_fields are passed exactly as bound from the query string.
            return await GetApplicationRelatedDataAsync(application_id, include_fields, cToken);
        }

        /// <summary>
        /// Метод сохранения данных
        /// </summary>
        /// <response code="200">Данные сохранены</response>
        /// <response code="400">Ошибка в параметрах запроса</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Приложение не найдено</response>
        [HttpPost("applicationdata")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> SaveApplicationRelatedData(
            [FromBody] ApplicationRelatedDataViewModel applicationParameters,
            CancellationToken cToken = default)
        {
            var userId = await UsersService.GetCurrentUserIdAsync(cToken);
            // The literal false is passed in the same position as in the duplicate calls.
            var operationResult = await ApplicationManagerService.SaveApplicationRelatedDataAsync(
                applicationParameters,
                userId,
                false,
                cToken);

            // Success gives 200 and AccessDenied gives 403. Exception gives 400 using
            // operationResult.Exception.Message, so that status must carry an exception. NotFound
            // and any unlisted status all fall to the default branch, which returns 404.
            switch (operationResult.Status)
            {
                case StatusOperation.AccessDenied:
                    return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);

                case StatusOperation.Success:
                    return Ok(new SuccessResponse(Localizer["RelatedDataSourcesAndSetsWereSavedSuccessfully"].ToString()));

                case StatusOperation.Exception:
                    return ResponseHelper.ErrorResponse(operationResult.Exception.Message, 400);

                default:
                    return ResponseHelper.ErrorResponse(Localizer["NotFound"].ToString(), 404);
            }
        }

        /// <summary>
        /// Сохранение пользовательских фильтров которые были применены к приложению
        /// </summary>
        /// <response code="200">Сохранение успешно</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Приложение не найдено</response>
        [HttpPost("filters-application")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> SaveAppliedApplicationFiltersAsync(
            [FromBody] FilterInputViewModel filterInput,
            CancellationToken cToken = default)
        {
            // This one id drives both the dashboard lookup and the later deletion of user filters.
            var dashboardId = filterInput.DashboardId;
            Dashboard targetDashboard;

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load target dashboard"))
            {
                // Loads the dashboard together with its Application and that application's
                // Directory in one query. Only the dashboard's Id and ApplicationId are read
                // below.
                targetDashboard =
                    await Db.Dashboards
                        .Include(d => d.Application)
                            .Include(d => d.Application)
                                .ThenInclude(a => a.Directory)
                        .FirstOrDefaultAsync(d => d.Id == dashboardId, cToken);
            }

            // A missing dashboard ends the request before any access check or any deletion.
            if (targetDashboard == null)
            {
                Response.StatusCode = 404;
                return ResponseHelper.ErrorResponse(LocalizerShared["DashboardIsNotFound"].ToString(), 400);
            }

            bool hasDashboardAccess;
            bool hasAppAccess;

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Check filters application access"))
            {
                // Both checks are awaited before either result is examined. The caller needs Read
                // on the dashboard and Read on the application that owns it.
                hasDashboardAccess = await AccessCheckerFacade.CheckAsync<Dashboard, int>(
                    targetDashboard.Id,
                    AllowOperationType.Read);

                hasAppAccess = await AccessCheckerFacade.CheckAsync<Database.Entities.Application, int>(
                    targetDashboard.ApplicationId,
                    AllowOperationType.Read);
            }

            // The dashboard denial is tested first. Because both branches return the same message,
            // the caller cannot tell which check failed.
            if (!hasDashboardAccess)
            {
                Response.StatusCode = 403;
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 400);
            }

            if (!hasAppAccess)
            {
                Response.StatusCode = 403;
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 400);
            }

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Delete dashboard user filters"))
            {
                // Finishes deleting the dashboard's user filters before the save begins. Nothing
                // here restores them if the save then returns Exception.
                await _userFiltersService.DeleteUserFiltersByDashboardIdAsync(dashboardId, true, cToken);
            }

            // Converts the posted filter groups into service models with a mapping extension. It
            // uses filterInput.AppliedFilters without a null check.
            var repositoryModels = filterInput.AppliedFilters.MapToFilterGroupServiceModels();

            IOperationResult operation;

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Save application filters"))
            {
                // Saves the filters against the ApplicationId of the loaded dashboard, not an id
                // from the input. They therefore belong to the application that owns the
                // dashboard.
                operation = await _applicationFiltersService.SaveAppliedApplicationFiltersAsync(
                    repositoryModels,
                    targetDashboard.ApplicationId,
                    cToken);
            }

            // Only the Exception status becomes a 400. Every other status, including NotFound or
            // AccessDenied, returns the success message.
            return operation.Status == StatusOperation.Exception
                ? ResponseHelper.ErrorResponse(operation.Exception.Message, 400)
                : ResponseHelper.SuccessResponse(Localizer["AppliedFiltersWereSavedSuccessfully"].ToString());
        }

        /// <summary>
        /// Метод предоставляет функционал по получению дерева групп со вложенными пользователями
        /// </summary>
        /// <param name="application_id">Идентификатор приложения</param>
        /// <returns>
        /// Метод в ответ возвращает объект дерева групп со вложенными пользователями
        /// </returns>
        /// <response code="200">Возвращает объект дерева групп</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">приложение не найдено</response>
        [Obsolete("API устарело и скоро будет удалено")]
        [HttpGet("user-groups-tree")]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> GetApplicationUserGroupsTree(Guid application_id)
        {
            // Looks the application up by its public ExternalId Guid and includes Directory,
            // because the access check below needs it.
            var application = await Db.Applications
                .Include(a => a.Directory)
                .FirstOrDefaultAsync(a => a.ExternalId == application_id);

            if (application == null)
            {
                Response.StatusCode = 404;
                return new JsonResult(new { Message = LocalizerShared["ApplicationIsNotFound"].ToString() });
            }

            // Access here depends only on whether the application's directory counts as personal
            // for the caller. No Application Read check is made.
            var hasDirAccess = await AccessCheckerFacade.IsDirectoryAccessibleAsPersonal(application.Directory);

            if (!hasDirAccess)
            {
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }

            // The groups query has no filter, so every group in the database is returned whatever
            // application_id was given. application_id only locates the directory for the access
            // check.
            var groups = await Db.Groups.ToArrayAsync();

            var indexes = groups.Select(g => g.Id).ToArray();
            // One call fetches the users for every group id. The result is a dictionary keyed by
            // group id whose values are pairs of user id and user name.
            var usersDictionary = await UsersService.GetUsersByGroups(indexes);

            // Requires usersDictionary to hold an entry for every group id, because the indexer
            // throws for a missing key. For example, group 3 whose entry is one pair (key "u1")
            // becomes { Id: 3, Name, Users: [{ Id: "u1", Name }] }.
            return new JsonResult(
                groups
                    .Select(s => new
                    {
                        s.Id,
                        s.Name,
                        Users = usersDictionary[s.Id].Select(x => new { Id = x.Key, Name = x.Value })
                    })
                    .ToArray());
        }

        /// <summary>
        /// Метод публикации
        /// </summary>
        /// <response code="200">Публикация успешно получена</response>
        /// <response code="400">Ошибка в параметрах запроса</response>
        /// <response code="403">Доступ запрещен</response>
        /// <response code="404">Объект публикации не найден</response>
        [AccessesDescription(ResourceType.Application, AllowOperationType.Publish)]
        [AccessesDescription(ResourceType.Directory, AllowOperationType.Publish)]
        [HttpPost("publish-application")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> PublishApplication(
            [FromBody] ApplicationPublishViewModel applicationPublishInput)
        {
            string userId;

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Resolve application publication user"))
            {
                // Resolves the user in its own trace scope so its cost shows apart from the
                // publication itself.
                userId = await UsersService.GetCurrentUserIdAsync();
            }

            // The constant false is passed as the service's useNewQb argument. The service can
            // respond with InvalidOperationForApplicationUsedNewQbException, which is handled
            // below.
            const bool useNewQb = false;
            var operation = await ApplicationManagerService.PublishApplicationAsync(
                userId,
                applicationPublishInput,
                useNewQb);

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Handle application publication result"))
            {
                switch (operation.Status)
                {
                    case StatusOperation.NotFound:
                        // Failed publications for NotFound and AccessDenied are written to the
                        // audit log with the requested ApplicationId before the response is
                        // returned. Success and the other branches are not audited here.
                        await AuditService.AddEventAuditRecordAsync(
                            LoggableAction.Publish,
                            "application",
                            null,
                            applicationPublishInput.ApplicationId,
                            "Failed",
                            "Application is not found");

                        Response.StatusCode = 404;
                        return new JsonResult(new { Message = LocalizerShared["ApplicationIsNotFound"].ToString() });

                    case StatusOperation.AccessDenied:
                        await AuditService.AddEventAuditRecordAsync(
                            LoggableAction.Publish,
                            "application",
                            null,
                            applicationPublishInput.ApplicationId,
                            "Failed",
                            "AccessDenied");

                        Response.StatusCode = 403;
                        return new JsonResult(new { Message = LocalizerShared["AccessDenied"].ToString() });

                    case StatusOperation.Success:
                        // On success the client receives the ExternalId of operation.Result.
                        return ResponseHelper.SuccessResponse(
                            Localizer["ApplicationWasPublishedSuccessfully"],
                            operation.Result.ExternalId);

                    // The `when` filter sends only that exception type to 422, with a localized
                    // message from GetMessageOrDefault. Any other exception or status falls to
                    // BadRequest, a 400 with no error body.
                    case StatusOperation.Exception when operation.Exception is InvalidOperationForApplicationUsedNewQbException exc:
                        Response.StatusCode = 422;
                        return new JsonResult(new ErrorResponse(exc.GetMessageOrDefault(Localizer)));

                    default:
                        return BadRequest();
                }
            }
        }

        /// <summary>
        /// Getting all visualizations for the application
        /// </summary>
        [HttpGet("application/{id}/visualizations")]
        [ProducesResponseType(typeof(VisualizationsCollectionResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetVisualizationsForApplication([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            try
            {
                // This route has no guid constraint, unlike the other application routes, so a
                // value that is not a Guid fails model binding before the action runs.
                var result = await ApplicationManagerService.GetVisualizationsByApplicationId(id, cancellationToken);
                if (result.Status == StatusOperation.Success)
                {
                    // Select is lazy, so MapToVisualizationViewModel runs when the JsonResult is
                    // serialized, after this try block has returned. Mapping errors are therefore
                    // not caught by the catch below.
                    var response = new VisualizationsCollectionResponse
                    {
                        Data = result.Result.Select(x => x.MapToVisualizationViewModel())
                    };
                    // Wraps the response in a new typed success result so that the type test in
                    // CreateResponse matches IOperationResult<VisualizationsCollectionResponse>.
                    return CreateResponse(OperationResult.Success(response));
                }
                // A status other than Success passes through unchanged, and CreateResponse maps it
                // to 404, 403 or 400.
                return CreateResponse(result);
            }
            catch (Exception e)
            {
                // Any exception from the service call becomes a 400 that carries the exception's
                // message.
                return ResponseHelper.ErrorResponse(e.Message, 400);
            }
        }


        /// <summary>
        /// Getting duplication options for the application
        /// </summary>
        [HttpGet("application/duplicate/options")]
        [ProducesResponseType(typeof(DuplicateApplicationOptionsResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDuplicateOptionsAsync([FromQuery] Guid id, CancellationToken cToken)
        {
            try
            {
                var userId = await UsersService.GetCurrentUserIdAsync(cToken);
                // Builds a duplication model for the requested id, with the caller as both the
                // model's user and the acting user.
                var duplicatingModel = new DuplicatingApplicationViewModel
                {
                    Id = id,
                    UserId = userId
                };

                var operation = await ApplicationManagerService.GetDuplicateApplicationOptionsAsync(
                    duplicatingModel,
                    userId,
                    false,
                    cToken);

                // Success returns only the DuplicateDatasets of the result. AccessDenied uses this
                // controller's Localizer, while NotFound uses LocalizerShared. The default arm
                // throws ArgumentOutOfRangeException, which the catch below turns into a 400
                // carrying that exception's message.
                return operation.Status switch
                {
                    StatusOperation.Success =>
                        ResponseHelper.CreateResponse(OperationResult.Success(new DuplicateApplicationOptionsResponse(operation.Result.DuplicateDatasets))),

                    StatusOperation.AccessDenied =>
                        ResponseHelper.ErrorResponse(Localizer["AccessDenied"].ToString(), 403),

                    StatusOperation.NotFound =>
                        ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(), 404),

                    StatusOperation.Exception =>
                        ResponseHelper.ErrorResponse(operation.Exception.Message, 400),

                    _ =>
                        throw new ArgumentOutOfRangeException(nameof(operation.Status))
                };
            }
            catch (Exception e)
            {
                // Catches failures from both the user lookup and the service call, as well as the
                // throw from the default switch arm.
                return ResponseHelper.ErrorResponse(e.Message, 400);
            }
        }

        /// <summary>
        /// Turns an operation result into a response. Success works only for an
        /// IOperationResult&lt;VisualizationsCollectionResponse&gt;; any other successful result
        /// throws NotImplementedException, which GetVisualizationsForApplication catches as a 400.
        /// NotFound gives 404, AccessDenied gives 403, and every other status gives 400. The
        /// message comes from operation.Exception when one exists; otherwise null is passed as the
        /// message.
        /// </summary>
        private IActionResult CreateResponse(IOperationResult operation)
        {
            switch (operation.Status)
            {
                case StatusOperation.Success:
                    if (operation is IOperationResult<VisualizationsCollectionResponse> result)
                    {
                        return new JsonResult(result.Result) { StatusCode = 200 };
                    }
                    throw new NotImplementedException();
                case StatusOperation.NotFound:
                    return ResponseHelper.ErrorResponse(operation.Exception?.Message, 404);

                case StatusOperation.AccessDenied:
                    return ResponseHelper.ErrorResponse(operation.Exception?.Message, 403);

                default:
                    return ResponseHelper.ErrorResponse(operation.Exception?.Message, 400);
            }
        }
    }
}

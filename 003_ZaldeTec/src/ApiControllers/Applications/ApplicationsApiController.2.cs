using System.Net.Mime;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.ApiControllers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.Mapper.Infrastructure;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Models.Filters;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Swagger.Attributes.UserAuth;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Dashboard.DashboardLoadedItem;
using ZaldeTec.ViewModels.User;
using ZaldeTec.ViewModels.Visualization;


namespace ZaldeTec.ApiControllers.Applications;

/// <summary>
/// Every endpoint requires a bearer token that passes the blocked-token check. Routes are served
/// under api/v0 and accept JSON or multipart form data.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0")]
[Consumes(MediaTypeNames.Application.Json, MediaTypeNames.Multipart.FormData)]
[Produces(MediaTypeNames.Application.Json)]
[Tags("Applications API")]
public sealed class ApplicationsApiController : ApplicationsApiControllerBase
{
    private readonly IApplicationFilterService _applicationFilterService;
    private readonly IUserFilterService        _userFilterService;
    private readonly ILogger<ApplicationsApiController> _logger;

    public ApplicationsApiController(
        ZaldeTecDatabaseContext                            db,
        UsersService                                    usersService,
        IStringLocalizer<ApplicationsApiController>     localizer,
        IStringLocalizer<DirectoriesApiController>      directoriesLocalizer,
        ResourceServiceProxy                            resourceService,
        AuditService                                    auditService,
        IStringLocalizer<SharedResource>                localizerShared,
        ApplicationManagerService                       applicationManagerService,
        IMapper                                         mapper,
        IApplicationFilterService                       applicationFilterService,
        IUserFilterService                              userFilterService,
        IApplicationMapper appMapper,
        ILogger<ApplicationsApiController>              logger,
        ISectionAccessTablesService                     sectionAccessTablesService
    ) : base(
        db,
        applicationManagerService,
        mapper,
        usersService,
        localizer,
        directoriesLocalizer,
        localizerShared,
        resourceService,
        auditService,
        appMapper,
        sectionAccessTablesService
    )
    {
        _applicationFilterService = applicationFilterService;
        _userFilterService = userFilterService;
        _logger = logger;
    }

    /// <summary>
    /// Maps a service result to an HTTP response. A successful result must carry a
    /// VisualizationsCollectionResponse, and any other success type throws. IsNotFound maps to 404
    /// and AccessDenied to 403. Other statuses use ErrorResponse's default status, and the message
    /// is null when no exception is attached.
    /// </summary>
    private IActionResult CreateResponse(IOperationResult operation)
    {
        switch (operation.Status)
        {
            case StatusOperation.Success:
                if (operation is IOperationResult<VisualizationsCollectionResponse> result)
                {
                    return new JsonResult(result.Result)
                    {
                        StatusCode = StatusCodes.Status200OK
                    };
                }

                // This is reached only when a successful result carries some other payload type.
                // The only caller wraps a VisualizationsCollectionResponse, which keeps this path
                // unused.
                throw new NotSupportedException();
            case StatusOperation.IsNotFound:
                return ResponseHelper.ErrorResponse(operation.Exception?.Message, StatusCodes.Status404NotFound);
            case StatusOperation.AccessDenied:
                return ResponseHelper.ErrorResponse(operation.Exception?.Message, StatusCodes.Status403Forbidden);
            default:
                return ResponseHelper.ErrorResponse(operation.Exception?.Message);
        }
    }

    /// <summary>
    /// Метод возвращает массив объектов типа { guid, applicationId, name, hasOwner }. 
    /// </summary>
    /// <remarks>
    /// guid – дата гуид приложения
    /// 
    /// applicationId – порядковый номер приложения
    /// 
    /// name – название приложения
    /// 
    /// hasOwner – false, если приложение публичное, а true, если приложение личное или в личном списке
    /// 
    /// </remarks>
    [HttpGet("applications")]
    [ProducesResponseType(typeof(IEnumerable<ApplicationWIthModifiersViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Directory, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public override Task<IActionResult> GetApplicationsInDirectory(int directoryId, string searchText, string sortBy, SortDirection sortDirection)
    {
        // This override only forwards to the base. The route and Swagger metadata come from the
        // attributes above.
        return base.GetApplicationsInDirectory(directoryId, searchText, sortBy, sortDirection);
    }

    /// <summary>
    /// Метод возвращает все дерево приложений (папки и приложения), к которому есть доступ на чтение у текущего юзера.
    /// </summary>
    /// <remarks>
    ///  во вложенных гуппах приложения и папки с приложениями, только если папка содержит приложение где пользователь имеет доступ.
    /// </remarks>
    /// <response code="200">В случае успешного выполнения операции</response>
    [HttpGet("applications-tree")]
    [ProducesResponseType(typeof(List<ApplicationTreeViewModel>), 200)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Directory,   AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetDirectoryTree()
    {
        // Filtering by the current user's read access happens in the service. This method only
        // maps the result.
        var directories = await ApplicationManagerService.GetApplicationsTreeAsync(User);

        var mapped = Mapper.Map<List<ApplicationTreeViewModel>>(directories);
        return Ok(mapped);
    }

    /// <summary>
    /// Метод возвращает данные приложения.
    /// </summary>
    /// <remarks>
    /// id – GUID приложения
    /// </remarks>
    /// <response code="200">В случае успешного выполнения операции</response>
    /// <response code="404">Если приложения с таким id не существует</response>
    [HttpGet("application/{id:guid}")]
    [TicketUser]
    [ProducesResponseType(typeof(ApplicationInfoExportViewModel),  StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public override Task<IActionResult> GetApplicationData([FromRoute] Guid id, CancellationToken cToken)
    {
        return base.GetApplicationData(id, cToken);
    }


    /// <summary>
    /// Метод создает новое приложение.
    /// </summary>
    /// <remarks>
    /// Если дата гуид папки не указана, приложение будет сохранено в папку по умолчанию. 
    /// 
    /// Приложение из тела запроса – ApplicationViewModel в вашей модели
    /// </remarks>
    /// <response code="200">В случае успешного выполнения операции</response>
    /// <response code="403">Если нет доступа к приложению</response>    
    /// <response code="404">Если приложение или папка с таким id не существует</response>
    [HttpPost("application")]
    
    [ProducesResponseType(typeof(ApplicationInfoExportViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public override async Task<IActionResult> CreateApplication([FromBody] ApplicationViewModel      applicationModel)
    {
        var userId = await UsersService.GetCurrentUserIdAsync();
            // The current user's id is passed for both user arguments of the create call.
            var operation = await ApplicationManagerService.CreateApplicationAsync(  applicationModel, userId, userId);
            switch (operation.Status)
            {
                case StatusOperation.IsNotFound:
                    return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound);

                case StatusOperation.AccessDenied:
                    return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);

                case StatusOperation.Success:
                    var applicationInfoExport =
                        await ApplicationManagerService.CreateApplicationInfoViewModel(userId, operation.Result!);
                    // The response carries the created application's info model, labelled with the
                    // Application type name.
                    return Ok(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(Localizer["ApplicationWasCreatedSuccessfully"].ToString(),
                                                                                           nameof(Models.Application), applicationInfoExport));

                default:
                    // Statuses other than not-found, access-denied and success throw instead of
                    // producing an error response.
                    throw new ArgumentOutOfRangeException();
            }
    }


    /// <summary>
    /// Метод сохраняет приложение.
    /// </summary>
    /// <remarks>
    /// Приложение из тела запроса – ApplicationViewModel в вашей модели.
    /// 
    /// При необходимости можно указывать из какой папки взять приложение и в какую сохранить.
    /// </remarks>
    /// <response code="200">В случае успешного выполнения операции</response>
    /// <response code="403">Если нет доступа к приложению</response>    
    /// <response code="404">Если приложение или папка с таким id не существует</response>
    [HttpPut("application/{id:guid}")]
    [ProducesResponseType(typeof(ApplicationInfoExportViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public override Task<IActionResult> ChangeApplication([FromBody] ApplicationViewModel applicationViewModel, [FromRoute] Guid id)
    {
        return base.ChangeApplication(applicationViewModel, id);
    }

    /// <summary>
    /// Метод удаляет приложение.
    /// </summary>
    /// <remarks>
    /// Приложение которое нужо удалить указывается в параметре запроса id – GUID приложения
    ///
    /// При удалении приложения sqlite файло также удаляется с файлового хранилища
    /// </remarks>
    /// <response code="200">В случае успешного выполнения операции</response>
    /// <response code="403">Если нет доступа к приложению</response>
    /// <response code="404">Если приложения с таким id не существует</response>
    [HttpDelete("application/{id:guid}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public override Task<IActionResult> DeleteApplicationAsync([FromRoute] Guid id)
    {
        return base.DeleteApplicationAsync(id);
    }

    /// <summary>
    /// Метод дублирует приложение.
    /// </summary>
    /// <remarks>
    /// В теле указывается модель следующей структуры:
    /// 
    /// {
    ///      "id": guid приложения которое дублируется, обязательный параметр,
    /// 
    ///      "name": "Новое имя" - опциональный параметр, если не указано то будет сгенерировано на бэке, "Дубль " + имя
    ///
    ///      "userId": guid папки в которую сохранить, опциональный параметр, по умолчанию сохранится в текущую папку
    /// }
    /// </remarks>
    [HttpPost("application/duplicate")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [AccessesDescription(ResourceType.Application,  AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application,  AllowOperationType.Duplicate)]
    [AccessesDescription(ResourceType.DataSource,   AllowOperationType.Read)]
    [AccessesDescription(ResourceType.DataSet,      AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DuplicateApplicationAsync([FromBody] DuplicatingApplicationViewModel model, CancellationToken cToken = default)
    {
        var userId = await UsersService.GetCurrentUserIdAsync(cToken);

        // A request without UserId falls back to the current user's id. The current user is still
        // passed separately as the acting user.
        model.UserId ??= userId;
        var operationResult = await ApplicationManagerService.DuplicateApplicationAsync(model, userId, cToken: cToken);


        switch (operationResult.Status)
        {
            case StatusOperation.Success:
                // The response returns the ExternalId of the newly created copy, not the id of the
                // source application.
                return ResponseHelper.SuccessResponse(Localizer["ApplicationDuplicateSuccessfully"], operationResult.Value.ExternalId);

            case StatusOperation.AccessDenied:
                return ResponseHelper.AccessDeniedResponse(LocalizerShared);

            case StatusOperation.IsNotFound:
                return ResponseHelper.NotFoundResponse(LocalizerShared["ApplicationIsNotFound"]);

            // A Failed duplication is reported as a server error carrying the service's message.
            case StatusOperation.Failed:
                return ResponseHelper.ServerErrorResponse(operationResult.Message);

            default:
                // Unknown statuses are logged with the operation name and answered with the
                // generic unexpected-error response.
                var operationName = nameof(DuplicateApplicationAsync);
                _logger.LogError(
                    ResponseHelper.UnexpectedOperationStatusLogMessage(
                        operationResult.Status, operationName
                    )
                );

                return ResponseHelper.UnexpectedExceptionResponse(LocalizerShared);
        }
    }

    /// <summary>
    /// Метод возвращает информацию по данным (источникам и наборам данных) приложения.
    /// </summary>
    [HttpGet("applicationdata")]
    [TicketUser]
    [ProducesResponseType(typeof(Dictionary<string, object>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse),              StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse),              StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse),              StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public override Task<IActionResult> GetApplicationRelatedData(Guid application_id, bool include_fields)
    {
        return base.GetApplicationRelatedData(application_id, include_fields);
    }

    /// <summary>
    /// Метод сохраняет для приложения другой источник данных и/или другой набор данных.
    /// </summary>
    /// <remarks>
    /// Из тела запроса подготавливает следующую структуру(для примера):
    /// 
    /// {
    ///     "applicationId": "cf95c390-ce05-443d-a5ad-e5c0026e2de6", //GUID приложения, обязательное поле
    ///     "datasets": [
    ///         {
    ///             "guid": "0ed37ad9-69e1-449c-abdb-1d0125374d09" //GUID набора данных, обязательное поле
    ///         }
    ///     ],
    ///     "datasources": [
    ///         {
    ///             "guid": "51097c59-69cf-4aa1-a4ef-f6e3c2443c49" //GUID источника данных, обязательное поле
    ///         }
    ///     ]
    /// }
    /// </remarks>
    /// <response code="200">В случае успешного выполнения операции</response>
    /// <response code="403">Если нет доступа к приложению</response>    
    /// <response code="404">Если приложение/источник данных/набор данных с таким id не существует</response>
    [HttpPost("applicationdata")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse),   StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse),   StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> SaveApplicationRelatedData([FromBody] ApplicationRelatedDataViewModel applicationParameters, CancellationToken cToken = default)
    {
        var userId = await UsersService.GetCurrentUserIdAsync(cToken);
        var operationResult = await ApplicationManagerService.SaveApplicationRelatedDataAsync(applicationParameters, userId, cToken: cToken);

        // Failed maps to 400 with the exception message. Every status not listed, not only
        // IsNotFound, maps to 404.
        IActionResult response = operationResult.Status switch
        {
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),       StatusCodes.Status403Forbidden),
            StatusOperation.Success      => Ok(new SuccessResponse(Localizer["RelatedDataSourcesAndSetsWereSavedSuccessfully"].ToString())),
            StatusOperation.Failed       => ResponseHelper.ErrorResponse(operationResult.Exception.Message,                  StatusCodes.Status400BadRequest),
            _                            => ResponseHelper.ErrorResponse(Localizer["NotFound"].ToString(),                   StatusCodes.Status404NotFound),
        };

        return response;
    }

    /// <summary>
    /// Сохраняет фильтры примененные в приложении. Применется в случае если пользователь без права на изменение приложения изменил фильтры на табле.
    /// </summary>
    /// <remarks>
    /// На вход принимается массив сгруппированных пользовательских фильтров в формате fieldname:[values]<br/>
    /// Невалидные фильтры и несуществующие поля будут проигнорированы.<br/>
    /// </remarks>
    [HttpPost("filters-application")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> SaveAppliedApplicationFilters([FromBody] FilterInputViewModel filterInput)
    {
        var dashboardId = filterInput.DashboardId;
        // Application is included because its Id is used in the second access check. Without the
        // Include, that navigation would be null.
        var targetDashboard = await Db.Dashboards
            .Include(d => d.Application)
            .ThenInclude(a => a.Directory)
            .FirstOrDefaultAsync(d => d.Id == dashboardId);
        if (targetDashboard is null)
        {
            // The status is set on Response directly because ErrorResponse is called here without
            // a status code.
            Response.StatusCode = StatusCodes.Status404NotFound;
            return ResponseHelper.ErrorResponse(LocalizerShared["DashboardIsNotFound"].ToString());
        }

        // Read access to the dashboard is checked first, then read access to its application. Both
        // must pass, and either failure gives the same 403 message.
        var isDashboardAccessible = await ResourceService.IsResourceAccessible(User, ResourceType.Dashboard, targetDashboard.Id.ToString(), ZaldeTecOperations.Read);
        if (!isDashboardAccessible)
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString());
        }

        var isApplicationAccessible = await ResourceService.IsResourceAccessible(User, ResourceType.Application, targetDashboard.Application.Id.ToString(), ZaldeTecOperations.Read);
        if (!isApplicationAccessible)
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString());
        }

        // User filters for this dashboard are deleted before the application-level filters are
        // saved, and the delete result is discarded. If the save then fails, the endpoint returns
        // an error, but the dashboard's user filters are already gone.
        _ = await _userFilterService.DeleteUserFiltersByDashboardIdAsync(dashboardId);
        
        var repModels = filterInput.AppliedFilters.MapToFilterGroupServiceModels();

        // Filters are stored against the dashboard's own ApplicationId, taken from the database
        // row, so the client cannot choose which application receives them.
        var operation = await _applicationFilterService.SaveAppliedApplicationFiltersAsync(repModels, targetDashboard.ApplicationId);

        // Only a Failed status counts as an error here. Every other status, including not-found or
        // access-denied, reports success.
        return operation.Status == StatusOperation.Failed
            ? ResponseHelper.ErrorResponse(operation.Exception!.Message)
            : ResponseHelper.SuccessResponse(Localizer["AppliedFiltersWereSavedSuccessfully"].ToString());
    }

    /// <summary>
    /// Возвращает дерево с группами пользователей, к которым есть доступ, у приложений.
    /// </summary>
    /// <remarks>
    /// В выходных данных: массив объектов
    /// 
    /// взять {id} дерева групп и объекты вида {Id, Name, Users[{Login, Name}]},
    /// 
    /// где id и {children} берем из метода GetAppDirectoryTree(). Далее это дерево вкладывается уже к каждому объекту.
    /// </remarks>
    /// <param name="application_id">GUID приложения</param>
    /// <response code="200">В случае успешного выполнения операции</response>
    /// <response code="403">Если нет доступа к приложению</response>    
    /// <response code="404">Если приложение с таким id не существует</response>
    [Obsolete("API устарело и скоро будет удалено")]
    [HttpGet("user-groups-tree")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> GetApplicationUserGroupsTree(
        Guid application_id
    )
    {
        // The application is matched on ExternalId, the public GUID. Directory is included because
        // the access check below reads it.
        var application = await Db.Applications.Include(a => a.Directory)
                                    .FirstOrDefaultAsync(a => a.ExternalId == application_id);
        if (application == null)
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return new JsonResult(new
            {
                error = LocalizerShared["ApplicationIsNotFound"].ToString()
            });
        }

        // The user id is resolved from the identity name, which the null-forgiving operators
        // assume to be present for an authenticated request.
        var userId = await UsersService.GetUserIdByName(User.Identity!.Name!);
        // Unlike the other endpoints, access here is decided by the directory's personal-access
        // rule for this user, not by ResourceService.
        if (!application.Directory.IsAccessibleAsPersonal(userId))
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
        }

        // Все группы
        var groups = await Db.Groups.ToArrayAsync();
        // Все пользователи, которые есть хотя бы в одной группе
        var groupIds = groups.Select(g => g.Id).ToArray();
        var usersDictionary = await UsersService.GetUsersByGroups(groupIds);

        return new JsonResult(
            groups.Select(s => new
                  {
                      s.Id,
                      s.Name,
                      Users = usersDictionary[s.Id].Select(x => new { x.Key, x.Value })
                  })
                  .ToArray()
        );
    }

    /// <summary>
    /// Опубликовать новую версию приложения
    /// </summary>
    /// <remarks>
    /// 
    /// Входная метода является json
    /// 
    /// ​{
    ///     "applicationId": "a0583b85-d4c3-4085-a6c5-a08a0fd4be35",
    ///     "newApplicationName": "Новый вариант исходного приложения от 2022-03-01",
    ///     "newFolderId": "c76f88e3-889c-44d6-a9aa-2514f2f5f29b",
    ///     "regFolders": true,
    ///     "isUsedNewBackend": false
    /// }
    /// 
    /// </remarks>
    [HttpPost("publish-application")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Publish)]
    [AccessesDescription(ResourceType.Directory,   AllowOperationType.Publish)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> PublishApplication(
        [FromBody] ApplicationPublishViewModel applicationPublishInput
    )
    {
        // The user id is resolved from the identity name rather than through
        // GetCurrentUserIdAsync, unlike the create and duplicate endpoints.
        var userId = await UsersService.GetUserIdByName(User.Identity!.Name!);

        var operationResult = await ApplicationManagerService.PublishApplicationAsync(userId, applicationPublishInput, false);
        switch (operationResult.Status)
        {
            case StatusOperation.IsNotFound:
                // Not-found and access-denied publish attempts are written to the audit log before
                // the response is built. Successful publishes are not audited in this method.
                await AuditService.AddEventAuditRecordAsync(LoggableAction.Publish,
                    "application",
                    null,
                    applicationPublishInput.ApplicationId,
                    "Failed",
                    "Application is not found");

                // The status is set on Response because the JsonResult below carries no status of
                // its own.
                Response.StatusCode = 404;
                return new JsonResult(new
                {
                    error = LocalizerShared["ApplicationIsNotFound"].ToString()
                });
            case StatusOperation.AccessDenied:
                await AuditService.AddEventAuditRecordAsync(LoggableAction.Publish,
                    "application",
                    null,
                    applicationPublishInput.ApplicationId,
                    "Failed",
                    "AccessDenied");

                Response.StatusCode = 403;
                return new JsonResult(new
                {
                    error = LocalizerShared["AccessDenied"].ToString()
                });
            case StatusOperation.Success:
                // The response returns the ExternalId of the application produced by publishing.
                return ResponseHelper.SuccessResponse(Localizer["ApplicationWasPublishedSuccessfully"],
                    operationResult.Result!.ExternalId);
            case StatusOperation.Failed:
                // Only this exception type maps to 422 with a localized message. Any other failure
                // breaks out to the plain 400 below.
                if (operationResult.Exception is InvalidOperationForApplicationUsedNewQbException)
                {
                    Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
                    return new JsonResult(
                        new ErrorResponse(operationResult.Exception.GetMessageOrDefault(Localizer))
                    );
                }

                break;
        }

        // Reached for Failed results with any other exception and for any status not listed above.
        // The body is empty.
        return BadRequest();
    }

    /// <summary>
    /// Метод возвращает визуализации вложенные в приложение.
    /// </summary>
    /// <remarks>В качестве параметра приходит дата гуид приложения</remarks>
    /// <param name="id">Дата гуид приложения</param>
    /// <returns>Массив визуализаций</returns>
    /// <response code="200">В случае успешного выполнения операции</response>
    [HttpGet("application/{id}/visualizations")]
    [ProducesResponseType(typeof(VisualizationsCollectionResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse),                    StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse),                    StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse),                    StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetVisualizationsForApplication([FromRoute]Guid id, CancellationToken cancellationToken)
    {
        // Every exception thrown below, including cancellation, becomes a 400 carrying the
        // exception message.
        try
        {
            // The lookup only establishes existence for the 404 response. The visualizations
            // themselves are loaded by the service using the external GUID.
            var application = await Db.Applications
                .FirstOrDefaultAsync(a => a.ExternalId == id, cancellationToken);
            if (application is null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound);
            }

            // The access check uses the internal numeric Id, while the lookup above and the
            // service call below use the external GUID.
            var isApplicationAccessible = await ResourceService.IsResourceAccessible(User, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Read);
            if (!isApplicationAccessible)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            var operation = await ApplicationManagerService.GetVisualizationsByApplicationId(appId: id, cancellationToken: cancellationToken);
            // Failed, not-found and denied results from the service pass through CreateResponse
            // unchanged, so their status codes come from that mapping.
            if (operation.Status is not StatusOperation.Success)
                return CreateResponse(operation);

            var viewModel = new VisualizationsCollectionResponse
            {
                Data = Mapper.Map<IEnumerable<VisualizationViewModel>>(operation.Result!)
            };

            // The view model is re-wrapped as a success result so that the type check in
            // CreateResponse matches and returns 200.
            return CreateResponse(OperationResult.Success(viewModel));
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Метод для получения доступных опций перед копированием
    /// </summary>
    /// <param name="id">Гуид приложения</param>
    [HttpGet("application/duplicate/options")]
    [ProducesResponseType(typeof(DuplicateApplicationOptionsResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse),                       StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse),                       StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse),                       StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetDuplicateOptionsAsync([FromQuery] Guid id, CancellationToken cToken)
    {
        var userId = await UsersService.GetCurrentUserIdAsync(cToken);

        // Options are requested with the same view model used for duplication, with UserId set to
        // the current user. This matches the default that DuplicateApplicationAsync applies when
        // UserId is omitted.
        var model = new DuplicatingApplicationViewModel
        {
            Id = id,
            UserId = userId
        };

        var operationResult = await ApplicationManagerService.GetDuplicateApplicationOptionsAsync(model, userId, cToken: cToken);

        return operationResult.Status switch
        {
            StatusOperation.Success => ResponseHelper.CreateResponse(OperationResult.Success(
                                           new DuplicateApplicationOptionsResponse(operationResult.Result.DuplicateDatasets))),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(Localizer["AccessDenied"].ToString(),
                                                                         StatusCodes.Status403Forbidden),
            StatusOperation.IsNotFound => ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(),
                                                                       StatusCodes.Status404NotFound),
            StatusOperation.Failed => ResponseHelper.ErrorResponse(operationResult.Exception.Message, StatusCodes.Status400BadRequest),
            _                      => ResponseHelper.ErrorResponse(new ArgumentOutOfRangeException(nameof(operationResult.Status)).Message,
                                                                   StatusCodes.Status400BadRequest)
        };
    }
}

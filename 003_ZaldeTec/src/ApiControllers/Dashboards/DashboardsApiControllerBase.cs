/*
 * Serves the dashboard endpoints shared by the concrete dashboard controllers, which pass every
 * dependency in through the protected constructor. Reads return the static filter types, the graph
 * type schemas allowed by the license, the dashboard lists of an application and the data of one
 * dashboard. Writes go through ChangeDashboardAsync, which updates a dashboard and then the
 * application's theme and modified info. Each method first resolves the application or dashboard
 * and checks access before touching data. Each stage is wrapped in its own trace scope derived
 * from TraceLogger, so that stage's timing is logged under that name.
 */
#nullable enable

using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Resources;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.Core.QueryLogs;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaldeTec.Resources.FileResources;

namespace ZaldeTec.ApiControllers.Dashboards;

/// <summary>
/// Базовый класс по работе с Api дашбордов.
/// </summary>
public abstract class DashboardsApiControllerBase : ControllerBase
{
    /// <summary>
    /// Контекст БД.
    /// </summary>
    protected readonly ZaldeTecDatabaseContext Db;

    /// <summary>
    /// Сервис информации о лицензии.
    /// </summary>
    protected readonly ILicensesService LicensesService;

    /// <summary>
    /// Сервис получения постоянных данных.
    /// </summary>
    protected readonly IPersistentDataService PersistentDataService;

    /// <summary>
    /// Сервис работы с пользователями.
    /// </summary>
    protected readonly UsersService UsersService;

    /// <summary>
    /// Сервис по работе с доступами.
    /// </summary>
    protected readonly IAccessCheckerFacade AccessCheckerFacade;

    /// <summary>
    /// Сервис по работе с элементами дашборда.
    /// </summary>
    protected readonly DashboardItemRepositoryService DashboardItemRepositoryService;

    /// <summary>
    /// Локализация.
    /// </summary>
    protected readonly IStringLocalizer<SharedResource> LocalizerShared;

    /// <summary>
    /// Локализация для дашборда.
    /// </summary>
    protected readonly IStringLocalizer<DashboardsApiController> Localizer;

    /// <summary>
    /// Сервис по работе с дашбордами.
    /// </summary>
    protected readonly DashboardService DashboardService;

    /// <summary>
    /// Mapper.
    /// </summary>
    protected readonly IMapper Mapper;

    /// <summary>
    /// Сервис видимости параметров для модулей приложения.
    /// </summary>
    protected readonly IApplicationViewSettingsService ApplicationViewSettingsService;

    /// <summary>
    /// Репозиторий для работы в БД с сущностью Приложение.
    /// </summary>
    protected readonly IApplicationRepository AppRepo;

    /// <summary>
    /// Сервис по инициализации списка данных приложения. 
    /// </summary>
    protected readonly IApplicationDataContainer ApplicationDataContainer;

    /// <summary>
    /// Сервис по работе с конвертацией объектов.
    /// </summary>
    protected readonly ICommonConverter CommonConverter;

    /// <summary>
    /// Used by ChangeDashboardAsync after a dashboard update to refresh the application's modified
    /// info.
    /// </summary>
    protected readonly IApplicationModifiedInfoService AppModifiedInfoService;
    /// <summary>
    /// Source of the nested trace scopes that wrap each stage of the endpoints below.
    /// </summary>
    protected readonly ITraceEventsLogger<TraceEventsLog> TraceLogger;

    /// <summary>
    /// Protected, so only derived controllers build this class; each argument is stored as given,
    /// with no null checks.
    /// </summary>
    protected DashboardsApiControllerBase(
        ZaldeTecDatabaseContext db,
        ILicensesService licensesService,
        IPersistentDataService persistentDataService,
        UsersService usersService,
        IAccessCheckerFacade accessCheckerFacade,
        IStringLocalizer<SharedResource> localizerShared,
        DashboardItemRepositoryService dashboardItemRepositoryService,
        IStringLocalizer<DashboardsApiController> localizer,
        DashboardService dashboardService, IMapper mapper, 
        IApplicationViewSettingsService applicationViewSettingsService,
        IApplicationDataContainer applicationDataContainer, 
        IApplicationRepository appRepo, 
        ICommonConverter commonConverter, IApplicationModifiedInfoService appModifiedInfoService, 
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        Db = db;
        LicensesService = licensesService;
        PersistentDataService = persistentDataService;
        UsersService = usersService;
        AccessCheckerFacade = accessCheckerFacade;
        DashboardItemRepositoryService = dashboardItemRepositoryService;
        LocalizerShared = localizerShared;
        Localizer = localizer;
        DashboardService = dashboardService;
        Mapper = mapper;
        ApplicationViewSettingsService = applicationViewSettingsService;
        AppRepo = appRepo;
        ApplicationDataContainer = applicationDataContainer;
        CommonConverter = commonConverter;
        AppModifiedInfoService = appModifiedInfoService;
        TraceLogger = traceLogger;
    }

    /// <summary>
    /// Получение типов фильтров.
    /// </summary>
    public JsonResult GetFilterTypes()
    {
        // The embedded resource is raw bytes, read as UTF-8 text, parsed into FilterTypes and
        // serialized again by JsonResult.
        var filterTypes = FileResources.filterTypes;
        var json = Encoding.UTF8.GetString(filterTypes);

        return new JsonResult(JsonSerializer.Deserialize<FilterTypes>(json));
    }
        
    /// <summary>
    /// Получить типы графиков
    /// </summary>
    public async Task<IActionResult> GetGraphTypesAsync()
    {
        // The license flag decides whether the special graph types are kept in the schemas
        // returned to the client.
        var filteredGraphs = PersistentDataService.GetAllowedGraphTypeSchemas(await LicensesService.IsSpecialGraphsEnabledByLicense());
        return Ok(filteredGraphs);
    }

    /// <summary>
    /// Получение списка дашбордов в приложении.
    /// </summary>
    public async Task<JsonResult> GetDashboardsInApplication(Guid applicationId, string searchText)
    {
        Application? application;

        using (TraceLogger.DeriveTraceEventsLogScope("Load application"))
        {
            // The client sends the external Guid; every later access check and query uses the
            // internal Id of the entity found here.
            application = await Db.Applications.FirstOrDefaultAsync(a => a.ExternalId == applicationId);
        }
        
        if (application == null)
        {
            // JsonResult carries no status of its own, so 404 is set on Response before the error
            // body is returned.
            Response.StatusCode = 404;
            return new JsonResult(new ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString()));
        }

        bool accessToApp;
        using (TraceLogger.DeriveTraceEventsLogScope("Check application access"))
        {
            // Read access on the application is required before any of its dashboards are listed.
            accessToApp = await AccessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Read);
        }
        
        if (!accessToApp)
        {
            Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
        }

        List<Dashboard> dashboards;
                
        using (TraceLogger.DeriveTraceEventsLogScope("Load dashboards"))
        {
            // FilterBookmarks are included so that HasBookmarks can be filled when the view models
            // are built.
            var query = Db.Dashboards
                .Include(d => d.FilterBookmarks)
                .Where(x => 
                    x.ApplicationId == application.Id);
            // A null or empty searchText skips the name filter, so every dashboard of the
            // application is listed.
            if (!string.IsNullOrEmpty(searchText))
            {
                // The search text goes through Parser.GetRegexSymbols before being used as the
                // regex pattern, and the match ignores case.
                var escape = ZaldeTec.Core.Infrastructure.Helpers.Parser.GetRegexSymbols(searchText);
                query = query.Where(a => Regex.IsMatch(a.Name, escape, RegexOptions.IgnoreCase));
            }
            
            dashboards = await query.ToListAsync();

        }
                
        string userId;
        List<Dashboard> customDashboards;
        List<Dashboard> sharedDashboards;
                
        using (TraceLogger.DeriveTraceEventsLogScope("Prepare accessible dashboards"))
        {
            userId = await UsersService.GetCurrentUserIdAsync();
            // Only the ids of the loaded dashboards are passed on; the entities used from here on
            // are the ones the access checker returns as readable.
            var accessibleDashboards = await (await AccessCheckerFacade.GetAccessibleResourcesAsync<Dashboard, int>(dashboards.Select(d => d.Id), AllowOperationType.Read)).ToListAsync();
            // Custom holds non-public dashboards owned by the current user and Shared holds every
            // public one whatever its owner, so a readable non-public dashboard of another user
            // lands in neither list.
            customDashboards = GetCustomDashboardsList(accessibleDashboards, userId);
            sharedDashboards = GetSharedDashboardsList(accessibleDashboards);
        }

        IDictionary<Dashboard, string> sharedDashboardsWithAccessModifiers;
        IDictionary<Dashboard, string> customDashboardsWithAccessModifiers;
        Database.Entities.FavouriteDashboard[]? favDashboards;
        bool canUpdateApp;
        Dictionary<int, Guid> internalToExternalAppIdMapShared;
        Dictionary<int, Guid> internalToExternalAppIdMapCustom;

        using (TraceLogger.DeriveTraceEventsLogScope("Prepare dashboard metadata"))
        {
            // Each dashboard is paired with a string of allowed operation letters; the mapping
            // below looks for 'U' and 'D' in it.
            sharedDashboardsWithAccessModifiers = await AccessCheckerFacade.GetAccessOperationsStringAsync<Dashboard, int>(sharedDashboards);
            customDashboardsWithAccessModifiers = await AccessCheckerFacade.GetAccessOperationsStringAsync<Dashboard, int>(customDashboards);
            // The current user's favourites are loaded once, and each dashboard is then matched
            // against them by DashboardId.
            favDashboards = await Db.FavouriteDashboards
                .Where(w => w.UserId == userId)
                .ToArrayAsync();
            // Editing also needs Update rights on the application itself, on top of the
            // dashboard's own 'U'.
            canUpdateApp = await AccessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Update);
            // Maps internal application ids to external Guids; the indexer lookups below expect
            // every dashboard's ApplicationId to be a key of the matching map.
            internalToExternalAppIdMapShared = await AppRepo.GetInternalToExternalAppIdMapAsync(sharedDashboardsWithAccessModifiers.Select(kvp => kvp.Key.ApplicationId));
            internalToExternalAppIdMapCustom = await AppRepo.GetInternalToExternalAppIdMapAsync(customDashboardsWithAccessModifiers.Select(kvp => kvp.Key.ApplicationId));
        }

        DashboardAppViewModel model;

        using (TraceLogger.DeriveTraceEventsLogScope("Map dashboards response"))
        {
            // Both lists are ordered by SortOrder and icons are sent as Base64 or null; for
            // example operations "RUD" with canUpdateApp false give CanEdit false and CanDelete
            // true.
            model = new DashboardAppViewModel
            {
                Shared = sharedDashboardsWithAccessModifiers
                    .OrderBy(d => d.Key.SortOrder)
                    .Select(d => new DashboardViewModel
                        {
                            Id = d.Key.Id,
                            Name = d.Key.Name,
                            Description = d.Key.Description,
                            Icon = d.Key.Icon != null ? Convert.ToBase64String(d.Key.Icon) : null,
                            IsPublic = d.Key.IsPublic,
                            IsFavorite = favDashboards!.Any(a => a.DashboardId == d.Key.Id),
                            CanEdit = d.Value.Contains('U') & canUpdateApp,
                            CanDelete = d.Value.Contains('D'),
                            AccessModifiers = new ResourceModifierViewModel
                            {
                                Self = d.Value
                            },
                            ApplicationId = internalToExternalAppIdMapShared[d.Key.ApplicationId],
                            HasBookmarks = d.Key.FilterBookmarks != null && d.Key.FilterBookmarks.Any()
                        }
                    ).ToList(),
                Custom = customDashboardsWithAccessModifiers
                    .OrderBy(d => d.Key.SortOrder)
                    .Select(d => new DashboardViewModel
                    {
                        Id = d.Key.Id,
                        Name = d.Key.Name,
                        Description = d.Key.Description,
                        Icon = d.Key.Icon != null ? Convert.ToBase64String(d.Key.Icon) : null,
                        IsPublic = d.Key.IsPublic,
                        CanEdit = d.Value.Contains('U') & canUpdateApp,
                        CanDelete = d.Value.Contains('D'),
                        IsFavorite = favDashboards!.Any(a => a.DashboardId == d.Key.Id),
                        AccessModifiers = new ResourceModifierViewModel
                        {
                            Self = d.Value
                        },
                        ApplicationId = internalToExternalAppIdMapCustom[d.Key.ApplicationId],
                        HasBookmarks = d.Key.FilterBookmarks != null && d.Key.FilterBookmarks.Any()
                    }).ToList()
            };
        }
                
        return new JsonResult(model);
    }

    /// <summary>
    /// A dashboard is custom only if it is not public and its OwnerId equals the given user id.
    /// </summary>
    private List<Dashboard> GetCustomDashboardsList(IEnumerable<Dashboard> dashboards, string userId)
    {
        return dashboards.Where(w => !w.IsPublic && w.OwnerId == userId).ToList();
    }

    /// <summary>
    /// Public dashboards count as shared no matter who owns them.
    /// </summary>
    private List<Dashboard> GetSharedDashboardsList(IEnumerable<Dashboard> dashboards)
    {
        return dashboards.Where(w => w.IsPublic).ToList();
    }

    /// <summary>
    /// Получить данные дашборда.
    /// </summary>
    /// <param name="id">Id дашборда.</param>
    /// <param name="filterBookmark">Id закладки фильтров.</param>
    /// <param name="filter">Фильтр.</param>
    /// <param name="cToken">Токен отмены.</param>
    public async Task<IActionResult> GetDashboardData(
        [FromRoute] int id,
        int? filterBookmark,
        string filter,
        CancellationToken cToken)
    {
        // The using declaration keeps this scope open until the method returns, so it spans the
        // whole service call.
        using var tScope = TraceLogger.DeriveTraceEventsLogScope("DashboardsApiControllerBase.GetDashboardData");
        // The service returns a status together with its result, and the switch below maps it to
        // HTTP: Success to 200 with the payload, NotFound to 404, AccessDenied to 403, Exception
        // to 400 with the exception message.
        var result = await DashboardItemRepositoryService.GetDashboardResponseAsync(id, User, filterBookmark, filter, cToken);

        return result.Status switch
        {
            Core.Operations.StatusOperation.Success => Ok(result.Result),
            Core.Operations.StatusOperation.NotFound =>  ResponseHelper.ErrorResponse(Localizer["DashboardIsNotFound"].ToString(), 404),
            Core.Operations.StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(Localizer["AccessDenied"].ToString(), 403),
            Core.Operations.StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception!.Message)),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Обновление дашборда.
    /// </summary>
    protected async Task<IActionResult> ChangeDashboardAsync(
        [FromBody] CreateOrChangeDashboardViewModel input,
        [FromRoute] int id,
        CancellationToken cancellationToken)
    {
        // This outer scope covers the whole method, the catch branch included.
        using var _ = TraceLogger.DeriveTraceEventsLogScope("DashboardsApiControllerBase.ChangeDashboardAsync");
        try
        {
            Application? application;

            using (TraceLogger.DeriveTraceEventsLogScope("Load dashboard application"))
            {
                // The application is resolved from input.ApplicationId, so a missing application
                // returns 404 before anything is written.
                application = await AppRepo.GetAppOrDefaultAsync(input.ApplicationId, cancellationToken);
            }

            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
            }

            using (TraceLogger.DeriveTraceEventsLogScope("Initialize application data context"))
            {
                // The data container is set up for this application's internal Id before any item
                // preparation or conversion starts.
                await ApplicationDataContainer.InitializeAsync(application.Id, cancellationToken);
            }

            using (TraceLogger.DeriveTraceEventsLogScope("Prepare dashboard items"))
            {
                // input.Items is replaced by the prepared items, and this same prepared array is
                // what the converter reads and UpdateAsync receives.
                input.Items = (await DashboardService.PrepareDashboardItemsAsync(input.Items.ToList(), input.ApplicationId, id, false)).ToArray();
            }

            Dashboard dashboard;
            using (TraceLogger.DeriveTraceEventsLogScope("Convert dashboard request"))
            {
                dashboard = await CommonConverter.ConvertToDashboardAsync(input, cancellationToken);
            }

            using (TraceLogger.DeriveTraceEventsLogScope("Load dashboard owner and metadata"))
            {
                // The owner becomes the current user, and the sort order and original id are read
                // for the existing dashboard id; all three overwrite whatever the converter set.
                dashboard.OwnerId = await UsersService.GetCurrentUserIdAsync(cancellationToken);
                dashboard.SortOrder = DashboardService.GetSortOrder(id);
                dashboard.OriginalId = await DashboardService.GetOriginalId(id);
            }

            IOperationResult<Dashboard> operationResult;
            using (TraceLogger.DeriveTraceEventsLogScope("Persist dashboard update"))
            {
                // The theme and modified-info steps below run whatever status this returns; the
                // status only shapes the final response.
                operationResult = await DashboardService.UpdateAsync(id, dashboard, input.Items, false, cancellationToken);
            }

            // The application theme is changed only when the request names a theme.
            if(input.SelectedThemeId is not null)
            {
                using (TraceLogger.DeriveTraceEventsLogScope("Update dashboard application theme"))
                {
                    await ApplicationViewSettingsService.CreateOrUpdateAsync(input.ApplicationId, input.SelectedThemeId.Value, cancellationToken);
                }
            }

            using (TraceLogger.DeriveTraceEventsLogScope("Update application modified info"))
            {
                // Uses the internal application Id and runs after the dashboard update and any
                // theme change.
                await AppModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, cToken: cancellationToken);
            }

            // The operation result is turned into the response, with the localized edit message
            // attached.
            return ResponseHelper.CreateResponse(operationResult, Localizer["DashboardWasEditedSuccessfully"]);
        }
        catch (Exception e)
        {
            // Any exception thrown along the way is returned as an error response carrying its
            // message, so earlier steps that already finished stay in place.
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }
}

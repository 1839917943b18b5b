/*
 * Serves the dashboard JSON endpoints under api/v0 for bearer-authenticated callers. It covers
 * listing, reading, creating, changing, cloning, reordering and deleting dashboards, managing the
 * caller's favourites, and listing graph, filter and totals types. Several actions are thin `new`
 * wrappers that add routing, access and trace attributes and forward to the base-class method of
 * the same name. The others load Dashboard entities from the shared database context together with
 * their Application and Directory. They check access through the access checker facade, then
 * either edit the entities and save, or pass them to the dashboard service. Clone and delete write
 * audit records for both failure and success, and clone runs the duplication inside a transaction
 * from the transaction manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Dashboard;
using ErrorResponse = ZaldeTec.Core.Responses.ErrorResponse;
using SuccessResponse = ZaldeTec.Core.Responses.SuccessResponse;

namespace ZaldeTec.ApiControllers.Dashboards;
/// <summary>
/// Provides API for manipulating dashboards
/// </summary>

#region Filters 

[CheckBlockedTokens]

[Route("api/v0/[action]")]
// Support only JSON
[Consumes("application/json")]

[Produces("application/json")]
[Tags("Dashboards API")]

#endregion

// API-specific behaviors
[ApiController]
[Authorize(AuthenticationSchemes = "Bearer")]
public sealed class DashboardsApiController : DashboardsApiControllerBase
{
    /// <summary>
    /// The same dashboard service instance is also handed to the base class. Only the delete action
    /// reaches it through this field; the other actions use the base DashboardService property.
    /// </summary>
    private ZaldeTec.Services.RepositoryService.DashboardService _dashboardService;
    /// <summary>
    /// Receives the Duplicate, Create and Delete event records written by the clone and delete
    /// actions.
    /// </summary>
    private IAuditService _auditService;
    /// <summary>
    /// Used only by the clone action, to wrap the duplication in a transaction.
    /// </summary>
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;

    /// <summary>
    /// Sixteen dependencies go straight to the base class. The audit service and transaction
    /// manager are not passed on and exist only in this class.
    /// </summary>
    public DashboardsApiController(ZaldeTecDatabaseContext db,
        ILicensesService licensesService,
        IPersistentDataService persistentDataService,
        ZaldeTec.Services.UsersService usersService,
        ZaldeTec.Services.Access.Checkers.Base.Interfaces.IAccessCheckerFacade accessCheckerFacade,
        Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> localizerShared,
        ZaldeTec.Services.RepositoryService.DashboardItemRepositoryService dashboardItemRepositoryService,
        Microsoft.Extensions.Localization.IStringLocalizer<DashboardsApiController> localizer,
        ZaldeTec.Services.RepositoryService.DashboardService dashboardService,
        AutoMapper.IMapper mapper,
        ZaldeTec.Services.Interfaces.ApplicationServices.IApplicationViewSettingsService applicationViewSettingsService,
        IApplicationDataContainer applicationDataContainer,
        ZaldeTec.Repositories.Interfaces.Applications.IApplicationRepository appRepo,
        ZaldeTec.Infrastructure.Converters.Interfaces.ICommonConverter commonConverter,
        ZaldeTec.Services.Interfaces.ApplicationServices.IApplicationModifiedInfoService appModifiedInfoService,
        ITraceEventsLogger<TraceEventsLog> traceLogger,
        IAuditService auditService,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager) : base(
        db,
        licensesService,
        persistentDataService,
        usersService,
        accessCheckerFacade,
        localizerShared,
        dashboardItemRepositoryService,
        localizer,
        dashboardService,
        mapper,
        applicationViewSettingsService,
        applicationDataContainer,
        appRepo,
        commonConverter,
        appModifiedInfoService,
        traceLogger)
    {
        _dashboardService = dashboardService;
        _auditService = auditService;
        _transactionManager = transactionManager;
    }

    #region Dashboard
    /// <summary>
    /// Gets all dashboards to show in the panel.
    /// </summary>
    /// <param name="applicationId">Application ID. Required parameter</param>
    /// <param name="searchText">Search text. Not required</param>
    /// <returns>Returns dashboards</returns>
    /// <response code="200">Success. Returns dashboards JSON.</response>
    /// <response code="400">Invalid access token, bad request. </response>
    /// <response code="401">Unauthorized request. </response>
    /// <response code="403">Can't view the application.</response>
    /// <response code="404">Application is not found.</response>
    [HttpGet]
    [ActionName("dashboards")]
    [TicketUser]
    [ProducesResponseType(typeof(DashboardAppViewModel), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    // Dashboards is checking indirectly through applications filtration
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public new Task<JsonResult> GetDashboardsInApplication(Guid applicationId, string? searchText) => base.GetDashboardsInApplication(applicationId, searchText);

    /// <summary>
    ///     Retrieves detailed dashboard information by unique identifier.
    /// </summary>
    /// <param name="id">Unique dashboard id</param>
    /// <param name="filterBookmark">Filter bookmark id</param>
    /// <param name="filter">Filter</param>
    /// <param name="cToken">Cancellation token</param>
    /// <returns>Returns dashboard with all nested elements.</returns>
    [HttpGet]
    [ActionName("dashboard/{id}")]
    [TicketUser]
    [ProducesResponseType(typeof(DashboardResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public new Task<IActionResult> GetDashboardData([FromRoute] int id, int? filterBookmark, string? filter, CancellationToken cToken) 
        => base.GetDashboardData(id, filterBookmark, filter, cToken);

    /// <summary>
    ///     Creates a new dashboard with a given name and description.
    /// </summary>
    /// <returns>Returns result of a operation</returns>
    [HttpPost]
    [ActionName("dashboard")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.Dashboard, Database.Models.Enums.AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateDashboard([FromBody] CreateOrChangeDashboardViewModel input, CancellationToken cancellationToken)
    {
        // Any exception from conversion, creation or theme saving is turned into a 400 response
        // carrying the exception message.
        try
        {
            // The common converter builds the entity from the request model; the items are not
            // part of this entity and go to the create call separately.
            Database.Entities.Dashboard entity =
                await CommonConverter.ConvertToDashboardAsync(input, cancellationToken);
            // The owner is assigned after conversion, so it is always the calling user, whatever
            // the converted entity held.
            entity.OwnerId = await UsersService.GetCurrentUserIdAsync();

            // The dashboard and its requested items are created together by the dashboard service.
            var result = await DashboardService.CreateAsync(entity, input.Items, cancellationToken);
            // A theme is stored only when one is selected. It is saved as a view setting of
            // input.ApplicationId, not as a field of the dashboard.
            if (input.SelectedThemeId.HasValue)
            {
                await ApplicationViewSettingsService.CreateOrUpdateAsync(input.ApplicationId, input.SelectedThemeId.Value, cancellationToken);
            }

            // The result from the service is wrapped together with the localized success message.
            return ResponseHelper.CreateResponse(result, Localizer["DashboardWasCreatedSuccessfully"]);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message, 400);
        }
    }

    /// <summary>
    ///     Changes the dashboard by a given id with a given values.
    /// </summary>
    /// <returns>Returns result of a operation</returns>
    [HttpPut]
    [ActionName("dashboard/{id}")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.Dashboard, Database.Models.Enums.AllowOperationType.Update, Database.Models.Enums.AllowOperationType.Read)] // Checks inside
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public new Task<IActionResult> ChangeDashboardAsync([FromBody] CreateOrChangeDashboardViewModel input, [FromRoute] int id, CancellationToken cancellationToken) 
        => base.ChangeDashboardAsync(input, id, cancellationToken);

    /// <summary>
    ///     Copies the dashboard.
    /// </summary>
    /// <param name="dashboardId">Dashboard id</param>
    /// <param name="cToken">Cancellation token</param>
    /// <returns>Returns result of a operation</returns>
    /// <response code="200">Success.</response>
    /// <response code="400">Invalid access token, bad request. </response>
    /// <response code="401">Unauthorized request. </response>
    /// <response code="403">Access denied.</response>
    /// <response code="404">Dashboard is not found.</response>
    [HttpPost]
    [ActionName("dashboard-clone")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.Dashboard, Database.Models.Enums.AllowOperationType.Duplicate)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CopyDashboardAsync([FromQuery(Name = "dashboard_id")] int dashboardId, CancellationToken cToken = default)
    {
        // Eager-loads the application and its directory, plus the items and their child items. The
        // access check and the duplication service therefore both receive the full tree on this
        // one entity.
        Database.Entities.Dashboard? dashboardToCopy = await Db.Dashboards
            .Include(d => d.Application)
            .ThenInclude(a => a.Directory)
            .Include(x => x.Items)
            .ThenInclude(dashboardItem => dashboardItem.ChildItems)
            .FirstOrDefaultAsync(x => x.Id == dashboardId, cToken);
        // An unknown id still produces a Failed audit record, with a null name and the requested
        // id, and the caller gets a 400.
        if (dashboardToCopy is null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, "dashboard", null, dashboardId, "Failed", "Dashboard is not found");
            return BadRequest(new { message = LocalizerShared["DashboardIsNotFound"].ToString() });
        }

        // The current user id is fetched before the access check and passed to duplication as the
        // user for the copy.
        string userId = await UsersService.GetCurrentUserIdAsync();
        // Clone needs the Duplicate permission on the source dashboard itself; the check runs
        // against the already loaded entity.
        if (!await AccessCheckerFacade.CheckAsync<Database.Entities.Dashboard, int>(AllowOperationType.Duplicate, dashboardToCopy))
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, "dashboard", dashboardToCopy.Name, dashboardToCopy.Id, "Failed", "AccessDenied");
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
        }

        // Reads the names of every dashboard in the source's application outside the transaction
        // and hands them to the duplication service.
        string[] names = await Db.Dashboards
                                .Where(x => x.ApplicationId == dashboardToCopy.ApplicationId)
                                .Select(x => x.Name)
                                .ToArrayAsync(cToken);
        Database.Entities.Dashboard dupDashboard;
        // The commit is reached only when duplication returns normally. If it throws, the
        // transaction is disposed uncommitted and the exception leaves the action without any
        // audit record.
        await using (var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken))
        {
            // The copy is built from the loaded source, the current user id and the collected
            // names, and is returned with its new Id.
            dupDashboard = await DashboardService.DuplicateDashboardAsync(dashboardToCopy, userId, names, cToken);
            // CommitIfNotNullAsync is the commit helper used on whatever
            // BeginTransactionIfNotExistsAsync returned.
            await transaction.CommitIfNotNullAsync(cToken);
        }

        // Two audit records follow a successful clone: Duplicate against the source and Create
        // against the copy.
        await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, "dashboard", dashboardToCopy.Name, dashboardToCopy.Id, "Success", null);
        // For example, cloning "Sales" with id 7 writes the detail text "Duplicated from: Sales
        // (ID: 7)" on the new dashboard's record.
        await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", dupDashboard.Name, dupDashboard.Id, "Success", string.Format("Duplicated from: {0} (ID: {1})", dashboardToCopy.Name, dashboardToCopy.Id));

        // The response carries the new dashboard's id so the client can open the copy.
        return Ok(new { message = Localizer["DashboardCloneSuccess"].ToString(), id = dupDashboard.Id });
    }

    /// <summary>
    ///     Set new dashboard sort orders
    /// </summary>
    /// <param name="dashboardSortOrders">New dashboard sort orders</param>
    /// <returns>Returns result of a operation</returns>
    /// <response code="200">Success.</response>
    /// <response code="400">Invalid access token, bad request. </response>
    /// <response code="401">Unauthorized request. </response>
    /// <response code="403">Access denied.</response>
    /// <response code="404">Dashboard is not found.</response>
    [HttpPost]
    [ActionName("dashboard-sort-order")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> SetDashboardSortOrder([FromBody] List<DashboardSortOrderViewModel> dashboardSortOrders)
    {
        // Entries are handled in list order, and changes are only tracked inside the loop. If any
        // entry is missing or denied, the action returns before SaveChangesAsync, so no sort order
        // from this request is saved.
        foreach (var dashboardSortOrder in dashboardSortOrders)
        {
            // One database query runs per entry in the request list.
            Database.Entities.Dashboard? dbDashboard = await Db.Dashboards
               .Include(d => d.Application)
               .ThenInclude(a => a.Directory)
               .FirstOrDefaultAsync(d => d.Id == dashboardSortOrder.Id);
            if (dbDashboard is null)
            {
                // A missing dashboard answers 400, with its id inserted into the localized
                // message.
                return BadRequest(new ErrorResponse(Localizer["DashboardNotFounded", dashboardSortOrder.Id].ToString()));
            }
            // Permission here is decided by whether the dashboard's application directory is
            // accessible as personal, not by the per-dashboard CheckAsync used by the other
            // actions.
            if (!await AccessCheckerFacade.IsDirectoryAccessibleAsPersonal(dbDashboard.Application.Directory))
            {
                Response.StatusCode = 403;
                return new JsonResult(new { message = LocalizerShared["AccessDenied"].ToString() });
            }

            // The value from the request is copied as-is; other dashboards' orders are left
            // untouched.
            dbDashboard.SortOrder = dashboardSortOrder.SortOrder;
        }

        // A single save writes every sort order collected in the loop.
        await Db.SaveChangesAsync();
        return Ok(new SuccessResponse(Localizer["SortOrderUpdated"].ToString()));
    }

    /// <summary>
    ///     Delete the dashboard.
    /// </summary>
    /// <param name="dashboard_id">Dashboard id</param>
    /// <param name="cToken">Cancellation token</param>
    /// <returns>Returns result of a operation</returns>
    [HttpDelete]
    [ActionName("dashboard")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> DeleteDashboardAsync(int dashboard_id, CancellationToken cToken = default)
    {
        // Loads the application and directory with the dashboard for the delete permission check.
        Database.Entities.Dashboard? sourceDashboard = await Db.Dashboards
            .Include(d => d.Application)
            .ThenInclude(a => a.Directory)
            .FirstOrDefaultAsync(f => f.Id == dashboard_id);

        // An unknown id gives a Failed audit record with a null name and a 404 response.
        if (sourceDashboard is null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dashboard", null, dashboard_id, "Failed", "Dashboard is not found");
            Response.StatusCode = 404;
            return new JsonResult(new { message = LocalizerShared["DashboardIsNotFound"].ToString() });
        }

        // The user id is needed later to record who modified the application.
        string userId = await UsersService.GetCurrentUserIdAsync();
        // Requires the Delete permission on the loaded dashboard; a denial is audited and answered
        // with 403.
        if (!await AccessCheckerFacade.CheckAsync<Database.Entities.Dashboard, int>(AllowOperationType.Delete, sourceDashboard))
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dashboard", sourceDashboard.Name, sourceDashboard.Id, "Failed", "AccessDenied");
            Response.StatusCode = 403;
            return new JsonResult(new { message = LocalizerShared["AccessDenied"].ToString() });
        }

        // The success audit record is written before the service performs the deletion.
        await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dashboard", sourceDashboard.Name, sourceDashboard.Id, "Success", "Dashboard was deleted");

        // When the service reports an Exception status, that exception is returned as the JSON
        // body, and the application's modified info is not updated.
        var result = await _dashboardService.DeleteDashboardAsync(sourceDashboard, cToken);
        if (result.Status == StatusOperation.Exception)
            return new JsonResult(result.Exception);
        
        // The owning application's modified info is only touched after a delete that did not
        // report an exception.
        await AppModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(sourceDashboard.ApplicationId, userId);

        return new JsonResult(new { message = Localizer["DashboardWasDeletedSuccessfully"].ToString() });
    }

    /// <summary>
    ///     Gets human-readable descriptions of chart types.
    /// </summary>
    /// <returns>JSON. Returns human-readable descriptions of chart types.</returns>
    /// <response code="200">Success.</response>
    /// <response code="400">Invalid access token, bad request. </response>
    /// <response code="401">Unauthorized request. </response>
    /// <response code="403">Access denied.</response>
    [HttpGet]
    [TicketUser]
    [ActionName("graph-types")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [ProducesResponseType(typeof(IEnumerable<GraphTypeSchema>), 200)]
    public new Task<IActionResult> GetGraphTypesAsync() => base.GetGraphTypesAsync();

    /// <summary>
    ///     Gets human-readable descriptions of filter types.
    /// </summary>
    /// <returns>JSON. Returns human-readable descriptions of filter types.</returns>
    /// <response code="200">Success.</response>
    /// <response code="400">Invalid access token, bad request. </response>
    /// <response code="401">Unauthorized request. </response>
    /// <response code="403">Access denied.</response>
    [HttpGet]
    [ActionName("filter-types")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new JsonResult GetFilterTypes() => base.GetFilterTypes();
    #endregion

    #region FavoriteDashboard
    /// <summary>
    ///     Gets all favourite dashboards for the current user
    /// </summary>
    /// <returns>JSON. Returns favourite dashboard models</returns>
    [HttpGet]
    [ActionName("favorites")]
    [TraceEventsCollecting]
    [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> GetFavouriteDashboards()
    {
        // The trace scope stays open until the method returns, so all access checks below are
        // logged under it.
        using var _ = TraceLogger.DeriveTraceEventsLogScope("DashboardsApiController.GetFavouriteDashboards");
        // Every favourites query is filtered by this id, so the list holds only the caller's own
        // entries.
        string? userId = await UsersService.GetCurrentUserIdAsync();

        // Loads the dashboard and its application for each favourite; both are needed for the
        // accessibility filter and the response fields.
        List<FavouriteDashboard> favDashboards = await Db.FavouriteDashboards
        .Include(i => i.Dashboard)
        .ThenInclude(d => d.Application)
        .Where(fd => fd.UserId == userId)
        .ToListAsync();

        // This projection is deferred and is enumerated when the accessible-dashboards query is
        // filtered by it.
        IEnumerable<int> favDashboardsIds = favDashboards.Select(x => x.Dashboard.Id);
        // For not altering original query we use intermediate object
        List<Database.Entities.Dashboard> accessibleDashboards = await (await AccessCheckerFacade.WithTrace("Load accessible favourite dashboards").GetAccessibleResourcesAsync<Database.Entities.Dashboard, int>(Database.Models.Enums.AllowOperationType.Read))
            .Where(d => favDashboardsIds.Contains(d.Id))
            .ToListAsync();

        // The application id of each favourite, used in the same way to narrow the
        // accessible-applications query.
        IEnumerable<int> favDashboardsApplicationsIds = favDashboards.Select(x => x.Dashboard.Application).Select(x => x.Id);
        // For not altering original query we use intermediate object
        List<Application> accessibleApplications = await (await AccessCheckerFacade.WithTrace("Load accessible favourite dashboard applications").GetAccessibleResourcesAsync<Application, int>(AllowOperationType.Read))
            .Where(app => favDashboardsApplicationsIds.Contains(app.Id))
            .ToListAsync();

        // A favourite survives only if its dashboard and its application both appear in the
        // accessible lists. Contains compares the entity objects themselves, not their ids.
        favDashboards = favDashboards
            .Where(x => accessibleDashboards.Contains(x.Dashboard) && accessibleApplications.Contains(x.Dashboard.Application))
            .ToList();

        // Produces the allowed-operations string for each remaining dashboard, keyed by dashboard
        // id.
        var operationsDictioanry = await AccessCheckerFacade.WithTrace("Calculate favourite dashboard access modifiers")
            .GetAccessOperationsStringWithIdAsync<Database.Entities.Dashboard, int>(favDashboards.Select(x => x.Dashboard));

        // Each favourite's DashboardId is used as the key into that dictionary to fill the Self
        // modifier.
        return new JsonResult(favDashboards.Select(fd => new
        {
            id = fd.Dashboard.Id,
            name = fd.Dashboard.Name,
            description = fd.Dashboard.Description,
            icon = fd.Dashboard.Icon,
            modifier = new ResourceModifierViewModel
            {
                Self = operationsDictioanry[fd.DashboardId]
            }
        }));
    }

    /// <summary>
    ///     Adds a new dashboard to favourites. The dashboard ID is available to a current user.
    /// </summary>
    /// <param name="dashboardParameters">Parameter: dashboard_id - dashboard ID.</param>
    /// <returns>JSON. Returns the operation result.</returns>
    /// <response code="200">Success.</response>
    /// <response code="400">Invalid access token, bad request. </response>
    /// <response code="401">Unauthorized request. </response>
    /// <response code="403">Access denied.</response>
    /// <response code="404">Not found.</response>
    /// <see cref="SuccessResponse"/>
    [HttpPost]
    [ActionName("favorite-add")]
    [AccessesDescription(ResourceType.Dashboard, Database.Models.Enums.AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, Database.Models.Enums.AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> AddFavouriteDashboard([FromBody] JsonElement dashboardParameters)
    {
        // The TryGetProperty result is ignored. A missing property leaves a default element, whose
        // text then fails to parse below.
        dashboardParameters.TryGetProperty("dashboard_id", out var dashboardIdElement);
        // The element is parsed from its text, so {"dashboard_id": 12} and {"dashboard_id": "12"}
        // both yield 12. A value such as 1.5 gives the wrong-format error.
        if (!int.TryParse(dashboardIdElement.ToString(), out var id))
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["WrongIntFormat", "dashboard"].ToString());
        }

        // Loads the application and directory along with the dashboard.
        Database.Entities.Dashboard? targetDashboard = await Db.Dashboards
            .Include(i => i.Application).ThenInclude(t => t.Directory)
            .FirstOrDefaultAsync(f => f.Id == id);

        // An unknown dashboard answers 404.
        if (targetDashboard == null)
            return ResponseHelper.ErrorResponse(LocalizerShared["DashboardIsNotFound"].ToString(), 404);

        string userId = await UsersService.GetCurrentUserIdAsync();

        // Both Read on the dashboard and Read on its application are required; either denial gives
        // 403.
        if (!await AccessCheckerFacade.CheckAsync<Database.Entities.Dashboard, int>(targetDashboard.Id, AllowOperationType.Read)
            || !await AccessCheckerFacade.CheckAsync<Application, int>(targetDashboard.Application.Id, AllowOperationType.Read))
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
        }

        // A caller can have at most one favourite row per dashboard; a repeat request is answered
        // with an error before any insert.
        if (await Db.FavouriteDashboards.FirstOrDefaultAsync(f => f.UserId == userId && f.DashboardId == id) != null)
        {
            return ResponseHelper.ErrorResponse(Localizer["DashboardIsAlreadyInFavourites"].ToString());
        }

        // The new row is only tracked here; it is written by the save below.
        Db.FavouriteDashboards.Add(new FavouriteDashboard
        {
            DashboardId = id,
            UserId = userId
        });

        // A failure while saving is returned as an error response carrying the exception message,
        // instead of propagating.
        try
        {
            await Db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }

        // The success message comes from the shared localizer, not the controller's own.
        return ResponseHelper.SuccessResponse(LocalizerShared["DashboardWasSavedInFavouritesSuccessfully"].ToString());
    }

    /// <summary>
    ///     Removes dashboard from favourites.
    /// </summary>
    /// <param name="dashboard_id">The dashboard ID.</param>
    /// <returns>JSON. Returns the operation result.</returns>
    [HttpDelete]
    [ActionName("favorite-remove")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> RemoveFavouriteDashboard(int dashboard_id)
    {
        // The user id is used below to restrict removal to the caller's own favourites.
        string? userId = await UsersService.GetCurrentUserIdAsync();

        // The row must match both the dashboard id and the caller. No access check is made on the
        // dashboard itself, and another user's favourite is never found.
        FavouriteDashboard? dashboard = await Db.FavouriteDashboards.FirstOrDefaultAsync(f => f.DashboardId == dashboard_id && f.UserId == userId);

        if (dashboard == null)
        {
            // The dashboard not being in the caller's favourites answers 404.
            Response.StatusCode = 404;
            return new JsonResult(new { message = Localizer["DashboardIsNotFoundInFavourites"].ToString() });
        }

        // Only the favourite link row is removed; the dashboard is not affected.
        Db.FavouriteDashboards.Remove(dashboard);
        await Db.SaveChangesAsync();
        return new JsonResult(new { message = Localizer["DashboardWasRemovedSuccessfullyFromFavourites"].ToString() });
    }

    /// <summary>
    ///     Gets the dashboards frequently used by the current user.
    /// </summary>
    /// <returns>JSON. Returns the dashboards.</returns>
    [HttpGet]
    [ActionName("frequent")]
    [TraceEventsCollecting]
    [AccessesDescription(ResourceType.Dashboard, Database.Models.Enums.AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, Database.Models.Enums.AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetFrequentDashboards()
    {
        try
        {
            // Returns whatever the dashboard service's GetFavouriteDashboards produces for the
            // current principal, wrapped by the response helper.
            return ResponseHelper.CreateResponse(await DashboardService.GetFavouriteDashboards(User));
        }
        catch (Exception ex)
        {
            // Any exception from the service becomes an error response carrying its message.
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }
    #endregion

    /// <summary>
    /// Get totals functions
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [ActionName("totals-functions")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public IActionResult GetTotalsFunctions()
    {
        // Lists every TotalsMode value except the one equal to 0. Each entry has the enum's
        // integer as Id and the localized text found under the enum name as Function.
        var functionsList = Enum.GetValues<TotalsMode>()
            .Where(s => s != 0) // We don't need to show totals off function
            .Select(s => new TotalsFunctionsRecord {Id = (int)s, Function = Localizer[s.ToString()].ToString()}).ToList();

        // The records are wrapped in a Data property rather than returned as a bare array.
        var response = new TotalsFunctionsResponse { Data = functionsList };

        return Ok(response);
    }
}

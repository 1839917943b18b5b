/*
 * Serves the JWT-protected dashboard endpoints under api/v0, where each action's ActionName
 * becomes its URL path. Listing, reading, updating, graph types and filter types are passed
 * straight to the base controller. Creating, cloning, sort order, deleting, favourites, frequent
 * dashboards and totals functions work here against the Db context and the injected services. Most
 * of these actions resolve the caller's user id from the identity name, load the dashboard with
 * its application and directory, check access, change entities and save. Clone and delete also
 * notify the resource mediator and write audit records, and only clone runs inside a transaction
 * from the transaction manager.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core;
using ZaldeTec.Core.Dashboards.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.EntityFrameworkContext.Extensions;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.ModelManager;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Identity.Constants;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAccessService;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Library;
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Mediators.Interfaces;

namespace ZaldeTec.ApiControllers.Dashboards
{
    /// <summary>
    /// The [action] token is replaced by each ActionName, so "dashboard/{id}" serves
    /// api/v0/dashboard/5. GET and PUT share that path, and POST and DELETE share "dashboard", so
    /// the HTTP verb decides which action runs. Every action needs a JWT bearer token and passes
    /// the CheckBlockedTokens filter.
    /// </summary>
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [CheckBlockedTokens]
    [Route("api/v0/[action]")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Dashboards API")]
    [ApiController]
    public sealed class DashboardsApiController : DashboardsApiControllerBase
    {
        /// <summary>
        /// Records Success or Failed events for the clone and delete actions, with the object id
        /// and, where the dashboard was found, its name.
        /// </summary>
        private readonly AuditService _auditService;
        /// <summary>
        /// Notified after a dashboard is added by cloning or removed by deletion, with
        /// ChangeType.Add or ChangeType.Delete.
        /// </summary>
        private readonly IResourceMediator _resourceMediator;
        /// <summary>
        /// Runs the per-operation permission checks (Duplicate, Delete) against a loaded dashboard
        /// entity and a user id.
        /// </summary>
        private readonly IAccessCheckerFacade _accessChecker;
        /// <summary>
        /// Used only by CopyDashboardAsync, to group the duplication into one transaction.
        /// </summary>
        private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
        /// <summary>
        /// Most dependencies go to the base controller, which exposes them as properties such as
        /// Db, UsersService and DashboardService; only the last four are kept in fields here.
        /// </summary>
        public DashboardsApiController(ZaldeTecDatabaseContext db,
            ILicensesService licensesService,
            IPersistentDataService persistentDataService,
            UsersService usersService,
            ResourceServiceProxy resourceService,
            IStringLocalizer<SharedResource> localizerShared,
            DashboardItemRepositoryService dashboardItemRepositoryService,
            IStringLocalizer<DashboardsApiController> localizer,
            DashboardService dashboardService,
            IMapper mapper,
            IApplicationViewSettingsService applicationViewSettingsService,
            IApplicationDataContainer applicationDataContainer,
            IApplicationRepository appRepo,
            ICommonMapper commonMapper,
            IApplicationModifiedInfoService appModifiedInfoService,
            AuditService auditService,
            IResourceMediator resourceMediator,
            IAccessCheckerFacade accessCheckerFacade,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager) : base(
            db,
            licensesService,
            persistentDataService,
            usersService,
            resourceService,
            localizerShared,
            dashboardItemRepositoryService,
            localizer,
            dashboardService,
            mapper,
            applicationViewSettingsService,
            applicationDataContainer,
            appRepo,
            commonMapper,
            appModifiedInfoService)
        {
            _auditService = auditService;
            _resourceMediator = resourceMediator;
            _accessChecker = accessCheckerFacade;
            _transactionManager = transactionManager;
        }

        /// <summary>
        /// Lists an application's dashboards, optionally narrowed by searchText; the base
        /// implementation does the work.
        /// </summary>
        [HttpGet]
        [ActionName("dashboards")]
        [TicketUser]
        [ProducesResponseType(typeof(DashboardAppViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<JsonResult> GetDashboardsInApplication(
            Guid applicationId, string? searchText)
        {
            return base.GetDashboardsInApplication(applicationId, searchText);
        }

        /// <summary>
        /// Works in two steps: it first narrows the given dashboards to those the current User may
        /// read, then asks for the operations string of each remaining dashboard. Dashboards that
        /// fail the read check are therefore absent from the result.
        /// </summary>
        private async Task<IEnumerable<KeyValuePair<Dashboard, string>>> GetDashboardsWithModifiers(List<Dashboard> dashboards)
        {
            var dashboard = await ResourceService.GetAccessibleResourcesAsync<Dashboard>(User, ResourceType.Dashboard, dashboards, ZaldeTecOperations.Read);
            var dashboardsDico = await ResourceService.GetAccessOperationsResourcesAsync(User, ResourceType.Dashboard, dashboard);
            // Re-wraps each dictionary entry as a KeyValuePair, so the sequence follows the
            // dictionary's enumeration order.
            return dashboardsDico.Select(kvp => new KeyValuePair<Dashboard, string>(kvp.Key, kvp.Value));
        }


        /// <summary>
        /// Returns one dashboard's data; filterBookmark and filter are passed unchanged to the base
        /// implementation.
        /// </summary>
        [HttpGet]
        [ActionName("dashboard/{id}")]
        [TicketUser]
        [ProducesResponseType(typeof(DashboardResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetDashboardData([FromRoute] int id, int? filterBookmark, string filter, CancellationToken cToken)
        {
            return base.GetDashboardData(id, filterBookmark, filter, cToken);
        }

        /// <summary>
        /// Create Dashboard
        /// </summary>
        [HttpPost]
        [ActionName("dashboard")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Create)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateDashboard(
            [FromBody] CreateOrChangeDashboardViewModel input,
            CancellationToken cancellationToken)
        {
            // Any exception from mapping, user lookup, creation or the theme update becomes a 400
            // response whose body carries the exception message.
            try
            {
                Dashboard entity = await CommonMapper.MapToDashboardAsync(input, cancellationToken);
                // The owner comes from the authenticated identity, not from the request body, and
                // is set before CreateAsync so the new entity is created with it.
                entity.OwnerId = await UsersService.GetUserIdByName(HttpContext.User.Identity.Name);

                var result = await DashboardService.CreateAsync(entity, input.Items, cancellationToken);

                // The theme is stored only when one is supplied, and it is stored for
                // input.ApplicationId rather than for the dashboard. It runs after CreateAsync has
                // returned, so an exception here still gives a 400 after the dashboard was
                // created.
                if(input.SelectedThemeId is not null)
                {
                    await ApplicationViewSettingsService.CreateOrUpdateAsync(
                        input.ApplicationId,
                        input.SelectedThemeId.Value,
                        cancellationToken);
                }

                return ResponseHelper.CreateResponse(result, Localizer["DashboardWasCreatedSuccessfully"], null);
            }
            catch (Exception ex)
            {
                return ResponseHelper.ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
            }
        }

        /// <summary>
        /// Updating needs Update and Read on the dashboard and Read on its application; the base
        /// implementation applies the change.
        /// </summary>
        [HttpPut]
        [ActionName("dashboard/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Update, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> ChangeDashboardAsync(
            [FromBody] CreateOrChangeDashboardViewModel input,
            [FromRoute] int id,
            CancellationToken cancellationToken)
        {
            return base.ChangeDashboardAsync(input, id, cancellationToken);
        }

        /// <summary>
        /// Сopy Dashboard
        /// </summary>
        [HttpPost]
        [ActionName("dashboard-clone")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Duplicate)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CopyDashboardAsync([FromQuery(Name = "dashboard_id")] int dashboardId, CancellationToken cToken = default)
        {
            // Loads the source together with its application, directory, items and each item's
            // child items, so the duplication service receives the whole item tree in one query.
            var dashboardToCopy = await Db.Dashboards
                .Include(d => d.Application)
                .ThenInclude(a => a.Directory)
                .Include(x => x.Items)
                .Include(x => x.Items)
                .ThenInclude(dashboardItem => dashboardItem.ChildItems)
                .FirstOrDefaultAsync(x => x.Id == dashboardId);
            // A missing source is audited with its id only and answered with 400, not 404.
            if (dashboardToCopy == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Clone, "dashboard", objectId: dashboardId, status: "Failed", description: "Dashboard is not found");
                return BadRequest(new { Error = LocalizerShared["DashboardIsNotFound"].ToString() });
            }

            var userId = await UsersService.GetUserIdByName(HttpContext.User.Identity.Name);

            // The Duplicate permission is checked against the loaded entity. A refusal is audited
            // with the dashboard name and answered with 403 before anything is written.
            if (!await _accessChecker.CheckAsync<Dashboard, int>(AllowOperationType.Duplicate, dashboardToCopy, userId))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Clone, "dashboard", dashboardToCopy.Name, objectId: dashboardToCopy.Id, "Failed", description: "AccessDenied");
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            // Collects the names of every dashboard in the same application and hands them to the
            // duplication service together with the source.
            var names = await Db.Dashboards.Where(x => x.ApplicationId == dashboardToCopy.ApplicationId).Select(x => x.Name).ToArrayAsync();

            Dashboard dupDashboard;
            // DuplicateDashboardAsync runs inside the transaction, and the commit is the last step
            // in the block. If duplication throws, the commit is skipped and the transaction is
            // disposed on leaving the block.
            await using (var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken))
            {
                dupDashboard = await DashboardService.DuplicateDashboardAsync(dashboardToCopy, userId, names, cToken);

                await transaction.CommitIfNotNullAsync(cToken);
            }

            // Runs after the transaction block, so it is reached only when duplication and commit
            // returned without throwing.
            await _resourceMediator.Notify(dupDashboard, ChangeType.Add);

            // Writes two success records: a Clone event on the source and an Add event on the
            // copy, whose description names the source and its id.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Clone, "dashboard", dashboardToCopy.Name, objectId: dashboardToCopy.Id, "Success");
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Add, "dashboard", dupDashboard.Name, objectId: dupDashboard.Id, "Success", description: $"Duplicated from: {dashboardToCopy.Name} (ID: {dashboardToCopy.Id})");
            // The response carries the new dashboard's Id, so the client can open the copy at
            // once.
            return Ok(new { Description = Localizer["DashboardCloneSuccess"].ToString(), Id = dupDashboard.Id });
        }

        /// <summary>
        /// Set Dashboard Sort Order
        /// </summary>
        [HttpPost]
        [ActionName("dashboard-sort-order")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> SetDashboardSortOrder(
            [FromBody] List<DashboardSortOrderViewModel> dashboardSortOrders)
        {
            // Every entry is checked before anything is saved, because a single SaveChangesAsync
            // follows the loop.
            var userId = await UsersService.GetUserIdByName(HttpContext.User.Identity.Name);

            foreach (var dashboardSortOrder in dashboardSortOrders)
            {
                var dashboard = await Db.Dashboards
                    .Include(d => d.Application)
                       .ThenInclude(a => a.Directory)
                    .FirstOrDefaultAsync(d => d.Id == dashboardSortOrder.Id);
                // An early return skips SaveChangesAsync, so assignments already made in the loop
                // are never persisted. For example, [{Id 1, SortOrder 3}, {Id 99 missing}] changes
                // nothing and returns 400 naming 99.
                if (dashboard == null)
                    return BadRequest(new ErrorResponse(Localizer["DashboardNotFounded", dashboardSortOrder.Id].ToString()));

                // Access here is the personal-directory check on the dashboard's application
                // directory, not the operation checker used by clone and delete.
                if (!dashboard.Application.Directory.IsAccessibleAsPersonal(userId))
                {
                    Response.StatusCode = StatusCodes.Status403Forbidden;
                    return new JsonResult(new { Error = LocalizerShared["AccessDenied"].ToString() });
                }
                // Sets the value on the tracked entity; the change reaches the database only at
                // the save below. An empty list runs no queries and still returns success.
                dashboard.SortOrder = dashboardSortOrder.SortOrder;
            }

            await Db.SaveChangesAsync();

            return Ok(new SuccessResponse(Localizer["SortOrderUpdated"].ToString()));
        }

        /// <summary>
        /// Delete Dashboard
        /// </summary>
        [HttpDelete]
        [ActionName("dashboard")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> DeleteDashboard(int dashboard_id)
        {
            // The application and its directory are loaded together with the dashboard.
            var sourceDashboard = await Db.Dashboards
                .Include(d => d.Application)
                    .ThenInclude(a => a.Directory)
                .FirstOrDefaultAsync(f => f.Id == dashboard_id);

            // A missing dashboard is audited by id and answered with 404.
            if (sourceDashboard == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dashboard", status: "Failed", description: "Dashboard is not found", objectId: dashboard_id);
                Response.StatusCode = StatusCodes.Status404NotFound;
                return new JsonResult(new { Error = LocalizerShared["DashboardIsNotFound"].ToString() });
            }
            var userId = await UsersService.GetUserIdByName(HttpContext.User.Identity.Name);

            // A refused Delete permission is audited with the dashboard name and answered with
            // 403, leaving the dashboard untouched.
            if (!await _accessChecker.CheckAsync<Dashboard, int>(AllowOperationType.Delete, sourceDashboard, userId))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dashboard", sourceDashboard.Name, objectId: sourceDashboard.Id, status: "Failed", description: "AccessDenied");
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(new { Error = LocalizerShared["AccessDenied"].ToString() });
            }

            // The success record is written before the dashboard is removed and the change is
            // saved.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dashboard", sourceDashboard.Name, objectId: sourceDashboard.Id, "Success", description: "Dashboard was deleted");

            // Only marks the entity as deleted; the row disappears at SaveChangesAsync, after the
            // mediator has been notified.
            Db.Dashboards.Remove(sourceDashboard);

            await _resourceMediator.Notify(sourceDashboard, ChangeType.Delete);

            await Db.SaveChangesAsync();

            // Uses the ApplicationId still held on the in-memory entity, which remains readable
            // after the delete is saved.
            await AppModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(sourceDashboard.ApplicationId, userId);

            return new JsonResult(new { Description = Localizer["DashboardWasDeletedSuccessfully"].ToString() });
        }

        /// <summary>
        /// Returns the graph type schemas from the base implementation.
        /// </summary>
        [HttpGet]
        [TicketUser]
        [ActionName("graph-types")]
        [ApiTypeDescription(ApiAccessType.Private)]
        [ProducesResponseType(typeof(IEnumerable<GraphTypeSchema>), 200)]
        public Task<IActionResult> GetGraphTypesAsync()
        {
            return base.GetGraphTypesAsync();
        }

        /// <summary>
        /// Get filter types
        /// </summary>
        [HttpGet]
        [ActionName("filter-types")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public JsonResult GetFilterTypes() => base.GetFilterTypes();

        /// <summary>
        ///  Get Favourite Dashboards List
        /// </summary>
        [HttpGet]
        [ActionName("favorites")]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> GetFavouriteDashboards()
        {
            // Lists only the caller's own favourite rows, each loaded with its dashboard and that
            // dashboard's application.
            var userId = await UsersService.GetUserIdByName(HttpContext.User.Identity.Name);
            var favDashboards = await Db.FavouriteDashboards
                .Include(i => i.Dashboard)
                .ThenInclude(d => d.Application)
                .Where(fd => fd.UserId == userId)
                .ToListAsync();

            // Two separate access filters: one for the dashboards and one for their applications.
            var accessibleDashboards = await ResourceService.GetAccessibleResourcesAsync<Dashboard>(User, ResourceType.Dashboard, favDashboards.Select(x => x.Dashboard), ZaldeTecOperations.Read);
            var accessibleApplications = await ResourceService.GetAccessibleResourcesAsync<Application>(User, ResourceType.Application, favDashboards.Select(x => x.Dashboard.Application), ZaldeTecOperations.Read);

            // A favourite survives only when both its dashboard and that dashboard's application
            // passed the read check; the others are dropped silently, not reported as errors.
            favDashboards = favDashboards
                .Where(x =>
                    accessibleDashboards.Contains(x.Dashboard) && accessibleApplications.Contains(x.Dashboard.Application))
                .ToList();

            // The operations are asked only for the dashboards that survived the filter, and each
            // output item is then looked up in this result by its dashboard.
            var operationsDictioanry = await ResourceService.GetAccessOperationsResourcesAsync(User, ResourceType.Dashboard, favDashboards.Select(x => x.Dashboard));

            // Each item carries id, name, description, icon and a Modifier whose Self holds that
            // dashboard's operations; an empty favourites list gives an empty JSON array.
            return new JsonResult(
                favDashboards.Select(fd =>
                new
                {
                    fd.Dashboard.Id,
                    fd.Dashboard.Name,
                    fd.Dashboard.Description,
                    fd.Dashboard.Icon,
                    Modifier = new ResourceModifierViewModel
                    {
                        Self = operationsDictioanry[fd.Dashboard]
                    }
                }));
        }

        /// <summary>
        ///  Add Favourite Dashboard
        /// </summary>
        [HttpPost]
        [ActionName("favorite-add")]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> AddFavouriteDashboard([FromBody] JsonElement dashboardParameters)
        {
            // The body is raw JSON and only dashboard_id is read. Because the element's text is
            // parsed, both {"dashboard_id": 7} and {"dashboard_id": "7"} give 7. A missing
            // property or a value like 7.5 fails the parse and returns the WrongIntFormat error.
            int dashboardId;
            dashboardParameters.TryGetProperty("dashboard_id", out JsonElement dashboardIdElement);
            if (!int.TryParse(dashboardIdElement.ToString(), out dashboardId))
                return ResponseHelper.ErrorResponse(LocalizerShared["WrongIntFormat", "dashboard"].ToString());

            var targetDashboard = await Db.Dashboards
                .Include(i => i.Application)
                .ThenInclude(t => t.Directory)
                .FirstOrDefaultAsync(f => f.Id == dashboardId);

            // An unknown id gives 404, before any access check or user lookup.
            if (targetDashboard == null)
                return ResponseHelper.ErrorResponse(LocalizerShared["DashboardIsNotFound"].ToString(), StatusCodes.Status404NotFound);

            var userId = await UsersService.GetUserIdByName(HttpContext.User.Identity.Name);

            // Both the dashboard and its application must be readable by the caller, each checked
            // by its id in string form.
            if (!await ResourceService.IsResourceAccessible(User, ResourceType.Dashboard, targetDashboard.Id.ToString(), ZaldeTecOperations.Read)
                || !await ResourceService.IsResourceAccessible(User, ResourceType.Application, targetDashboard.Application.Id.ToString(), ZaldeTecOperations.Read))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),StatusCodes.Status403Forbidden);
            }

            // Looks for an existing row for this user and dashboard, so adding the same dashboard
            // twice returns an error instead of a second row.
            var dashboardInFavs = await Db.FavouriteDashboards.FirstOrDefaultAsync(f => f.UserId == userId && f.DashboardId == dashboardId);

            if (dashboardInFavs != null)
                return ResponseHelper.ErrorResponse(Localizer["DashboardIsAlreadyInFavourites"].ToString());

            Db.FavouriteDashboards.Add(new FavouriteDashboard()
            {
                DashboardId = dashboardId,
                UserId = userId
            });

            // A failure while saving is returned as an error response carrying the exception
            // message.
            try
            {
                await Db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                return ResponseHelper.ErrorResponse(ex.Message);
            }

            return ResponseHelper.SuccessResponse(LocalizerShared["DashboardWasSavedInFavouritesSuccessfully"].ToString());
        }

        /// <summary>
        ///  Remove Favourite Dashboard
        /// </summary>
        [HttpDelete]
        [ActionName("favorite-remove")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> RemoveFavouriteDashboard(int dashboard_id)
        {
            // The lookup is limited to the caller's own rows, so a request can remove only the
            // caller's favourites; no dashboard access check is made.
            var userId = await UsersService.GetUserIdByName(HttpContext.User.Identity.Name);
            var dashboard = await Db.FavouriteDashboards
                .FirstOrDefaultAsync(f => f.DashboardId == dashboard_id && f.UserId == userId);

            // 404 here means that this user has no favourite row for the id; the dashboard itself
            // may still exist.
            if (dashboard == null)
            {
                Response.StatusCode = StatusCodes.Status404NotFound;
                return new JsonResult(new { Error = Localizer["DashboardIsNotFoundInFavourites"].ToString() });
            }

            Db.FavouriteDashboards.Remove(dashboard);

            await Db.SaveChangesAsync();
            return new JsonResult(new { Description = Localizer["DashboardWasRemovedSuccessfullyFromFavourites"].ToString() });
        }

        /// <summary>
        /// Get Frequent Dashboards List
        /// </summary>
        [HttpGet]
        [ActionName("frequent")]
        [AccessesDescription(ResourceType.Dashboard, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetFrequentDashboards()
        {
            // Returns whatever DashboardService.GetFavouriteDashboards gives for the current
            // principal, and turns any exception into an error response carrying the message.
            try
            {
                return ResponseHelper
                    .CreateResponse(await DashboardService.GetFavouriteDashboards(HttpContext.User));
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }
        }

        /// <summary>
        /// Get totals functions
        /// </summary>
        [HttpGet]
        [ActionName("totals-functions")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public IActionResult GetTotalsFunctions()
        {
            // Builds one record for each TotalsMode member. Id is the member's integer value, and
            // Function is the localized text found under the member's name, so adding an enum
            // member adds a record without any other change.
            var functions = Enum.GetValues<TotalsMode>().Select(s => new TotalsFunctionsRecord { Id = (int)s, Function = Localizer[s.ToString()].ToString() }).ToList();

            var result = new TotalsFunctionsResponse { Data = functions };
            return Ok(result);
        }
    }
}

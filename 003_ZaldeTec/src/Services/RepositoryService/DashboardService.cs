/*
 * Manages dashboards over the shared EF context `_db`: it creates, updates, deletes and duplicates
 * them, lists a user's most visited readable dashboards, counts visits and strips JS items when JS
 * visualisation is off. Incoming items go through PrepareDashboardItemsSafeAsync before
 * DashboardItemRepositoryService saves them, so the dashboard must be saved first to give the
 * items its Id. Updates run inside an ambient TransactionScope that the item services join.
 * Duplication runs inside the context's execution strategy and uses its own transaction or joins
 * the open one. It saves the new dashboard, then copies of its fields, dimensions, measures, items
 * and private expressions, then their data settings and navigation actions.
 */
using System.Security.Claims;
using System.Text.Json;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.ApplicationServices.DashboardDuplication;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.ViewModels.Dashboard.Item;
using DbContext = ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService
{
    private readonly DbContext _db;
    private readonly IUsersService _usersService;
    private readonly IAuditService _auditService;
    private readonly ILogger<DashboardService> _logger;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IMapper _mapper;
    private readonly IAutoSavedDashboardDataService _autoSavedDashboardDataService;
    private readonly IUserFilterService _userFilterService;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly DashboardItemRepositoryService _dashboardItemRepositoryService;

    /// <summary>
    /// JS graph types (js, jsTable) that RemoveJsItemsIfDisable strips from a dashboard tree when JS
    /// visualisation is switched off in AppSettings.
    /// </summary>
    public static readonly GraphType[] REMOVE_JS_ITEMS =
        [GraphType.js, GraphType.jsTable];

    private readonly IDataConfigService _dataConfigService;
    private readonly IFilesService _filesService;
    private readonly IDashboardItemViewSettingsRepository _dashboardItemViewSettingsRepository;
    private readonly IDashboardItemRepository _dashboardItemRepository;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;
    private readonly IApplicationDataContainer _applicationDataContainer;
    private readonly IUsersActiveTabsService _usersActiveTabsService;
    /// <summary>
    /// Read once in the constructor, so a later change to AppSettings does not reach an existing
    /// instance.
    /// </summary>
    private readonly bool _isJsVisualizationDisabled;
    private readonly IApplicationRepository _appRepo;
    private readonly IApplicationModifiedInfoService _appModifiedInfoService;
    private readonly IConditionalFormatService _conditionalFormatService;
    private readonly IConditionalDisplayService _conditionalDisplayService;
    private readonly IReferenceLineService _referenceLineService;
    private readonly IDashboardItemFilterService _dashboardItemFilterService;

    public DashboardService(
        DbContext db,
        IUsersService usersService,
        IAuditService auditService,
        ILogger<DashboardService> logger,
        IStringLocalizer<SharedResource> localizerShared,
        IMapper mapper,
        IAutoSavedDashboardDataService autoSavedDashboardDataService,
        IUserFilterService userFilterService,
        IAccessCheckerFacade accessCheckerFacade,
        IOptions<AppSettings> appSettings,
        DashboardItemRepositoryService dashboardItemRepositoryService,
        IDataConfigService dataConfigService,
        IFilesService filesService,
        IDashboardItemViewSettingsRepository dashboardItemViewSettingsRepository,
        IDashboardItemRepository dashboardItemRepository,
        ITraceEventsLogger<TraceEventsLog> traceLogger,
        IApplicationDataContainer applicationDataContainer,
        IUsersActiveTabsService usersActiveTabsService,
        IApplicationRepository appRepo,
        IApplicationModifiedInfoService appModifiedInfoService,
        IConditionalFormatService conditionalFormatService,
        IConditionalDisplayService conditionalDisplayService,
        IReferenceLineService referenceLineService,
        IDashboardItemFilterService dashboardItemFilterService)
    {
        _db = db;
        _usersService = usersService;
        _auditService = auditService;
        _logger = logger;
        _localizerShared = localizerShared;
        _mapper = mapper;
        _autoSavedDashboardDataService = autoSavedDashboardDataService;
        _userFilterService = userFilterService;
        _accessCheckerFacade = accessCheckerFacade;
        _dashboardItemRepositoryService = dashboardItemRepositoryService;
        _dataConfigService = dataConfigService;
        _filesService = filesService;
        _dashboardItemViewSettingsRepository = dashboardItemViewSettingsRepository;
        _dashboardItemRepository = dashboardItemRepository;
        _traceLogger = traceLogger;
        _applicationDataContainer = applicationDataContainer;
        _usersActiveTabsService = usersActiveTabsService;
        _isJsVisualizationDisabled = appSettings.Value.IsJsVisualizationDisabled;
        _appRepo = appRepo;
        _appModifiedInfoService = appModifiedInfoService;
        _conditionalFormatService = conditionalFormatService;
        _conditionalDisplayService = conditionalDisplayService;
        _referenceLineService = referenceLineService;
        _dashboardItemFilterService = dashboardItemFilterService;
    }

    /// <summary>
    /// Runs one lazily built visits query several times: to filter by access, to take the top ten,
    /// and to project the final rows.
    /// </summary>
    public async Task<IOperationResult<List<FavouriteDashboard>>> GetFavouriteDashboards(ClaimsPrincipal user)
    {
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);

        try
        {
            // The user's most visited dashboards (as DashboardService.8.cs builds them): every
            // visited dashboard and its application are filtered by read access first, so the ten
            // are picked from readable dashboards only, the most visited first.
            var dashboardVisits = _db.DashboardVisits
                .Include(i => i.Dashboard)
                .ThenInclude(d => d.Application)
                .Where(fd => fd.UserId == userId);

            // Loads every visited dashboard of the user, not just the top ten, so the access
            // filter sees all candidates before the cut.
            var dashboards = await dashboardVisits.Select(x => x.Dashboard).ToListAsync();
            var accessibleDashboards = await _accessCheckerFacade.WithTrace("Filter favourite dashboards by access")
                .AddAccessFilterAsync<Dashboard, int>(dashboards, AllowOperationType.Read);

            // A second run of the same visits query, this time projecting each visit's application
            // for its own read-access filter.
            var applications = await dashboardVisits.Select(x => x.Dashboard.Application).ToListAsync();
            var accessibleApplications = await _accessCheckerFacade.WithTrace("Filter favourite dashboard applications by access")
                .AddAccessFilterAsync<Application, int>(applications, AllowOperationType.Read);

            // The ids are copied into lists so the Where below can use them in a database-side
            // Contains.
            var accessibleDashboardIds = accessibleDashboards.Select(x => x.Id).ToList();
            var accessibleApplicationIds = accessibleApplications.Select(x => x.Id).ToList();
            // Keeps a visit only if both its dashboard and its application passed, then takes the
            // ten highest counts. Example: 15 visits with 3 unreadable leave 12, and the 10 most
            // visited of those remain.
            dashboardVisits = dashboardVisits
                .Where(x => accessibleDashboardIds.Contains(x.DashboardId) && accessibleApplicationIds.Contains(x.Dashboard.ApplicationId))
                .OrderByDescending(fd => fd.VisitCount)
                .Take(10);

            // Operation strings are computed only for the final ten dashboards, not for every
            // visited one.
            var dashboardsForOperations = await dashboardVisits.Select(x => x.Dashboard).ToListAsync();
            var operationsDictionary = await _accessCheckerFacade
                .WithTrace("Calculate favourite dashboard access modifiers")
                .GetAccessOperationsStringAsync<Dashboard, int>(dashboardsForOperations);
            // Re-keys the results by dashboard id. The indexer below throws KeyNotFoundException
            // for a dashboard with no entry, and the catch turns that into an Error result.
            var operationsDictionaryLookup = operationsDictionary.ToDictionary(kv => kv.Key.Id, kv => kv.Value);

            // Not run on its own: it becomes a subquery inside the projection, so IsFavorite is
            // computed in the database per row.
            var userFavouriteDashboards = _db.FavouriteDashboards.Where(w => w.UserId == userId);

            // Third run of the top-ten query. The rows keep the descending VisitCount order and
            // are not tracked, since they are only read.
            var visited = await dashboardVisits
                .Select(d => new
                {
                    d.Dashboard.Id, d.Dashboard.Name, d.Dashboard.Description, d.Dashboard.Icon,
                    IsFavorite = userFavouriteDashboards.Any(ufd => ufd.DashboardId == d.DashboardId)
                })
                .AsNoTracking()
                .ToListAsync();

            return OperationResult.Success(visited
                .Select(d => new FavouriteDashboard(d.Id, d.Name, d.Description, d.Icon, d.IsFavorite,
                    new ViewModels.ResourceModifierViewModel { Self = operationsDictionaryLookup[d.Id] }))
                .ToList());
        }
        catch (Exception exception)
        {
            // Every failure is logged and returned as an Error result instead of being thrown to
            // the caller.
            _logger.LogError(exception, "An error occurred during get favourites dashboards.");

            return OperationResult.Error<List<FavouriteDashboard>>(exception);
        }
    }

    public async Task<IOperationResult<Dashboard>> CreateAsync(
        Dashboard entity,
        DashboardItemViewModelTyped[]? dashboardItems = null,
        CancellationToken cToken = default,
        string accessUserId = null)
    {
        try
        {
            // The converter attaches a new Application carrying only the request's flat graph configs: the dashboard
            // is linked to its stored application instead (as the updates do), which takes those configs when sent.
            var application = await _db.Applications.SingleAsync(a => a.Id == entity.ApplicationId, cToken);
            // When the request carries no Application, the stored flat graph configs are kept
            // unchanged.
            application.FlatGraphConfigs = entity.Application?.FlatGraphConfigs ?? application.FlatGraphConfigs;
            entity.Application = application;
            // The dashboard is saved before its items because SaveChangesAsync assigns entity.Id,
            // which item preparation and saving both need.
            await _db.Dashboards.AddAsync(entity, cToken);
            await _db.SaveChangesAsync(cToken);
            // Runs after the save so the application's modified info covers the new dashboard.
            // accessUserId may be null when the caller does not pass one.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(entity.ApplicationId, accessUserId, cToken);
            // A null or empty item array skips preparation and saving, and the new dashboard is
            // returned without items.
            if (dashboardItems is { Length: > 0 })
            {
                // Items are prepared against the stored application's ExternalId, which is
                // available because the application was attached above.
                var preparedSafeItems = await PrepareDashboardItemsSafeAsync(dashboardItems.ToList(), entity.Application.ExternalId,
                    entity.Id);
                if (preparedSafeItems.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<Dashboard>(preparedSafeItems.Exception);
                }

                // The prepared list holds mapped copies with processed flat data configs, and
                // these copies are the ones that get saved.
                dashboardItems = preparedSafeItems.Result.ToArray();

                var createItemsResult = await _dashboardItemRepositoryService.SaveNewDashboardItemRelatedAsync(
                    dashboardItems.ToList(), entity.Id, entity.ApplicationId, cToken);
                if (createItemsResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<Dashboard>(createItemsResult.Exception);
                }
            }

            return OperationResult.Success(entity);
        }
        catch (Exception exception)
        {
            // The dashboard's Application (loaded by the modified-info update) points back at it: cycles are skipped.
            var entityPayload = JsonSerializer.Serialize(entity, new JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles });
            _logger.LogError(exception, "An error occurred while create a new dashboard: {DashboardPayLoad}", entityPayload);
            return OperationResult.Error<Dashboard>(exception);
        }
    }

    /// <summary>
    /// The access check happens only after the stored dashboard is loaded, and it runs against that
    /// stored copy, not the request body.
    /// </summary>
    public async Task<IOperationResult<Dashboard>> UpdateAsync(
        int id,
        Dashboard entity,
        DashboardItemViewModelTyped[]? dashboardItems = null,
        bool hasAdminAccess = false,
        CancellationToken cToken = default)
    {
        try
        {
            // One transaction covers the dashboard row and its items, so a thrown error in either
            // rolls both back. An ambient scope, as the item services open theirs: they join it (EF refuses their scopes
            // inside a transaction begun on the context).
            using var updateDashboardTransaction = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled);

            try
            {
                // The converter leaves Id unset and attaches a new Application holding only the request's flat graph
                // configs: the dashboard of the route is updated (the copy the request has loaded takes its values),
                // linked to its stored application, which takes those configs when sent (as on create).
                entity.Id = id;
                var application = await _db.Applications.SingleAsync(a => a.Id == entity.ApplicationId, cToken);
                application.FlatGraphConfigs = entity.Application?.FlatGraphConfigs ?? application.FlatGraphConfigs;
                entity.Application = application;
                // Loads the stored dashboard with its Application and Directory, which are passed
                // to the Update access check.
                var stored = await _db.Dashboards.Include(d => d.Application).ThenInclude(a => a.Directory).SingleAsync(d => d.Id == id, cToken);
                // hasAdminAccess (the admin routes) skips the check; otherwise the user needs Update on the dashboard.
                if (!hasAdminAccess && !await _accessCheckerFacade.CheckAsync<Dashboard, int>(AllowOperationType.Update, stored, cToken: cToken))
                    return OperationResult.AccessDenied<Dashboard>(new Exception(_localizerShared["AccessDenied"].ToString()), entity);
                // CurrentValues.SetValues copies scalar properties only, so navigations such as
                // Application and Items on the stored entity stay as loaded.
                _db.Entry(stored).CurrentValues.SetValues(entity);
                await _db.SaveChangesAsync(cToken);

                // A null or empty item array leaves the existing items untouched; only the
                // dashboard row is updated.
                if (dashboardItems is { Length: > 0 })
                {
                    var preparedSafeItems = await PrepareDashboardItemsSafeAsync(dashboardItems.ToList(), entity.Application.ExternalId, entity.Id);
                    // Returning here skips Complete, so disposing the scope at method exit rolls
                    // back the dashboard row saved above.
                    if (preparedSafeItems.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error<Dashboard>(preparedSafeItems.Exception);
                    }

                    dashboardItems = preparedSafeItems.Result.ToArray();

                    // The items are saved as items of this dashboard (SaveNewDashboardItemRelatedAsync
                    // sets their DashboardId), so hasAdminAccess does not widen the save.
                    var updateResult = await _dashboardItemRepositoryService.SaveNewDashboardItemRelatedAsync(
                        dashboardItems.ToList(),
                        entity.Id,
                        entity.ApplicationId,
                        cToken);

                    if (updateResult.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error<Dashboard>(updateResult.Exception);
                    }
                }

                // Complete only marks the scope; the commit happens when the using declaration
                // disposes it as the method returns.
                updateDashboardTransaction.Complete();

                return OperationResult.Success(entity);
            }
            catch (Exception ex)
            {
                // Disposed without Complete, the scope rolls back, also when the request token
                // caused the failure.
                updateDashboardTransaction.Dispose();

                var entityPayload = JsonSerializer.Serialize(entity, new JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles });
                var itemsPayload = JsonSerializer.Serialize(dashboardItems);

                _logger.LogError(ex, "An error occurred while update the dashboard: {DashboardPayLoad}, {DashboardItemsPayLoad}", entityPayload,
                    itemsPayload);

                return OperationResult.Error<Dashboard>(ex);
            }
        }
        catch (Exception exception)
        {
            // Reached only for failures outside the inner try, such as creating the scope or
            // serializing in the inner catch.
            var entityPayload = JsonSerializer.Serialize(entity);

            _logger.LogError(exception, "An error occurred while update the dashboard: {DashboardPayLoad}", entityPayload);
            return OperationResult.Error<Dashboard>(exception);
        }
    }

    /// <summary>
    /// Deletes the items first, then the dashboard row. The first failing item deletion stops the
    /// loop, and the dashboard is then not removed.
    /// </summary>
    public async Task<OperationResult> DeleteDashboardAsync(Dashboard dashboard, CancellationToken cToken)
    {
        var itemsResult = await _dashboardItemRepository.GetAllWhereAsync(
            new DashboardItemRepositoryFilter { DashboardId = new PropertyFilter<int> { Equal = dashboard.Id } }, cToken);

        if (itemsResult.Status == StatusOperation.Exception)
        {
            return OperationResult.Error(itemsResult.Exception);
        }

        // A null item result (no error) goes straight to removing the dashboard.
        if (itemsResult.Result is not null)
        {
            var dashboardItemIds = itemsResult.Result.Select(item => item.Id).ToHashSet();

            // Only roots are passed to DeleteDashboardItemAsync: items without a parent, or whose
            // parent is not in this dashboard. Example: item 1 (no parent), item 2 (parent 1) and
            // item 3 (parent 9, elsewhere) pass items 1 and 3.
            var topLevelItems = itemsResult.Result
                .Where(item => !item.ParentItemId.HasValue || !dashboardItemIds.Contains(item.ParentItemId.Value))
                .ToList();

            foreach (var item in topLevelItems)
            {
                var result = await _dashboardItemRepositoryService.DeleteDashboardItemAsync(item.Id, cToken);
                if (result.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(result.Exception);
                }
            }
        }

        try
        {
            // Removal happens after the items, and any save failure is logged with the dashboard
            // payload and returned as an Error.
            _db.Remove(dashboard);

            await _db.SaveChangesAsync(cToken);
        }
        catch (Exception exception)
        {
            var entityPayload = JsonSerializer.Serialize(dashboard);
            _logger.LogError(exception, "An error occurred while delete dashboard: {DashboardPayLoad}", entityPayload);

            return OperationResult.Error(exception);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Returns 0 when no dashboard has this id.
    /// </summary>
    public async Task<int> GetOriginalId(int id)
    {
        var dashboard = await _db.Dashboards.FirstOrDefaultAsync(x => x.Id == id);

        return dashboard?.OriginalId ?? 0;
    }

    /// <summary>
    /// Synchronous counterpart of the lookup above, returning 0 for a missing dashboard.
    /// </summary>
    public int GetSortOrder(int id)
    {
        var dashboard = _db.Dashboards.FirstOrDefault(x => x.Id == id);

        return dashboard?.SortOrder ?? 0;
    }

    /// <summary>
    /// Keeps one visit row per user and dashboard, and its VisitCount drives the ordering in
    /// GetFavouriteDashboards. Example: a third visit raises 2 to 3; a first visit inserts a row
    /// with 1.
    /// </summary>
    public async Task DashboardVisitRecordAsync(int dashboardId, string userId)
    {
        var dashboardVisit = await _db.DashboardVisits.FirstOrDefaultAsync(f => f.UserId == userId && f.DashboardId == dashboardId);

        if (dashboardVisit is null)
        {
            _db.DashboardVisits.Add(new DashboardVisit
            {
                DashboardId = dashboardId,
                UserId = userId,
                VisitCount = 1
            });

            await _db.SaveChangesAsync();
        }
        else
        {
            dashboardVisit.VisitCount += 1;

            _db.Update(dashboardVisit);

            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Mutates dashboard.Items in memory only and saves nothing, so it suits dashboards that are
    /// about to be returned rather than stored.
    /// </summary>
    public void RemoveJsItemsIfDisable(Dashboard dashboard)
    {
        if (_isJsVisualizationDisabled)
        {
            RecursivelyRemoveItemsByType(dashboard.Items, REMOVE_JS_ITEMS);
        }
    }

    /// <summary>
    /// Removal happens before recursion, so the children of a removed item are never visited.
    /// </summary>
    private void RecursivelyRemoveItemsByType(List<DashboardItem> items, params GraphType[] itemTypesToDelete)
    {
        // A null child list marks a leaf, so the recursion stops without error.
        if (items is null) return;

        // RemoveAll matches on GraphType against every listed type, and it removes the entire
        // subtree of a matching item because that item is gone before the loop.
        items.RemoveAll(x => itemTypesToDelete.Contains(x.GraphType));

        foreach (var item in items)
        {
            RecursivelyRemoveItemsByType(item.ChildItems, itemTypesToDelete);
        }
    }

    /// <summary>
    /// Maps the old view model to the typed one, runs preparation, then creates the item through
    /// the repository service with admin access deciding cross-dashboard updates.
    /// </summary>
    public async Task<IOperationResult<DashboardItemViewModelTyped>> CreateDashboardItemInDashboardAsync(
        DashboardItemViewModelOld dashboardItemViewModel,
        int inputDashboardId,
        bool hasAdminAccess = false)
    {
        try
        {
            // Only this mapped copy is saved; dashboardItemViewModel itself is kept only for the
            // error log.
            var dashboardItem = _mapper.Map<DashboardItemViewModelTyped>(dashboardItemViewModel);

            // Preparation runs on an empty list here, so the passed item itself is not prepared.
            // The application of the dashboard: preparation loads it (a Guid.Empty finds none).
            var appId = await _db.Dashboards.Where(d => d.Id == inputDashboardId).Select(d => d.Application.ExternalId).FirstOrDefaultAsync();
            var preparedSafeItems = await PrepareDashboardItemsSafeAsync(new List<DashboardItemViewModelTyped>(), appId, inputDashboardId);
            if (preparedSafeItems.Status == StatusOperation.Exception)
            {
                return OperationResult.Error<DashboardItemViewModelTyped>(preparedSafeItems.Exception);
            }

            // A missing parent is passed as 0, and the item is created in inputDashboardId.
            var createDashboardItemsResult = await _dashboardItemRepositoryService.CreateOrUpdateDashboardItemAsync(
                inputDashboardId,
                dashboardItem,
                dashboardItem.ParentId ?? 0,
                allowUpdateItemsFromOtherDashboards: hasAdminAccess
            );

            // The repository result is passed through unchanged, with its own status and item.
            return createDashboardItemsResult;
        }
        catch (Exception exception)
        {
            var dashboardItemSerialized = JsonSerializer.Serialize(dashboardItemViewModel);

            _logger.LogError(
                exception,
                "An error occurred while create a new dashboard item in the dashboard{DashboardId}: {DashboardItemPayLoad}",
                inputDashboardId,
                dashboardItemSerialized);

            return OperationResult.Error<DashboardItemViewModelTyped>(exception);
        }
    }

    /// <summary>
    /// Turns any exception from preparation into an Error result, so callers check Status instead
    /// of catching.
    /// </summary>
    private async Task<IOperationResult<List<DashboardItemViewModelTyped>>> PrepareDashboardItemsSafeAsync(
        List<DashboardItemViewModelTyped> items,
        Guid appId,
        int dashboardId)
    {
        try
        {
            return OperationResult.Success(
                await PrepareDashboardItemsAsync(items, appId, dashboardId));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An error occurred while preapre dashboard items.");

            return OperationResult.Error<List<DashboardItemViewModelTyped>>(exception);
        }
    }

    /// <summary>
    /// Returns mapped copies of the items in processing order. The input items are changed too,
    /// because their FlatDataConfigs are reassigned.
    /// </summary>
    public async Task<List<DashboardItemViewModelTyped>> PrepareDashboardItemsAsync(
        List<DashboardItemViewModelTyped> items,
        Guid appId,
        int dashboardId,
        bool throwPrepareFormulasException = false)
    {
        // The application is loaded only to log its ExternalId in the trace scope, which is
        // disposed when the method returns.
        var app = await _appRepo.GetAppAsync(appId);
        using var logScope = _traceLogger.DeriveTraceEventsLogScope("Preparing dashboard items");

        logScope.Log($"App id: '{app.ExternalId}'");
        logScope.Log($"Dashboard id: '{dashboardId}'");

        var preparedItems = new List<DashboardItemViewModelTyped>();

        // Filter items are moved to the front. OrderByDescending on a bool puts true first and is
        // stable. Example: [chart, filter, table, filter] becomes [filter, filter, chart, table].
        // Reassigning `items` leaves the caller's list in its original order.
        if (items.Exists(x => x.GraphTypeId == (int)GraphType.filter))
        {
            items = items.OrderByDescending(x => x.GraphTypeId == (int)GraphType.filter).ToList();
        }

        foreach (var item in items)
        {
            // Only the first upload of an item is moved to image storage; further entries are not
            // touched here.
            var uploads = item.TypedDataConfigAdditional?.Uploads;
            if (uploads is { Count: > 0 })
            {
                _filesService.MoveFileToImageStorage(item.TypedDataConfigAdditional.Uploads[0]);
            }

            // The prepared flat data configs replace the item's own before it is mapped, so the
            // copy carries them.
            item.FlatDataConfigs = _dataConfigService.PrepareFlatDataConfigs<TypeProperties>(item.FlatDataConfigs);
            preparedItems.Add(_mapper.Map<DashboardItemViewModelTyped>(item));
        }

        return preparedItems;
    }

    /// <summary>
    /// The execution strategy may rerun the whole delegate on a transient failure, so everything
    /// inside, including the transaction, belongs to one attempt.
    /// </summary>
    public async Task<Dashboard> DuplicateDashboardAsync(Dashboard dashboardToCopy, string userId, string[] namesDashboards,
        CancellationToken cToken = default)
    {
        var strategy = _db.Database.CreateExecutionStrategy();

        return await strategy.ExecuteAsync(async () =>
        {
            // The clone action (DashboardsApiController.CopyDashboardAsync) already holds a transaction: it is joined.
            await using var transaction = _db.Database.CurrentTransaction is null ? await _db.Database.BeginTransactionAsync(cToken) : null;

            // The new name is generated from the names passed in by the caller, and the source
            // dashboard's name is not copied.
            var name = StaticFunctions.GenerateDashboardName(namesDashboards);

            // dashboardToCopy.Application must be loaded, since its ExternalId finds the target
            // application.
            var application = await _db.Applications.FirstAsync(w => w.ExternalId == dashboardToCopy.Application.ExternalId, cancellationToken: cToken);

            var dashboardToCreate = new Dashboard
            {
                Name = name,
                Description = dashboardToCopy.Description,
                OwnerId = userId,
                ApplicationId = application.Id,
                Icon = dashboardToCopy.Icon,
                Type = dashboardToCopy.Type
            };

            // Saved first so dashboardToCreate.Id exists for the items and navigation actions that
            // reference it.
            await _db.Dashboards.AddAsync(dashboardToCreate, cToken);

            await _db.SaveChangesAsync(cToken);

            var newDashboardItemFieldsWithOrigIds = new Dictionary<int, DashboardItemField>();
            var duplicatedStats = new DuplicateCollectionsStats(_logger);

            var duplicatedItems = await _dashboardItemRepository.GetAllWhereAsync(
                new DashboardItemRepositoryFilter { DashboardId = new PropertyFilter<int> { Equal = dashboardToCopy.Id } });

            if (duplicatedItems.Status == StatusOperation.Exception)
            {
                return dashboardToCreate;
            }

            // The items are copied as DuplicateApplicationDashboardsService copies them, each with copies of its fields,
            // dimensions and measures (a public expression of the application is shared, any other one copied with its field references).
            var sourceItems = await _db.DashboardItems.AsNoTracking().Where(i => i.DashboardId == dashboardToCopy.Id).ToListAsync(cToken);
            // Field copies are keyed by original field id; the dimension and measure copies below
            // are keyed by their original ids too.
            newDashboardItemFieldsWithOrigIds = await GetDashboardItemFieldDuplicatesWithOrigIdsAsync(sourceItems, cToken);
            var newDimensions = GetDashboardItemDimensionDuplicatesWithOrigId(newDashboardItemFieldsWithOrigIds);
            var publicExpressions = await GetPublicAppExpressionsAsync(application.Id, cToken);
            var newMeasures = GetDashboardItemMeasuresDuplicatesWithOriginalIds(newDashboardItemFieldsWithOrigIds, publicExpressions);
            // Lists one copy per private expression, keyed by original expression id. Public
            // expressions are shared, so they are skipped. Example: measures with ExpressionId 5
            // (public), 7 and 7 give one entry, for 7.
            var expressionCopies = newMeasures.Values.Where(m => m.ExpressionId is int id && !publicExpressions.ContainsKey(id) && m.Expression is not null)
                .DistinctBy(m => m.ExpressionId).ToDictionary(m => m.ExpressionId!.Value, m => m.Expression!);
            // Points each field copy at the copies of its dimension and measure. The indexers
            // expect every referenced original id to have been copied.
            foreach (var field in newDashboardItemFieldsWithOrigIds.Values)
            {
                field.DashboardItemDimension = field.DashboardItemDimensionId is int dimensionId ? newDimensions[dimensionId] : null;
                field.DashboardItemMeasure = field.DashboardItemMeasureId is int measureId ? newMeasures[measureId] : null;
            }

            // Each source item is copied into the new dashboard with only the field copies whose
            // original belonged to it, and stored under its original id.
            foreach (var item in sourceItems)
                duplicatedStats.DashboardItems[item.Id] = item.ToNewDashboardItem(dashboardToCreate, newDashboardItemFieldsWithOrigIds.Where(f => f.Value.DashboardItemId == item.Id).ToDictionary(),
                    new Dictionary<int, Expression>(), new Dictionary<int, (Expression, bool)>());
            // Rebuilds parent links between copies. A child whose parent is outside the source
            // dashboard gets no parent link.
            foreach (var child in sourceItems.Where(i => i.ParentItemId is int parentId && duplicatedStats.DashboardItems.ContainsKey(parentId)))
                duplicatedStats.DashboardItems[child.ParentItemId!.Value].ChildItems.Add(duplicatedStats.DashboardItems[child.Id]);
            // Copies the dataset field references of each private expression onto its copy,
            // keeping the same DataSetFieldId.
            await _db.ExpressionFieldReferences.AddRangeAsync((await _db.ExpressionFieldReferences.AsNoTracking().Where(r => expressionCopies.Keys.Contains(r.ExpressionId)).ToListAsync(cToken))
                .Select(r => new ExpressionFieldReference { Expression = expressionCopies[r.ExpressionId], DataSetFieldId = r.DataSetFieldId }), cToken);
            // The steps below read the copies' Id values, so everything tracked so far must be
            // saved first.
            await _db.SaveChangesAsync(cToken);

            await DuplicateDashboardItemDataSettingsAsync(duplicatedStats.DashboardItems, newDashboardItemFieldsWithOrigIds, cToken);

            await DuplicateDashboardItemNavigationActionsAsync(
                dashboardToCopy.Id,
                dashboardToCreate.Id,
                duplicatedStats.ImageViewSettings,
                duplicatedStats.ButtonViewSettings,
                cToken);

            await DuplicateDashboardItemBookmarkActionsAsync(duplicatedStats.ImageViewSettings, duplicatedStats.ButtonViewSettings, cToken);

            // Commits only a transaction this call began; a joined one is committed by its owner.
            if (transaction is not null)
                await transaction.CommitAsync(cToken);

            return dashboardToCreate;
        });
    }

    /// <summary>
    /// Copies the total-mode data settings of the source items onto their copies, with each field
    /// reference remapped to its copied field.
    /// </summary>
    private async Task DuplicateDashboardItemDataSettingsAsync(
        Dictionary<int, DashboardItem> originalToNewDashboardItemMapping,
        Dictionary<int, DashboardItemField> newDashboardItemFieldsWithOrigIds,
        CancellationToken cToken)
    {
        if (originalToNewDashboardItemMapping.IsNullOrEmpty())
        {
            return;
        }

        // Loads with the parent DashboardItemDataSettings because its DashboardItemId is the key
        // into the item mapping.
        var totalModeDataSettings = await _db.TotalModeDataSettings.AsNoTracking().Include(i => i.DashboardItemDataSettings)
            .Where(w => originalToNewDashboardItemMapping.Keys.Contains(w.DashboardItemDataSettings.DashboardItemId))
            .ToListAsync(cToken);

        if (totalModeDataSettings.Count == 0)
        {
            return;
        }

        var newDataSettings = new List<TotalModeDataSettings>();

        foreach (var totalModeDataSetting in totalModeDataSettings)
        {
            // A setting tied to a field that was not copied is dropped; a setting with no field is
            // copied with a null field.
            if (totalModeDataSetting.DashboardItemFieldId is not null && !newDashboardItemFieldsWithOrigIds.ContainsKey(
                    (int)totalModeDataSetting.DashboardItemFieldId))
            {
                continue;
            }

            // Each copy gets its own new DashboardItemDataSettings object pointing at the copied
            // item's saved Id.
            newDataSettings.Add(new TotalModeDataSettings
            {
                ModeType = totalModeDataSetting.ModeType,
                TotalMode = totalModeDataSetting.TotalMode,
                DashboardItemFieldId = totalModeDataSetting.DashboardItemFieldId is null
                    ? null
                    : newDashboardItemFieldsWithOrigIds[(int)totalModeDataSetting.DashboardItemFieldId].Id,
                DashboardItemDataSettings = new DashboardItemDataSettings
                {
                    DashboardItemId = originalToNewDashboardItemMapping[totalModeDataSetting.DashboardItemDataSettings.DashboardItemId].Id
                }
            });
        }

        await _db.TotalModeDataSettings.AddRangeAsync(newDataSettings, cToken);
        await _db.SaveChangesAsync(cToken);
    }

    private async Task DuplicateDashboardItemNavigationActionsAsync(
        int sourceDashboardId,
        int duplicatedDashboardId,
        Dictionary<int, DashboardItemImageViewSettings> newImageSettingsOrigIds,
        Dictionary<int, DashboardItemButtonViewSettings> newButtonViewSettingsOrigIds,
        CancellationToken cToken)
    {
        // Only the (non-bookmark) actions of Button and Image items whose view settings were
        // duplicated are copied, matched by original settings id in the two dictionaries.
        var dashboardItemNavigationActions = await _db.DashboardItemAction
            .Where(action =>
                action.DashboardItemActionType != DashboardItemActionType.Bookmark &&
                ((action.DashboardItemButtonViewSettingsId.HasValue &&
                  newButtonViewSettingsOrigIds.Keys.Contains(action.DashboardItemButtonViewSettingsId.Value)) ||
                 (action.DashboardItemImageViewSettingsId.HasValue &&
                  newImageSettingsOrigIds.Keys.Contains(action.DashboardItemImageViewSettingsId.Value))))
            .AsNoTracking()
            .ToListAsync(cToken);

        if (dashboardItemNavigationActions.Count == 0)
        {
            return;
        }

        // Each action is rebuilt by CreateDuplicatedNavigationAction from the source and new
        // dashboard ids and the two settings dictionaries.
        var newNavigationActions = dashboardItemNavigationActions
            .Select(action => CreateDuplicatedNavigationAction(
                action,
                sourceDashboardId,
                duplicatedDashboardId,
                newImageSettingsOrigIds,
                newButtonViewSettingsOrigIds))
            .ToList();

        // Saved in one call, inside the transaction opened or joined by DuplicateDashboardAsync.
        await _db.DashboardItemNavigationActions.AddRangeAsync(newNavigationActions, cToken);
        await _db.SaveChangesAsync(cToken);
    }

    private async Task DuplicateDashboardItemBookmarkActionsAsync(
        Dictionary<int, DashboardItemImageViewSettings> newImageSettingsOrigIds,
        Dictionary<int, DashboardItemButtonViewSettings> newButtonViewSettingsOrigIds,
        CancellationToken cToken)
    {
    }
}

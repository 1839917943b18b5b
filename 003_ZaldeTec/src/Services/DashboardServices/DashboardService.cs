/*
 * Manages dashboards and the filters applied to them. GetAppliedFiltersAsync starts from bookmark
 * or application filters and merges in the user's saved filters. It then drops deleted, empty and
 * unreadable filters. Visit records feed GetFavouriteDashboards, which ranks them and limits them
 * by access. CreateAsync and UpdateAsync check the icon size, the application and access, and
 * write an audit record on each outcome. Update also clears explorations, variable overrides,
 * saved filters, tabs and autosaved data linked to the dashboard. All methods share one database
 * context, so tracked changes from one call are saved by the next SaveChangesAsync.
 */
using System.Security.Claims;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Access;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Access;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.DashboardServices.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using DatabaseContext = ZaldeTec.DatabaseContext.ZaldeTecDatabaseContext;

namespace ZaldeTec.Services.DashboardServices;

/// <summary>
/// Only IsJsVisualizationDisabled is read from the settings, and it is read once in the
/// constructor; every other dependency is stored as given.
/// </summary>
public sealed class DashboardService
{
    private readonly DatabaseContext _db;
    private readonly IResourceService _resourceService;
    private readonly IUsersService _usersService;
    private readonly IAuditService _auditService;
    private readonly ILogger<DashboardService> _logger;
    private readonly IStringLocalizer<ZaldeTec.Models.Dashboard> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IMapper _mapper;
    private readonly IAutoSavedDashboardDataService _autoSavedDashboardDataService;
    private readonly UsersFiltersService _usersFiltersService;
    private readonly IResourceMediator _resourceMediator;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    /// <summary>
    /// Copied from AppSettings at construction, so later changes to the options value are not seen
    /// by this instance.
    /// </summary>
    private readonly bool _isJsVisualizationDisabled;
    private readonly IUsersActiveTabsService _usersActiveTabsService;
    private readonly IApplicationModifiedInfoService _appModifiedInfoService;

    public DashboardService(
        DatabaseContext db,
        IResourceService resourceService,
        IUsersService usersService,
        IAuditService auditService,
        ILogger<DashboardService> logger,
        IStringLocalizer<ZaldeTec.Models.Dashboard> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IMapper mapper,
        IAutoSavedDashboardDataService autoSavedDashboardDataService,
        UsersFiltersService usersFiltersService,
        IResourceMediator resourceMediator,
        IAccessCheckerFacade accessCheckerFacade,
        IUsersActiveTabsService usersActiveTabsService,
        IOptions<AppSettings> appSettings,
        IApplicationModifiedInfoService appModifiedInfoService)
    {
        _db = db;
        _resourceService = resourceService;
        _usersService = usersService;
        _auditService = auditService;
        _logger = logger;
        _localizer = localizer;
        _localizerShared = localizerShared;
        _mapper = mapper;
        _autoSavedDashboardDataService = autoSavedDashboardDataService;
        _usersFiltersService = usersFiltersService;
        _resourceMediator = resourceMediator;
        _accessCheckerFacade = accessCheckerFacade;
        _isJsVisualizationDisabled = appSettings.Value.IsJsVisualizationDisabled;
        _usersActiveTabsService = usersActiveTabsService;
        _appModifiedInfoService = appModifiedInfoService;
    }

    /// <summary>
    /// Saved filters are keyed by user and application, not by dashboard, so this overwrites the
    /// filters for every dashboard in the same application. If the user has no saved record yet,
    /// nothing is created.
    /// </summary>
    public async Task ReSaveAppliedUserFilters(string userId, Models.Dashboard dashboard,
        Models.FilterBookmark filterBookmark)
    {
        Models.AppliedUserFilter appliedUserFilter =
            await _db.AppliedUserFilters.FirstOrDefaultAsync(f =>
                f.UserId == userId && f.ApplicationId == dashboard.ApplicationId);
        if (appliedUserFilter is not null)
        {
            appliedUserFilter.AppliedFiltersTyped = filterBookmark.FiltersTyped;
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Base source: the bookmark's filters if given, else the application's filters if non-empty,
    /// else an empty list. The result is a list of groups, each a list of filter items. The
    /// returned lists and items are the source objects themselves, so the edits below also change
    /// the bookmark or application filters the caller passed in.
    /// </summary>
    public async Task<List<List<DataConfigItem>>> GetAppliedFiltersAsync(Models.Dashboard dashboard,
        ClaimsPrincipal user, Models.FilterBookmark filterBookmark = null)
    {
        List<List<DataConfigItem>> appliedFilters = null;
        string userId = await _usersService.GetUserIdByName(user.Identity.Name);
        if (filterBookmark is not null)
        {
            appliedFilters = filterBookmark.FiltersTyped;
        }
        else
        {
            if (dashboard.Application.AppliedFiltersTyped is not null &&
                dashboard.Application.AppliedFiltersTyped.Count > 0)
            {
                appliedFilters = dashboard.Application.AppliedFiltersTyped;
            }
        }

        if (appliedFilters is null)
        {
            appliedFilters = new List<List<DataConfigItem>>();
        }

        if (appliedFilters is not null)
        {
            // Items flagged as deleted keep their place but lose their values before merging.
            foreach (DataConfigItem df in appliedFilters.SelectMany(f => f))
            {
                if (df.Properties.IsDeleted.HasValue)
                {
                    if (df.Properties.IsDeleted.Value)
                    {
                        df.Properties.Values = new List<string>();
                    }
                }
            }
        }

        AppliedUserFilter appliedUserFilter = null;
        // With a bookmark, the user's saved filters are ignored and the bookmark is taken as it
        // is.
        if (filterBookmark is null)
        {
            appliedUserFilter = await _db.AppliedUserFilters.FirstOrDefaultAsync(f =>
                f.UserId == userId && f.ApplicationId == dashboard.ApplicationId);
        }

        if (appliedUserFilter is not null)
        {
            if (appliedUserFilter.AppliedFiltersTyped is not null &&
                appliedUserFilter.AppliedFiltersTyped.Count > 0)
            {
                // A flat snapshot taken before the loop, so groups added during the loop are not
                // matched again. An item matches a user filter on both Id and FilterType.
                var appliedFilterItems = appliedFilters.SelectMany(s => s).ToArray();
                foreach (var userFilter in appliedUserFilter.AppliedFiltersTyped.SelectMany(s => s))
                {
                    var dataConfigItem = appliedFilterItems.FirstOrDefault(f =>
                        f.Properties.Id == userFilter.Properties.Id &&
                        f.Properties.FilterType == userFilter.Properties.FilterType);
                    if (dataConfigItem is not null)
                    {
                        if (userFilter.Properties.IsDeleted.HasValue)
                        {
                            if (userFilter.Properties.IsDeleted.Value)
                            {
                                // Groups are found by their first item only. For a deleted user
                                // filter, the matching group is swapped for a group holding just
                                // the deleted filter. CleanFilters later drops it. Example: group
                                // [field 5] plus a deleted user filter for field 5 ends with field
                                // 5 gone.
                                var itemsToRemove = appliedFilters.FirstOrDefault(f => f[0].Properties.Id == userFilter.Properties.Id &&
                                                                                       f[0].Properties.FilterType == userFilter.Properties.FilterType);
                                if (itemsToRemove is not null)
                                {
                                    appliedFilters.Remove(itemsToRemove);
                                }
                                appliedFilters.Add(new List<DataConfigItem> {userFilter});
                                continue;
                            }
                        }

                        // The user's values win over the base values, and the item is undeleted.
                        // Its group is then rebuilt as a single-item group at the end of the list.
                        dataConfigItem.Properties.Values = userFilter.Properties.Values;
                        dataConfigItem.Properties.IsDeleted = false;
                        var itemsToUpdate= appliedFilters.FirstOrDefault(f => f[0].Properties.Id == userFilter.Properties.Id &&
                            f[0].Properties.FilterType == userFilter.Properties.FilterType);
                        if (itemsToUpdate is not null)
                        {
                            appliedFilters.Remove(itemsToUpdate);
                        }
                        appliedFilters.Add(new List<DataConfigItem> {dataConfigItem});
                    }
                    else
                    {
                        // A user filter with no base counterpart is added as its own group, unless
                        // it is flagged deleted.
                        if (userFilter.Properties.IsDeleted.HasValue)
                        {
                            if (userFilter.Properties.IsDeleted.Value)
                            {
                                continue;
                            }
                        }
                        appliedFilters.Add(new List<DataConfigItem> {userFilter});
                    }
                }
            }
        }

        #region
        
        // Removes deleted items and valueless text filters, plus any groups left empty.
        if (appliedFilters?.Any() == true)
        {
            appliedFilters = CleanFilters(appliedFilters);
        }
        // A lazy query; it is evaluated when the dataset-field query below runs and becomes its
        // Contains list.
        IEnumerable<int> fieldIds =
            from x in appliedFilters.SelectMany(x => x)
            select x.Properties.Id;

        List<DataSetField> fields =
            await _db.DataSetFields
                .Where(x => fieldIds.Contains(x.Id))
                .Include(x => x.DataSet)
                .AsNoTracking()
                .ToListAsync();
        IEnumerable<DataSet> datasets =
            from x in fields
            select x.DataSet;

        // Narrows the datasets behind the filtered fields to those the user may read.
        List<DataSet> accessableDataSets =
            await _resourceService.GetAccessibleResourcesAsync<DataSet>(user, ResourceType.DataSet,
                datasets,
                ZaldeTecOperations.Read);

        IEnumerable<int> accessableDataSetsIds =
            from s in accessableDataSets
            select s.Id;

        // Still lazy, so it is re-evaluated for each Contains call in the loop below.
        IEnumerable<int> accessablefieldsIds =
            from x in fields where accessableDataSetsIds.Contains(x.DataSetId)
            select x.Id;

        // Keeps only items on fields of readable datasets that are not deleted. Example: a group
        // holding only field 7, whose dataset the user cannot read, becomes empty and is removed
        // on the next line.
        for (int i = 0; i < appliedFilters.Count; i++)
        {
            appliedFilters[i] = appliedFilters[i]
                .Where(x => accessablefieldsIds.Contains(x.Properties.Id)).Where(x => x.Properties.IsDeleted != true)
                .ToList();
        }
        appliedFilters.RemoveAll(x => !x.Any());

        #endregion

        return appliedFilters;
    }

    #region
    
    /// <summary>
    /// Builds new outer and group lists but reuses the same item objects. Groups with no clean
    /// items are left out.
    /// </summary>
    private static List<List<DataConfigItem>> CleanFilters(List<List<DataConfigItem>> srcFilters)
    {
        var filters = new List<List<DataConfigItem>>();

        foreach (var row in srcFilters)
        {
            var items = row.Where(c => IsCleanConfigItem(c)).ToList();
            if (items.Any())
            {
                filters.Add(items);
            }
        }

        return filters;
    }

    /// <summary>
    /// A null IsDeleted counts as not deleted. Only text filters need values. Example: a text
    /// filter with null or empty Values is dropped, while a numeric one with no values is kept.
    /// </summary>
    private static bool IsCleanConfigItem(DataConfigItem item)
    {
        var isDeleted = item.Properties.IsDeleted ?? false;
        var isBadValues = item.Properties.FilterType == FilterType.text && item.Properties.Values.IsNullOrEmpty();
        return !(isDeleted || isBadValues);
    }
    
    #endregion

    /// <summary>
    /// Uses the user's visit records and keeps those whose dashboard and application the user may
    /// read. It returns the ten most visited, each with its allowed operations and a flag for
    /// whether the user marked it as a favourite.
    /// </summary>
    public async Task<IOperationResult<List<FavouriteDashboard>>> GetFavouriteDashboards(ClaimsPrincipal user)
    {
        string userId = await _usersService.GetUserIdByName(user.Identity.Name);
        IQueryable<Models.DashboardVisit> query = _db.DashboardVisits
            .Include(i => i.Dashboard)
            .ThenInclude(d => d.Application)
            .Where(fd => fd.UserId == userId);
        // Both access sets stay queryable, so the Contains checks below become part of the
        // database query.
        IQueryable<Models.Dashboard> accessibleDashboards = await _resourceService.GetAccessibleResources<Models.Dashboard>(user, ResourceType.Dashboard, query.Select(x=>x.Dashboard), ZaldeTecOperations.Read);
        IQueryable<Models.Application> accessibleApplications = await _resourceService.GetAccessibleResources<Models.Application>(user, ResourceType.Application, query.Select(x=>x.Dashboard.Application), ZaldeTecOperations.Read);
        query = query.Where(x => accessibleDashboards.Contains(x.Dashboard) && accessibleApplications.Contains(x.Dashboard.Application))
            .OrderByDescending(fd => fd.VisitCount)
            .Take(10);
        
        // The first run of the query loads the dashboards that key operationsDictionary. The
        // projection below runs the same query a second time.
        List<Models.Dashboard> dashboards = await query.Select(x=>x.Dashboard).ToListAsync();

        Dictionary<Models.Dashboard, string> operationsDictionary =
            await _resourceService.GetAccessOperationsResourcesAsync(user, ResourceType.Dashboard, dashboards);

        IQueryable<Models.FavouriteDashboard> userFavouriteDashboards =
            _db.FavouriteDashboards.Where(w => w.UserId == userId);

        var favouriteDashboards = await query.Select(x =>
            new FavouriteDashboard(
                x.Dashboard.Id, 
                x.Dashboard.Name, 
                x.Dashboard.Description, 
                x.Dashboard.Icon, 
                userFavouriteDashboards.Any(ufd => ufd.DashboardId == x.DashboardId),
                new ResourceModifierViewModel {Self = operationsDictionary[x.Dashboard]})).ToListAsync();
        return OperationResult.Success(favouriteDashboards);
    }

    /// <summary>
    /// Steps run in order: icon size, application existence, create access, sort order, JS
    /// stripping, save, notification, application modified info and audit. Each early failure
    /// writes a Failed audit record with id 0. Exceptions are logged and returned as an error
    /// result, not thrown.
    /// </summary>
    public async Task<IOperationResult<Models.Dashboard>> CreateAsync(Models.Dashboard entity,
        CancellationToken cancellationToken = default)
    {
        try
        {
            byte[]? icon = entity.Icon;
            // The limit is 100 * 1024 = 102400 bytes; a 102401-byte icon is rejected and a null
            // icon passes.
            if (icon != null && icon.Length > 100 * 1024)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0,
                    "Failed", "Icon file size exceeds error");
                return OperationResult.Error<Models.Dashboard>(
                    new(_localizer["IconFileSizeExceedsError", 100].ToString()));
            }


            Application? findApp = await _db.Applications.Include(a => a.Directory).Include(a => a.Dashboards)
                .FirstOrDefaultAsync(a => a.Id == entity.ApplicationId, cancellationToken);

            if (findApp == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0,
                    "Failed", "Application is not found");
                return OperationResult.NotFound<Models.Dashboard>(
                    new(_localizerShared["ApplicationIsNotFound"].ToString()), entity);
            }

            // The check runs against the incoming entity and its OwnerId, since nothing is stored
            // yet.
            if (!await _accessCheckerFacade.CheckAsync<Models.Dashboard, int>(AllowOperationType.Create, entity,
                    entity.OwnerId, cancellationToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0,
                    "Failed", "AccessDenied");
                return OperationResult.AccessDenied<Models.Dashboard>(
                    new(_localizerShared["AccessDenied"].ToString()), entity);
            }

            // The new dashboard goes last in its application. With existing orders 1, 2 and 5 it
            // gets 6; with no dashboards it gets 1.
            int sortOrder = 1;
            if (await _db.Dashboards.AnyAsync(d => d.ApplicationId == entity.ApplicationId, cancellationToken))
            {
                int maxSortOrder = await _db.Dashboards
                    .Where(d => d.ApplicationId == entity.ApplicationId)
                    .MaxAsync(m => m.SortOrder, cancellationToken);
                sortOrder = maxSortOrder + 1;
            }
            entity.SortOrder = sortOrder;
            RemoveJsItemsIfDisable(entity);

            // FlatGraphConfigs from the incoming application are copied onto the loaded
            // application. The next line replaces the incoming application reference, which would
            // otherwise lose them.
            if (entity.Application?.FlatGraphConfigs != null)
            {
                findApp.FlatGraphConfigs = entity.Application.FlatGraphConfigs;
            }

            // The loaded application is attached, so the dashboard refers to the tracked row.
            entity.Application = findApp;
            await _db.AddAsync(entity, cancellationToken);
            await _db.SaveChangesAsync(cancellationToken);
            await _resourceMediator.Notify(entity, ChangeType.Created);
            var result = OperationResult.Success(entity);
            
            bool currentUserIsApplicationOwner = await _appModifiedInfoService
                .TryUpdateApplicationModifiedInfoAsync(findApp.Id, entity.OwnerId, cancellationToken);

            // entity.Id holds the generated key here because SaveChangesAsync has already run.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, entity.Id,
                "Success", "Dashboard was created");
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while creating dashboard");
            return OperationResult.Error<Models.Dashboard>(ex);
        }
    }

    /// <summary>
    /// Loads the stored dashboard with its items and application, then checks the target
    /// application and update access. Each failure is audited. The result wraps the incoming
    /// entity, not the stored one.
    /// </summary>
    public async Task<IOperationResult<Models.Dashboard>> UpdateAsync(int id, Models.Dashboard entity,
        CancellationToken cancellationToken = default)
    {
        try
        {
            byte[]? icon = entity.Icon;
            if (icon != null && icon.Length > 100 * 1024)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", entity.Name, id,
                    "Failed", "Icon file size exceeds error");
                return OperationResult.Error<Models.Dashboard>(
                    new(_localizer["IconFileSizeExceedsError", 100].ToString()));
            }

            Models.Dashboard? existingDashboard = await _db.Dashboards
                .Include(d => d.Items).Include(d => d.Application)
                .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
            if (existingDashboard is null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", entity.Name, id,
                    "Failed", "Dashboard is not found");
                return OperationResult.NotFound<Models.Dashboard>(
                    new(_localizerShared["DashboardIsNotFound"].ToString()), entity);
            }

            Application findApp = await _db.Applications.Include(a =>
                    a.Directory)
                .Include(a => a.Dashboards)
                .FirstOrDefaultAsync(a => a.Id == entity.ApplicationId, cancellationToken);

            if (findApp is null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", entity.Name, id,
                    "Failed", "Application is not found");
                return OperationResult.NotFound<Models.Dashboard>(
                    new(_localizerShared["ApplicationIsNotFound"].ToString()), entity);
            }

            // Access is checked against the stored dashboard combined with the incoming OwnerId.
            if (!await _accessCheckerFacade.CheckAsync<Models.Dashboard, int>(AllowOperationType.Update,
                    existingDashboard, entity.OwnerId))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", existingDashboard.Name,
                    existingDashboard.Id, "Failed", "AccessDenied");
                return OperationResult.AccessDenied<Models.Dashboard>(
                    new(_localizerShared["AccessDenied"].ToString()), entity);
            }

            if (entity.Application?.FlatGraphConfigs != null)
            {
                existingDashboard.Application.FlatGraphConfigs = entity.Application.FlatGraphConfigs;
            }

            // Covers both old and new item ids. Example: incoming {1, 2, 3} and stored {2, 4} give
            // {1, 2, 3, 4}.
            List<int> allIds = entity.Items.Select(x => x.Id).Union(existingDashboard.Items.Select(y => y.Id)).ToList();
            // ExecuteDeleteAsync runs straight away in the database, separate from
            // SaveChangesAsync. These rows are deleted even if a later step throws.
            await _db.UserExplorations.Where(x => allIds.Contains(x.DashboardItemId))
                .ExecuteDeleteAsync(cancellationToken);

            // Must run before mapping, while existingDashboard.Items still holds the stored items
            // to compare against.
            await RemoveVariablesOverridesAsync(entity, existingDashboard, cancellationToken);

            // Copies the incoming values onto the tracked dashboard. The Id is reset afterward so
            // the stored key is kept whatever the mapping wrote. JS items are stripped after
            // mapping so incoming ones are removed too.
            _mapper.Map(entity, existingDashboard);
            RemoveJsItemsIfDisable(existingDashboard);
            existingDashboard.Id = id;

            _db.Update(existingDashboard);
            await _resourceMediator.Notify(existingDashboard, ChangeType.Updated);
            await _db.SaveChangesAsync(cancellationToken);
            OperationResult<Models.Dashboard> result = OperationResult.Success(entity);
            // These cleanups run only after the save succeeds. They reset the per-user state tied
            // to this dashboard: applied filters, saved tabs and autosaved data.
            var deleteAppliedUserFilterResult =
                await _usersFiltersService.DeleteAppliedApplicationUserFiltersByDashboardIdAsync(
                    existingDashboard.Id);

            var deleteSavedUserTabs = await _usersActiveTabsService.DeleteSavedUserTabsAsync(id);

            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", existingDashboard.Name,
                existingDashboard.Id, "Success", "Dashboard was edited");

            await _autoSavedDashboardDataService.DeleteAsync(id);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while updating dashboard");
            return OperationResult.Error<Models.Dashboard>(ex);
        }
    }

    /// <summary>
    /// Deletes the current user's overrides for variables whose control items were removed from the
    /// dashboard.
    /// </summary>
    private async Task RemoveVariablesOverridesAsync(Models.Dashboard entity, Models.Dashboard existingDashboard,
        CancellationToken cancellationToken)
    {
        // UnionBy followed by ExceptBy on the incoming ids leaves the stored items missing from
        // the update; then only variable controls are kept.
        var deletedVariableControls = entity.Items.UnionBy(existingDashboard.Items, item => item.Id)
            .ExceptBy(entity.Items.Select(item => item.Id), item => item.Id)
            .Where(item => item.GraphType == GraphType.variableControl);

        var deletedVariables = new List<int>();

        foreach (var item in deletedVariableControls)
        {
            int currentVariableId = item.DataConfigsAdditionalTyped.VariableControls.Id;

            bool variablesIdsAreChanged = false;
            // A variable counts as deleted only when no remaining incoming variable control uses
            // its id. Example: stored item 10 uses variable 3 and is removed. If new item 12 also
            // uses variable 3, its overrides stay; otherwise they are deleted.
            foreach (var entityItem in entity.Items.Where(x => x.GraphType == GraphType.variableControl))
            {
                if (entityItem.DataConfigsAdditionalTyped.VariableControls.Id == currentVariableId)
                {
                    variablesIdsAreChanged = true;
                    break;
                }
            }

            if (!variablesIdsAreChanged)
            {
                deletedVariables.Add(currentVariableId);
            }
        }

        string userId = await _usersService.GetCurrentUserIdAsync(cancellationToken);
        // Deletes only the current user's overrides. An empty list matches no rows.
        await _db.VariableOverrides.Where(x => x.OwnerId == userId && deletedVariables.Contains(x.VariableId))
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// For a personal directory, the user must own the application's directory and the given
    /// directory must be unlocked. For any other type, the user needs read access to the
    /// application and create access for dashboards.
    /// </summary>
    private async Task<bool> IsDashboardCreateAccessible(Models.Directory directory, Models.Application app,
        string userId)
    {
        bool result = directory.DirectoryType == DirectoryType.Personal
                      && app.Directory.OwnerId == userId
                      && !directory.Locked;
        if (directory.DirectoryType != DirectoryType.Personal)
        {
            result = await _resourceService.IsResourceAccessible(userId, ResourceType.Application, app.Id.ToString(),
                         ZaldeTecOperations.Read)
                     && await _resourceService.IsResourceCreationAccessible(userId, ResourceType.Dashboard);
        }

        return result;
    }

    /// <summary>
    /// Same personal-directory rule as for creation. Otherwise the user needs read and update on
    /// the application plus update on this dashboard.
    /// </summary>
    private async Task<bool> IsDashboardUpdateAccessible(Models.Directory directory, Models.Application app,
        Models.Dashboard dashboard, string userId)
    {
        bool result = directory.DirectoryType == DirectoryType.Personal
                      && app.Directory.OwnerId == userId
                      && !directory.Locked;
        if (directory.DirectoryType != DirectoryType.Personal)
        {
            result = await _resourceService.IsResourceAccessible(userId, ResourceType.Application, app.Id.ToString(),
                         ZaldeTecOperations.Read)
                     && await _resourceService.IsResourceAccessible(userId, ResourceType.Application, app.Id.ToString(),
                         ZaldeTecOperations.Update)
                     && await _resourceService.IsResourceAccessible(userId, ResourceType.Dashboard,
                         dashboard.Id.ToString(),
                         ZaldeTecOperations.Update);
        }

        return result;
    }

    /// <summary>
    /// Returns 0 when no dashboard has this id or its OriginalId is null.
    /// </summary>
    public async Task<int> GetOriginalId(int id)
    {
        Models.Dashboard originalDashboard = await _db.Dashboards.FirstOrDefaultAsync(x => x.Id == id);
        return originalDashboard?.OriginalId ?? 0;
    }

    /// <summary>
    /// Runs synchronously and returns 0 when the dashboard is not found.
    /// </summary>
    public int GetSortOrder(int id)
    {
        Models.Dashboard dashboard = _db.Dashboards.FirstOrDefault(x => x.Id == id);
        return dashboard?.SortOrder ?? 0;
    }

    /// <summary>
    /// A first visit creates a row with count 1; later visits add 1. These counts rank
    /// GetFavouriteDashboards.
    /// </summary>
    public async Task DashboardVisitRecordAsync(int dashboardId, string userId)
    {
        var dashboardVisit = await _db.DashboardVisits.FirstOrDefaultAsync(f =>
            f.UserId == userId && f.DashboardId == dashboardId);

        if (dashboardVisit is null)
        {
            _db.DashboardVisits.Add(new DashboardVisit
            {
                DashboardId = dashboardId,
                UserId = userId,
                VisitCount = 1,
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
    /// Edits the dashboard's item tree in place and only when the setting disables JS
    /// visualizations. It removes js and jsTable items at every depth.
    /// </summary>
    public void RemoveJsItemsIfDisable(Models.Dashboard dashboard)
    {
        if (_isJsVisualizationDisabled)
        {
            RecursivelyRemoveItemsByType(dashboard.Items, GraphType.js, GraphType.jsTable);
        }
    }

    /// <summary>
    /// A null list is a no-op. Items whose GraphType is null are kept. Recursion only visits the
    /// children of items that survive, so children of a removed item go with their parent.
    /// </summary>
    private void RecursivelyRemoveItemsByType(List<DashboardItem> items, params GraphType[] itemTypesToDelete)
    {
        if (items == null)
        {
            return;
        }

        items.RemoveAll(x => x.GraphType != null && itemTypesToDelete.Contains((GraphType)x.GraphType));
        foreach (var item in items)
        {
            RecursivelyRemoveItemsByType(item.ChildItems, itemTypesToDelete);
        }
    }
}

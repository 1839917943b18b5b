/*
 * Merges dashboard filters, lists a user's most visited dashboards, and creates and updates
 * dashboards through one shared EF Core context. Filters come from a bookmark, or else from the
 * application's filters combined with the user's saved ones. They are then cut down to fields
 * whose datasets the caller may read. Create and update share a sequence: an icon size check, a
 * lookup of the application, and a private access helper. Each rejection, and each success, writes
 * an audit record. Any exception is logged and returned as an error result instead of being
 * thrown.
 */
using System.Security.Claims;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace ZaldeTec.Services
{
    public class DashboardService
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IResourceService _resourceService;
        private readonly IUsersService _usersService;
        private readonly IAuditService _auditService;
        private readonly ILogger<DashboardService> _logger;
        private readonly IStringLocalizer<Dashboard> _localizer;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IMapper _mapper;
        private readonly IAutoSavedDashboardDataService _autoSavedDashboardDataService;

        public DashboardService(ZaldeTecDatabaseContext db, IResourceService resourceService, IUsersService usersService, IAuditService auditService, ILogger<DashboardService> logger, IStringLocalizer<Dashboard> localizer, IStringLocalizer<SharedResource> localizerShared, IMapper mapper, IAutoSavedDashboardDataService autoSavedDashboardDataService)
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
        }

        /// <summary>
        /// Overwrites the filters stored for this user and the dashboard's application with the
        /// bookmark's filters and saves. When the user has no stored row, nothing is written and no
        /// row is created.
        /// </summary>
        public async Task ReSaveAppliedUserFilters(string userId, Dashboard dashboard, FilterBookmark? filterBookmark)
        {
            var userFilters = await _db.AppliedUserFilters
                .FirstOrDefaultAsync(f => f.UserId == userId
                && f.ApplicationId == dashboard.ApplicationId);
            if (userFilters != null)
            {
                userFilters.AppliedFiltersTyped =
                    filterBookmark.FiltersTyped;
                await _db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Builds the filter groups to apply as a list of lists, where each inner list is one
        /// group. A given bookmark is used as is and replaces both the application filters and the
        /// user's saved filters. Without a bookmark, the application's filters form the base and
        /// the user's saved filters are merged onto it. Either way, the result is then trimmed by
        /// dataset read access and deleted flags, and empty groups are dropped.
        /// </summary>
        public async Task<List<List<DataConfigItem>>> GetAppliedFiltersAsync(
            Dashboard dashboard, ClaimsPrincipal user, FilterBookmark filterBookmark = null)
        {
            List<List<DataConfigItem>> appliedFilters = null;
            var userId = await _usersService
                .GetUserIdByName(user.Identity!.Name!);
            if (filterBookmark != null)
            {
                appliedFilters = filterBookmark.FiltersTyped;
            }
            else
            {
                if (dashboard.Application.AppliedFiltersTyped is {Count: > 0 })
                {
                    appliedFilters = dashboard.Application.AppliedFiltersTyped;
                }
            }
            if (appliedFilters == null)
            {
                appliedFilters = new List<List<DataConfigItem>>();
            }

            //Clearing values of deleted filters
            foreach (var filter in
                    appliedFilters.SelectMany(f => f))
            {
                // A filter marked deleted keeps its slot but loses its values. The final pass
                // drops it unless the user's saved entry below revives it by copying in its own
                // values and clearing the flag.
                if (filter.Properties.IsDeleted is true)
                {
                    filter.Properties.Values = new List<string>();
                }
            }

            AppliedUserFilter? userFilters = null;
            // The user's saved filters are read only when no bookmark is given, so a bookmark
            // always takes precedence over them.
            if (filterBookmark == null)
            {
                //applied filters for the user
                userFilters = await _db.AppliedUserFilters
                    .FirstOrDefaultAsync(f => f.UserId == userId
                    && f.ApplicationId == dashboard.ApplicationId);
            }
            // The merge matches filters on both Id and FilterType. Matching runs against an array
            // snapshot of the base items taken before the loop, so groups appended during the loop
            // are never matched by later user entries.
            if (userFilters is {AppliedFiltersTyped.Count: > 0})
            {
                var userFilterList = userFilters.AppliedFiltersTyped
                    .SelectMany(s => s);
                var appliedFiltersList = appliedFilters
                    .SelectMany(s => s)
                    .ToArray();
                foreach (var userFilter in userFilterList)
                {
                    var corrospondingFilter = appliedFiltersList
                        .FirstOrDefault(f =>
                                    f.Properties.Id == userFilter.Properties.Id
                                    && f.Properties.FilterType ==
                                    userFilter.Properties.FilterType);
                    if (corrospondingFilter != null)
                    {
                        // When the user deleted a filter, the base group whose first item matches
                        // is removed. A single-item group holding the deleted user entry is
                        // appended in its place, and the final pass discards it. The net result is
                        // that the group disappears. A group whose matching item is not first is
                        // not removed here.
                        if (userFilter.Properties.IsDeleted is true)
                        {
                            var corrospondingFilters = appliedFilters
                                .FirstOrDefault(f =>
                                    f[0].Properties.Id ==
                                    userFilter.Properties.Id
                                    && f[0].Properties.FilterType ==
                                    userFilter.Properties.FilterType);
                            if (corrospondingFilters != null)
                            {
                                appliedFilters.Remove(corrospondingFilters);
                            }
                            appliedFilters.Add(new List<DataConfigItem>
                            {
                                userFilter
                            });

                            continue;
                        }

                        // The user's values are copied onto the base item, which is marked not
                        // deleted. Its group, if matched at index 0, is replaced by a single-item
                        // group appended at the end. For example, base [[A,B],[C]] with a saved A
                        // becomes [[C],[A']], so B is lost and merged filters move to the end.
                        corrospondingFilter.Properties.Values = userFilter.Properties.Values;
                        corrospondingFilter.Properties.IsDeleted = false;
                        var corrospondingFilters2 = appliedFilters
                                .FirstOrDefault(f =>
                                    f[0].Properties.Id == 
                                    userFilter.Properties.Id
                                    && f[0].Properties.FilterType ==
                                    userFilter.Properties.FilterType);
                        if (corrospondingFilters2 != null)
                        {
                            appliedFilters.Remove(corrospondingFilters2);
                        }

                        appliedFilters.Add(new List<DataConfigItem>
                            {
                                corrospondingFilter
                            });
                    }
                    else
                    {
                        // A saved filter with no base counterpart is appended as its own group,
                        // unless it is deleted.
                        if (userFilter.Properties.IsDeleted is true)
                        {
                            continue;
                        }
                        appliedFilters.Add(new List<DataConfigItem>{
                            userFilter
                        });
                    }
                }
            }

            // Gathers every field Id still present, including deleted ones, so a single query
            // loads all fields with their datasets.
            IEnumerable<int> fieldIds = appliedFilters.SelectMany(x => x).Select(x => x.Properties.Id);
            var fields = await _db.DataSetFields.Where(x => fieldIds.Contains(x.Id)).Include(x => x.DataSet).AsNoTracking().ToListAsync();
            IEnumerable<DataSet> datasets = fields.Select(x => x.DataSet);
            
            // Read access is checked per dataset, not per field, so all fields of a readable
            // dataset pass.
            var accessibleDataSets = await _resourceService.GetAccessibleResourcesAsync<DataSet>(user, ResourceType.DataSet, datasets, ZaldeTecOperations.Read);
            IEnumerable<int> accesibleDataSetIds = accessibleDataSets.Select(x => x.Id);

            // Deferred query over the already loaded fields. It is evaluated again on each
            // Contains call in the loop below.
            IEnumerable<int> accessibleFieldIds = fields.Where(x => accesibleDataSetIds.Contains(x.DataSetId))
                .Select(x => x.Id);

            // Each group keeps only items on accessible fields that are not deleted. For example,
            // [A, B on an unreadable dataset] becomes [A], and [C deleted] becomes [], which is
            // then removed.
            for (int i = 0; i < appliedFilters.Count; i++)
            {
                appliedFilters[i] = appliedFilters[i]
                    .Where(x => accessibleFieldIds.Contains(x.Properties.Id))
                    .Where(x => x.Properties.IsDeleted != true).ToList();
            }

            appliedFilters.RemoveAll(x => !x.Any());

            return appliedFilters;
        }

        /// <summary>
        /// Despite its name, this returns the user's most visited dashboards in descending visit
        /// count, each flagged with whether the user marked it as a favourite. A dashboard is kept
        /// only if both it and its application are readable. The limit of ten is applied after that
        /// filtering, so up to ten accessible dashboards come back.
        /// </summary>
        public async Task<IOperationResult<List<FavouriteDashboard>>> GetFavouriteDashboards(ClaimsPrincipal user)
        {
            string userId = await _usersService.GetUserIdByName(user.Identity.Name);
            // Loaded once so each returned dashboard can be flagged with an in-memory lookup.
            ZaldeTec.Models.FavouriteDashboard[] userFavouriteDashboards = await _db.FavouriteDashboards.Where(w => w.UserId == userId).ToArrayAsync();
            var dashboards = await _db.DashboardVisits
                .Include(i => i.Dashboard)
                .ThenInclude(d => d.Application)
                .Where(fd => fd.UserId == userId)
                .OrderByDescending(fd => fd.VisitCount)
                .ToListAsync();
            var accessibleDashboards = await _resourceService.GetAccessibleResourcesAsync<Dashboard>(user, ResourceType.Dashboard, dashboards.Select(x => x.Dashboard), ZaldeTecOperations.Read);
            var accessibleApplications =
                await _resourceService.GetAccessibleResourcesAsync<ZaldeTec.Models.Application>(user, ResourceType.Application,
                    dashboards.Select(x => x.Dashboard.Application), ZaldeTecOperations.Read);
            dashboards = dashboards.Where(x => accessibleDashboards.Contains(x.Dashboard) && accessibleApplications.Contains(x.Dashboard.Application)).Take(10).ToList();
            // The operations map is keyed by Dashboard instance and computed only for the
            // dashboards kept after the limit. It fills the Self modifiers of each result.
            var operationsDictionary =
                await _resourceService.GetAccessOperationsResourcesAsync<Dashboard>(user, ResourceType.Dashboard,
                    dashboards.Select(x => x.Dashboard));
            return OperationResult.Success(dashboards.Select(x => new FavouriteDashboard(x.Dashboard.Id, x.Dashboard.Name, x.Dashboard.Description, x.Dashboard.Icon, userFavouriteDashboards.Any(ufd => ufd.DashboardId == x.DashboardId), new ResourceModifierViewModel
            {
                Self = operationsDictionary[x.Dashboard]
            })).ToList());
        }

        /// <summary>
        /// Rejects an oversized icon, requires the target application to exist, and checks access
        /// for the entity's OwnerId rather than the calling principal. It then assigns the next
        /// sort order and saves.
        /// </summary>
        public async Task<IOperationResult<Dashboard>> CreateAsync(Dashboard entity, CancellationToken cancellationToken = default)
        {
            try
            {
                // An icon longer than 102,400 (1024 × 100) is refused. The localized message
                // receives 100 as its argument.
                if (entity.Icon is {Length: > 1024  * 100 })
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed",  "Icon file size exceeds error");
                    return OperationResult.Error<Dashboard>(
                        new Exception((_localizer["IconFileSizeExceedsError", 100]).ToString()));
                }
                Application application = await _db.Applications.Include(a => a.Directory)
                                             .Include(a => a.Dashboards)
                                             .FirstOrDefaultAsync(a => a.Id == entity.ApplicationId);
                if (application == null)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed", "Application is not found");
                    return OperationResult.NotFound<Dashboard>(
                        new Exception((_localizerShared["ApplicationIsNotFound"]).ToString()),
                        entity);
                }

                // The directory passed is the application's own, so both checks inside the helper
                // read the same directory.
                if (!await IsDashboardCreateAccessible(application.Directory, application,
                        entity.OwnerId))
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed",  "Access denied");
                    return OperationResult.AccessDenied<Dashboard>(
                        new Exception((_localizerShared["AccessDenied"]).ToString()),
                        entity);
                }

                // The first dashboard of an application gets sort order 1. Otherwise it gets the
                // current maximum plus one, so existing orders 1, 3, 4 give 5. The AnyAsync guard
                // is needed because Max over an empty set of non-nullable values throws.
                int newSortOrder = 1;
                if (await _db.Dashboards.AnyAsync(d =>
                        d.ApplicationId == entity.ApplicationId))
                {
                    newSortOrder = await _db.Dashboards
                                       .Where(d => d.ApplicationId ==
                                                   entity.ApplicationId)
                                       .MaxAsync(m => m.SortOrder) +
                                   1;
                }

                entity.SortOrder = newSortOrder;
                // Graph configs sent on the entity's application are copied onto the loaded,
                // tracked application. The entity is then pointed at that application, so the
                // graph change is saved in the same SaveChanges as the new dashboard.
                if (entity.Application?.GraphConfigsTyped != null)
                {
                    application.GraphConfigsTyped =  entity.Application.GraphConfigsTyped;

                }
                entity.Application = application;
                await _db.AddAsync(entity, cancellationToken);
                await _db.SaveChangesAsync(cancellationToken);
                IOperationResult<Dashboard> result = OperationResult.Success(entity);
                // Audited after saving so the record carries the Id set on the entity by the save.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, entity.Id, "Success");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while creating dashboard");
                return OperationResult.Error<Dashboard>(ex);
            }
        }

        /// <summary>
        /// Loads the stored dashboard with its items and requires both it and the target
        /// application to exist. Access is checked against the stored dashboard's application
        /// rather than the loaded one, which is used only for the existence check. The incoming
        /// entity is mapped onto the tracked dashboard and saved. The returned success result wraps
        /// the incoming entity, not the tracked dashboard.
        /// </summary>
        public async Task<IOperationResult<Dashboard>> UpdateAsync(int id, Dashboard entity, CancellationToken cancellationToken = default)
        {
            try
            {
                if (entity.Icon is { Length: > 1024 * 100 })
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", entity.Name, id, "Failed", "Icon file size exceeds error");
                    return OperationResult.Error<Dashboard>(
                        new Exception((_localizer["IconFileSizeExceedsError", 100]).ToString()));
                }
                Dashboard dashboard = await _db.Dashboards.Include(d => d.Items)
                    .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
                if (dashboard == null)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", entity.Name, id, "Failed", "Dashboard is not found");
                    return OperationResult.NotFound<Dashboard>(
                        new Exception((_localizerShared["DashboardIsNotFound"]).ToString()),
                        entity);
                }
                Application application = await _db.Applications.Include(a => a.Directory)
                                              .Include(a => a.Dashboards)
                                              .FirstOrDefaultAsync(a => a.Id == entity.ApplicationId,
                                                  cancellationToken);
                if (application == null)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", entity.Name, id, "Failed", "Application is not found");
                    return OperationResult.NotFound<Dashboard>(
                        new Exception((_localizerShared["ApplicationIsNotFound"]).ToString()),
                        entity);
                }
                if (!await IsDashboardUpdateAccessible(
                        dashboard.Application.Directory, dashboard.Application, dashboard, entity.OwnerId))
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", dashboard.Name, dashboard.Id, "Failed",  "Access denied");
                    return OperationResult.AccessDenied<Dashboard>(
                        new Exception((_localizerShared["AccessDenied"]).ToString()),
                        entity);
                }
                if (entity.Application?.GraphConfigsTyped != null)
                {
                    dashboard.Application.GraphConfigsTyped = entity.Application.GraphConfigsTyped;
                }

                // Ids from both the incoming and the stored items, for example {1,2,5} ∪ {1,2,3} =
                // {1,2,5,3}. ExecuteDeleteAsync runs at once in the database, outside SaveChanges,
                // so these explorations are gone even if the later save fails.
                List<int> allIds = entity.Items.Select(x => x.Id).Union(dashboard.Items.Select(x => x.Id)).ToList();

                await _db.UserExplorations.Where(x => allIds.Contains(x.DashboardItemId)).ExecuteDeleteAsync();
                
                _mapper.Map(entity, dashboard);
                // Restores the route id in case the mapping overwrote the key with the incoming
                // entity's value.
                dashboard.Id = id;
                _db.Update(dashboard);
                await _db.SaveChangesAsync(cancellationToken);
                var result = OperationResult.Success(entity);
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dashboard", dashboard.Name, dashboard.Id, "Success");

                // Auto-saved data for the dashboard is cleared only after a successful save and
                // audit.
                await _autoSavedDashboardDataService.DeleteAsync(id);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while updating dashboard");
                return OperationResult.Error<Dashboard>(ex);
            }
        }

        /// <summary>
        /// In a personal directory, creation is allowed only for the directory's owner, and only
        /// while it is unlocked. In any other directory type, the user needs read access to the
        /// application plus the right to create dashboards. The owner and lock tests are not
        /// applied there.
        /// </summary>
        private async Task<bool> IsDashboardCreateAccessible(
            ZaldeTec.Models.Directory directory, Application app, string userId)
        {
            bool result = (directory.DirectoryType ==
             DirectoryType.Personal) && (app.Directory.OwnerId == userId) && !directory.Locked;
            if (directory.DirectoryType !=
                DirectoryType.Personal)
            {
                result = 
                await _resourceService.IsResourceAccessible(
                    userId, ResourceType.Application, app.Id.ToString(),
                    ZaldeTecOperations.Read) && await _resourceService.IsResourceCreationAccessible(
                    userId, ResourceType.Dashboard);
            }
            return result;
        }

        /// <summary>
        /// Same personal-directory rule as creation. Elsewhere, the user needs read and update
        /// access on the application and update access on this dashboard. All three checks must
        /// pass, and evaluation stops at the first one that fails.
        /// </summary>
        private async Task<bool> IsDashboardUpdateAccessible(
            ZaldeTec.Models.Directory directory, Application app, Dashboard dashboard, string userId)
        {
            bool result = (directory.DirectoryType ==
                DirectoryType.Personal) && (app.Directory.OwnerId == userId) && !directory.Locked;
            if (directory.DirectoryType != DirectoryType.Personal)
            {
                result = (await _resourceService.IsResourceAccessible(userId, ResourceType.Application, app.Id.ToString(),
                           ZaldeTecOperations.Read) && await _resourceService.IsResourceAccessible(
                           userId, ResourceType.Application, app.Id.ToString(),
                           ZaldeTecOperations.Update))
                           && 
                           await _resourceService.IsResourceAccessible(userId,
                               ResourceType.Dashboard, dashboard.Id.ToString(),
                               ZaldeTecOperations.Update);
            }
            return result;
        }


        /// <summary>
        /// Returns 0 when no dashboard has this id.
        /// </summary>
        public async Task<int> GetOriginalId(int id)
            => (await _db.Dashboards.FirstOrDefaultAsync(x => x.Id == id))?.OriginalId ?? 0;

        /// <summary>
        /// Synchronous lookup that returns 0 for an unknown id.
        /// </summary>
        public int GetSortOrder(int id)
            => _db.Dashboards.FirstOrDefault(x => x.Id == id)?.SortOrder ?? 0;
    }
}

/*
 * Moves applications into shared directories, either by re-parenting the application itself or by
 * merging it onto the earlier application it was copied from. MoveApplicationsAsync validates the
 * requested application and directory ids and opens a transaction. With one destination it moves
 * each application in place. With several, it duplicates each application per destination, moves
 * every copy, then deletes the source. MoveApplicationAsync chooses between the replace path and
 * the plain move path; the replace path copies content onto the older application and re-points
 * dependent records to it. Several helpers only mark tracked entities on the shared context, so
 * they rely on a later SaveChangesAsync and their order matters.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.SectionAccessTable;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices;

/// <summary>
/// All state lives in the injected collaborators. The database context is shared with every helper
/// below, so entities loaded in one step stay tracked for the next.
/// </summary>
public sealed class ApplicationPublisher : IApplicationPublisher
{
    /// <summary>
    /// Used both for tracked entity changes and for ExecuteDeleteAsync bulk deletes. Bulk deletes
    /// run in the database at once and bypass the change tracker.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly IAuditService _auditService;
    private readonly IMapper _mapper;
    private readonly ISectionAccessTablesService _sectionAccessTablesService;
    private readonly IApplicationRepository _appRepo;
    private readonly IRestrictionsService _restrictionsService;
    private readonly IModifyExpressionService _modifyExpressionService;
    private readonly IApplicationDuplicater _appDuplicater;
    private readonly IApplicationDeleter _appDeleter;
    private readonly IApplicationFilterService _applicationFilterService;
    private readonly IExpressionApplicationReferenceRepository _expressionApplicationReferenceRepository;
    private readonly IUserFilterService _userFilterService;
    private readonly IUserSessionManager _userSessionManager;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    public ApplicationPublisher(
        ZaldeTecDatabaseContext db, 
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager, 
        IAuditService auditService, 
        IMapper mapper, 
        ISectionAccessTablesService sectionAccessTablesService,
        IApplicationRepository appRepo,
        IRestrictionsService restrictionsService,
        IModifyExpressionService modifyExpressionService,
        IApplicationDuplicater appDuplicater,
        IApplicationDeleter appDeleter,
        IApplicationFilterService applicationFilterService,
        IExpressionApplicationReferenceRepository expressionApplicationReferenceRepository,
        IUserFilterService userFilterService,
        IUserSessionManager userSessionManager,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        _db = db;
        _transactionManager = transactionManager;
        _auditService = auditService;
        _mapper = mapper;
        _sectionAccessTablesService = sectionAccessTablesService;
        _appRepo = appRepo;
        _restrictionsService = restrictionsService;
        _modifyExpressionService = modifyExpressionService;
        _appDuplicater = appDuplicater;
        _appDeleter = appDeleter;
        _applicationFilterService = applicationFilterService;
        _expressionApplicationReferenceRepository = expressionApplicationReferenceRepository;
        _userFilterService = userFilterService;
        _userSessionManager = userSessionManager;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    /// Returns an error result for null lists, NotFound when any application external id or
    /// directory id is unknown, and AccessDenied when any destination is personal. All checks run
    /// before the transaction opens, so a rejected request writes nothing. Example: appIds {A, B}
    /// with destinations {5} moves A and B straight into 5. With destinations {5, 7} it makes four
    /// copies, moves two into 5 and two into 7, and deletes A and B.
    /// </summary>
    public async Task<IOperationResult<List<Application>>> MoveApplicationsAsync(
        string userId,
        List<Guid> appIds,
        List<int> destinationDirectoryIds,
        bool overrideApplication,
        bool needPublish,
        CancellationToken cToken = default)
    {
        if (appIds == null)
            return OperationResult.Error<List<Application>>(new ArgumentException($"{nameof(appIds)} is null", nameof(appIds)));

        if (destinationDirectoryIds == null)
            return OperationResult.Error<List<Application>>(new ArgumentException($"{nameof(destinationDirectoryIds)} is null", nameof(destinationDirectoryIds)));

        using (TraceEventsLoggerExtensions.DeriveTraceEventsLogScope(_traceEventsLogger, "Validate publication move targets"))
        {
            // Each check reports every offending id at once, joined with commas, rather than
            // stopping at the first.
            var nonExistentAppIds = await GetNonExistentAppIdsAsync(appIds.ToArray());
            if (nonExistentAppIds.Length > 0)
                return OperationResult.NotFound<List<Application>>(new ArgumentException($"This requested app ids were not found: {string.Join(", ", nonExistentAppIds)}", nameof(appIds)));

            var nonExistentDirectoryIds = await GetNonExistentDirectoryIdsAsync(destinationDirectoryIds.ToArray());
            if (nonExistentDirectoryIds.Length > 0)
                return OperationResult.NotFound<List<Application>>(
                    new ArgumentException($"This requested directory ids were not found: {string.Join(", ", nonExistentDirectoryIds)}", nameof(destinationDirectoryIds)));

            var personalDirectoryIds = await GetPersonalDirectoryIdsAsync(destinationDirectoryIds.ToArray());
            if (personalDirectoryIds.Length > 0)
                return OperationResult.AccessDenied<List<Application>>(
                    new ArgumentException($"This requested directory ids were personal: {string.Join(", ", personalDirectoryIds)}", nameof(destinationDirectoryIds)));
        }

        var publishedApps = new List<Application>();

        // Paired with CommitIfNotNullAsync below, so this method can run inside a transaction a
        // caller already holds.
        await using var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        // A single destination lets applications keep their ids. Several destinations need one
        // copy each, because an application row has one DirectoryId.
        if (destinationDirectoryIds.Count == 1)
        {
            // Callers pass external Guids, but MoveApplicationAsync takes the internal int Id, so
            // the entities are loaded first to translate between them.
            var apps = await _db.Applications
                .Include(a => a.Directory)
                .Where(a => appIds.Contains(a.ExternalId))
                .ToListAsync();

            foreach (var application in apps)
            {
                // Each call saves its own changes, so only the outer transaction groups the moves
                // together.
                var result = await MoveApplicationAsync(application.Id, destinationDirectoryIds[0], overrideApplication, needPublish);
                publishedApps.Add(result.Result);
            }
        }
        else
        {
            foreach (var appId in appIds)
            {
                foreach (var destId in destinationDirectoryIds)
                {
                    // The copy is made for the caller's user, and the copy's own Id is what gets
                    // moved. The source stays untouched until every destination has its copy.
                    var publishedApp = await _appDuplicater.DuplicateApplicationAsync(
                        new DuplicatingApplicationViewModel { Id = appId, UserId = userId}, userId, true, cToken);

                    var materializePublishedAppName = await MoveApplicationAsync(publishedApp.Result.Id, destId, overrideApplication, needPublish);
                    publishedApps.Add(materializePublishedAppName.Result);
                }

                // Runs only after the inner loop has produced a copy for every destination,
                // because each duplication reads the source application.
                await _appDeleter.DeleteApplicationAsync(appId, cToken);
            }
        }

        // Committing last makes the moves, copies and deletions above persist together.
        using (TraceEventsLoggerExtensions.DeriveTraceEventsLogScope(_traceEventsLogger, "Commit application publication"))
            await transaction.CommitIfNotNullAsync(cToken);

        return OperationResult.Success(publishedApps);
    }

    /// <summary>
    /// Returns the requested ids that match no ExternalId, in request order. A missing id requested
    /// twice appears twice, and an empty request yields an empty array.
    /// </summary>
    private async Task<Guid[]> GetNonExistentAppIdsAsync(Guid[] requestedAppIds)
    {
        var matchedAppIds = await _db.Applications
            .AsNoTracking()
            .Where(a => requestedAppIds.Contains(a.ExternalId))
            .Select(a => a.ExternalId)
            .ToListAsync();

        return requestedAppIds.Where(id => !matchedAppIds.Contains(id)).ToArray();
    }

    /// <summary>
    /// Same pattern as the application check, keyed by directory Id. Ids that exist are dropped,
    /// and missing ones are returned in request order.
    /// </summary>
    private async Task<int[]> GetNonExistentDirectoryIdsAsync(int[] destinationDirIds)
    {
        var directoryIds = await _db.Directories
            .AsNoTracking()
            .Where(d => destinationDirIds.Contains(d.Id))
            .Select(x => x.Id)
            .ToListAsync();

        return destinationDirIds.Where(x => !directoryIds.Contains(x)).ToArray();
    }

    /// <summary>
    /// Returns only ids that both exist and are Personal. Missing ids are reported by the previous
    /// check, which runs first.
    /// </summary>
    private Task<int[]> GetPersonalDirectoryIdsAsync(int[] destinationDirIds)
    {
        return _db.Directories
            .AsNoTracking()
            .Where(d => destinationDirIds.Contains(d.Id) && d.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Personal)
            .Select(x => x.Id)
            .ToArrayAsync();
    }

    /// <summary>
    /// Returns NotFound when the application is missing or the directory is not shared. The replace
    /// path runs only when overrideApplication is set, the application has an OriginalExternalId,
    /// and an application with that external id already sits in the target directory. Otherwise the
    /// application itself is renamed and moved. The replace path returns the older application, now
    /// holding the moved content, so its Id differs from applicationId.
    /// </summary>
    public async Task<IOperationResult<Application>> MoveApplicationAsync(int applicationId, int directoryId, bool overrideApplication, bool needPublish)
    {
        Application? application;
        Directory? directory;
        string[] appsNamesInDirectory;
        bool applicationExist;

        using (TraceEventsLoggerExtensions.DeriveTraceEventsLogScope(_traceEventsLogger, "Load application publication graph"))
        {
            // Directory is included so the loaded entity carries its current directory. The
            // destination directory is attached later.
            application = await _db.Applications.Include(a => a.Directory).FirstOrDefaultAsync(a => a.Id == applicationId);
            // Only shared directories qualify. A personal directory is treated
            // like a missing one.
            directory = await _db.Directories.FirstOrDefaultAsync(d => d.Id == directoryId && d.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Shared);
            if (application == null || directory == null)
                return OperationResult.NotFound(application);

            // Read before any change, so the new name can avoid the names already used in the
            // destination.
            appsNamesInDirectory = await _db.Applications.Where(a => a.DirectoryId == directory.Id).Select(a => a.Name).ToArrayAsync();
            // Loads dashboards with their items, plus the other child collections, so both paths
            // can read or reset them.
            application = await FetchRelatedEntitiesAsync(application, applicationId);

            // Short-circuits: the database query runs only when overriding is asked for and the
            // application records where it came from. A match outside the target directory does
            // not count.
            applicationExist = overrideApplication &&
                application.OriginalExternalId != null &&
                await _db.Applications.AnyAsync(a => a.ExternalId == application.OriginalExternalId && a.DirectoryId == directory.Id);
        }

        if (applicationExist)
        {
            using (TraceEventsLoggerExtensions.DeriveTraceEventsLogScope(_traceEventsLogger, "Replace published application"))
            {
                // Gets back the destination application, into which the moved application's
                // content has been merged.
                var unpublishedApp = await ReplaceApplicationAsync(application);
                unpublishedApp.Status = ZaldeTec.Database.Models.Enums.ApplicationStatusEnum.PublishingInDirectory;

                if (needPublish)
                    unpublishedApp.DatePublished = DateTime.UtcNow;

                // This save flushes the tracked edits left by ReplaceApplicationAsync, such as
                // calendar renames, autosave moves and model relations, together with the status
                // change.
                _db.Applications.Update(unpublishedApp);
                await _db.SaveChangesAsync();

                // Must run before DeleteApplicationByEntityAsync, while application.Id still names
                // an existing application. Only a failed replace (Exception) aborts; other statuses
                // carry on.
                var resultSectionAccessTable = await _sectionAccessTablesService.ReplaceAsync(application.Id, unpublishedApp.Id);
                if (resultSectionAccessTable.Status == StatusOperation.Exception)
                    throw new ReplaceSectionAccessTableException(resultSectionAccessTable.Exception.Message);

                // Removes the moved application, whose content now lives in the older one. The
                // following save persists that removal.
                await _appDeleter.DeleteApplicationByEntityAsync(application);
                await _db.SaveChangesAsync();

                // Sessions keyed by the surviving application's id are cleared, since its content
                // has just changed.
                await _userSessionManager.ClearSessionAsync(unpublishedApp.Id);

                // Set after the last save in this path, so the returned object carries the
                // destination directory.
                unpublishedApp.Directory = directory;

                if (needPublish)
                {
                    // The audit entry names the moved application but the external id of the
                    // surviving one.
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Publish, "application", application.Name, unpublishedApp.ExternalId, "Success", $"Published into: {directory.Name} (ID: {directory.Id}) old (ID: {application.OriginalExternalId}) replaced"); 
                }

                return OperationResult.Success(unpublishedApp);
            }
        }

        using (TraceEventsLoggerExtensions.DeriveTraceEventsLogScope(_traceEventsLogger, "Move application to shared directory"))
        {
            // The new name is derived from the current name and the names already in the
            // destination, so the move does not clash with them.
            application.Name = NamingHelper.GetNameToCopyPreview(application.Name, appsNamesInDirectory);
            application.Status = ZaldeTec.Database.Models.Enums.ApplicationStatusEnum.PublishingInDirectory;

            if (needPublish)
                application.DatePublished = DateTime.UtcNow;

            // Clears OriginalExternalId, which also means a later move of this application cannot
            // take the replace path.
            application = await UpdateApplicationAsync(application, directory.Id);
            application.Directory = directory;

            if (needPublish)
            {
                // Depends on overrideApplication alone. This path is also reached when overriding
                // was asked for but no earlier copy was found in the directory.
                var messageHistory = overrideApplication
                    ? $"Published into: {directory.Name} (ID: {directory.Id}) old (ID: {application.OriginalExternalId}) replaced"
                    : $"Published into: {directory.Name} (ID: {directory.Id})";

                await _auditService.AddEventAuditRecordAsync(LoggableAction.Publish, "application", application.Name, application.ExternalId, "Success", messageHistory); 
            }
        }
        return OperationResult.Success(application);
    }

    /// <summary>
    /// Re-parents the application and clears OriginalExternalId. Shared-type filter bookmarks are
    /// deleted in the database right away, while other bookmark types stay. Dashboard OriginalId is
    /// reset to 0 so dashboards no longer point at source dashboards. The single SaveChangesAsync
    /// writes these changes along with any other edits still tracked.
    /// </summary>
    private async Task<Application> UpdateApplicationAsync(Application application, int directoryId)
    {
        application.OriginalExternalId = null;
        application.DirectoryId = directoryId;
        _db.Update(application);

        // ExecuteDeleteAsync hits the database immediately, independent of the later save.
        await _db.FilterBookmarks
            .Where(w => w.ApplicationId == application.Id && w.Type == ZaldeTec.Database.Models.Enums.DirectoryType.Shared)
            .ExecuteDeleteAsync();

        application.Dashboards.ForEach(x => x.OriginalId = 0);

        await _db.SaveChangesAsync();

        return application;
    }
    /// <summary>
    /// Replaces five child collections on the given instance with repository loads filtered by
    /// applicationId. Only dashboards include their Items. The same instance is returned.
    /// </summary>
    private async Task<Application> FetchRelatedEntitiesAsync(Application application, int applicationId)
    {
        application.Dashboards = await _appRepo.GetApplicationDataAsync<Dashboard>(
            x => x.ApplicationId == applicationId, x => x.Items);

        application.ApplicationGroups = await _appRepo.GetApplicationDataAsync<ApplicationGroup>(
            x => x.ApplicationId == applicationId, null);

        application.FilterBookmarks = await _appRepo.GetApplicationDataAsync<FilterBookmark>(
            x => x.ApplicationId == applicationId, null);

        application.ApplicationDataSets = await _appRepo.GetApplicationDataAsync<ApplicationDataSet>(
            x => x.ApplicationId == applicationId, null);

        application.ApplicationDataSources = await _appRepo.GetApplicationDataAsync<ApplicationDataSource>(
            x => x.ApplicationId == applicationId, null);

        return application;
    }

    /// <summary>
    /// Merges publishedApplication into the application whose ExternalId equals its
    /// OriginalExternalId, and returns that destination. The order is fixed: clear the
    /// destination's old child data, and carry calendars and autosaves across while both dashboard
    /// sets are known. Then drop unmatched destination dashboards, copy the content, and save.
    /// Finally, re-point restrictions, filters, expression references and model relations. Throws
    /// ApplicationNotFoundException when the destination does not exist.
    /// </summary>
    private async Task<Application> ReplaceApplicationAsync(Application publishedApplication)
    {
        var destApp = await _appRepo.GetApplicationElementAsync<Application>(
            x => x.ExternalId == publishedApplication.OriginalExternalId,
            i => i.Dashboards);

        if (destApp == null)
            throw new ApplicationNotFoundException();

        await DeleteOldEntitiesAsync(destApp.Id);

        await ReplaceCalendarAsync(publishedApplication.Id, destApp.Id);

        await ReplaceAutoSavesAsync(publishedApplication, destApp);

        var appName = destApp.Name;

        // A destination dashboard survives only if some published dashboard names it as
        // OriginalId. Example: destination has dashboards 10 and 11, and the published dashboards
        // have OriginalId 10 and 0, so 11 is removed and 10 kept. A null collection yields an
        // empty removal list.
        var dashboardsForRemove = destApp.Dashboards?
            .Where(d => !publishedApplication.Dashboards.Any(n => n.OriginalId == d.Id))
            .ToList() ?? new List<Dashboard>();

        _db.Dashboards.RemoveRange(dashboardsForRemove);

        // The destination's name is captured before this call and restored after it, so the
        // destination keeps its own name whatever the copy does.
        destApp.GetApplicationForReplace(publishedApplication, _db);

        destApp.Name = appName;
        await _db.SaveChangesAsync();

        // After saving, OriginalId links on the destination's dashboards are cleared. The
        // published entity's dashboard and dataset collections are dropped from the in-memory
        // object, which the caller deletes next.
        destApp.Dashboards.ForEach(x => x.OriginalId = 0);
        publishedApplication.Dashboards = null;
        publishedApplication.ApplicationDataSets = null;

        // The destination's previous restrictions were already bulk-deleted, so only the published
        // application's restrictions remain, re-pointed here to the destination id.
        var destinationApplicationRestrictions = await _restrictionsService.GetRestrictionsByAppIdAsync(publishedApplication.Id);
        destinationApplicationRestrictions.ForEach(x => x.ApplicationId = destApp.Id);
        await _restrictionsService.UpdateRangeAsync(destinationApplicationRestrictions);

        // Filters and expression references follow the same re-pointing, from the published id to
        // the destination id.
        await UpdateApplicationIdAsync(publishedApplication.Id, destApp.Id);

        // UpdateRange only marks these relations. The caller's next SaveChangesAsync writes them.
        var destinationApplicationModelRelations = await _appRepo.GetApplicationDataAsync<ModelRelationshipBase>(
            x => x.ApplicationId == publishedApplication.Id, null);
        destinationApplicationModelRelations.ForEach(x => x.ApplicationId = destApp.Id);
        _db.UpdateRange(destinationApplicationModelRelations);

        return destApp;
    }

    /// <summary>
    /// Moves application filters, expression references and user filters from one application id to
    /// another, one record per update call. Each record is copied with a with-expression that
    /// changes only ApplicationId. When nothing matches, no update is made.
    /// </summary>
    private async Task UpdateApplicationIdAsync(int fromApplicationId, int toApplicationId, CancellationToken cToken = default)
    {
        var applicationFilters = await _applicationFilterService.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
        {
            ApplicationId = new() { Equal = fromApplicationId }
        }, cToken);

        foreach (var appFilter in applicationFilters)
        {
            await _applicationFilterService.UpdateApplicationFiltersAsync(appFilter.Id, appFilter with
            {
                ApplicationId = toApplicationId
            }, cToken);
        }

        var expressionApplicationReferences = await _expressionApplicationReferenceRepository.GetAllWhereAsync(new ExpressionApplicationReferenceRepositoryFilter
        {
            ApplicationId = new() { Equal = fromApplicationId }
        }, cToken);

        foreach (var expr in expressionApplicationReferences)
        {
            await _expressionApplicationReferenceRepository.UpdateAsync(expr.Id, expr with { ApplicationId = toApplicationId }, cToken);
        }

        var userFilters = await _userFilterService.GetAllWhereAsync(new UserFiltersRepositoryFilter
        {
            ApplicationId = new() { Equal = fromApplicationId}
        }, cToken);

        foreach (var userFilter in userFilters)
        {
            await _userFilterService.UpdateUserFilter(userFilter.Id, userFilter with { ApplicationId = toApplicationId }, cToken);
        }
    }

    /// <summary>
    /// Clears the destination's child data before it receives the published content. Eight tables
    /// are bulk-deleted directly in the database. Then user filters, application filters and public
    /// expressions are removed one by one through their services. A failed expression delete
    /// rethrows its exception and stops the replace.
    /// </summary>
    private async Task DeleteOldEntitiesAsync(int appId, CancellationToken cToken = default)
    {
        await _db.ApplicationGroups
            .Where(x => x.ApplicationId == appId)
            .ExecuteDeleteAsync();

        await _db.FilterBookmarks
            .Where(x => x.ApplicationId == appId)
            .ExecuteDeleteAsync();

        await _db.ApplicationDataSets
            .Where(x => x.ApplicationId == appId)
            .ExecuteDeleteAsync();

        await _db.ApplicationDataSources
            .Where(x => x.ApplicationId == appId)
            .ExecuteDeleteAsync();

        await _db.ModelRelationshipsRaw
            .Where(x => x.ApplicationId == appId)
            .ExecuteDeleteAsync();

        await _db.ModelRelationshipsShadow
            .Where(x => x.ApplicationId == appId)
            .ExecuteDeleteAsync();

        await _db.ModelRelationshipsShadowPreview
            .Where(x => x.ApplicationId == appId)
            .ExecuteDeleteAsync();

        await _db.Restrictions
            .Where(x => x.ApplicationId == appId)
            .ExecuteDeleteAsync();

        // Filters are deleted by FilterId, the filter itself, not by the Id of the link record.
        var userFilters = await _userFilterService.GetAllWhereAsync(new UserFiltersRepositoryFilter
        {
            ApplicationId = new() { Equal = appId }
        }, cToken);

        foreach (var userFilter in userFilters)
        {
            await _userFilterService.DeleteUserFiltersAsync(userFilter.FilterId, cToken);
        }

        var appFilters = await _applicationFilterService.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
        {
            ApplicationId = new() { Equal = appId }
        }, cToken);

        foreach (var appFilter in appFilters)
        {
            await _applicationFilterService.DeleteApplicationFiltersAsync(appFilter.FilterId, cToken);
        }

        var expressions = await _expressionApplicationReferenceRepository.GetAllWhereAsync(new ExpressionApplicationReferenceRepositoryFilter
        {
            ApplicationId = new() { Equal = appId }
        }, cToken);

        foreach (var expr in expressions)
        {
            // Each reference leads to its expression, which is deleted through the expression
            // service.
            var deleteOperation = await _modifyExpressionService.DeletePublicExpressionAsync(expr.ExpressionId, cToken);

            if (deleteOperation.Status == StatusOperation.Exception)
                throw deleteOperation.Exception;
        }
    }

    private async Task ReplaceDashboardsInSharedResources(Application app)
    {
        var dashboardIds = app.Dashboards
            .Where(x => x.OriginalId != 0)
            .ToDictionary(x => x.OriginalId, d => d.Id);

        var items = await _db.SharedResources
            .Where(x => x.DashboardId != null && dashboardIds.Keys.Contains(x.DashboardId.Value))
            .ToListAsync();

        foreach (var item in items)
        {
            item.DashboardId = dashboardIds[item.DashboardId!.Value];
        }

        _db.SharedResources.UpdateRange(items);
    }

    /// <summary>
    /// Moves autosaved data from published dashboards onto the destination dashboards they were
    /// copied from, replacing the destination's own. Only pairs whose OriginalId names an existing
    /// destination dashboard count. Example: published dashboard 42 with OriginalId 10, where the
    /// destination has 10. Autosaves on 10 are removed and those on 42 get DashboardId 10. Changes
    /// are only tracked, so ReplaceApplicationAsync's save writes them.
    /// </summary>
    private async Task ReplaceAutoSavesAsync(Application publishedApplication, Application destinationApplication)
    {
        // Keyed by published dashboard Id and mapped to the destination dashboard Id it replaces.
        var dashboardIdsForReplacement = publishedApplication.Dashboards
            .Where(publishedDashboard =>
                publishedDashboard.OriginalId != 0 &&
                destinationApplication.Dashboards.Any(destinationDashboard => destinationDashboard.Id == publishedDashboard.OriginalId))
            .ToDictionary(publishedDashboard => publishedDashboard.Id, publishedDashboard => publishedDashboard.OriginalId);

        // With no pairs there is nothing to load or change.
        if (dashboardIdsForReplacement.Count == 0)
        {
            return;
        }

        var publishedDashboardIds = dashboardIdsForReplacement.Keys.ToArray();
        var destinationDashboardIds = dashboardIdsForReplacement.Values.ToArray();

        var autoSaves = await _db.AutoSavedDashboardData
            .Where(autoSave =>
                publishedDashboardIds.Contains(autoSave.DashboardId) ||
                destinationDashboardIds.Contains(autoSave.DashboardId))
            .ToListAsync();

        // The removed rows belong to destination dashboards, while the loop below touches only
        // rows keyed by published ids, so no removed row is re-pointed.
        _db.AutoSavedDashboardData.RemoveRange(autoSaves
            .Where(autoSave => destinationDashboardIds.Contains(autoSave.DashboardId)));

        foreach (var autoSave in autoSaves
            .Where(autoSave => dashboardIdsForReplacement.ContainsKey(autoSave.DashboardId)))
        {
            autoSave.DashboardId = dashboardIdsForReplacement[autoSave.DashboardId];
        }
    }

    /// <summary>
    /// Deletes the destination's calendar datasets by name pattern, then renames the published
    /// application's calendar datasets to the destination id. Example: oldId 7 and destId 3.
    /// Datasets containing '3_calendar_' are deleted, then '7_calendar_x' becomes '3_calendar_x'.
    /// </summary>
    private async Task ReplaceCalendarAsync(int oldId, int destId)
    {
        await _db.DataSets
            .Where(
                x => x.Name.Contains($"{destId}_calendar_") 
                && x.Type == EtlTableType.Calendar)
            .ExecuteDeleteAsync();

        var calendars = await _appRepo.GetApplicationDataAsync<DataSet>(
                x => x.Name.Contains($"{oldId}_calendar_")
                && x.Type == EtlTableType.Calendar, null);

        foreach (var calendar in calendars)
        {
            // Only the leading run of digits is replaced. A name without leading digits stays
            // unchanged.
            calendar.Name = System.Text.RegularExpressions.Regex.Replace(calendar.Name, @"^\d+", $"{destId}");
        }

        // Only marked for update. The next SaveChangesAsync in ReplaceApplicationAsync writes the
        // renames.
        _db.UpdateRange(calendars);
    }
}

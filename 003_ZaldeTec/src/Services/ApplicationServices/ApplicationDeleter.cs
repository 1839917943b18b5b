/*
 * Deletes applications and the data tied to them, either one at a time (by external id or by a
 * loaded entity) or in bulk (by external ids or by directory ids). Each public path loads the rows
 * and hands them to a shared sequence. That sequence checks for section access tables, builds a
 * publisher with cleanup subscribers, and opens a transaction if none exists. It then publishes
 * Started, deletes calendar data sets, filters, expressions and dashboard items, marks the
 * application rows removed, and publishes Fixed. Finally it saves, audits, commits, and publishes
 * Completed after the transaction block. Failures come back as operation results rather than
 * exceptions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Mediators.Subscribers.UserSessions;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.RepositoryService;

namespace ZaldeTec.Services.ApplicationServices;

/// <summary>
/// Every step runs through the shared _db context, so the removals, saves and subscriber work in
/// one call share the same change tracker and transaction.
/// </summary>
public sealed class ApplicationDeleter : IApplicationDeleter
{
    /// <summary>
    /// Also handed to ShadowTablesCleanerSubscriber, so that subscriber works on the same context
    /// and transaction as the deletion itself.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;

    private readonly IAuditService _auditService;
    private readonly IDataSetsService _dataSetsService;
    private readonly IUserSessionManager _userSessionManager;
    private readonly IApplicationFilterService _applicationFilterService;
    private readonly IUserFilterService _userFilterService;
    private readonly IModifyExpressionService _modifyExpressionService;
    private readonly DashboardItemRepositoryService _dashboardItemRepositoryService;
    private readonly Interfaces.ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly IPublisherFactory _publisherFactory;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly ISectionAccessTablesCleanable _sectionAccessTablesCleaner;

    /// <summary>
    /// The log category is ApplicationService, not this class. The same logger is passed on to
    /// ShadowTablesCleanerSubscriber.
    /// </summary>
    private readonly ILogger<ApplicationService> _logger;

    public ApplicationDeleter(
        ZaldeTecDatabaseContext db,
        IAuditService auditService,
        IDataSetsService dataSetsService,
        IApplicationFilterService applicationFilterService,
        IUserFilterService userFilterService,
        DashboardItemRepositoryService dashboardItemRepositoryService,
        IModifyExpressionService modifyExpressionService,
        Interfaces.ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
        IPublisherFactory publisherFactory,
        IDataHandlersService dataHandlersService,
        ISectionAccessTablesCleanable sectionAccessTablesCleaner,
        ILogger<ApplicationService> logger,
        IUserSessionManager userSessionManager)
    {
        _db = db;
        _auditService = auditService;
        _dataSetsService = dataSetsService;
        _applicationFilterService = applicationFilterService;
        _userFilterService = userFilterService;
        _dashboardItemRepositoryService = dashboardItemRepositoryService;
        _modifyExpressionService = modifyExpressionService;
        _transactionManager = transactionManager;
        _logger = logger;
        _userSessionManager = userSessionManager;
        _publisherFactory = publisherFactory;
        _dataHandlersService = dataHandlersService;
        _sectionAccessTablesCleaner = sectionAccessTablesCleaner;
    }

    public async Task<IOperationResult> DeleteApplicationAsync(Guid applicationId, CancellationToken cToken = default)
    {
        try
        {
            // Looks the application up by its Guid ExternalId, not its int Id.
            // SingleOrDefaultAsync throws if more than one row matches, and the catch below turns
            // that into an Error result.
            var application = await _db.Applications
                .Include(a => a.Directory)
                .SingleOrDefaultAsync(a => a.ExternalId == applicationId);
            if (application == null)
            {
                return OperationResult.NotFound();
            }

            // DeleteApplicationByEntityAsync has its own try/catch, so the catch here mostly
            // covers the lookup query.
            var operationResult = await DeleteApplicationByEntityAsync(application, cToken);

            return operationResult;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occured while deleting an application");
            return OperationResult.Error(e);
        }
    }

    public async Task<IOperationResult> BulkDeleteApplicationsAsync(IList<Guid> applicationIds,
        CancellationToken cToken = default)
    {
        try
        {
            // An empty list succeeds without touching the database. A null list throws here and
            // ends as an Error result.
            if (!applicationIds.Any())
            {
                return OperationResult.Success();
            }

            var applications = await _db.Applications
                .Where(a => applicationIds.Contains(a.ExternalId))
                .ToListAsync(cToken);

            // Duplicates in the input are ignored, but any missing id fails the whole call before
            // anything is deleted. For example, [A, A, B] with both found gives 2 against 2 and
            // goes ahead. [A, C] with C missing gives 2 against 1 and returns NotFound.
            if (applicationIds.Distinct().Count() > applications.Count)
            {
                return OperationResult.NotFound();
            }

            var result = await BulkDeleteApplicationsByEntitiesAsync(applications, cToken);

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occured while bulk deleting applications");
            return OperationResult.Error(e);
        }
    }

    public async Task<IOperationResult> BulkDeleteApplicationsAsync(IReadOnlyList<int> directoryIds,
        CancellationToken cToken = default)
    {
        try
        {
            if (!directoryIds.Any())
            {
                return OperationResult.Success();
            }

            // Unlike the Guid overload, there is no NotFound check here. Directories with no
            // applications give an empty list, which the bulk helper treats as success.
            var applications = await _db.Applications
                .Where(a => directoryIds.Contains(a.DirectoryId))
                .ToListAsync(cToken);

            var result = await BulkDeleteApplicationsByEntitiesAsync(applications, cToken);

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occured while bulk deleting applications");
            return OperationResult.Error(e);
        }
    }

    public async Task<IOperationResult> DeleteApplicationByEntityAsync(Database.Entities.Application application,
        CancellationToken cToken = default)
    {
        try
        {
            // This is checked before the transaction opens, and it decides whether the
            // section-access subscriber is added to the publisher.
            var shouldCleanSectionAccessTables = await CheckApplicationHasSectionAccessTableAsync(application.Id, cToken);
            var publisher = CreateDeleteEventsPublisher(shouldCleanSectionAccessTables);
            await using (var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken))
            {
                // Started goes out inside the transaction, before anything is deleted.
                await publisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.Application, application.Id,
                    EventStage.Started), cToken);

                // Calendar data sets go first, and any failure stops the rest of the deletion.
                var deleteCalendarsResult = await DeleteCalendarsAsync(application.Id, cToken);
                if (deleteCalendarsResult.Status != StatusOperation.Success)
                {
                    return deleteCalendarsResult;
                }

                // Runs after the calendar step. The first non-success result returns early, and
                // the using block is left without the commit call.
                var deleteRelatedDbEntitiesResult = await DeleteRelatedDbEntitiesAsync(application.Id, cToken);
                if (deleteRelatedDbEntitiesResult.Status != StatusOperation.Success)
                {
                    return deleteRelatedDbEntitiesResult;
                }

                // This only marks the row. It is written by the SaveChangesAsync below, after
                // subscribers get Fixed.
                _db.Applications.Remove(application);

                // Fixed is published while the row is only marked as removed. Subscribers
                // therefore run before SaveChangesAsync writes the delete, inside the same
                // transaction.
                await publisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.Application, application.Id,
                    EventStage.Fixed), cToken);

                // Writes the application removal together with any other changes still pending on
                // _db.
                await _db.SaveChangesAsync(cToken);
                // The audit record is added after the save but before the commit.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", application.Name,
                    application.ExternalId, "Success",
                    "Application was deleted");
                // CommitIfNotNullAsync performs the commit. Every early return above skips this
                // line.
                await transaction.CommitIfNotNullAsync(cToken);
            }

            // Completed is sent only after the transaction block has been left. An exception
            // thrown here is still caught below and turned into an Error result.
            await publisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.Application, application.Id,
                EventStage.Completed), cToken);
            return OperationResult.Success();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occured while deleting an application by entity");
            return OperationResult.Error(e);
        }
    }

    private async Task<IOperationResult> DeleteCalendarsAsync(int applicationId, CancellationToken cToken = default)
    {
        // Wraps the single id in a one-element array so the single and bulk paths share one query.
        return await DeleteCalendarsAsync(new int[] { applicationId }, cToken);
    }

    /// <summary>
    /// Only data sets of type Calendar are deleted. Ids are made distinct because one data set can be
    /// linked to several of the given applications, and it must be deleted only once. The loop
    /// stops at the first failure, and data sets deleted before it stay deleted within the
    /// transaction.
    /// </summary>
    public async Task<IOperationResult> DeleteCalendarsAsync(int[] applicationId, CancellationToken cToken = default)
    {
        // Selects only the ids of data sets linked to any of the given applications.
        var dataSets = await _db.ApplicationDataSets.Include(x => x.DataSet)
            .Where(x => applicationId.Contains(x.ApplicationId) && x.DataSet.Type == ZaldeTec.Core.Enums.EtlTableType.Calendar)
            .Select(x => x.DataSet.Id)
            .ToListAsync(cToken);
        var distinctedIds = dataSets.Distinct();
        {
            foreach (var ds in distinctedIds)
            {
                // Each data set is deleted through the data set service, one at a time, in list
                // order.
                var dsDelRes = await _dataSetsService.DeleteDataSetAsync(ds, false, cToken);

                if (dsDelRes.Status != StatusOperation.Success)
                {
                    return dsDelRes;
                }
            }
        }
        return OperationResult.Success();
    }


    private async Task<IOperationResult> DeleteRelatedDbEntitiesAsync(int applicationId, CancellationToken cToken = default)
    {
        // Reads the filter links for the application first. The delete then targets their FilterId
        // values, and it runs only when at least one link exists.
        var applicationFilters = await _applicationFilterService.GetAllWhereAsync(
            new ApplicationFilterRepositoryFilter { ApplicationId = new PropertyFilter<int> { Equal = applicationId } }, cToken);
        if (applicationFilters.Count > 0)
        {
            await _applicationFilterService.DeleteRangeWhereAsync(
                new DimensionFiltersRepositoryModelFilter
                {
                    FilterId = new PropertyFilter<int> { ContainsIn = applicationFilters.Select(s => s.FilterId).ToArray() },
                },
                cToken);
        }

        // Same two-step pattern as the application filters, but for filters attached to users of
        // this application.
        var userFilters = await _userFilterService.GetAllWhereAsync(
            new UserFiltersRepositoryFilter { ApplicationId = new PropertyFilter<int> { Equal = applicationId } }, cToken);
        if (userFilters.Count > 0)
        {
            await _userFilterService.DeleteRangeWhereAsync(
                new DimensionFiltersRepositoryModelFilter
                {
                    FilterId = new PropertyFilter<int> { ContainsIn = userFilters.Select(s => s.FilterId).ToArray() },
                },
                cToken);
        }

        // Only an Exception status stops the deletion. Any other non-success status from the
        // expression delete is passed over.
        var modificationExpressions = await _modifyExpressionService.DeleteRangeWhereAsync(
            new ExpressionRepositoryFilter { ApplicationId = applicationId },
            cToken);
        if (modificationExpressions.Status == StatusOperation.Exception)
        {
            return modificationExpressions;
        }

        var dashboardTreeMaps = await _dashboardItemRepositoryService.GetAllWhereAsync(
            new DashboardItemRepositoryFilter { ApplicationId = new PropertyFilter<int> { Equal = applicationId }, }, cToken);

        // Statuses other than Success and Exception fall out of the switch and reach the Success
        // return at the end.
        switch (dashboardTreeMaps.Status)
        {
            case StatusOperation.Success:
            {
                // OrderBy on a bool puts false first, so container items are deleted after all other
                // items. For example, [container, chart] is deleted as chart, then container.
                var greeings = dashboardTreeMaps.Result.OrderBy(p => p.GraphType == GraphType.container);

                foreach (var grid in greeings)
                {
                    var deleteResult =
                        await _dashboardItemRepositoryService.DeleteDashboardItemAsync(grid.Id, cToken);
                    // Only an Exception aborts. Items deleted before it stay deleted within the
                    // open transaction.
                    if (deleteResult.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(deleteResult.Exception);
                    }
                }
                break;
            }
            case StatusOperation.Exception:
                // A failure to read the dashboard items stops the deletion before any of them are
                // removed.
                return OperationResult.Error(dashboardTreeMaps.Exception);
        }

        return OperationResult.Success();
    }

    private async Task<IOperationResult> BulkDeleteApplicationsByEntitiesAsync(
        List<Database.Entities.Application> dbApplications, CancellationToken cToken = default)
    {
        // The Guid and directory overloads can both reach this with nothing to delete. In that
        // case no publisher or transaction is created.
        if (!dbApplications.Any())
        {
            return OperationResult.Success();
        }

        // The ids are copied into a list once, and that same list is reused for the Started, Fixed
        // and Completed messages.
        IEnumerable<int> applicationIds = [.. dbApplications.Select(x => x.Id)];
        // One EXISTS check covers all applications. If any of them has a section access table, the
        // cleaner subscriber is added for the whole batch.
        var shouldCleanSectionAccessTables = await CheckApplicationsHaveSectionAccessTablesAsync(applicationIds, cToken);
        var publisher = CreateDeleteEventsPublisher(shouldCleanSectionAccessTables);
        await using (var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken))
        {
            await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Application, applicationIds,
                EventStage.Started));

            // A single calendar pass covers every application. A data set shared by two
            // applications is deleted once because of the Distinct inside.
            var deleteCalendarsResult = await DeleteCalendarsAsync(dbApplications.Select(x => x.Id).ToArray(), cToken);
            if (deleteCalendarsResult.Status != StatusOperation.Success)
            {
                return deleteCalendarsResult;
            }

            // Related entities are deleted one application at a time. The first failure stops the
            // whole batch, and none of the application rows are removed.
            foreach (var x in dbApplications)
            {
                var deleteRelatedDbEntitiesResult = await DeleteRelatedDbEntitiesAsync(x.Id, cToken);
                if (deleteRelatedDbEntitiesResult.Status != StatusOperation.Success)
                {
                    return deleteRelatedDbEntitiesResult;
                }
            }
            // Marks every row as removed. Nothing is written until the SaveChangesAsync below.
            _db.Applications.RemoveRange(dbApplications);

            await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Application, applicationIds,
                EventStage.Fixed));

            // Unlike the single-application path, the audit records are added before
            // SaveChangesAsync rather than after it.
            foreach (var x in dbApplications)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", x.Name,
                    x.ExternalId, "Success",
                    "Application was deleted");
            }

            await _db.SaveChangesAsync(cToken);
            await transaction.CommitIfNotNullAsync(cToken);
        }

        // Sent after the transaction block, so it follows the commit.
        await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Application, applicationIds,
            EventStage.Completed), cToken);
        return OperationResult.Success();
    }

    /// <summary>
    /// A fresh publisher is built for each delete call. The shadow-table and user-session cleaners
    /// are always added. The section-access cleaner is added only when the check found tables.
    /// </summary>
    private IPublisher CreateDeleteEventsPublisher(bool shouldCleanSectionAccessTables)
    {
        var publisher = _publisherFactory.CreatePublisher();
        publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_db, _dataHandlersService.GetDefaultStorableHandler(), _logger));
        publisher.AddSubscriber(new ApplicationUserSessionCleanupSubscriber(_userSessionManager));

        if (shouldCleanSectionAccessTables)
        {
            publisher.AddSubscriber(new SectionAccessTablesCleanerSubscriber(_sectionAccessTablesCleaner));
        }

        return publisher;
    }

    private Task<bool> CheckApplicationHasSectionAccessTableAsync(int applicationId, CancellationToken cToken = default)
    {
        // AnyAsync turns into an existence query, so no section access rows are loaded.
        return _db.SectionAccessTables.AnyAsync(x => x.ApplicationId == applicationId, cToken);
    }

    private Task<bool> CheckApplicationsHaveSectionAccessTablesAsync(IEnumerable<int> applicationIds, CancellationToken cToken = default)
    {
        // Repeated ids are dropped before the query. For example, [3, 3, 5] becomes [3, 5] in the
        // Contains list.
        var applicationIdsArray = applicationIds.Distinct().ToArray();

        return _db.SectionAccessTables.AnyAsync(x => applicationIdsArray.Contains(x.ApplicationId), cToken);
    }
}

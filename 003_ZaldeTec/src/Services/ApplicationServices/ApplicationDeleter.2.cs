/*
 * Deletes an application together with its dependent data inside one transaction.
 * DeleteApplicationAsync resolves the entity by its external Guid and hands it to
 * DeleteApplicationByEntityAsync. That method removes calendar data sets first, then filters,
 * dashboard items and expressions through DeleteRelatedDbEntitiesAsync. Only then does it remove
 * the application row, notify the resource mediator, save, audit and commit. The first failing
 * step's result is returned as is, skipping all later steps and the commit.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.RepositoryService;

using IAuditService = ZaldeTec.Services.Interfaces.IAuditService;

namespace ZaldeTec.Services.ApplicationServices;

public sealed class ApplicationDeleter(ZaldeTecDatabaseContext db,
    IAuditService auditService,
    IDataSetsService dataSetsService,
    IResourceMediator resourceMediator,
    IApplicationFilterService applicationFilterService,
    IUserFilterService userFilterService,
    DashboardItemRepositoryService dashboardItemRepositoryService,
    IModifyExpressionService modifyExpressionService,
    ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
{
    /// <summary>
    /// The primary constructor parameters are copied into readonly fields, which the methods below
    /// use.
    /// </summary>
    private readonly IAuditService _auditService = auditService;
    private readonly ZaldeTecDatabaseContext _db = db;
    private readonly IDataSetsService _dataSetsService = dataSetsService;
    private readonly IResourceMediator _resourceMediator = resourceMediator;
    private readonly IApplicationFilterService _applicationFilterService = applicationFilterService;
    private readonly IUserFilterService _userFilterService = userFilterService;
    private readonly IModifyExpressionService _modifyExpressionService = modifyExpressionService;
    private readonly DashboardItemRepositoryService _dashboardItemRepositoryService = dashboardItemRepositoryService;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager = transactionManager;

    public async Task<IOperationResult> DeleteApplicationAsync(Guid applicationId,
        CancellationToken cToken = default)
    {
        // The lookup matches on ExternalId, the public Guid, not the integer Id used by the
        // deletion steps. SingleOrDefaultAsync throws if more than one row matches, and the
        // Directory navigation is loaded with the entity.
        var application = await _db.Applications
            .Include(a => a.Directory)
            .SingleOrDefaultAsync(a => a.ExternalId == applicationId);

        // A missing application yields NotFound without opening a transaction or touching related
        // data.
        if (application is null)
            return OperationResult.NotFound();

        return await DeleteApplicationByEntityAsync(application);
    }

    public async Task<IOperationResult> DeleteApplicationByEntityAsync(
        Application application,
        CancellationToken cToken = default)
    {
        // The transaction is disposed at the end of the method by await using. A failed step
        // returns before CommitIfNotNullAsync is reached, so this method never commits partial
        // work.
        await using var transaction =
            await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        IOperationResult result;

        // Calendars go first, so if any calendar data set cannot be deleted, the related entities
        // and the application itself stay untouched.
        var deleteCalendarsResult = await DeleteCalendarsAsync(
            application.Id,
            cToken);

        if (deleteCalendarsResult.Status is not StatusOperation.Success)
        {
            result = deleteCalendarsResult;
        }
        else if (await DeleteRelatedDbEntitiesAsync(application.Id, cToken)
                 is { Status: not StatusOperation.Success } deleteRelatedResult)
        {
            result = deleteRelatedResult;
        }
        else
        {
            // Remove only marks the entity. The mediator is notified while the row is still
            // pending deletion, and SaveChangesAsync then writes it.
            _db.Applications.Remove(application);
            await _resourceMediator.Notify(
                application,
                ChangeType.Deleted,
                cToken);
            await _db.SaveChangesAsync(cToken);

            // The audit record is written after SaveChangesAsync but before the commit, so it is
            // added only once the delete has been saved.
            await _auditService.AddEventAuditRecordAsync(
                LoggableActions.LoggableAction.Delete,
                "application",
                application.Name, application.ExternalId, "Success",
                "Application was deleted");

            await transaction.CommitIfNotNullAsync(cToken);

            result = OperationResult.Success();
        }

        return result;
    }

    private Task<IOperationResult> DeleteCalendarsAsync(int applicationId,
        CancellationToken cToken = default)
    {
        // The single id is wrapped in a one-element array so both overloads share one query.
        return DeleteCalendarsAsync([applicationId], cToken);
    }

    public async Task<IOperationResult> DeleteCalendarsAsync(
        int[] applicationId, CancellationToken cToken = default)
    {
        // Collects the ids of Calendar-type data sets linked to any of the given applications. An
        // empty array finds nothing, and the method then returns Success.
        var dataSetIds = await _db.ApplicationDataSets.Include(x => x.DataSet)
            .Where(x => applicationId.Contains(x.ApplicationId) &&
                        x.DataSet.Type == DataSetType.Calendar)
            .Select(x => x.DataSet.Id)
            .ToListAsync(cToken);

        // Distinct keeps a data set shared by several of the applications from being deleted
        // twice. The loop stops at the first failure, so data sets deleted before it stay deleted
        // unless the surrounding transaction is discarded.
        foreach (var dataSetId in dataSetIds.Distinct())
        {
            var result =
                await _dataSetsService.DeleteDataSetAsync(dataSetId, false, cToken);
            if (result.Status is not StatusOperation.Success)
            {
                return result;
            }
        }

        return OperationResult.Success();
    }

    private async Task<IOperationResult> DeleteRelatedDbEntitiesAsync(
        int applicationId,
        CancellationToken cToken = default)
    {
        // Looks up the application's filter links, then deletes the dimension filters whose ids
        // appear in them.
        var applicationFilters = await _applicationFilterService.GetAllWhereAsync(
            new ApplicationFilterRepositoryFilter
            {
                ApplicationId = new PropertyFilter<int>
                {
                    Equal = applicationId
                }
            }, cToken);
        // Only Success and Error are handled. Any other status skips the application filters
        // without stopping the deletion.
        switch (applicationFilters.Status)
        {
            case StatusOperation.Success:
                var listDeleteResult = await _applicationFilterService.DeleteRangeWhereAsync(
                    new DimensionFiltersRepositoryModelFilter
                    {
                        FilterId = new PropertyFilter<int>
                        {
                            ContainsIn = applicationFilters.Result
                                .Select(s => s.FilterId)
                                .ToArray()
                        }
                    }, cToken);
                // Only an Error status aborts here; other non-success statuses from the range
                // delete are passed over.
                if (listDeleteResult.Status is StatusOperation.Error)
                    return listDeleteResult;
                break;
            case StatusOperation.Error:
                return applicationFilters;
        }

        // User filters follow the same pattern: find links by application id, then delete the
        // filters they reference by FilterId.
        var userFilters = await _userFilterService.GetAllWhereAsync(
            new UserFiltersRepositoryFilter
            {
                ApplicationId = new PropertyFilter<int>
                {
                    Equal = applicationId
                }
            }, cToken);
        switch (userFilters.Status)
        {
            case StatusOperation.Success:
                var listDeleteResult = await _userFilterService.DeleteRangeWhereAsync(
                    new DimensionFiltersRepositoryModelFilter
                    {
                        FilterId = new PropertyFilter<int>
                        {
                            ContainsIn = userFilters.Result
                                .Select(s => s.FilterId)
                                .ToArray()
                        }
                    }, cToken);
                if (listDeleteResult.Status is StatusOperation.Error)
                    return listDeleteResult;
                break;
            case StatusOperation.Error:
                return userFilters;
        }

        var dashboardItems = await _dashboardItemRepositoryService
            .GetAllWhereAsync(new DashboardItemRepositoryFilter()
            {
                ApplicationId = new PropertyFilter<int>()
                {
                    Equal = applicationId
                }
            }, cToken);
        switch (dashboardItems.Status)
        {
            case StatusOperation.Success:
                var position = dashboardItems.Result;
                // OrderBy on a bool puts false before true, so non-container items are deleted
                // before containers. For example, items [container A, chart B, table C] are
                // deleted in the order B, C, A.
                var positions = position.OrderBy(p => p.GraphType ==
                                                      GraphType.container);
                foreach (var p in positions)
                {
                    var deleteResult =
                        await _dashboardItemRepositoryService
                            .DeleteDashboardItemAsync(p.Id, cToken);
                    // The repository's exception is wrapped in a new Error result, unlike the
                    // filter steps, which return the service result itself.
                    if (deleteResult.Status is StatusOperation.Error)
                        return OperationResult.Error(deleteResult.Exception);
                }

                break;
            case StatusOperation.Error:
                return OperationResult.Error(dashboardItems.Exception);
        }

        // Expressions are deleted by application id directly, without a prior lookup, and only an
        // Error status stops the method.
        var modifyExpressionResult = await _modifyExpressionService.DeleteRangeWhereAsync(
            new ExpressionRepositoryFilter
            {
                ApplicationId = applicationId
            }, cToken);
        if (modifyExpressionResult.Status is StatusOperation.Error)
        {
            return modifyExpressionResult;
        }

        return OperationResult.Success();
    }
}

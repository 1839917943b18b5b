/*
 * Saves, loads and deletes a user's dimension filter selections for an application, reached
 * through a dashboard id or an application id. The dashboard-based entry points load the dashboard
 * with its application, require read access to both, and resolve the current user. They then work
 * on link rows (user, application, filter id) through the user filters repository, while the
 * dimension filter records themselves are created, updated and deleted by the dimension filter
 * service. Saving runs in a read-committed transaction and matches incoming filters to stored ones
 * by data set field id. The remaining public methods pass calls straight to the repository or the
 * dimension filter service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.RepositoryService.Filters;

public sealed class UserFilterService : IUserFilterService
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IUsersService _usersService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IUserFiltersRepository _userFiltersRepository;
    private readonly IDimensionFilterService _dimensionFilterService;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly IAccessCheckerFacade _accessChecker;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public UserFilterService(
        ZaldeTecDatabaseContext dbContext,
        IUsersService usersService,
        IStringLocalizer<SharedResource> localizerShared,
        IUserFiltersRepository userFiltersRepository,
        IDimensionFilterService dimensionFilterService,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
        IAccessCheckerFacade accessCheckerFacade,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        // Only the trace logger is null-checked here; the other dependencies are stored as passed.
        ArgumentNullException.ThrowIfNull(traceLogger);

        _dbContext = dbContext;
        _usersService = usersService;
        _localizerShared = localizerShared;
        _userFiltersRepository = userFiltersRepository;
        _dimensionFilterService = dimensionFilterService;
        _transactionManager = transactionManager;
        _accessChecker = accessCheckerFacade;
        _traceLogger = traceLogger;
    }

    /// <summary>
    /// Merges the applied filter groups into the current user's stored filters for the dashboard's
    /// application, creating, updating or deleting per filter, and commits once at the end.
    /// </summary>
    public async Task<IOperationResult> SaveAppliedApplicationUserFiltersAsync(
        int dashboardId,
        List<FilterGroupServiceModel> appliedFilters,
        CancellationToken cToken = default)
    {
        Dashboard? targetDashboard;
        using (_traceLogger.DeriveTraceEventsLogScope("Load target dashboard"))
        {
            // The application is included because the access check below reads
            // targetDashboard.Application.Id.
            targetDashboard = await _dbContext.Dashboards
                .Include(d => d.Application).ThenInclude(a => a.Directory)
                .FirstOrDefaultAsync(d => d.Id == dashboardId, cToken);
        }

        if (targetDashboard is null)
        {
            return OperationResult.NotFound(_localizerShared["DashboardIsNotFound"]);
        }

        bool hasDashboardAccess, hasApplicationAccess;
        using (_traceLogger.DeriveTraceEventsLogScope("Check dashboard and application access"))
        {
            hasDashboardAccess = await _accessChecker.CheckAsync<Dashboard, int>(
                targetDashboard.Id, AllowOperationType.Read, cToken);

            hasApplicationAccess = await _accessChecker.CheckAsync<Database.Entities.Application, int>(
                targetDashboard.Application.Id, AllowOperationType.Read, cToken);
        }

        // Both checks must pass, and read access is enough for saving the user's own filters.
        if (!(hasDashboardAccess && hasApplicationAccess))
        {
            return OperationResult.AccessDenied();
        }

        List<UserFiltersRepositoryModel> userFilters;
        string currentUserId;
        using (_traceLogger.DeriveTraceEventsLogScope("Load current user filters"))
        {
            currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

            // Link rows are scoped by user and application, not by dashboard, so dashboards of the
            // same application share one set of stored filters.
            userFilters = await _userFiltersRepository.GetAllWhereAsync(new UserFiltersRepositoryFilter
                {
                    UserId = new PropertyFilter<string> { Equal = currentUserId },
                    ApplicationId = new PropertyFilter<int> { Equal = targetDashboard.ApplicationId }
                },
                cToken);
        }
        using (_traceLogger.DeriveTraceEventsLogScope("Persist user filters"))
        await using (var transaction = await _transactionManager.BeginTransactionAsync(IsolationLevel.ReadCommitted, cToken))
        {
            // With no stored rows every applied filter is created in one pass;
            // CreateUserFilterAsync drops those marked deleted.
            if (userFilters.Count is 0)
            {
                await CreateUserFilterAsync(appliedFilters, targetDashboard.ApplicationId, currentUserId, cToken);
            }
            else
            {
                // Loads the dimension filters that the user's link rows point to, so incoming
                // filters can be matched against them.
                var dimensionFilters = await _dimensionFilterService.GetAllWhereAsync(
                    new DimensionFiltersRepositoryModelFilter
                    {
                        FilterId = new PropertyFilter<int>
                        {
                            ContainsIn = userFilters.Select(s => s.FilterId).ToArray()
                        }
                    }, cToken);

                foreach (var group in appliedFilters)
                foreach (var filter in group.FilterList)
                {
                    // Matching is by data set field id; Find returns the first hit, so if two
                    // stored filters share a field, only the first is touched.
                    var userFilter = dimensionFilters.Find(f => f.DataSetFieldId == filter.DimensionFilter.DataSetFieldId);

                    // A filter with no stored match is created as its own one-filter group; a
                    // deleted filter with no match is simply skipped.
                    if (userFilter is null && !filter.DimensionFilter.IsDeleted)
                    {
                        var newFilterGroup = new List<FilterGroupServiceModel>
                        {
                            new([filter])
                        };

                        await CreateUserFilterAsync(newFilterGroup, targetDashboard.ApplicationId, currentUserId, cToken);
                    }
                    else if (userFilter is not null)
                    {
                        // Copying the stored id makes the update target the existing record and
                        // lets UpdateUserFilterAsync skip its id lookup.
                        filter.DimensionFilter.Id = userFilter.Id;
                        var result = await UpdateUserFilterAsync(filter, currentUserId, cToken);

                        // Only an Exception status aborts; a NotFound result is ignored and the
                        // loop goes on. Returning here skips CommitAsync.
                        if (result.Status is StatusOperation.Exception)
                        {
                            return OperationResult.Error(result.Exception!);
                        }
                    }
                }
            }

            // Reached only after every applied filter was processed without an Exception status.
            await transaction.CommitAsync(cToken);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Deletes stored filters of the dashboard's application, for the current user or, with
    /// deleteForAllUsers, for every user, after the same read checks as saving.
    /// </summary>
    public async Task<IOperationResult> DeleteUserFiltersByDashboardIdAsync(
        int dashboardId,
        bool deleteForAllUsers = false,
        CancellationToken cToken = default)
    {
        Dashboard? targetDashboard;
        using (_traceLogger.DeriveTraceEventsLogScope("Load target dashboard"))
        {
            targetDashboard = await _dbContext.Dashboards
                .Include(d => d.Application).ThenInclude(a => a.Directory)
                .FirstOrDefaultAsync(d => d.Id == dashboardId, cToken);
        }

        if (targetDashboard is null)
        {
            return OperationResult.NotFound(_localizerShared["DashboardIsNotFound"]);
        }

        bool hasDashboardAccess, hasApplicationAccess;
        using (_traceLogger.DeriveTraceEventsLogScope("Check dashboard and application access"))
        {
            hasDashboardAccess = await _accessChecker.CheckAsync<Dashboard, int>(
                targetDashboard.Id, AllowOperationType.Read, cToken);

            hasApplicationAccess = await _accessChecker.CheckAsync<Database.Entities.Application, int>(
                targetDashboard.Application.Id, AllowOperationType.Read, cToken);
        }

        if (!(hasDashboardAccess && hasApplicationAccess))
        {
            return OperationResult.AccessDenied();
        }

        var filter = new UserFiltersRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int> {Equal = targetDashboard.ApplicationId},
        };

        // Without this restriction the filter matches every user's rows for the application.
        if (!deleteForAllUsers)
        {
            var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
            filter.UserId = new PropertyFilter<string> { Equal = currentUserId };
        }

        List<UserFiltersRepositoryModel> userFilters;
        using (_traceLogger.DeriveTraceEventsLogScope("Load user filters for delete"))
        {
            userFilters = await _userFiltersRepository.GetAllWhereAsync(filter, cToken);
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Delete user dimension filters"))
        {
            // Each link row's filter is removed one at a time through DeleteUserFiltersAsync.
            foreach (var filterModel in userFilters)
            {
                await DeleteUserFiltersAsync(filterModel.FilterId, cToken);
            }
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Like the dashboard variant but checks only application read access and always limits
    /// deletion to the current user.
    /// </summary>
    public async Task<IOperationResult> DeleteUserFiltersByAppIdAsync(
        int appId,
        CancellationToken cToken = default)
    {
        bool hasApplicationAccess = await _accessChecker.CheckAsync<Database.Entities.Application, int>(
                appId, AllowOperationType.Read, cToken);

        if (!hasApplicationAccess)
        {
            return OperationResult.AccessDenied();
        }

        var currentUserId = await _usersService.GetCurrentUserIdAsync(default);

        var userFilters = await _userFiltersRepository.GetAllWhereAsync(
            new UserFiltersRepositoryFilter
            {
                ApplicationId = new PropertyFilter<int> { Equal = appId },
                UserId = new PropertyFilter<string> { Equal = currentUserId }
            },
            cToken);

        foreach (var filter in userFilters)
        {
            await DeleteUserFiltersAsync(filter.FilterId, cToken);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Passes the query straight to the user filters repository.
    /// </summary>
    public Task<List<UserFiltersRepositoryModel>> GetAllWhereAsync(
        UserFiltersRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        return _userFiltersRepository.GetAllWhereAsync(filter, cToken);
    }

    /// <summary>
    /// Passes the update straight to the repository, which returns the updated model.
    /// </summary>
    public Task<UserFiltersRepositoryModel> UpdateUserFilter(
        int id,
        UserFiltersRepositoryModel entity,
        CancellationToken cToken = default)
    {
        return _userFiltersRepository.UpdateAsync(id, entity, cToken);
    }

    /// <summary>
    /// Passes the range delete straight to the dimension filter service.
    /// </summary>
    public Task DeleteRangeWhereAsync(
        DimensionFiltersRepositoryModelFilter filter,
        CancellationToken cToken = default)
    {
        return _dimensionFilterService.DeleteRangeWhereAsync(filter, cToken);
    }

    /// <summary>
    /// Removes one dimension filter by id; both delete-by methods call this for each stored row.
    /// </summary>
    public Task DeleteUserFiltersAsync(int filterId, CancellationToken cToken = default)
    {
        return _dimensionFilterService.DeleteFilterAsync(filterId, cToken);
    }

    /// <summary>
    /// Returns the stored filter groups for a user and application, with NotFound when there are no
    /// link rows or when the dimension filter service returns no groups for their ids.
    /// </summary>
    public async Task<OperationResult<List<FilterGroupServiceModel>?>> GetUserFilterAsync(
        string userId,
        int applicationId,
        CancellationToken cToken = default)
    {
        var userFilters = await _userFiltersRepository.GetAllWhereAsync(
            new UserFiltersRepositoryFilter
            {
                UserId = new PropertyFilter<string> { Equal = userId },
                ApplicationId = new PropertyFilter<int> { Equal = applicationId }
            },
            cToken);

        if (userFilters.Count is 0)
        {
            return OperationResult.NotFound();
        }

        // All linked filter ids are sent in one call, and the service returns them grouped.
        var filters = await _dimensionFilterService.GetFilterAsync(
            userFilters.Select(s => s.FilterId).ToArray(),
            cToken);

        if (filters.Count is 0)
        {
            return OperationResult.NotFound<List<FilterGroupServiceModel>?>();
        }

        return OperationResult.Success(filters);
    }

    /// <summary>
    /// Creates dimension filters for the non-deleted entries and one link row per created filter.
    /// </summary>
    private async Task CreateUserFilterAsync(
        List<FilterGroupServiceModel> filters,
        int applicationId,
        string userId,
        CancellationToken cToken)
    {
        // Rebuilds the groups without deleted filters and drops groups left empty; for example
        // groups [A, B(deleted)] and [C(deleted)] become [[A]].
        filters = filters
            .Select(group => new FilterGroupServiceModel(group.FilterList
                .Where(filter => !filter.DimensionFilter.IsDeleted).ToList()))
            .Where(group => group.FilterList.Count > 0).ToList();

        // Nothing remains to create when every filter was marked deleted.
        if (filters.Count is 0)
        {
            return;
        }

        // The loop below reads DimensionFilter.Id after this call, so it relies on creation having
        // set the ids on these same filter objects.
        await _dimensionFilterService.CreateFiltersAsync(filters, cToken);

        foreach (var filter in filters.SelectMany(s => s.FilterList))
        {
            // One link row per filter ties the new dimension filter to this user and application.
            await _userFiltersRepository.CreateAsync(new UserFiltersRepositoryModel
            {
                ApplicationId = applicationId,
                UserId = userId,
                FilterId = filter.DimensionFilter.Id,
            }, cToken);
        }
    }

    /// <summary>
    /// Updates or deletes one stored dimension filter, first resolving its id when the caller did
    /// not supply one.
    /// </summary>
    private async Task<OperationResult> UpdateUserFilterAsync(
        FilterServiceModel filter,
        string userId,
        CancellationToken cToken)
    {
        // An id of 0 means not yet resolved; the lookup uses user and data set field id but not
        // application, and takes the first row found.
        if (filter.DimensionFilter.Id is 0)
        {
            var requestResult = await _userFiltersRepository.GetAllWhereAsync(
                new UserFiltersRepositoryFilter
                {
                    UserId = new PropertyFilter<string> { Equal = userId },
                    DataSetFieldId = new PropertyFilter<int> { Equal = filter.DimensionFilter.DataSetFieldId }
                },
                cToken: cToken);

            // With no stored row for this field there is nothing to update.
            if (requestResult.Count == 0)
            {
                return OperationResult.NotFound();
            }

            filter.DimensionFilter.Id = requestResult[0].FilterId;
        }

        // A deleted flag removes the stored filter instead of updating it.
        if (filter.DimensionFilter.IsDeleted)
        {
            await _dimensionFilterService.DeleteFilterAsync(filter.DimensionFilter.Id, cToken);
            return OperationResult.Success();
        }

        // Writes the incoming filter's values over the stored record with the resolved id.
        await _dimensionFilterService.UpdateFiltersAsync(filter, cToken);
        return OperationResult.Success();
    }
}

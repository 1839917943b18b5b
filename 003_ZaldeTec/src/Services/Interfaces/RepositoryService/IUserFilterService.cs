/*
 * Declares the service contract for per-user filters, covering save, read, update and several
 * kinds of delete. Some methods return the IOperationResult interface and others return the
 * concrete OperationResult.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IUserFilterService
{
    /// <summary>
    /// Saves the applied filter groups, keyed by the dashboard id that is passed in.
    /// </summary>
    Task<IOperationResult> SaveAppliedApplicationUserFiltersAsync(int dashboardId,
        List<FilterGroupServiceModel> appliedFilters, CancellationToken cToken = default);

    /// <summary>
    /// Returns the saved filter groups for one user in one application.
    /// </summary>
    Task<OperationResult<List<FilterGroupServiceModel>>> GetUserFilterAsync(string userId, int applicationId,
        CancellationToken cToken = default);
    
    Task<IOperationResult> DeleteUserFiltersByAppIdAsync(int appId, CancellationToken cToken = default);
    
    Task<OperationResult<List<UserFiltersRepositoryModel>>> GetAllWhereAsync(UserFiltersRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<UserFiltersRepositoryModel>> UpdateUserFilter(
        int id, UserFiltersRepositoryModel entity, CancellationToken cToken = default);
    
    /// <summary>
    /// Matches the records to delete with a DimensionFiltersRepositoryModelFilter and not with a
    /// UserFiltersRepositoryFilter.
    /// </summary>
    Task<OperationResult> DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default);
    
    Task<OperationResult> DeleteUserFiltersAsync(int filterId, CancellationToken cToken = default);

    /// <summary>
    /// Deletes filters by dashboard id, while the method above deletes them by app id.
    /// </summary>
    Task<IOperationResult> DeleteUserFiltersByDashboardIdAsync(int dashboardId, CancellationToken cToken = default);
}

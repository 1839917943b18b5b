/*
 * Declares the contract for per-user filters: saving applied filter groups for a dashboard,
 * reading a user's filters for an application, and deleting user filters by application, dashboard
 * or filter id. The repository-level members query and update UserFiltersRepositoryModel records,
 * while range deletion uses the dimension filter criteria type.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService.Filters;

public interface IUserFilterService
{
  /// <summary>
  /// Saving is keyed by dashboard id, while GetUserFilterAsync reads by user id and application id.
  /// </summary>
  Task<IOperationResult> SaveAppliedApplicationUserFiltersAsync(int dashboardId,
    List<FilterGroupServiceModel> appliedFilters, CancellationToken cToken = default);

  Task<OperationResult<List<FilterGroupServiceModel>>> GetUserFilterAsync(string userId, int applicationId,
    CancellationToken cToken = default);

  Task<IOperationResult> DeleteUserFiltersByAppIdAsync(int appId, CancellationToken cToken = default);

  Task<List<UserFiltersRepositoryModel>> GetAllWhereAsync(UserFiltersRepositoryFilter filter,
    CancellationToken cToken = default);

  Task<UserFiltersRepositoryModel> UpdateUserFilter(int id, UserFiltersRepositoryModel entity,
    CancellationToken cToken = default);

  Task DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter,
    CancellationToken cToken = default);

  Task DeleteUserFiltersAsync(int filterId, CancellationToken cToken = default);

  Task<IOperationResult> DeleteUserFiltersByDashboardIdAsync(int dashboardId, bool deleteForAllUsers = false,
    CancellationToken cToken = default);

}

/*
 * Contract for actions of dashboard items, handled in batches: list by filter, and create, update
 * and delete many at once.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Action;

namespace ZaldeTec.Repositories.Interfaces;

/// <summary>
/// Data access for dashboard item action.
/// </summary>
public interface IDashboardItemActionRepository
{
    Task<OperationResult<List<DashboardItemActionRepositoryModel>>> GetAllWhereAsync(DashboardItemActionRepositoryFilter filter, CancellationToken cToken = default);

    /// <summary>
    /// Creation takes CreateSettingAction inputs, not repository models, and returns the created
    /// models in an OperationResult.
    /// </summary>
    Task<OperationResult<List<DashboardItemActionRepositoryModel>>> CreateRangeAsync(IEnumerable<CreateSettingAction> models, CancellationToken cToken = default);

    /// <summary>
    /// Update returns a bare list, unlike create.
    /// </summary>
    Task<List<DashboardItemActionRepositoryModel>> UpdateRangeAsync(IEnumerable<DashboardItemActionRepositoryModel> models, CancellationToken cToken = default);

    Task DeleteRangeWhereAsync(DashboardItemActionRepositoryFilter filter, CancellationToken cToken = default);
}

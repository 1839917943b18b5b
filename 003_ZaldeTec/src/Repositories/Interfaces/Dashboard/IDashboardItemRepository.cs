/*
 * Declares filtered listing, create, delete, update and fetch by id for dashboard items, whose
 * model type is DashboardItemModelRepository; each answer comes in an OperationResult, and only
 * the delete result carries no model.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for dashboard item.
/// </summary>
public interface IDashboardItemRepository
{
    /// <summary>
    /// The parameter is named repositoryFilter here, so a caller passing it by name must use that
    /// name.
    /// </summary>
    Task<OperationResult<List<DashboardItemModelRepository>>> GetAllWhereAsync(DashboardItemRepositoryFilter repositoryFilter, CancellationToken cToken = default);

    Task<OperationResult<DashboardItemModelRepository>> CreateAsync(DashboardItemModelRepository entity, CancellationToken cToken = default);

    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<DashboardItemModelRepository>> UpdateAsync(int id, DashboardItemModelRepository entity, CancellationToken cToken = default);

    Task<OperationResult<DashboardItemModelRepository>> GetByIdAsync(int id, CancellationToken cToken = default);
}

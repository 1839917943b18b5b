/*
 * Declares filtered listing, create and delete by id for dashboard item drill state models, each
 * wrapped in OperationResult; there is no update member.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for dashboard item drill state.
/// </summary>
public interface IDashboardItemDrillStateRepository
{
    Task<OperationResult<List<DrillStateRepositoryModel>>> GetAllWhereAsync(DrillStateRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<DrillStateRepositoryModel>> CreateAsync(DrillStateRepositoryModel entity, CancellationToken cToken = default);

    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default);
}

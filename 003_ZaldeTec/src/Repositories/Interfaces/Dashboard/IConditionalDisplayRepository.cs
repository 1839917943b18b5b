/*
 * Declares filtered listing, create, delete and update for dashboard item conditional display
 * models; every member answers with an OperationResult, and delete is the only one whose result
 * carries no model.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for conditional display.
/// </summary>
public interface IConditionalDisplayRepository
{
    Task<OperationResult<List<DashboardItemConditionalDisplayRepositoryModel>>> GetAllWhereAsync(ConditionalDisplayRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<DashboardItemConditionalDisplayRepositoryModel>> CreateAsync(DashboardItemConditionalDisplayRepositoryModel entity, CancellationToken cToken = default);

    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<DashboardItemConditionalDisplayRepositoryModel>> UpdateAsync(int id, DashboardItemConditionalDisplayRepositoryModel entity, CancellationToken cToken = default);
}

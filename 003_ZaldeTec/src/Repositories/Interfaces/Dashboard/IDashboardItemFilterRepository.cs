/*
 * Declares only filtered listing and create for dashboard item filter models, both answering with
 * an OperationResult; the cancellation token may be left out.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Filters;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for dashboard item filter.
/// </summary>
public interface IDashboardItemFilterRepository
{
    Task<OperationResult<List<DashboardItemFilterRepositoryModel>>> GetAllWhereAsync(DashboardItemFilterRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<DashboardItemFilterRepositoryModel>> CreateAsync(DashboardItemFilterRepositoryModel entity, CancellationToken cToken = default);
}

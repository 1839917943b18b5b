/*
 * Looks up dashboards by id or by filter, with both results wrapped in an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;


public interface IDashboardRepository : IGetByIdRepository<int, OperationResult<DashboardRepositoryModel>>,
    IWhereFilterRepository<DashboardRepositoryFilter, int, OperationResult<List<DashboardRepositoryModel>>> {
    /// <summary>
    /// Unlike the by-id lookup, hands back the bare model rather than an OperationResult.
    /// </summary>
    Task<DashboardRepositoryModel> GetDashboardOrDefaultAsync(int id, CancellationToken cToken = default);
}

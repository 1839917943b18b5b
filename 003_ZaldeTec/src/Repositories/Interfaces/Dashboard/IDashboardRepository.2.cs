/*
 * Dashboard reads by id or by filter; both return operation results over DashboardRepositoryModel.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface IDashboardRepository :
    IGetByIdRepository<int, OperationResult<DashboardRepositoryModel>>,
    IWhereFilterRepository<DashboardRepositoryFilter,int, OperationResult<List<DashboardRepositoryModel>>>
{
    /// <summary>
    /// Returns the model itself, with no operation result wrapper.
    /// </summary>
    Task<DashboardRepositoryModel> GetDashboardOrDefaultAsync(int id, CancellationToken cToken = default);
}

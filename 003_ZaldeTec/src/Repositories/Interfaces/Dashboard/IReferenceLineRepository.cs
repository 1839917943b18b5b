/*
 * Lists reference lines by filter, saves them one at a time for a dashboard item through
 * create-or-update, and removes them in bulk.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.RepositoryModel.ReferenceLines;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface IReferenceLineRepository : IWhereFilterRepository<ReferenceLineRepositoryFilter, int, OperationResult<List<ReferenceLineOutputRepositoryModel>>> {
    Task<OperationResult<ReferenceLineOutputRepositoryModel>> CreateOrUpdateAsync(int dashboardItemId, ReferenceLineInputRepositoryModel model, CancellationToken cToken = default);
    /// <summary>
    /// Addresses removal by string keys rather than integer ids, and several can be removed in one
    /// call.
    /// </summary>
    Task<OperationResult> RemoveAsync(string[] keys, CancellationToken cToken = default);
}

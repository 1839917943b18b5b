/*
 * Contract for dashboard item extra hints. Filtered reads return a read-only list, while create,
 * update and delete each act on a single hint and report an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface IDashboardItemExtraHintRepository : IWhereFilterRepositoryCollection<ExtraHintRepositoryFilter, int, IReadOnlyList<ExtraHintRepositoryModel>> {
    /// <summary>
    /// Passes the id of the hint being changed separately from the model that carries its new
    /// values.
    /// </summary>
    Task<OperationResult> UpdateAsync(int existingId, ExtraHintRepositoryModel existing, CancellationToken cToken);
    Task<OperationResult> CreateAsync(ExtraHintRepositoryModel extraHint, CancellationToken cToken);
    Task<OperationResult> DeleteAsync(int existingId, CancellationToken cToken);
}

/*
 * Stores extra hints. A filtered read returns a read-only list of hint models. Create, update and
 * delete each handle one hint and report through an operation result that carries no payload.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface IDashboardItemExtraHintRepository :
    IWhereFilterRepositoryCollection<ExtraHintRepositoryFilter, int, IReadOnlyList<ExtraHintRepositoryModel>>
{
    /// <summary>
    /// existingId picks the hint that gets the model's values.
    /// </summary>
    Task<OperationResult> UpdateAsync(int existingId, ExtraHintRepositoryModel existing, CancellationToken cToken);

    /// <summary>
    /// Unlike most contracts here, cToken has no default on these three methods, so callers must
    /// pass one.
    /// </summary>
    Task<OperationResult> CreateAsync(ExtraHintRepositoryModel extraHint, CancellationToken cToken);

    Task<OperationResult> DeleteAsync(int existingId, CancellationToken cToken);
}

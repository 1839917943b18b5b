/*
 * Reference lines of dashboard items. Filtered reads return lists of output models, and one line
 * is created or updated per dashboard item. Removal goes by string keys, not int ids.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models.DataSets.Interfaces;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.RepositoryModel.ReferenceLines;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface
    IReferenceLineRepository :
        IWhereFilterRepository<ReferenceLineRepositoryFilter, int, OperationResult<System.Collections.Generic.List<ReferenceLineOutputRepositoryModel>>>
{
    /// <summary>
    /// Takes a single input model per call, whereas the conditional format contract takes a batch.
    /// </summary>
    Task<OperationResult<ReferenceLineOutputRepositoryModel>> CreateOrUpdateAsync(int dashboardItemId,
        ReferenceLineInputRepositoryModel model, CancellationToken cToken = default);

    Task<OperationResult> RemoveAsync(string[] keys, CancellationToken cToken = default);
}

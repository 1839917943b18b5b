/*
 * Repository contract for custom value configs. Filtered reads return a plain list of repository
 * models. Create and update take a model and return the model directly, with no operation result
 * around it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface
    ICustomValuesConfigsRepository :
        IWhereFilterRepositoryCollection<CustomValuesConfigsRepositoryFilter, int, List<Repositories.RepositoryModel.CustomValuesConfigsRepositoryModel>>,
        ICreateRepositoryModel<Repositories.RepositoryModel.CustomValuesConfigsRepositoryModel, int, Repositories.RepositoryModel.CustomValuesConfigsRepositoryModel>,
        IUpdateRepositoryModel<Repositories.RepositoryModel.CustomValuesConfigsRepositoryModel, int, Repositories.RepositoryModel.CustomValuesConfigsRepositoryModel>
{
    /// <summary>
    /// Removes the configs whose ids are given. It returns a plain Task, so no result value reports
    /// what was removed.
    /// </summary>
    Task DeleteAsync(IEnumerable<int> ids, CancellationToken cToken = default);
}

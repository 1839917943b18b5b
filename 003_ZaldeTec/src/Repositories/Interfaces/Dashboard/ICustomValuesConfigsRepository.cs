/*
 * Repository contract for custom values configs. It returns filtered configs as a list, creates or
 * updates one model at a time and returns the saved model, and deletes in batches.
 */
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface ICustomValuesConfigsRepository : IWhereFilterRepositoryCollection<CustomValuesConfigsRepositoryFilter, int, List<CustomValuesConfigsRepositoryModel>>, ICreateRepositoryModel<CustomValuesConfigsRepositoryModel, int, CustomValuesConfigsRepositoryModel>, IUpdateRepositoryModel<CustomValuesConfigsRepositoryModel, int, CustomValuesConfigsRepositoryModel> {
    /// <summary>
    /// Takes a sequence of ids, so several configs can be removed in one call.
    /// </summary>
    Task DeleteAsync(IEnumerable<int> ids, CancellationToken cToken = default);
}

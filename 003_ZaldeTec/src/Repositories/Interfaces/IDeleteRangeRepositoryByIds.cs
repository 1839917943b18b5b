using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces
{
    /// <summary>
    /// Репозиторий для удаления нескольких сущностей по ИД
    /// </summary>
    /// <typeparam name="TId">тип id</typeparam>
    public interface IDeleteRangeRepositoryByIds<TId>
    {
        /// <summary>
        /// Удаление нескольких сущностей по Id
        /// </summary>
        /// <param name="ids">ид</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        Task DeleteRangeByIdsAsync(IEnumerable<TId> ids, CancellationToken cToken = default);
    }
}

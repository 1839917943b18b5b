using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using System.Linq;

namespace ZaldeTec.Repositories.Interfaces
{
    /// <summary>
    /// Репозиторий для получения запроса сущностей
    /// </summary>
    /// <typeparam name="TId">тип id</typeparam>
    /// <typeparam name="TOut">удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
    /// где Т это <see cref="IEntity{T}"/></typeparam>
    public interface IQueryableAll<TId, out TOut>
        where TOut : IOperationResult<IQueryable<IEntity<TId>>>
    {
        /// <summary>
        /// Получение запроса сущностей.
        /// </summary>
        /// <returns></returns>
        TOut GetAllQueryable();
    }
}

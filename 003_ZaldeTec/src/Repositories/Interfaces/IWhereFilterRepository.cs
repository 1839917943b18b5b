using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces

{
    /// <summary>
    /// Репозиторий для фильтрации получения сущностей
    /// </summary>
    /// <typeparam name="TIn"><see cref="IQueryFilter"/></typeparam>
    /// <typeparam name="TId">тип id сущности</typeparam>
    /// <typeparam name="TOut">Коллекция удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
    /// где Т это <see cref="IRepositoryModel{TId}"/>, опция с аннотацией [NotMapped]для репо моделей, TIn в репошки</typeparam>
    public interface IWhereFilterRepositoryCollection<in TIn, TId, TOut> 
        where TIn : IQueryFilter
        where TOut : IEnumerable<IRepositoryModel<TId>>
    {
        /// <summary>
        /// Фильтрация сущностей
        /// </summary>
        /// <param name="filter">фильтр</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        Task<TOut> GetAllWhereAsync(TIn filter, CancellationToken cToken = default);
    }

    /// <summary>
    /// Репозиторий для фильтрации получения сущностей
    /// </summary>
    /// <typeparam name="TIn"><see cref="IQueryFilter"/></typeparam>
    /// <typeparam name="TId">тип id сущности</typeparam>
    /// <typeparam name="TOut">коллекция, удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
    /// где Т это <typeparam name="TId">тип id сущности</typeparam></typeparam>
    [System.Obsolete("В связи с использованием интерфейсов репок без IOperationResult, просьба использовать IWhereFilterRepositoryCollection")]
    public interface IWhereFilterRepository<in TIn, TId, TOut> 
        where TIn : IQueryFilter
        where TOut : IOperationResult<IEnumerable<IEntity<TId>>>
    {
        /// <summary>
        /// Фильтрация сущностей
        /// </summary>
        /// <param name="filter">фильтр</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        Task<TOut> GetAllWhereAsync(TIn filter, CancellationToken cToken = default);
    }
}

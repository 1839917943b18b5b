using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces
{
    /// <summary>
    /// Репозиторий для удаления сущностей по ИД с возвратом состояния операции
    /// </summary>
    /// <typeparam name="TIn"></typeparam>
    /// <typeparam name="TId">тип id</typeparam>
    /// <typeparam name="TOut">удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
    /// где Т это <see cref="IEntity{T}"/></typeparam>
    public interface IDeleteRepositoryByEntity<in TIn, TId, TOut>
        where TIn : IEntity<TId>
        where TOut : IOperationResult<TIn>
    {
        /// <summary>
        /// Удаление сущности по сущности
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        Task<TOut> DeleteByEntityAsync(TIn entity, CancellationToken cToken = default);
    }

    /// <summary>
    /// Репозиторий для удаления сущностей по ИД
    /// </summary>
    /// <typeparam name="TId">тип id </typeparam>
    public interface IDeleteRepositoryByIdWithoutOutput<TId>
    {
        /// <summary>
        /// Удаление сущности по id
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
       Task DeleteByIdAsync(TId id, CancellationToken cToken = default);
    }

    /// <summary>
    /// Репозиторий для удаления сущностей по ИД с возвратом состояния операции
    /// </summary>
    /// <typeparam name="TOut">удовлетворяет интерфейс <see cref="IOperationResult"/></typeparam>
    [System.Obsolete("В связи с использованием интерфейсов репок без IOperationResult, просьба использовать IDeleteRepositoryByIdWithoutOutput")]
    public interface IDeleteRepositoryById<TOut>
        where TOut : IOperationResult
    {
        /// <summary>
        /// Удаление сущности по id
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        Task<TOut> DeleteByIdAsync(int id, CancellationToken cToken = default);
    }
}

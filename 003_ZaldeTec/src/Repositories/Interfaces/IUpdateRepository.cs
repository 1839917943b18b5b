using System;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces
{
    /// <summary>
    /// Репозиторий для обновления сущности
    /// </summary>
    /// <typeparam name="TIn">модель/DTO входящая, с аннотациями атрибутов NotMapped
    /// удовлетворяет интерфейс <see cref="IRepositoryModel{T}"/></typeparam>
    /// <typeparam name="TId">тип id</typeparam>
    /// <typeparam name="TOut">модель/DTO исходящая, без аннотации атрибута NotMapped</typeparam>
    public interface IUpdateRepositoryModel<in TIn, in TId, TOut>
        where TIn : IRepositoryModel<TId>
        where TOut : IRepositoryModel<TId>
    {
        /// <summary>
        /// Обновление сущности
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="entity">модель/DTO входящая</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        Task<TOut> UpdateAsync(TId id, TIn entity, CancellationToken cToken = default);
    }

    /// <summary>
    /// Репозиторий для обновления сущности
    /// </summary>
    /// <typeparam name="TIn">модель/DTO входящая, с аннотациями атрибутов NotMapped
    /// удовлетворяет интерфейс <see cref="IEntity{T}"/></typeparam>
    /// <typeparam name="TId">тип id</typeparam>
    /// <typeparam name="TOut">модель/DTO исходящая, без аннотации атрибута NotMapped удовлетворяет интерфейс
    /// <see cref="IOperationResult{T}"/> где Т это <see cref="IEntity{T}"/></typeparam>
    [Obsolete("В связи с использованием интерфейсов репок без IOperationResult, просьба использовать IUpdateRepositoryModel")]
    public interface IUpdateRepository<in TIn, TId, TOut>
        where TIn : IEntity<TId>
        where TOut : IOperationResult<IEntity<TId>>
    {
        /// <summary>
        /// Обновление сущности
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="entity">модель/DTO входящая</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        Task<TOut> UpdateAsync(TId id, TIn entity, CancellationToken cToken = default);
    }
}

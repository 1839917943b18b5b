using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces

{
    /// <summary>
    /// Репозиторий для добавления сущности
    /// </summary>
    /// <typeparam name="TIn">модель/DTO входящая</typeparam>
    /// <typeparam name="TId">тип id </typeparam>
    /// <typeparam name="TOut">модель/DTO исходящая</typeparam>
    public interface ICreateRepositoryModel<in TIn, TId, TOut> 
        where TOut : IRepositoryModel<TId>
    {
        /// <summary>
        /// Добавить сущность в БД
        /// </summary>
        /// <param name="entity">модель/DTO входящая</param>
        /// <param name="cToken"></param>
        /// <returns>удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
        /// где Т это <see cref="IEntity{T}"/></returns>
        Task<TOut> CreateAsync(TIn entity, CancellationToken cToken = default);
    }

    /// <summary>
    /// Репозиторий для добавления сущности
    /// </summary>
    /// <typeparam name="TIn">модель/DTO входящая</typeparam>
    /// <typeparam name="TId">тип id </typeparam>
    /// <typeparam name="TOut">модель/DTO исходящая</typeparam>
    [Obsolete("В связи с использованием интерфейсов репок без IOperationResult, просьба использовать ICreateRepositoryModel")]
    public interface ICreateRepository<in TIn, TId, TOut>
        where TOut : IOperationResult<IEntity<TId>>
    {
        /// <summary>
        /// Добавить сущность в БД
        /// </summary>
        /// <param name="entity">модель/DTO входящая</param>
        /// <param name="cToken"></param>
        /// <returns>удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
        /// где Т это <see cref="IEntity{T}"/></returns>
        Task<TOut> CreateAsync(TIn entity, CancellationToken cToken = default);
    }
}

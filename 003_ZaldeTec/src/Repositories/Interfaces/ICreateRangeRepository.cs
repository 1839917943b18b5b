using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces
{
    /// <summary>
    /// Репозиторий для добавления нескольких сущностей в базу
    /// </summary>
    /// <typeparam name="TIn">модель/DTO входящая</typeparam>
    /// <typeparam name="TOut">удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
    /// где Т это <see cref="IEntity{T}"/></typeparam>
    [Obsolete("В связи с использованием интерфейсов репок без IOperationResult, просьба использовать ICreateRangeRepositoryModel")]
    public interface ICreateRangeRepository<in TIn, TId, TOut>
        where TOut : IOperationResult<IEnumerable<IRepositoryModel<TId>>>
    {
        /// <summary>
        /// Добавить сущность в БД
        /// </summary>
        /// <param name="models">модель/DTO входящая</param>
        /// <param name="cToken"></param>
        /// <returns>удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
        /// где Т это <see cref="IEntity{T}"/></returns>
        Task<TOut> CreateRangeAsync(IEnumerable<TIn> models, CancellationToken cToken = default);
    }
}

using System;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces
{
    /// <summary>
    /// Репозиторий для получения сущности по ИД
    /// </summary>
    /// <typeparam name="TId">тип id</typeparam>
    /// <typeparam name="TOut">удовлетворяет интерфейс <see cref="IOperationResult{T}"/>
    /// где Т это <see cref="IEntity{T}"/></typeparam>
    [Obsolete("В связи с использованием интерфейсов репок без IOperationResult, просьба использовать IGetByIdRepositoryModel")]
    public interface IGetByIdRepository<TId, TOut>
       where TOut : IOperationResult<IEntity<TId>>
    {
        /// <summary>
        /// Получение сущности по id
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        Task<TOut> GetByIdAsync(int id, CancellationToken cToken = default);
    }
}

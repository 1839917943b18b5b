using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces;

/// <summary>
/// Контракт добавления объекта в БД
/// </summary>
/// <typeparam name="TIn">Тип входящего параметра</typeparam>
/// <typeparam name="TId">Тип идентификатора сущности</typeparam>
/// <typeparam name="TOut">Тип исходящего параметра</typeparam>
public interface ICreateRepository<in TIn, TId, TOut>
    where TOut : IOperationResult<IEntity<TId>>
{
    /// <summary>
    /// Добавление объекта в БД
    /// </summary>
    /// <param name="entity">Добавляемый объект</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    /// <returns><see cref="IOperationResult{T}"/>.<see cref="IEntity{TId}"/> - результат операции добавления</returns>
    Task<TOut> CreateAsync(TIn entity, CancellationToken cToken = default);
}

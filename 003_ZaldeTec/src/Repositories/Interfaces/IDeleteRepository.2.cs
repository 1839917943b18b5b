using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces;

/// <summary>
/// Контракт удаления объекта из БД по объекту сущности
/// </summary>
/// <typeparam name="TIn">Тип входящего параметра</typeparam>
/// <typeparam name="TId">Тип идентификатора сущности</typeparam>
/// <typeparam name="TOut">Тип исходящего параметра</typeparam>
public interface IDeleteRepositoryByEntity<in TIn, TId, TOut>
    where TIn : IEntity<TId>
    where TOut : IOperationResult<TIn>
{
    /// <summary>
    /// Удаление объекта из БД по объекту сущности
    /// </summary>
    /// <param name="entity">Объект сущности для удаления</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    /// <returns><see cref="IOperationResult{T}"/>.<see cref="IEntity{TId}"/> - результат удаления</returns>
    Task<TOut> DeleteByEntityAsync(TIn entity, CancellationToken cToken = default);
}

/// <summary>
/// Контракт удаления объекта из БД по идентификатору без возвращения результатов выполнения
/// </summary>
/// <typeparam name="TId">Тип идентификатора сущности</typeparam>
public interface IDeleteRepositoryByIdWithoutOutput<TId>
{
    /// <summary>
    /// Удаление объекта из БД по идентификатору
    /// </summary>
    /// <param name="id">Идентификатор объекта для удаления</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    Task DeleteByIdAsync(TId id, CancellationToken cToken = default);
}

/// <summary>
/// Контракт удаления объекта из БД
/// </summary>
/// <typeparam name="TOut">Тип исходящего параметра</typeparam>
[Obsolete($"В связи с использованием интерфейсов репок без {nameof(IOperationResult)}, просьба использовать {nameof(IDeleteRepositoryByIdWithoutOutput<int>)}")]
public interface IDeleteRepositoryById<TOut>
    where TOut : IOperationResult
{
    /// <summary>
    /// Удаление объекта из БД по идентификатору
    /// </summary>
    /// <param name="id">Идентификатор объекта для удаления</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    Task<TOut> DeleteByIdAsync(int id, CancellationToken cToken = default);
}

using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces;

/// <summary>
/// Контракт добавления объекта в БД
/// </summary>
/// <typeparam name="TIn">Тип входящего параметра</typeparam>
/// <typeparam name="TId">Тип идентификатора сущности</typeparam>
/// <typeparam name="TOut">Тип исходящего параметра</typeparam>
public interface ICreateRangeRepository<in TIn, TId, TOut>
    where TOut : IOperationResult<IEnumerable<IRepositoryModel<TId>>>
{
    /// <summary>
    /// Добавление диапазона объектов в БД
    /// </summary>
    /// <param name="models">Массив добавляемых объектов</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    /// <returns><see cref="IOperationResult{T}"/>.<see cref="IEnumerable{T}"/>.<see cref="IRepositoryModel{TId}"/> - добавленные объекты</returns>
    Task<TOut> CreateRangeAsync(IEnumerable<TIn> models, CancellationToken cToken = default);
}

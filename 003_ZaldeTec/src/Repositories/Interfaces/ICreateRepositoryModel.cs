using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.Interfaces;

/// <summary>
/// Контракт добавления объекта в БД
/// </summary>
/// <typeparam name="TIn">Тип входящего параметра</typeparam>
/// <typeparam name="TId">Тип идентификатора сущности</typeparam>
/// <typeparam name="TOut">Тип исходящего параметра</typeparam>
public interface ICreateRepositoryModel<in TIn, TId, TOut>
    where TOut : IRepositoryModel<TId>
{
    /// <summary>
    /// Добавление объекта в БД
    /// </summary>
    /// <param name="entity">Добавляемый объект</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    /// <returns><see cref="IRepositoryModel{T}"/> - добавленный объект</returns>
    Task<TOut> CreateAsync(TIn entity, CancellationToken cToken = default);
}

using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces;

/// <summary>
/// Контракт получения объекта по Id из БД
/// </summary>
/// <typeparam name="TOut">Тип исходящего значения</typeparam>
public interface IGetByIRepositoryModel<TId, TOut>
    where TOut : IRepositoryModel<TId>
{
    /// <summary>
    /// Получения объекта из БД по идентификатору
    /// </summary>
    /// <param name="id">Идентификатор объекта</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    /// <returns><see cref="IRepositoryModel{T}"/> объект</returns>
    Task<TOut> GetByIdAsync(int id, CancellationToken cToken = default);
}

/// <summary>
/// Контракт получения объекта по Id из БД
/// </summary>
/// <typeparam name="TOut">Тип исходящего значения</typeparam>
public interface IGetByIdRepository<TId, TOut> where TOut : IOperationResult<IEntity<TId>>
{
    /// <summary>
    /// Получения объекта из БД по идентификатору
    /// </summary>
    /// <param name="id">Идентификатор объекта</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    /// <returns><see cref="IOperationResult{T}"/>.<see cref="IEntity{TId}"/> объект</returns>
    Task<TOut> GetByIdAsync(int id, CancellationToken cToken = default);
}

using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces;

/// <summary>
/// Контракт удаления диапазона записей по идентификаторам
/// </summary>
/// <typeparam name="TId">Тип идентификатора сущности</typeparam>
public interface IDeleteRangeRepositoryByIds<TId>
{
    /// <summary>
    /// Удаление диапазона записей по Id
    /// </summary>
    /// <param name="ids">Уникальные идентификаторы записей для удаления</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    /// <returns>Task завершения работы</returns>
    Task DeleteRangeByIdsAsync(IEnumerable<TId> ids, CancellationToken cToken = default);
}

/// <summary>
/// Контракт удаления диапазона записей с критериями
/// </summary>
public interface IDeleteRangeWhereRepository<TIn, TOut>
    where TIn : IQueryFilter
    where TOut : IOperationResult
{
    /// <summary>
    /// Удаление диапазона записей по переданному фильтру
    /// </summary>
    /// <param name="filter">Обязательный фильтр для дальнейшего удаления</param>
    /// <param name="cToken">Параметр отмены запроса</param>
    Task<OperationResult> DeleteRangeWhereAsync(TIn filter, CancellationToken cToken = default);
}

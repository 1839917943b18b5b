/*
 * Creates many models in one call. TOut must be a sequence of repository models keyed by TId, and
 * TIn is contravariant.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.Interfaces;

public interface ICreateRangeRepositoryModel<in TIn, TId, TOut>
    where TOut : IEnumerable<IRepositoryModel<TId>>
{
    Task<TOut> CreateRangeAsync(
        IEnumerable<TIn> models,
        CancellationToken cToken = default);
}

/*
 * Updates many repository models in one call. It takes TIn models and returns a TOut sequence, and
 * both sides share the id type TId.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.Interfaces;

public interface IUpdateRangeRepositoryModel<in TIn, TId, TOut>
    where TIn : IRepositoryModel<TId>
    where TOut : IEnumerable<IRepositoryModel<TId>>
{
    Task<TOut> UpdateRangeAsync(
        IEnumerable<TIn> models,
        CancellationToken cToken = default);
}

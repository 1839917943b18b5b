/*
 * Same update shape as IUpdateRepository, but for repository models. It returns the model itself,
 * not an operation result.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.Interfaces;

public interface IUpdateRepositoryModel<in TIn, in TId, TOut>
    where TIn : IRepositoryModel<TId>
    where TOut : IRepositoryModel<TId>
{
    Task<TOut> UpdateAsync(TId id,TIn entity, CancellationToken cToken = default);
}

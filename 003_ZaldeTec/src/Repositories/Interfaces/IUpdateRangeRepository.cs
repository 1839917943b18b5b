/*
 * Batch update contract: models go in as a sequence, and one operation result over the same model
 * type comes back.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces;

public interface IUpdateRangeRepository<in TIn, TId, TOut>
    where TIn : IEntity<TId>
    where TOut : IOperationResult<IEnumerable<TIn>>
{
    Task<TOut> UpdateRangeAsync(IEnumerable<TIn> models, CancellationToken cToken = default);
}

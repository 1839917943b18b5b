/*
 * Updates one entity by id. The result is an operation result over an entity with the same id
 * type.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces;

public interface IUpdateRepository<in TIn, TId, TOut>
    where TIn : IEntity<TId>
    where TOut : IOperationResult<IEntity<TId>>
{
    /// <summary>
    /// The id is passed separately from the entity carrying the new values.
    /// </summary>
    Task<TOut> UpdateAsync(TId id,TIn entity, CancellationToken cToken = default);
}

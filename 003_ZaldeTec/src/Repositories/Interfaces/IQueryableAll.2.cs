/*
 * Exposes all entities as a query wrapped in an operation result, without async.
 */
using System.Linq;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces;

public interface IQueryableAll<TId, out TOut>
    where TOut : IOperationResult<IQueryable<IEntity<TId>>>
{
    TOut GetAllQueryable();
}

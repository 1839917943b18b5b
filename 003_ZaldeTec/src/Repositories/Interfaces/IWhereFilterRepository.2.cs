/*
 * Filtered read: a query filter goes in, and an operation result over a sequence of entities comes
 * out. Implementations fix the concrete filter and result types.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Repositories.Interfaces
{
    public interface IWhereFilterRepository<in TIn, TId, TOut>
        where TIn : IQueryFilter
        where TOut : IOperationResult<System.Collections.Generic.IEnumerable<Core.Interfaces.Models.IEntity<TId>>>
    {
        Task<TOut> GetAllWhereAsync(TIn filter, CancellationToken cToken = default);
    }
}

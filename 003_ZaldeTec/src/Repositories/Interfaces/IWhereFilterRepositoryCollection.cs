/*
 * Filtered read that returns a plain collection of repository models, without the operation result
 * wrapper IWhereFilterRepository uses.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Repositories.Interfaces
{
    public interface IWhereFilterRepositoryCollection<in TIn, TId, TOut>
        where TIn : IQueryFilter
        where TOut : IEnumerable<IRepositoryModel<TId>>
    {
        Task<TOut> GetAllWhereAsync(TIn filter, CancellationToken cToken = default);
    }
}

/*
 * Deletes the records selected by a filter, where the filter type must implement IQueryFilter.
 */
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Repositories.Interfaces;

public interface IDeleteRangeWhereRepository<TIn>
    where TIn : IQueryFilter
{
    Task DeleteRangeWhereAsync(
        TIn filter,
        CancellationToken cToken = default);
}

/*
 * Applies an IQueryFilter's expressions to in-memory sequences. Each expression is compiled and
 * added as a lazy Where, so an item must satisfy every non-null filter.
 */
using System.Linq.Expressions;

using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

public static class IEnumerableFilterExtensions
{
    public static IEnumerable<T> ApplyFilter<T>(
        this IEnumerable<T> query,
        IQueryFilter<T>? filter)
    {
        IEnumerable<Expression<Func<T, bool>>?>? filters = filter?.GetFilters();

        // A null filter or a null filter list leaves the sequence unchanged.
        if (filters == null)
        {
            return query;
        }

        filters = filters.Where(f => f != null);

        foreach (Expression<Func<T, bool>> expression in filters!)
        {
            // Each expression is compiled once, not once per item, and the Where stays deferred
            // until the sequence is enumerated.
            Func<T, bool> handleFilter = expression.Compile();
            query = query.Where(x => handleFilter(x));
        }

        return query;
    }

    public static IEnumerable<T> ApplyFilter<T, TFilter>(
        this IEnumerable<T> query,
        IFilterRequest<T, TFilter> filter)
        where TFilter : IQueryFilter<T>
        => ApplyFilter(query, filter.Filters);
}

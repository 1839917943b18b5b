/*
 * Filters an in-memory sequence by compiling each filter expression and chaining it as a deferred
 * Where clause.
 */
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

public static class IEnumerableFilterExtensions
{
    public static IEnumerable<T> ApplyFilter<T>(this IEnumerable<T> query, IQueryFilter<T> filter)
    {
        // A null filter, or a filter whose GetFilters returns null, leaves the query unchanged.
        var filterProcessor = filter?.GetFilters();

        if (filterProcessor == null)
        {
            return query;
        }

        // Null expressions are skipped.
        filterProcessor = filterProcessor.Where(f => f != null);

        foreach (var f in filterProcessor)
        {
            // Each expression is compiled once, not once per item.
            var filterCompiled = f.Compile();
            query = query.Where(x => filterCompiled(x));
        }

        return query;
    }

    public static IEnumerable<T> ApplyFilter<T, TFilter>(this IEnumerable<T> query, IFilterRequest<T, TFilter> filter)
        where TFilter : IQueryFilter<T>
    {
        // Delegates to the overload above, passing the request's Filters.
        return query.ApplyFilter(filter.Filters);
    }
}

/*
 * Narrows and reorders queries from filter objects. ApplyFilter chains each non-null predicate
 * from a filter as a separate Where call. The request overload forwards its Filters to it.
 * ApplyRelevation sorts descending by the key the relevance filter returns, when it returns one.
 */
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Core.Extensions;

public static class IQueryableFilterExtensions
{
    public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, IQueryFilter<T>? filter)
    {
        // A null filter or a null predicate list leaves the query unchanged. Each remaining
        // predicate narrows the result further, so the predicates combine as AND.
        return filter?.GetFilters()?
            .Where(f => f != null)
            .Aggregate(query, (current, f) => current.Where(f)) ?? query;
    }
    
    public static IQueryable<T> ApplyFilter<T, TFilter>(this IQueryable<T> query, IFilterRequest<T, TFilter> filter)
        where TFilter : IQueryFilter<T>
    {
        return query.ApplyFilter(filter.Filters);
    }
    public static IQueryable<T> ApplyRelevation<T>(this IQueryable<T> query, IRelevantQueryFilter<T> filter)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(filter);
        var relevantFilter = filter.GetRelevantFilter();
        return relevantFilter != null ? query.OrderByDescending(relevantFilter) : query;
    }
}

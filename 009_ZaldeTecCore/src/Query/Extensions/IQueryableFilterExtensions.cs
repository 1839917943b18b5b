/*
 * Narrows a query with every non-null predicate that a filter object returns, applying one Where
 * call per predicate so the conditions combine as a logical AND. The request overload passes its
 * Filters on to the same method.
 */
using ZaldeTec.Core.Query.Interfaces;
using System.Linq;
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Extensions;

public static class IQueryableFilterExtensions
{

    public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, IQueryFilter<T> filter)
    {
        // A null filter or a null predicate sequence returns the query unchanged.
        var filters = filter?.GetFilters();
        if (filters == null)
            return query;

        filters = filters.Where(f => f != null);

        foreach (var f in filters)
        {
            query = query.Where(f);
        }

        return query;
    }

    public static IQueryable<T> ApplyFilter<T, TFilter>(this IQueryable<T> query, IFilterRequest<T, TFilter> filter)
        where TFilter : IQueryFilter<T>
    {
        return query.ApplyFilter(filter.Filters);
    }

}

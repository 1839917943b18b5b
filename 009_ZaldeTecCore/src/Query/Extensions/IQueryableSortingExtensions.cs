/*
 * Turns ordering objects into an ordered query. Each object yields direction and expression pairs,
 * and these are flattened in sequence. The first pair starts the order with OrderBy or
 * OrderByDescending, and every later pair adds a ThenBy or ThenByDescending tie-breaker. The
 * request overload casts its Sort items to the ordering interface before passing them on.
 */
using ZaldeTec.Core.Query.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Extensions;

public static class IQueryableSortingExtensions
{

    public static IQueryable<T> ApplyOrdering<T>(this IQueryable<T> query, IEnumerable<IQueryOrdering<T>> sort)
    {
        if(sort == null)
            return query;

        var sorts = sort.Where(x => x != null)
            .SelectMany(x => x.GetOrdering());

        var isFirst = true;
        foreach (var s in sorts)
        {
            // Later pairs cast the query to IOrderedQueryable. The cast holds because the first
            // pass has already replaced the query with an ordered one.
            query = (isFirst, s.Direction) switch
            {
                (true, SortDirection.DESC) => query.OrderByDescending(s.Expression),
                (true, SortDirection.ASC) => query.OrderBy(s.Expression),
                (false, SortDirection.DESC) => (query as IOrderedQueryable<T>)!.ThenByDescending(s.Expression),
                (false, SortDirection.ASC) => (query as IOrderedQueryable<T>)!.ThenBy(s.Expression)
            };
            isFirst = false;
        }

        return query;
    }

    public static IQueryable<T> ApplyOrdering<T, TOrdering>(this IQueryable<T> query, IOrderingRequest<T, TOrdering> sort)
        where TOrdering : IQueryOrdering<T>
    {
        // OfType also drops null entries from Sort.
        return (sort?.Sort) != null 
            ? query.ApplyOrdering(sort.Sort.OfType<IQueryOrdering<T>>()) 
            : query;
    }

}

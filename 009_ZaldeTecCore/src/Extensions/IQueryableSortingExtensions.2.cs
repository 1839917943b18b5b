/*
 * Turns sort requests into LINQ ordering on an IQueryable. ApplyOrdering flattens each request's
 * PropertySort entries, splits each direction into a plain ASC/DESC part and a nulls-last flag,
 * and chains OrderBy for the first entry and ThenBy for the rest. The OrderMode overloads either
 * call Queryable directly or add a null-test key first so that nulls sort last. Entries are
 * applied in the order GetOrdering yields them, which sets sort priority.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Core.Extensions;

public static class IQueryableSortingExtensions
{
    public static IQueryable<T> ApplyOrdering<T>(this IQueryable<T> query, IEnumerable<IQueryOrdering<T>> sort)
    {
        // A null list leaves the query unsorted; null entries inside the list are skipped by the
        // Where below.
        if (sort == null)
            return query;

        bool first = true;
        foreach (var sortSource in sort.Where(x => x != null).SelectMany(x => x.GetOrdering()))
        {
            var orderingMode = DefineOrderMode(sortSource.Direction);

            var extractedDirection = ExtractOnlyDirection(sortSource.Direction);
            // The first entry must start a new ordering and later ones must extend it, since
            // ThenBy only works on an already ordered query.
            query = (first, extractedDirection) switch
            {
                (true, SortDirection.ASC) => query.OrderBy(sortSource.Expression, orderingMode),
                (true, SortDirection.DESC) => query.OrderByDescending(sortSource.Expression, orderingMode),
                (false, SortDirection.ASC) => (query as IOrderedQueryable<T>).ThenBy(sortSource.Expression, orderingMode),
                (false, SortDirection.DESC) => (query as IOrderedQueryable<T>).ThenByDescending(sortSource.Expression, orderingMode),
                _ => query,
            };

            // This is cleared after the first entry even when the switch left the query unchanged.
            first = false;
        }

        return query;
    }

    public static IQueryable<T> ApplyOrdering<T, TOrdering>(this IQueryable<T> query, IOrderingRequest<T, TOrdering>? sort)
        where TOrdering : IQueryOrdering<T>
    {
        // OfType narrows the request's typed orderings to the interface the other overload takes,
        // so a request with no Sort list behaves like no request.
        if (sort?.Sort != null)
            return query.ApplyOrdering(sort.Sort.OfType<IQueryOrdering<T>>());

        return query;
    }

    public static IOrderedQueryable<T> OrderBy<T, K>(this IQueryable<T> query, Expression<Func<T, K>> keySelector, OrderMode orderMode)
    {
        // For NullsLast the query is ordered first by a key built by Replace from the selector and
        // an x == null test, then by the selector itself.
        return orderMode switch
        {
            OrderMode.Default => Queryable.OrderBy(query, keySelector),
            OrderMode.NullsLast => Queryable.ThenBy(query.OrderBy(keySelector.Replace((K x) => x == null)), keySelector),
            _ => query as IOrderedQueryable<T>
        };
    }

    public static IOrderedQueryable<T> ThenBy<T, K>(this IOrderedQueryable<T> query, Expression<Func<T, K>> keySelector, OrderMode orderMode)
    {
        return orderMode switch
        {
            OrderMode.Default => Queryable.ThenBy(query, keySelector),
            OrderMode.NullsLast => Queryable.ThenBy(query.ThenBy(keySelector.Replace((K x) => x == null)), keySelector),
            _ => query
        };
    }

    public static IOrderedQueryable<T> OrderByDescending<T, K>(this IQueryable<T> query, Expression<Func<T, K>> keySelector, OrderMode orderMode)
    {
        // Descending with nulls last still sorts the null test ascending (false before true), so
        // for keys 3, null, 7 the result is 7, 3, null.
        return orderMode switch
        {
            OrderMode.Default => Queryable.OrderByDescending(query, keySelector),
            OrderMode.NullsLast => Queryable.ThenByDescending(query.OrderBy(keySelector.Replace((K x) => x == null)), keySelector),
            _ => query as IOrderedQueryable<T>
        };
    }

    public static IOrderedQueryable<T> ThenByDescending<T, K>(this IOrderedQueryable<T> query, Expression<Func<T, K>> keySelector, OrderMode orderMode)
    {
        return orderMode switch
        {
            OrderMode.Default => Queryable.ThenByDescending(query, keySelector),
            OrderMode.NullsLast => Queryable.ThenByDescending(query.ThenBy(keySelector.Replace((K x) => x == null)), keySelector),
            _ => query
        };
    }

    /// <summary>
    /// Only the two NULLS_LAST directions switch on the null-first key; every other direction uses
    /// plain ordering.
    /// </summary>
    private static OrderMode DefineOrderMode(SortDirection direction)
    {
        return direction switch
        {
            SortDirection.DESC_NULLS_LAST or SortDirection.ASC_NULLS_LAST => OrderMode.NullsLast,
            _ => OrderMode.Default,
        };
    }

    /// <summary>
    /// Maps the nulls-last variants to their base direction, so the switch in ApplyOrdering sees
    /// only ASC or DESC for them; other values pass through unchanged.
    /// </summary>
    private static SortDirection ExtractOnlyDirection(SortDirection sortDirection)
    {
        return sortDirection switch
        {
            SortDirection.DESC_NULLS_LAST => SortDirection.DESC,
            SortDirection.ASC_NULLS_LAST => SortDirection.ASC,
            _ => sortDirection,
        };
    }
}

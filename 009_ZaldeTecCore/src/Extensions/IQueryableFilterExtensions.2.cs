/*
 * Adds filter expressions to IQueryable queries as expression trees, so a query provider can
 * translate them. It can also order results by a relevance predicate.
 */
using System.Linq.Expressions;

using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

public static class IQueryableFilterExtensions
{
    public static IQueryable<T> ApplyFilter<T>(
        this IQueryable<T> query,
        IQueryFilter<T>? filter)
    {
        IEnumerable<Expression<Func<T, bool>>?>? filters = filter?.GetFilters();

        if (filters == null)
        {
            return query;
        }

        filters = filters.Where(f => f != null);

        // Each expression adds its own Where, so the filters combine with AND.
        foreach (Expression<Func<T, bool>> expression in filters!)
        {
            query = query.Where(expression!);
        }

        return query;
    }

    public static IQueryable<T> ApplyFilter<T, TFilter>(
        this IQueryable<T> query,
        IFilterRequest<T, TFilter> filter)
        where TFilter : IQueryFilter<T>
        => query.ApplyFilter(filter.Filters);

    /// <summary>
    /// Puts rows that match the relevant filter ahead of the rest, because descending order on a
    /// boolean places true before false. A null predicate leaves the query untouched.
    /// </summary>
    public static IQueryable<T> ApplyRelevation<T>(
        this IQueryable<T> query,
        IRelevantQueryFilter<T> filter)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(filter);

        Expression<Func<T, bool>>? filters = filter.GetRelevantFilter();

        if (filters == null)
        {
            return query;
        }

        IQueryable<T> resultQuery = query.OrderByDescending(filters);

        return resultQuery;
    }
}

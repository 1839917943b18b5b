/*
 * Sorts an in-memory sequence from ordering requests. The public overloads flatten the requests
 * into PropertySort entries. The internal overload then walks those entries in order: the first
 * becomes OrderBy and each later one becomes ThenBy on the same IOrderedEnumerable. Each entry's
 * direction is split into a plain ASC or DESC plus an OrderMode. String keys are compared
 * ordinally, and all other keys use Comparer<object>.Default.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

/// <summary>
/// Used to sort locally loaded data into memory collection, IQueryableHelpers - on remote data with expression trees
/// </summary>
public static class IEnumerableSortingExtensions
{
    #region Apply

    public static IEnumerable<T> ApplyOrdering<T>(this IEnumerable<T> list, IEnumerable<IQueryOrdering<T>> sort)
    {
        if (sort == null)
        {
            return list;
        }

        // Null requests are dropped. Each request's GetOrdering entries are flattened in order and
        // materialized once.
        var queryHelpers = sort.Where(x => x != null)
            .SelectMany(x => x.GetOrdering())
            .ToList();

        return list.ApplyOrdering(queryHelpers);
    }
    public static IEnumerable<T> ApplyOrdering<T, TOrdering>(this IEnumerable<T> list, IOrderingRequest<T, TOrdering> sort) where TOrdering : IQueryOrdering<T>
    {
        if (sort?.Sort != null)
        {
            // OfType casts the TOrdering elements to IQueryOrdering<T> and also drops null
            // elements.
            return list.ApplyOrdering(sort.Sort.OfType<IQueryOrdering<T>>());
        }
        else
        {
            return list;
        }
    }
    internal static IEnumerable<T> ApplyOrdering<T>(this IEnumerable<T> list, IEnumerable<PropertySort<T>> sort)
    {
        if (sort == null)
        {
            return list;
        }

        // Materializes the sort entries only when the input is not already a collection, so the
        // count and the loop do not enumerate it twice.
        var sortCollection = sort as IReadOnlyCollection<PropertySort<T>> ?? [.. sort];
        if (sortCollection.Count == 0)
        {
            // No entries means the list is returned in its original order.
            return list;
        }

        IOrderedEnumerable<T> readyOrderer = null;
        foreach (var orderBy in sortCollection)
        {
            var onlyDirection = ExtractOnlyDirection(orderBy.Direction);
            var orderMode = DefineOrderMode(orderBy.Direction);

            // When a string key selector can be obtained, sorting uses StringComparer.Ordinal on
            // it. Otherwise the object-typed expression is compiled and compared with the default
            // object comparer.
            if (orderBy.Expression.TryGetStringKeySelector(out var keySelector))
            {
                var stringKeySelector = keySelector.Compile();
                readyOrderer = list.ApplyOrdering(readyOrderer, stringKeySelector, StringComparer.Ordinal, onlyDirection, orderMode);
            }
            else
            {
                var objectKeySelector = orderBy.Expression.Compile();
                readyOrderer = list.ApplyOrdering(readyOrderer, objectKeySelector, Comparer<object>.Default, onlyDirection, orderMode);
            }
        }

        // After at least one entry readyOrderer is always set, so the fallback to list only guards
        // the type.
        return readyOrderer ?? list;
    }
    #endregion

    #region Helpers

    private static IOrderedEnumerable<T> ApplyOrdering<T, TKey>(this IEnumerable<T> source, IOrderedEnumerable<T> ordered, Func<T, TKey> keySelector, IComparer<TKey> comparer, SortDirection directionOnly, OrderMode orderMode)
    {
        if (ordered != null)
        {
            // Later entries refine the existing order and keep ties from earlier keys intact.
            return ordered.ApplyNextOrdering(keySelector, comparer, directionOnly, orderMode);
        }
        else
        {
            return source.ApplyFirstOrdering(keySelector, comparer, directionOnly, orderMode);
        }
    }
    private static IOrderedEnumerable<T> ApplyFirstOrdering<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, IComparer<TKey> comparer, SortDirection directionOnly, OrderMode orderMode)
    {
        // For NullsLast, items are first sorted by whether their key is null. Because false sorts
        // before true, non-null keys come first; the real key then orders within each group.
        return (directionOnly, orderMode) switch
        {
            (SortDirection.ASC, OrderMode.Default) => source.OrderBy(keySelector, comparer),
            (SortDirection.ASC, OrderMode.NullsLast) => source.OrderBy(x => keySelector(x).IsNull()).ThenBy(keySelector, comparer),
            (SortDirection.DESC, OrderMode.Default) => source.OrderByDescending(keySelector, comparer),
            (SortDirection.DESC, OrderMode.NullsLast) => source.OrderBy(x => keySelector(x).IsNull()).ThenByDescending(keySelector, comparer),
            _ => source.OrderBy(keySelector, comparer) // Default
        };
    }
    private static IOrderedEnumerable<T> ApplyNextOrdering<T, TKey>(this IOrderedEnumerable<T> source, Func<T, TKey> keySelector, IComparer<TKey> comparer, SortDirection directionOnly, OrderMode orderMode)
    {
        return (directionOnly, orderMode) switch
        {
            (SortDirection.ASC, OrderMode.Default) => source.ThenBy(keySelector, comparer),
            (SortDirection.ASC, OrderMode.NullsLast) => source.ThenBy(x => keySelector(x).IsNull()).ThenBy(keySelector, comparer),
            (SortDirection.DESC, OrderMode.Default) => source.ThenByDescending(keySelector, comparer),
            (SortDirection.DESC, OrderMode.NullsLast) => source.ThenBy(x => keySelector(x).IsNull()).ThenByDescending(keySelector, comparer),
            _ => source.ThenBy(keySelector, comparer) // Default
        };
    }
    private static bool IsNull<T>(this T value)
    {
        return value == null;
    }
    /// <summary>
    /// Only the two NULLS_LAST values give NullsLast; every other direction gives Default, which
    /// leaves null placement to the comparer.
    /// </summary>
    private static OrderMode DefineOrderMode(SortDirection direction)
    {
        OrderMode orderModeResult;
        if (direction == SortDirection.DESC_NULLS_LAST || direction == SortDirection.ASC_NULLS_LAST)
        {
            orderModeResult = OrderMode.NullsLast;
        }
        else
        {
            orderModeResult = OrderMode.Default;
        }

        return orderModeResult;
    }
    /// <summary>
    /// Maps DESC_NULLS_FIRST and DESC_NULLS_LAST to DESC, maps ASC_NULLS_FIRST and ASC_NULLS_LAST
    /// to ASC, and returns any other value unchanged.
    /// </summary>
    private static SortDirection ExtractOnlyDirection(SortDirection sortDirection)
    {
        SortDirection orderModeResult;
        // if value descending
        if (sortDirection == SortDirection.DESC_NULLS_FIRST || sortDirection == SortDirection.DESC_NULLS_LAST)
        {
            orderModeResult = SortDirection.DESC;
        }
        else if (sortDirection == SortDirection.ASC_NULLS_FIRST || sortDirection == SortDirection.ASC_NULLS_LAST)
        {
            orderModeResult = SortDirection.ASC;
        }
        else
        {
            orderModeResult = sortDirection;
        }

        return orderModeResult;
    }
    #endregion
}

/*
 * Orders in-memory sequences by wrapping them with AsQueryable and passing them to the IQueryable
 * ordering extension.
 */
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

public static class IEnumerableSortingExtensions
{
    public static IEnumerable<T> ApplyOrdering<T>(
        this IEnumerable<T> list,
        IEnumerable<IQueryOrdering<T>?>? sort) =>
        list.AsQueryable().ApplyOrdering(sort);

    /// <summary>
    /// A null request or a null Sort returns the list unchanged, and OfType drops null entries from
    /// Sort.
    /// </summary>
    public static IEnumerable<T> ApplyOrdering<T, TOrdering>(
        this IEnumerable<T> list,
        IOrderingRequest<T, TOrdering> sort)
        where TOrdering : IQueryOrdering<T> =>
        sort?.Sort != null ? list.ApplyOrdering(sort.Sort.OfType<IQueryOrdering<T>>()) : list;
}

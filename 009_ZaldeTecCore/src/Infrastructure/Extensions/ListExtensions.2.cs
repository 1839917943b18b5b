/*
 * Appends a collection to a list and does nothing when the collection is null.
 */
namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class ListExtensions
{
    public static void TryAddRange<T>(this List<T> list, IEnumerable<T>? collection)
    {
        if (collection != null)
        {
            list.AddRange(collection);
        }
    }
}

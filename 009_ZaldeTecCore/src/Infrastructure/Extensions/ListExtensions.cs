using System.Collections.Generic;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class ListExtensions
{
    /// <summary>
    /// A null collection does nothing. The list itself must not be null.
    /// </summary>
    public static void TryAddRange<T>(this List<T> list, IEnumerable<T> collection)
    {
        if (collection != null)
        {
            list.AddRange(collection);
        }
    }
}

using System.Collections.Generic;
using System.Linq;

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

    /// <summary>
    /// Whether the requested group ids differ from the current ones as sets: order and repeats do
    /// not count, so {1, 2} and [2, 1, 1] are unchanged. A null request leaves the groups as they are.
    /// </summary>
    public static bool IsGroupsChanged(this List<int> currentGroups, int[]? requestedGroups)
    {
        return requestedGroups != null && !currentGroups.ToHashSet().SetEquals(requestedGroups);
    }
}

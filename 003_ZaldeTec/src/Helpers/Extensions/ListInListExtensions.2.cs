/*
 * Builds new outer and inner lists and fills them with each element's DeepCopy result. A null
 * source list throws from Select.
 */
using System.Collections.Generic;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Helpers.Extensions;

public static class ListInListExtensions
{
    public static List<List<DataConfigItem>> DeepCopy(this List<List<DataConfigItem>> list)
    {
        return new List<List<DataConfigItem>>(
            list.Select(x => x.Select(dc => dc.DeepCopy()).ToList())
        );
    }
}

/*
 * Copies a nested list of DataConfigItem, building new outer and inner lists and copying each
 * element through its DeepCopy.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Helpers.Extensions
{
    public static class ListInListExtensions
    {
        public static List<List<DataConfigItem>> DeepCopy(this List<List<DataConfigItem>> list)
        {
            return new List<List<DataConfigItem>>(list.Select(x => x.Select(dc => dc.DeepCopy()).ToList()));
        }
    }
}

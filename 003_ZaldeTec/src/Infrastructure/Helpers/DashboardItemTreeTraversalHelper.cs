/*
 * Orders the ids of a dashboard item subtree so that each child comes before its parent. It builds
 * a parent-to-children map, then walks depth-first from the root and adds each id after its
 * children.
 */
namespace ZaldeTec.Infrastructure.Helpers
{
    internal static class DashboardItemTreeTraversalHelper
    {
        public static IReadOnlyList<int> GetBottomUpIds(
            int rootItemId,
            IEnumerable<DashboardItemHierarchyNode> dashboardItems)
        {
            // Items with no parent are left out of this map, and the root needs no entry.
            var childrenByParentId = dashboardItems
                .Where(item => item.ParentItemId.HasValue)
                .GroupBy(item => item.ParentItemId!.Value)
                .ToDictionary(group => group.Key, group => group.Select(item => item.Id).ToArray());

            var orderedIds = new List<int>();
            var visitedIds = new HashSet<int>();
            AddBottomUp(rootItemId, childrenByParentId, visitedIds, orderedIds);

            return orderedIds;
        }

        private static void AddBottomUp(
            int itemId,
            IReadOnlyDictionary<int, int[]> childrenByParentId,
            HashSet<int> visitedIds,
            List<int> result)
        {
            // The visited set lists each id once and stops cycles. For root 1 with children 2 and
            // 3, where 2 has child 4, the result is 4, 2, 3, 1.
            if (!visitedIds.Add(itemId))
                return;

            if (childrenByParentId.TryGetValue(itemId, out var childIds))
            {
                foreach (var childId in childIds)
                    AddBottomUp(childId, childrenByParentId, visitedIds, result);
            }

            result.Add(itemId);
        }
    }
}

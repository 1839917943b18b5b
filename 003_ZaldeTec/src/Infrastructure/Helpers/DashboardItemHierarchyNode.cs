namespace ZaldeTec.Infrastructure.Helpers
{
    /// <summary>
    /// Simple helper data-structure representing a dashboard item node with its hierarchy information.
    /// </summary>
    /// <param name="Id">Dashboard item id.</param>
    /// <param name="ParentItemId">Parent dashboard item id.</param>
    internal sealed record DashboardItemHierarchyNode(int Id, int? ParentItemId);
}

namespace ZaldeTec.ViewModels.Dashboard;

/// <summary>
/// One entry of the dashboard-sort-order request: the dashboard id and the position to store in
/// its SortOrder.
/// </summary>
public sealed class DashboardSortOrderViewModel
{
    public int Id { get; set; }

    public int SortOrder { get; set; }
}

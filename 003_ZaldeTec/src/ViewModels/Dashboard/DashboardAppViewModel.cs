namespace ZaldeTec.ViewModels.Dashboard;

/// <summary>
/// Dashboards of an application as the user sees them: the shared ones and the user's own, each in
/// sort order.
/// </summary>
public sealed class DashboardAppViewModel
{
    public List<DashboardViewModel>? Shared { get; set; }

    public List<DashboardViewModel>? Custom { get; set; }
}

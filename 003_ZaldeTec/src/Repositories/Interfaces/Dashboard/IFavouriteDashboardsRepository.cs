namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for favourite dashboards.
/// </summary>
public interface IFavouriteDashboardsRepository
{
}

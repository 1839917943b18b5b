/*
 * Read-only contract: favourite dashboards can only be listed by filter here, and the list comes
 * wrapped in an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for favourite dashboards.
/// </summary>
public interface IFavouriteDashboardsRepository
{
    Task<OperationResult<List<FavouriteDashboardsRepositoryModel>>> GetAllWhereAsync(FavouriteDashboardsRepositoryFilter filter, CancellationToken cToken = default);
}

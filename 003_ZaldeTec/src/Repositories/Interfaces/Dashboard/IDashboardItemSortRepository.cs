/*
 * Declares filtered listing, create, update and ranged delete for dashboard item sort models;
 * results come back as plain models, and the delete by a set of ids returns a bare Task with no
 * value.
 */
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for dashboard item sort.
/// </summary>
public interface IDashboardItemSortRepository
{
    Task<List<DashboardItemSortRepositoryModel>> GetAllWhereAsync(DashboardItemSortRepositoryFilter filter, CancellationToken cToken = default);

    Task<DashboardItemSortRepositoryModel> CreateAsync(DashboardItemSortRepositoryModel entity, CancellationToken cToken = default);

    Task<DashboardItemSortRepositoryModel> UpdateAsync(int id, DashboardItemSortRepositoryModel entity, CancellationToken cToken = default);

    Task DeleteRangeByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default);
}

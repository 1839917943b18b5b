/*
 * Contract for reading, creating and updating top N models of dashboard items. Results come back
 * as plain models, not wrapped in OperationResult.
 */
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for dashboard item top n.
/// </summary>
public interface IDashboardItemTopNRepository
{
    Task<List<TopNRepositoryModel>> GetAllWhereAsync(TopNRepositoryFilter filter, CancellationToken cToken = default);

    Task<TopNRepositoryModel> CreateAsync(TopNRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// The id of the row to update is passed apart from the entity.
    /// </summary>
    Task<TopNRepositoryModel> UpdateAsync(int id, TopNRepositoryModel entity, CancellationToken cToken = default);
}

/*
 * Declares filtered listing, create and ranged delete for dashboard item data settings, typed
 * through the IDataSettingsRepositoryModel interface.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for dashboard item base data settings.
/// </summary>
public interface IDashboardItemBaseDataSettingsRepository
{
    Task<OperationResult<List<IDataSettingsRepositoryModel>>> GetAllWhereAsync(FieldSettingsRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<IDataSettingsRepositoryModel>> CreateAsync(IDataSettingsRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// Returns a bare Task with no result value, and takes many ids in one call.
    /// </summary>
    Task DeleteRangeByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default);
}

/*
 * Contract for view settings of dashboard items, typed by the base view settings model. Every call
 * returns an OperationResult, so callers check the result before using its value.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for dashboard item view settings.
/// </summary>
public interface IDashboardItemViewSettingsRepository
{
    Task<OperationResult<List<BaseViewSettingsRepositoryModel>>> GetAllWhereAsync(DashboardItemViewSettingsRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<BaseViewSettingsRepositoryModel>> CreateAsync(BaseViewSettingsRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// The row to update is picked by id, not by the entity.
    /// </summary>
    Task<OperationResult<BaseViewSettingsRepositoryModel>> UpdateAsync(int id, BaseViewSettingsRepositoryModel entity, CancellationToken cToken = default);
}

/*
 * Contract for total mode data settings of dashboard items, handled in batches. Read and bulk
 * delete share one query filter type.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Repositories.Interfaces;

/// <summary>
/// Data access for dashboard item data settings.
/// </summary>
public interface IDashboardItemDataSettingsRepository
{
    Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> GetAllWhereAsync(DashboardItemDataSettingsRepositoryQueryFilter filter, CancellationToken cToken = default);

    /// <summary>
    /// Inputs are CreateTotalModeDataSettings items; the created models come back in an
    /// OperationResult.
    /// </summary>
    Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> CreateRangeAsync(IEnumerable<CreateTotalModeDataSettings> models, CancellationToken cToken = default);

    Task<List<TotalModeDataSettingsRepositoryModel>> UpdateRangeAsync(IEnumerable<TotalModeDataSettingsRepositoryModel> models, CancellationToken cToken = default);

    /// <summary>
    /// Takes the read's filter type, so the same filter that lists rows can delete them.
    /// </summary>
    Task DeleteRangeWhereAsync(DashboardItemDataSettingsRepositoryQueryFilter filter, CancellationToken cToken = default);
}

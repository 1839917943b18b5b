/*
 * Saves the drilled dimensions applied to a dashboard item and reads drill states by filter.
 * Saving takes drilled-dimension models, while reading returns drill-state models.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDashboardItemDrillStateService
{
    Task<OperationResult> SaveAppliedDashboardItemDrillStateAsync(
        IEnumerable<DrilledDimensionRepositoryModel > drilledFields, int applicationId, int dashboardItemId, CancellationToken cToken = default);
    Task<OperationResult<List<DrillStateRepositoryModel>>> GetAllWhereAsync(DrillStateRepositoryFilter filter, CancellationToken cToken = default);
}

/*
 * Declares saving of the drilled dimensions applied to a dashboard item and filtered reading of
 * stored drill states, both returning OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDashboardItemDrillStateService
{
    /// <summary>
    /// Takes any enumerable of drilled dimensions, so a list or a lazy sequence both work. The
    /// application and item ids scope the save.
    /// </summary>
    Task<OperationResult> SaveAppliedDashboardItemDrillStateAsync(
        IEnumerable<DrilledDimensionRepositoryModel> drilledFields,
        int applicationId, int dashboardItemId, CancellationToken cToken = default);

    Task<OperationResult<List<DrillStateRepositoryModel>>> GetAllWhereAsync(
        DrillStateRepositoryFilter filter, CancellationToken cToken = default);
}

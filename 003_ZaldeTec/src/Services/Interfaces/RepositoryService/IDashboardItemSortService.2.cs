/*
 * Reads the sort settings of dashboard items by filter and saves applied sorts. A sort can be
 * saved as a flat map keyed by string or as a sequence of sort properties.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDashboardItemSortService
{
    Task<OperationResult<List<DashboardItemSortRepositoryModel>>>
        GetAllWhereAsync(DashboardItemSortRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult> SaveAppliedFlatSortAsync(Dictionary<string, SortProperties> sorts, int dashboardItemId,
        int applicationId, CancellationToken cToken = default);

    /// <summary>
    /// This save also takes a flag for whether operations on dashboard item data settings are
    /// required, plus the graph type; the flat save takes neither.
    /// </summary>
    Task<OperationResult> SaveAppliedSortAsync(
        IEnumerable<ISortProperties> sorts,
        int dashboardItemId, int applicationId,
        bool isOperationsRequiredWithDashboardItemDataSettings,
        GraphType graphType,
        CancellationToken cToken = default);
}

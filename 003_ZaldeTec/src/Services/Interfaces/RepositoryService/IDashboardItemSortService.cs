/*
 * Declares sort settings of dashboard items. It covers filtered reading of stored sorts, saving
 * them either as a string-keyed map or as a sequence of sort properties, rebuilding sort
 * properties from stored fields and sorts, and deleting sorts by id.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Repositories.RepositoryModel.DataSet;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDashboardItemSortService
{
    Task<OperationResult<List<DashboardItemSortRepositoryModel>>> GetAllWhereAsync(
        DashboardItemSortRepositoryFilter filter,
        CancellationToken cToken = default);

    /// <summary>
    /// Because the sorts arrive in a dictionary, each string key holds at most one SortProperties
    /// entry.
    /// </summary>
    Task<OperationResult> SaveAppliedFlatSortAsync(Dictionary<string, SortProperties> sorts, int dashboardItemId,
        int applicationId, CancellationToken cToken = default);

    /// <summary>
    /// Also receives the graph type and a flag for whether the item's data settings must be handled
    /// too.
    /// </summary>
    public Task<OperationResult> SaveAppliedSortAsync(IEnumerable<ISortProperties> sorts, int dashboardItemId,
        int applicationId,
        bool isOperationsRequiredWithDashboardItemDataSettings,
        GraphType graphType,
        CancellationToken cToken = default);
    
    /// <summary>
    /// The pivot and heat map settings default to null, so callers without them can leave them out.
    /// </summary>
    List<SortProperties> GetSortProperties(
        List<IFieldRepositoryModel> fieldList,
        List<DashboardItemSortRepositoryModel> sortList,
        List<PivotDataSettingsRepositoryModel>? pivotSortList = null,
        List<HeatMapDataSettingsRepositoryModel>? heatMapDataSettings = null);

    /// <summary>
    /// Returns the same dictionary shape that SaveAppliedFlatSortAsync accepts.
    /// </summary>
    Dictionary<string, SortProperties> GetFlatSortProperties(List<IFieldRepositoryModel> fieldList,
        List<DashboardItemSortRepositoryModel> sortList);

    /// <summary>
    /// Returns a plain Task, so no OperationResult reports the outcome.
    /// </summary>
    Task DeleteRangeByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default);
}

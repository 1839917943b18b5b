/*
 * Saves the top-N setting applied to a dashboard item and reads top-N records by filter.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDashboardItemTopService
{
    Task<OperationResult> SaveAppliedDashboardItemTopAsync(IDataTopN property, int dashboardItemId, int applicationId,
        CancellationToken cToken = default);

    Task<OperationResult<List<TopNRepositoryModel>>> GetAllWhereAsync(TopNRepositoryFilter filter, CancellationToken cToken = default);
}

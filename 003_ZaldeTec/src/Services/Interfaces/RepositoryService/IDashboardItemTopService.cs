/*
 * Declares saving of the top N limit applied to a dashboard item and filtered reading of stored
 * top N records.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDashboardItemTopService
{
    /// <summary>
    /// Accepts any IDataTopN implementation as the limit source. The item and application ids scope
    /// the save.
    /// </summary>
    Task<OperationResult> SaveAppliedDashboardItemTopAsync(IDataTopN property, int dashboardItemId,
        int applicationId, CancellationToken cToken = default);

    Task<OperationResult<List<TopNRepositoryModel>>> GetAllWhereAsync(
        TopNRepositoryFilter filter,
        CancellationToken cToken = default);
}

/*
 * Declares filtered reading and saving of custom value configurations for dashboard items, with
 * results wrapped in OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Repositories.Implementation.Dashboard;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface ICustomValueConfigService
{
    Task<OperationResult<List<CustomValuesConfigsRepositoryModel>>> GetAllWhereAsync(
        CustomValuesConfigsRepositoryFilter filter, CancellationToken cToken = default);

    /// <summary>
    /// The application id and dashboard item id together scope where the list is saved as the
    /// applied custom values.
    /// </summary>
    Task<OperationResult> SaveAppliedCustomValueAsync(List<CustomValuesConfigsRepositoryModel> models,
        int applicationId, int dashboardItemId, CancellationToken cToken = default);
}

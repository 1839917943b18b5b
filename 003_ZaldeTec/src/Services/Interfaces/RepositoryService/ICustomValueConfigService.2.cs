/*
 * Reads custom value configs by filter, and saves the configs applied to a dashboard item within
 * an application.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface ICustomValueConfigService
{
    Task<OperationResult<List<CustomValuesConfigsRepositoryModel>>>GetAllWhereAsync(CustomValuesConfigsRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult> SaveAppliedCustomValueAsync(List<CustomValuesConfigsRepositoryModel> models,
        int applicationId, int dashboardItemId,
        CancellationToken cToken = default);
}

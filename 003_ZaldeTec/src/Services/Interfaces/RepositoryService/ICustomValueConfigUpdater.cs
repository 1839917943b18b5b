/*
 * Declares one asynchronous update of a custom value configuration that receives both its new and
 * previous state and the owning application id.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface ICustomValueConfigUpdater
{
    Task<OperationResult> UpdateAsync(CustomValuesConfigsRepositoryModel newModel,
        CustomValuesConfigsRepositoryModel oldModel, int applicationId, CancellationToken cToken = default);
}

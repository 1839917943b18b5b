/*
 * Updates a custom value config, given both the new and the old model and the application id.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface ICustomValueConfigUpdater
{
    Task<OperationResult> UpdateAsync(CustomValuesConfigsRepositoryModel newModel, CustomValuesConfigsRepositoryModel oldModel, int applicationId,
        CancellationToken cToken = default);
}

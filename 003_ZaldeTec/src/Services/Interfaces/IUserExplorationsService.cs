/*
 * Declares one cancellable operation that creates or updates a user exploration model and returns
 * it wrapped in an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.Interfaces;

public interface IUserExplorationsService
{
	Task<OperationResult<UserExplorationsRepositoryModel>> CreateOrUpdateAsync(UserExplorationsRepositoryModel exploration, CancellationToken cToken = default);
}

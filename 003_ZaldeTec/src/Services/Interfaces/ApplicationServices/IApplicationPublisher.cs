/*
 * Declares moving applications into directories. The bulk form takes Guids and target directory
 * ids for a user, and the single form takes int ids; both carry override and publish flags.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationPublisher
{
	Task<IOperationResult<List<Database.Entities.Application>>> MoveApplicationsAsync(string userId,
		List<Guid> appIds,
		List<int> destinationDirectoryIds, bool overrideApplication, bool needPublish,
		CancellationToken cToken = default);

	Task<IOperationResult<Database.Entities.Application>> MoveApplicationAsync(int applicationId, int directoryId,
		bool overrideApplication, bool needPublish);
}

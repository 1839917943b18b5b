/*
 * Declares two updates keyed by application Guid. One is a full update from a view model for a
 * user; the other changes the name and description, and either may be null.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationUpdater
{
	Task<IOperationResult<Database.Entities.Application>> UpdateApplicationAsync(string userId, Guid applicationId,
		ApplicationViewModel applicationViewModel);

	Task<IOperationResult<Database.Entities.Application>> UpdateApplicationInfoAsync(Guid applicationId,
		string? newName, string? newDescription, string modifierUserId);
}

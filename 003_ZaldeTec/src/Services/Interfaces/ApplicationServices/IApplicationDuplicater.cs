/*
 * Declares duplicating an application for a user from a DuplicatingApplicationViewModel, with a
 * flag marking calls from the admin API.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationDuplicater
{
	Task<IOperationResult<Database.Entities.Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model,
		string userId, bool isAdminApi, CancellationToken cToken = default);
}

/*
 * Declares deleting applications by Guid, by entity, or in bulk, plus deleting calendars for an
 * array of application ids. Each method returns an untyped operation result.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationDeleter
{
	Task<IOperationResult> DeleteApplicationAsync(Guid applicationId, CancellationToken cToken = default);

	Task<IOperationResult> DeleteCalendarsAsync(int[] applicationId, CancellationToken cToken = default);

	Task<IOperationResult> BulkDeleteApplicationsAsync(IList<Guid> applicationIds, CancellationToken cToken = default);

	/// <summary>
	/// Overload resolution goes by element type: Guid lists pick the application-id form, and int
	/// lists pick this directory-id form.
	/// </summary>
	Task<IOperationResult> BulkDeleteApplicationsAsync(IReadOnlyList<int> directoryIds,
		CancellationToken cToken = default);

	Task<IOperationResult> DeleteApplicationByEntityAsync(Database.Entities.Application application,
		CancellationToken cToken = default);
}

/*
 * Declares read access to applications: lookup by id, a directory's applications for a user, and a
 * paged list of all applications for an admin page.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationGetter
{
	Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(string userId, DirectoryDTO directoryDto,
		DirectoryApplicationsRequest request);

	/// <summary>
	/// The two GetApplicationByIdAsync overloads differ only by key type, int or Guid, so the
	/// argument's type picks the overload.
	/// </summary>
	Task<IOperationResult<Database.Entities.Application>> GetApplicationByIdAsync(int applicationId,
		CancellationToken cToken = default);

	Task<IOperationResult<Database.Entities.Application>> GetApplicationByIdAsync(Guid applicationId,
		CancellationToken cToken = default);

	Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedAllApplicationsAsync(
		ApplicationPageRequest request, CancellationToken cancellationToken = default);
}

/*
 * Gathers into one contract the operations declared separately by the creater, updater, getter,
 * deleter, duplicater, export, publisher and importer interfaces, using the same parameter types.
 * It also adds three members of its own: saving related data, listing visualizations and building
 * a directory tree for a claims principal. It inherits none of those interfaces, so a signature
 * change in a narrow interface is not carried here.
 */
using System.Security.Claims;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationService
{
	/// <summary>
	/// Same shape as IApplicationCreater.CreateApplicationAsync, and like it this method takes no
	/// cancellation token.
	/// </summary>
	Task<IOperationResult<Database.Entities.Application>> CreateApplicationAsync(
		ApplicationViewModel applicationModel, string userId, string createdBy);

	Task<IOperationResult<Database.Entities.Application>> UpdateApplicationAsync(string userId, Guid applicationId,
		ApplicationViewModel applicationViewModel);

	Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(string userId, DirectoryDTO directoryDto,
		DirectoryApplicationsRequest request);

	Task<IOperationResult<Database.Entities.Application>> GetApplicationByIdAsync(int applicationId,
		CancellationToken cToken = default);

	Task<IOperationResult<Database.Entities.Application>> GetApplicationByIdAsync(Guid applicationId,
		CancellationToken cToken = default);

	Task<IOperationResult> DeleteApplicationAsync(Guid applicationId, CancellationToken cToken = default);

	Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModelAsync(Database.Entities.Application application,
		ResourceModifierViewModel accessModifiers, CancellationToken cToken = default);

	/// <summary>
	/// Takes the source entity itself rather than an id; no narrower interface declares this
	/// method.
	/// </summary>
	Task<IOperationResult> SaveApplicationRelatedDataAsync(Database.Entities.Application sourceApplication,
		ApplicationRelatedDataViewModel applicationParameters, CancellationToken cToken = default);

	Task<IOperationResult<Database.Entities.Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model,
		string userId, bool isAdminApi, CancellationToken cToken = default);

	/// <summary>
	/// Keyed by Guid, with the visualizations returned as an IEnumerable inside the operation
	/// result.
	/// </summary>
	Task<IOperationResult<IEnumerable<Visualization>>> GetVisualizationsByApplicationIdAsync(
		Guid applicationId, CancellationToken cancellationToken = default);

	/// <summary>
	/// The multi-application export returns a named tuple of the view model and copied file
	/// strings, while the single-Guid overload below returns an ExportedApplicationDataDto.
	/// </summary>
	Task<IOperationResult<(ApplicationsExportViewModel ExportViewModel, List<string> CopiedFiles)>>
		GetApplicationsExportDataAsync(
			Guid[] appIds,
			bool needDataSourceExport,
			bool needSecurityRulesExport,
			CancellationToken cToken = default);

	Task<IOperationResult<ExportedApplicationDataDto>> GetApplicationsExportDataAsync(
		Guid applicationId,
		bool needDataSourceExport,
		bool needSecurityRulesExport,
		ZaldeTecUser? user = null,
		ExportEnvironmentDto? environmentDto = null,
		CancellationToken cToken = default);

	/// <summary>
	/// The parameter names differ from IApplicationPublisher's, but positions and types match;
	/// callers using named arguments through this interface must use these names.
	/// </summary>
	Task<IOperationResult<List<Database.Entities.Application>>> MoveApplicationsAsync(string userId,
		List<Guid> applicationIds, List<int> directoryIds, bool overrideApplication, bool needPublish,
		CancellationToken cToken = default);

	Task<IOperationResult<Database.Entities.Application>> UpdateApplicationInfoAsync(Guid applicationId, string? newName,
		string? newDescription, string modifierUserId);

	/// <summary>
	/// The element type decides the overload: IList&lt;Guid&gt; carries application ids, and an int
	/// list binds to the directory-id overload below.
	/// </summary>
	Task<IOperationResult> BulkDeleteApplicationsAsync(IList<Guid> applicationIds, CancellationToken cToken = default);

	Task<IOperationResult> BulkDeleteApplicationsAsync(IReadOnlyList<int> directoryIds,
		CancellationToken cToken = default);

	Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedAllApplicationsAsync(
		ApplicationPageRequest request, CancellationToken cancellationToken = default);

	/// <summary>
	/// Matches IApplicationImporter's version, except that the token is optional here and the last
	/// string is named filePath.
	/// </summary>
	Task<IOperationResult> ImportApplicationsAsync(
		string ownerId,
		List<AppImportInfo> applications,
		ApplicationsExportViewModel applicationsExportView,
		bool needDataSourceExport,
		bool exportSecurityRules,
		string filePath,
		CancellationToken cToken = default);

	/// <summary>
	/// Here the export view model parameter is named zipFile.
	/// </summary>
	Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(
		string fileName,
		ApplicationsExportViewModel zipFile,
		CancellationToken cToken);

	Task<IOperationResult> ImportApplicationAsync(
		ApplicationImportRequestModel importModel,
		ApplicationsExportViewModel applicationsExportView,
		CancellationToken cToken = default
	);
	
	/// <summary>
	/// Takes the caller's ClaimsPrincipal rather than a user id string, and has no cancellation
	/// token.
	/// </summary>
	Task<IEnumerable<Database.Entities.Directory>> GetApplicationsTreeAsync(ClaimsPrincipal user);
}

/*
 * Declares three import operations over an ApplicationsExportViewModel. They are a preview for a
 * named file, a single import driven by a request model, and a bulk import for an owner with
 * data-source and security-rule flags.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationImporter
{
	/// <summary>
	/// Unlike the single import, the bulk import requires a cancellation token.
	/// </summary>
	Task<IOperationResult> ImportApplicationsAsync(
		string ownerId,
		List<AppImportInfo> applications,
		ApplicationsExportViewModel applicationsExportView,
		bool needDataSourceExport,
		bool exportSecurityRules,
		string fileName,
		CancellationToken cToken
	);

	Task<IOperationResult> ImportApplicationAsync(
		ApplicationImportRequestModel importModel,
		ApplicationsExportViewModel applicationsExportView,
		CancellationToken cToken = default
	);

	Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(
		string fileName,
		ApplicationsExportViewModel applicationsExportView,
		CancellationToken cToken
	);
}

/*
 * Declares two export entry points. One builds an ExportedApplicationDataDto for a single
 * application Guid, optionally for a given user and environment. The other builds an export view
 * model and a list of copied file strings for several Guids.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IAppExportModelCreator
{
	Task<IOperationResult<ExportedApplicationDataDto>> GetApplicationsExportDataAsync(
		Guid applicationId,
		bool needDataSourceExport,
		bool needSecurityRulesExport,
		ZaldeTecUser? user = null,
		ExportEnvironmentDto? environmentDto = null,
		CancellationToken cToken = default);

	/// <summary>
	/// The result is a named tuple, so callers read ExportViewModel and CopiedFiles by name.
	/// </summary>
	Task<IOperationResult<(ApplicationsExportViewModel ExportViewModel, List<string> CopiedFiles)>>
		GetApplicationsExportDataAsync(
			Guid[] appIds,
			bool needDataSourceExport,
			bool needSecurityRulesExport,
			CancellationToken cToken = default);
}

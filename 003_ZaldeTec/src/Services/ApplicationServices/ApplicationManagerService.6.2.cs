/*
 * Admin-side entry points for importing applications from export files and for publishing a single
 * application. Each import method checks the caller's rights before doing any work and returns
 * AccessDenied on failure. The import, preview and publish logic itself lives in other services,
 * and their results come back unchanged except where publishing reduces a list result to one item.
 */
#region

using ZaldeTec.Database.Models.Enums;
using System.Collections.Concurrent;
using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.Database.Entities;
#endregion

#region

using List = System.Collections.Generic.List<ZaldeTec.Database.Entities.Application>;

#endregion

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService {
    /// <summary>
    /// Checks update rights first. Then, only when an owner id is supplied, it requires that user
    /// to be active, and an inactive owner also yields AccessDenied.
    /// </summary>
    public async Task<IOperationResult> ImportApplicationCheckerAsync(
        ApplicationImportRequestModel importModel,
        CancellationToken cToken) {
        if (!await _accessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update))
            return OperationResult.AccessDenied();

        if (!string.IsNullOrEmpty(importModel.OwnerId)) {
            var targetUserIsActive = await _usersService.UserIsActivePro(importModel.OwnerId);

            if (!targetUserIsActive) return OperationResult.AccessDenied();
        }

        // The export contents are read by file name. A null Result counts as a missing file and is
        // reported as NotFound carrying a FileNotFoundException with that name.
        var applicationsExportViewResult = await _filesService.GetApplicationExportViewAsync(importModel.FileName);

        if (applicationsExportViewResult.Result == null)
            return OperationResult.NotFound(new FileNotFoundException(importModel.FileName));

        var operationResult = await _applicationService.ImportApplicationAsync(
            importModel,
            applicationsExportViewResult.Result,
            cToken);

        return operationResult;
    }


    /// <summary>
    /// Access is checked for the current user's id against the page and operation the caller passes
    /// in. A denial is written to the security audit as a failed import before returning.
    /// </summary>
    public async Task<IOperationResult> ImportApplicationsAsync(List<AppImportInfo> applications,
        ApplicationsExportViewModel applicationsExportView, bool needDataSourceExport, bool exportSecurityRules,
        string fileName, AdminPageType pageType, AllowOperationType operationType, CancellationToken cToken) {
        var userId = await _usersService.GetCurrentUserIdAsync();

        if (!await _adminAccessService.IsMethodAccessible(pageType, operationType,
                userId)) {
            await _auditService.AddSecurityAuditRecordAsync(
                SecurityLoggableAction.ApplicationsImported,
                ImportanceLevel.Error,
                "application", null, null, null,
                "Failed", nameof(StatusOperation.AccessDenied));
            return OperationResult.AccessDenied();
        }

        var operationResult = await _applicationService.ImportApplicationsAsync(userId, 
            applications, 
            applicationsExportView, 
            needDataSourceExport, 
            exportSecurityRules, 
            fileName, 
            cToken);

        return operationResult;
    }


    /// <summary>
    /// Both inputs may be null and are forwarded as they are, so the application service decides
    /// how to handle missing preview data.
    /// </summary>
    public async Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(
        string? importPreviewModel,
        ApplicationsExportViewModel? formFile,
        CancellationToken cToken) {
        if (!await _accessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update))
            return OperationResult.AccessDenied<ApplicationImportPreviewResponseModel>();

        var operationResult = await _applicationService.ImportPreviewAsync(importPreviewModel, formFile, cToken);

        return operationResult;
    }

    /// <summary>
    /// Publishes one application into one directory by wrapping both ids in one-element lists and
    /// reusing the batch path. The list result is then mapped back to a single item.
    /// </summary>
    public async Task<IOperationResult<Application>> PublishApplicationAsync(string userId, ApplicationPublishViewModel applicationPublishInput, bool isAdminApi) {
        var result = await PublishApplicationsAsync(userId, new List<Guid>(){applicationPublishInput.ApplicationId}, new List<int>(){applicationPublishInput.DirectoryId}, applicationPublishInput.Override, isAdminApi);

        switch (result.Status) 
        {
            case StatusOperation.Success:
                // Returns the first element. If the result list is null, success is still
                // reported, but with a null item.
                return OperationResult.Success(result.Result?[0]);
            case StatusOperation.AccessDenied:
                return OperationResult.AccessDenied<Application>();
            case StatusOperation.NotFound:
                return OperationResult.NotFound<Application>();
            case StatusOperation.Exception:
                return OperationResult.Error<Application>(result.Exception);
            // Any status not handled above raises ArgumentException instead of being returned as
            // an operation result.
            default:
                throw new ArgumentException();
        }
    }
}

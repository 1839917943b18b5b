/*
 * Gates application export, the admin applications page, duplication options and data set import
 * previews behind access checks, then hands the real work to _applicationService. Each method
 * follows the same path: load or resolve the target, check the caller's rights, and return
 * AccessDenied, NotFound or the delegated result. Export differs by caller: the admin API checks
 * page-level rights, while other callers are filtered per application and audited when nothing is
 * allowed.
 */
using ZaldeTec.Database.Models.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.DataTransfer;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.TreeNode;
using ZaldeTec.Core.Validations;
using ZaldeTec.DataTransfer.Import.Import;
using ZaldeTec.DbContexts;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.ExternalUserImport.Import;
using ZaldeTec.ExternalUserImport.Import.Base;
using ZaldeTec.ExternalUserImport.Import.Extensions;
using ZaldeTec.FileService.FileService;
using ZaldeTec.FileService.UploadImage;
using ZaldeTec.Helpers.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Server.Helpers;
using ZaldeTec.Services.DataProcessServices.LinkProcessing;
using ZaldeTec.Services.DataSetServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Localization;
using ZaldeTec.Services.ValidationAttributes;
using ZaldeTec.Services.Validations.Custom;
using ZaldeTec.Services.Validations.DataTransfer.Runtime;
using ZaldeTec.Services.Validations.DataTransfer.VismartFileLoader;
using ZaldeTec.UserIdSession;
using ZaldeTec.ViewModels.Application;
using ServicesGroupBack.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using ZiggyCreatures.Caching.Fusion;
using ZaldeTec.Core.Enums.Audit;
using ZaldeTec.Core.Enums.Training;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Resources;
using ZaldeTec.Server.Helpers.CustomValidations;
using ZaldeTec.Services.FolderServices;
using ZaldeTec.Services.Interfaces.TreeService;
using ZaldeTec.Services.ModelServices.TreeNode;
using ZaldeTec.Services.Resources;
using ZaldeTec.Services.SynchronizeServices;
using ZaldeTec.Services.Validations.DataTransfer.DataSourceValidations;
using ZaldeTec.ViewModels.Application.ClientView.Treeview;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.ETL.Edit;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService
{
    #region Application manager page

    /// <summary>
    /// Access is decided one of two ways. The admin API checks a page-level permission for the
    /// given page and operation. Other callers keep only the applications they may export. Partial
    /// access still exports the allowed subset.
    /// </summary>
    public async Task<IOperationResult<(ApplicationsExportViewModel viewModel, List<string> unauthorizedToExport)>>
        GetApplicationsExportDataByIdsAsync(IEnumerable<Guid> applicationIds, bool isAdminApi, AdminPageType pageType,
        AllowOperationType operationType,
        string userId, bool needDataSourceExport, bool needSecurityRulesExport)
    {

        var applications = await _appRepo.GetAppsAsync(applicationIds, true);

        // Ids come from the loaded applications, so requested ids with no matching application
        // drop out here.
        var ids = applications.Select(a => a.Id).Order().ToList();
        // Sorted ids give a stable audit string, e.g. loaded ids {B, A} produce "A, B".
        var idsStr = string.Join(", ", ids.OrderBy(o => o));

        if (isAdminApi)
        {
            // The admin path keeps every loaded id once this check passes; no per-application
            // filtering happens.
            var hasAdminAccess = await _adminAccessService.IsMethodAccessible(pageType, operationType, userId);

            if (!hasAdminAccess)
                return OperationResult.AccessDenied<(ApplicationsExportViewModel, List<string>)>();
        }
        else
        {
            // Dereferences HttpContext with "!", so this branch needs an active HTTP request. The
            // result is the subset of ids the current user may export.
            var allowedIds = await _resourceService.GetAccessibleResourcesAsync(_httpContextAccessor.HttpContext!.User,
                ResourceType.Application,
                ids, ZaldeTecOperations.Export);

            // An audit record is written and the call is denied only when none of the ids are
            // allowed.
            if (allowedIds.Count == 0)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.Export,
                    ImportanceLevel.Info,
                    "application",
                    idsStr,
                    String.Join(", ", ids),
                    additionalInfo: "Failed",
                    failureReason: "AccessDenied"
                );

                return OperationResult.AccessDenied<(ApplicationsExportViewModel, List<string>)>();
            }

            // Narrows the export to the allowed subset, e.g. 3 requested and 2 allowed exports 2.
            ids = allowedIds.ToList();
        }

        // Reloads the applications for the final id list, which on the admin path repeats the
        // first query.
        var applicationsForExport = await _appRepo.GetAppsAsync(ids, true);

        // The export service is keyed by ExternalId rather than Id.
        return await _applicationService.GetApplicationsExportDataAsync(applicationsForExport.Select(a => a.ExternalId).ToArray(),
            needDataSourceExport,
            needSecurityRulesExport);
    }

    public async Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetApplicationsAdminPageAsync(
        ApplicationPageRequest request,
        CancellationToken cancellationToken)
    {
        var userId = await _usersService.GetCurrentUserIdAsync();

        // The whole paged listing is refused without Read rights on the Applications admin page;
        // there is no per-row filtering here.
        var hasAdminAccess = await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Read, userId);

        if (!hasAdminAccess)
            return OperationResult.AccessDenied<PagedList<AdminPageApplicationDto>>();

        return await _applicationService.GetPagedAllApplicationsAsync(request, cancellationToken);
    }

    #endregion Application manager page

    #region Duplicate Application

    private async Task<IOperationResult<DuplicateApplicationOptionsDTO>> GetDuplicateApplicationOptionsAsync(
        DuplicatingApplicationViewModel model, string userId, bool isAdmin, CancellationToken cToken)
    {
        // Application access decides success. On failure, an exception is passed on as Error;
        // otherwise the original status is kept with a null result.
        var canDuplicateApp = await CheckAccessToDuplicateApplicationAsync(model, userId, isAdmin, cToken);

        if (!canDuplicateApp.IsSuccess)
            return canDuplicateApp.Exception != null
                ? (OperationResult<DuplicateApplicationOptionsDTO>)OperationResult.Error(canDuplicateApp.Exception)
                : new OperationResult<DuplicateApplicationOptionsDTO>(canDuplicateApp.Status, null);

        // Data set access only sets the boolean in the options; its failure does not fail the
        // call. It reuses the result of the application check.
        var canDuplicateDataset = await CheckAccessToDuplicateDatasetAsync(model, canDuplicateApp.Result, cToken);

        return OperationResult.Success(new DuplicateApplicationOptionsDTO(canDuplicateDataset.IsSuccess));
    }

    #endregion

    #region PreviewDataSet

    public async Task<IOperationResult<DataSetPreviewResponseModel>> GetDataSetImportPreview(int dataSetId, CancellationToken cToken)
    {
        // AsSplitQuery makes EF Core load the Fields and Parameters collections in separate SQL
        // queries instead of one joined result.
        var dataSet = await _db.DataSets.Include(d => d.DataSource).Include(d => d.Fields).Include(d => d.Parameters).AsSplitQuery().FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken);
        // Existence is checked before access, so a missing data set returns NotFound without any
        // permission check.
        if (dataSet == null)
        {
            return OperationResult.NotFound<DataSetPreviewResponseModel>();
        }

        // Read access is checked against the loaded entity itself.
        var hasAccess = await _accessCheckerFacade.CheckAsync<DataSet, int>(
            AllowOperationType.Read, entity: dataSet, cancellationToken: cToken);
        if (!hasAccess)
        {
            return OperationResult.AccessDenied<DataSetPreviewResponseModel>();
        }

        // Only the id is passed on, so the service looks the data set up again.
        return await _applicationService.GetDataSetImportPreviewAsync(dataSetId, cToken);
    }
    #endregion
}

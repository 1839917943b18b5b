/*
 * These methods gate data-set preview, duplication options, the admin application list and
 * application imports behind permission checks, then hand the real work to injected services. Each
 * one follows the same order: resolve the caller or entity, check access, return an early NotFound
 * or AccessDenied result, and otherwise forward to the data-set, application or file service. The
 * methods share no state beyond those injected services.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Users;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.Core;
using ZaldeTec.Core.Query;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationManagerService
    {
        /// <summary>
        /// Method to preview Data-set
        /// </summary>
        /// <param name="dataSetId"></param>
        /// <param name="cToken"></param>
        public async Task<Core.Operations.IOperationResult<DataSetPreviewResponseModel?>> GetDataSetPreviewAsync(
            int dataSetId, CancellationToken cToken)
        {
            // The data set is loaded with its source, fields and parameters only so the access
            // checker can judge it; AsSplitQuery issues separate SQL queries for the included
            // collections instead of one joined result that multiplies fields by parameters. The
            // preview itself is fetched again by id below.
            DataSet? dataSet = await _db.DataSets.Include(ds => ds.DataSource).Include(ds => ds.Fields)
                .Include(ds => ds.Parameters).AsSplitQuery()
                .FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken);

            if (dataSet == null)
            {
                return Core.Operations.OperationResult.NotFound<DataSetPreviewResponseModel?>();
            }

            // Previewing requires Update permission on the data set, not merely read access.
            if (!await _accessCheckerFacade.CheckAsync<DataSet, int>(AllowOperationType.Update, dataSet, cToken))
            {
                return Core.Operations.OperationResult.AccessDenied<DataSetPreviewResponseModel?>();
            }

            return await _dataSetsService.GetDataSetImportPreviewAsync(dataSetId, cToken);
        }

        /// <summary>
        /// Method to check which parts of an application may be duplicated
        /// </summary>
        /// <param name="model"></param>
        /// <param name="userId"></param>
        /// <param name="isAdmin"></param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        public async Task<IOperationResult<DuplicateApplicationOptionsDTO>> GetDuplicateApplicationOptionsAsync(
            DuplicatingApplicationViewModel model, string userId, bool isAdmin, CancellationToken cToken)
        {
            // Duplication is run first because its resulting application is the input to the
            // data-set migration check further down.
            var applicationResult = await DuplicateApplicationAsync(model, isAdmin, userId, cToken);

            if (!applicationResult.IsSuccess)
            {
                // A failure carrying an exception is rewrapped as an Error result; any other
                // failure keeps its status with a null result, so NotFound or AccessDenied from
                // duplication reach the caller unchanged.
                return applicationResult.Exception != null
                    ? (OperationResult<DuplicateApplicationOptionsDTO>)OperationResult.Error(applicationResult.Exception)
                    : new OperationResult<DuplicateApplicationOptionsDTO>(applicationResult.Status, (DuplicateApplicationOptionsDTO)null);
            }

            // A failed migration check does not fail this call; it only sets the flag passed into
            // the options DTO.
            IOperationResult datasetResult =
                await CanMigrateToDataSetUsing(model, applicationResult.Result, cToken);

            return OperationResult.Success(new DuplicateApplicationOptionsDTO(datasetResult.IsSuccess));
        }

        /// <summary>
        /// Method to get a page of applications
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedAllApplicationsAsync(
            ApplicationPageRequest request, CancellationToken cancellationToken)
        {
            var currentUserId = await _usersService.GetCurrentUserIdAsync(cancellationToken);

            // Listing all applications is allowed only to a user with Update rights on the
            // ImportExport admin page.
            if (!await _adminAccessService.IsMethodAccessible(AdminPageType.ImportExport, AllowOperationType.Update, currentUserId))
            {
                return OperationResult.AccessDenied<PagedList<AdminPageApplicationDto>>();
            }

            return await _applicationService.GetPagedAllApplicationsAsync(request, cancellationToken);
        }

        /// <summary>
        /// Method to import applications
        /// </summary>
        /// <param name="importModel"></param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        public async Task<IOperationResult> ImportApplication(ApplicationImportRequestModel importModel,
           CancellationToken cToken)
        {
            // This overload checks Create rights on ImportExport through the access service
            // without passing a user id.
            if (!await _accessService.IsMethodAccessible(AdminPageType.ImportExport, AllowOperationType.Create))
            {
                return OperationResult.AccessDenied();
            }

            // An empty or null OwnerId skips this check; a supplied owner must be an active pro
            // user, otherwise the import is denied.
            if (!string.IsNullOrEmpty(importModel.OwnerId) && !await _usersService.UserIsActivePro(importModel.OwnerId))
            {
                return OperationResult.AccessDenied();
            }

            // The uploaded file name is resolved into an export view; a null result means no
            // usable file, reported as NotFound with a FileNotFoundException naming the file.
            var importView = await _filesService.GetApplicationExportViewAsync(importModel.FileName);

            if (importView.Result == null)
            {
                return OperationResult.NotFound(new FileNotFoundException(importModel.FileName));
            }

            return await _applicationService.ImportApplicationAsync(importModel, importView.Result, cToken);
        }

        /// <summary>
        /// Method to import applications
        /// </summary>
        /// <param name="applications"></param>
        /// <param name="cToken"></param>
        /// <param name="applicationsExportView"></param>
        /// <param name="pageType"></param>
        /// <param name="operationType"></param>
        /// <param name="needDataSourceExport"></param>
        /// <param name="exportSecurityRules"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public async Task<IOperationResult> ImportApplicationAsync(AdminPageType pageType, AllowOperationType operationType, List<AppImportInfo> applications,
          ApplicationsExportViewModel applicationsExportView, bool needDataSourceExport,
            bool exportSecurityRules, string? filePath, CancellationToken cToken)
        {
            var currentUserId = await _usersService.GetCurrentUserIdAsync();

            // The page type and operation type come from the caller, so the same import path is
            // gated by whichever admin page invokes it.
            if (!await _adminAccessService.IsMethodAccessible(pageType, operationType, currentUserId))
            {
                // A denied attempt is written to the security audit at Warn level before the
                // AccessDenied result is returned.
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.ApplicationsImported, ImportanceLevel.Warn, "application", null, null,
                   null, "Failed", "AccessDenied");
                return OperationResult.AccessDenied();
            }

            // The resolved current user id is passed on as the importing user, together with the
            // export options and optional file path.
            return await _applicationService.ImportApplicationsAsync(currentUserId, applications, applicationsExportView, needDataSourceExport, exportSecurityRules, filePath, cToken);
        }
    }
}

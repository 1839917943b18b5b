/*
 * Gates application operations behind access checks and then hands the real work to the
 * application service or the preview query provider. Admin paths check permission on the
 * Applications admin page. Ordinary duplication requires at least one directory the caller may
 * edit. Bulk delete first confirms that every requested id exists. Bulk duplication makes one copy
 * for each distinct application and user pair and reports the first status that is not a success.
 */
using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZALDETEC.ViewModels.Shared;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Utils;
using ZaldeTec.Core.Utils.Extensions;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Formulas.Models.Filter;
using ZaldeTec.Formulas.Models.Query;
using ZaldeTec.Formulas.Providers;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.Directories;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.Models;
using ZaldeTec.Services.Services;
using ZaldeTec.Services.Services.Files;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.Extensions;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.File;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService
{
    #region Default methods

    #endregion

    public async Task<IOperationResult<DataSetPreviewResponseModel>> GetDataSetImportPreviewAsync(int dataSetId, CancellationToken cToken = default)
    {
        // Asks for a preview of the data set's import with an empty filter list, so the rows come
        // back unfiltered, and sends dataSetId as the table id of a DataSet table.
        return await _importPreviewQueryProvider.GetPreviewDataAsync(new DataSetPreviewRequestModel()
        {
            FilterModels = new List<FilterDataModel>(),
            TableId = dataSetId,
            TableType = QueryTableType.DataSet
        }, cToken);
    }

    public async Task<IOperationResult<Application>> AdminDuplicateApplicationAsync(AdminDuplicatingApplicationViewModel model, string adminUserId,
        CancellationToken cToken = default)
    {
        // Requires Edit rights on the Applications admin page. The call below passes isAdminApi as
        // true, so the editable-directory check in DuplicateApplicationAsync does not apply.
        if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications,
                AllowOperationType.Edit, adminUserId, cancellationToken: cToken))
        {
            return OperationResult.AccessDenied<Application>();
        }

        return await DuplicateApplicationAsync(model, adminUserId, true, cToken);
    }

    public async Task<IOperationResult<Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model,
        string? adminUserId = default, bool isAdminApi = false, CancellationToken cToken = default)
    {
        int[] allowedDirectories = await _allowedDirectoryService.GetAllowedDirectories(AllowOperationType.Edit, cToken);
        // Admin callers skip this gate even though the directories are still fetched. Other
        // callers are denied when they cannot edit any directory.
        if (!isAdminApi && !allowedDirectories.Any())
        {
            return OperationResult.AccessDenied<Application>();
        }

        IOperationResult<Application> operationResult = await _applicationService.DuplicateApplicationAsync(
            model, adminUserId, isAdminApi, cToken);

        return operationResult;
    }

    public async Task<IOperationResult> MoveApplicationsAsync(IEnumerable<Guid> applicationIds, int destDirectoryId,
        CancellationToken cToken = default)
    {
        int[] allowedDirectories = await _allowedDirectoryService.GetAllowedDirectories(AllowOperationType.Edit, cToken);

        // No access decision is made here; the editable directory ids go to the service together
        // with the destination.
        var operationResult = await _applicationService.MoveApplicationsAsync(
            allowedDirectories, applicationIds, destDirectoryId, cToken);

        return operationResult;
    }

    public async Task<IOperationResult> BulkDeleteApplicationsAsync(List<Guid> applicationIds,
        CancellationToken cToken = default)
    {
        // Passes null as the user id when checking Delete rights on the Applications admin page.
        if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Delete, null,
                cancellationToken: cToken))
        {
            return OperationResult.AccessDenied();
        }

        // Despite its name, this list holds whole application entities, loaded without tracking;
        // only its count is used.
        var dbApplicationIds = await _db.Applications.AsNoTracking().Where(a =>
            applicationIds.Contains(a.ExternalId)).ToListAsync(cToken);

        // check: all applications exist
        if (applicationIds.Distinct().Count() > dbApplicationIds.Count)
        {
            // Distinct keeps repeated input ids from looking like missing rows: with [A, A, B] and
            // both found, 2 > 2 is false, so the delete goes ahead.
            return OperationResult.NotFound();
        }

        var operationResult = await _applicationService.BulkDeleteApplicationsAsync(applicationIds, cToken);

        return operationResult;
    }

    public async Task<IOperationResult> BulkDuplicateAsync(List<Guid> applicationIds, List<string> userIds,
        bool isAdminApi = false, CancellationToken cToken = default)
    {
        // Only admin API callers may bulk duplicate.
        if (!isAdminApi)
        {
            return OperationResult.AccessDenied();
        }

        string? adminUserId = await _usersService.GetCurrentUserIdAsync(cToken);

        if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications,
                AllowOperationType.Edit, adminUserId, cancellationToken: cToken))
        {
            return OperationResult.AccessDenied();
        }

        List<Task<IOperationResult<Application>>> duplicateTasks = new List<Task<IOperationResult<Application>>>();
        // Each distinct pair makes one call, so 2 applications and 3 users give 6 duplications.
        foreach (var applicationId in applicationIds.Distinct())
        {
            foreach (var userId in userIds.Distinct())
            {
                var model = new DuplicatingApplicationViewModel
                {
                    Id = applicationId,
                    UserId = userId
                };

                Task<IOperationResult<Application>> duplicateTask =
                    _applicationService.DuplicateApplicationAsync(model, adminUserId, isAdminApi, cToken);
                duplicateTasks.Add(duplicateTask);
                
                // Each duplication is awaited before the next starts, so they run one after
                // another. Every task is finished by the loop's end, so reading Result below does
                // not block.
                await duplicateTask;
            }
        }
        
        // All pairs are still tried; the first failure in creation order decides the returned
        // status.
        var notAllowedTask =
            duplicateTasks.FirstOrDefault(t => t?.Result.Status != StatusOperation.Success);
        if (notAllowedTask != null)
        {
            // Maps the failing status to an untyped result, keeping the exception for errors. Any
            // other status throws ArgumentException.
            return notAllowedTask.Result.Status switch
            {
                StatusOperation.AccessDenied => OperationResult.AccessDenied(),
                StatusOperation.NotFound => OperationResult.NotFound(),
                StatusOperation.Error => OperationResult.Error(notAllowedTask?.Result.Exception),
                StatusOperation.Abort => OperationResult.Abort(),
                _ => throw new ArgumentException()
            };
        }
        // Also reached when either list is empty, since no tasks exist then.
        return OperationResult.Success();
    }
}

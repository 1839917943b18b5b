/*
 * Admin bulk actions on applications: duplicating one, deleting many, copying many to many users,
 * and moving many into a directory. Each method first asks _adminAccessService whether the admin
 * may use the Applications page, returning AccessDenied before any data is read. It then checks or
 * gathers data with no-tracking queries on _db. The actual work is handed to _applicationService
 * or ApplicationsDirectoryManager, and their outcome is mapped onto an operation result.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationManagerService
    {
        /// <summary>
        /// Needs Update rights on Applications for the given admin, then calls the overload with
        /// the extra flag set to true.
        /// </summary>
        public async Task<IOperationResult<Application>> DuplicateApplicationAsync(ViewModels.Application.AdminDuplicatingApplicationViewModel model, string adminUserId, CancellationToken cToken)
        {
            return await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, adminUserId)
                    ? await DuplicateApplicationAsync(model, adminUserId, true, cToken)
                    : (IOperationResult<Application>)OperationResult.AccessDenied<Application>(null);
        }

        public async Task<IOperationResult> BulkDeleteApplicationsAsync(List<Guid> applicationIds)
        {
            if (!await _adminAccessService.IsMethodAccessible(Models.Enums.AdminPageType.Applications, Models.Enums.AllowOperationType.Delete))
                return OperationResult.AccessDenied();

            var apps = await _db.Applications.AsNoTracking().Where(a => applicationIds.Contains(a.ExternalId)).ToListAsync();

            // Compares distinct requested ids with rows found, so repeated ids are fine: [A, A, B]
            // with A and B stored gives 2 vs 2 and proceeds. A single unknown id fails the whole
            // batch with NotFound before anything is deleted.
            if (applicationIds.Distinct().Count() > apps.Count)
            {
                return OperationResult.NotFound();
            }

            // Passes the default cancellation token, so the deletion cannot be cancelled from
            // here.
            return await _applicationService.BulkDeleteApplicationsAsync(applicationIds, default);

        }

        public async Task<IOperationResult> BulkPermissionSendApplicationsAsync(List<Guid> applicationIds, List<string> userIds, bool isAdminApi = false)
        {
            // Callers that do not set isAdminApi are refused outright.
            if (!isAdminApi)
                return OperationResult.AccessDenied();

            var adminUserId = await _usersService.GetCurrentUserIdAsync();
            if (!await _adminAccessService.IsMethodAccessible(Models.Enums.AdminPageType.Applications, Models.Enums.AllowOperationType.Update, adminUserId))
                return OperationResult.AccessDenied();

            var tasks = new List<Task<IOperationResult<Application>>>();

            // Every distinct application is copied once per distinct user, e.g. 2 apps and 3 users
            // give 6 copies, run one after another.
            foreach (var appId in applicationIds.Distinct())
            {
                foreach (var userId in userIds.Distinct())
                {
                    var duplicateTask = _applicationService.DuplicateApplicationAsync(
                   new ViewModels.Application.DuplicatingApplicationViewModel
                   {
                       Id = appId,
                       UserId = userId
                   }, adminUserId, isAdminApi);
                    await duplicateTask;
                    tasks.Add(duplicateTask);
                }
            }

            // Only the first failed copy decides the result; copies made before or after it are
            // kept.
            var unsuccessTask = tasks.FirstOrDefault(t => t == null || t.Result.Status != StatusOperation.Success);
            if (unsuccessTask != null)
            {
                return unsuccessTask?.Result.Status switch
                {
                    StatusOperation.AccessDenied => OperationResult.AccessDenied(),
                    StatusOperation.NotFound => OperationResult.NotFound(),
                    StatusOperation.Error => OperationResult.Error(unsuccessTask?.Result.Exception),
                    StatusOperation.Abort => OperationResult.Abort(),
                    _ => throw new ArgumentException(),
                };
            }
            return OperationResult.Success();
        }

        public async Task<IOperationResult> BulkMoveApplicationsAsync(IEnumerable<Guid> applicationIds, int destDirectoryId)
        {
            string adminUserId = await _usersService.GetCurrentUserIdAsync();
            // A move needs Update on Applications and Read on Directories.
            if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, adminUserId)
                || !await _adminAccessService.IsMethodAccessible(AdminPageType.Directories, AllowOperationType.Read, adminUserId))
            {
                return OperationResult.AccessDenied();
            }

            (int DataSetId, int[] AppId)[] readyToMoveData = (await _db.Applications
                .AsNoTracking()
                .Where(a => applicationIds.Contains(a.ExternalId) && a.DirectoryId != destDirectoryId)
                .Select(a => new
                {
                    DataSetId = (int?)a.ApplicationDataSets.FirstOrDefault().DataSet.Id,
                    a.Id
                })
                .ToArrayAsync())
                .GroupBy(a => a.DataSetId, a => a.Id, (key, appIds) => new
                {
                    DataSet = key,
                    AppIds = appIds.ToArray()
                })
                .Select(o => new ValueTuple<int, int[]>() { Item1 = o.DataSet ?? -1, Item2 = o.AppIds })
                .ToArray();

            IOperationResult moveApplications = await ApplicationsDirectoryManager.MoveDataSetApplicationsTolDirectoryAsync(readyToMoveData, destDirectoryId);
            // Any status other than Success becomes a plain Error, so the cause is not passed to
            // the caller.
            return moveApplications.Status == StatusOperation.Success ? OperationResult.Success() : OperationResult.Error();
        }
    }
}

/*
 * Gates application import previews and publication behind access checks before passing the work
 * to the application service. The single-item publish wraps its ids in one-element lists, runs the
 * batch publish, and maps the batch status back to one Application result. The batch publish loads
 * the requested applications and shared directories. It rejects missing ids, applications that
 * used the new query builder, and callers without the needed rights, then moves the applications
 * with publishing requested. Admin API callers need Update rights on the applications page, and
 * every application must already sit in a shared directory; other callers need Publish access on
 * every application and destination directory.
 */
using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using System.Security.Claims;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Exceptions.AppModels;
using System.Data;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Services.ApplicationServices
{
    /// <summary>
    /// A special class designed to manage complex operations on dashboards that involve the interaction of multiple services.
    /// </summary>
    public sealed partial class ApplicationManagerService
    {
        public async Task<IOperationResult<ApplicationImportPreviewResponseModel?>> ImportAppPreviewAsync(
            string importPreviewModel,
            ApplicationsExportViewModel formFile,
            CancellationToken cToken = default)
        {
            // Preview requires Update rights on the applications admin page; without them the
            // service is never called and AccessDenied is returned.
            if (!await _accessService.IsMethodAccessible(
                    AdminPageType.Applications,
                    AllowOperationType.Update
                )) return OperationResult.AccessDenied<ApplicationImportPreviewResponseModel?>();

            var response = await _applicationService.ImportPreviewAsync(importPreviewModel, formFile, cToken);
            return response;
        }

        /// <summary>
        /// Publishes an application to the selected directory.
        /// </summary>
        public async Task<IOperationResult<Application>> PublishApplicationToDirectoryAsync(
            string userId,
            ApplicationPublishViewModel applicationPublishInput,
            bool isAdminApi,
            CancellationToken cToken = default
        )
        {
            // Single ids go through the batch path so they get the same loading, constraint and
            // access checks; on success the first element of the returned list is taken.
            var result = await PublishApplicationsAsync(
                userId,
                [applicationPublishInput.ApplicationId],
                [applicationPublishInput.DirectoryId],
                applicationPublishInput.Override,
                isAdminApi
            );
            // Only these four statuses are mapped to a single-item result; any other status throws
            // ArgumentException.
            return result.Status switch
            {
                StatusOperation.AccessDenied => OperationResult.AccessDenied<Application>(),
                StatusOperation.NotFound => OperationResult.NotFound<Application>(),
                StatusOperation.Success => OperationResult.Success<Application>(result.Result?[0]!),
                StatusOperation.Exception => OperationResult.Error<Application>(result.Exception!),
                _ => throw new ArgumentException()
            };
        }

        /// <summary>
        /// Publishes opened applications by ids to selected directories
        /// </summary>
        public async Task<IOperationResult<List<Application>>> PublishApplicationsAsync(
            string userId,
            List<Guid> applicationIds,
            List<int> dirrectoryIds,
            bool overrideApplication,
            bool isAdminApi
        )
        {
            // Null id lists produce an Error result instead of throwing.
            if (applicationIds == null || dirrectoryIds == null)
                return OperationResult.Error<List<Application>>(new ArgumentException());

            List<Application> applications;
            List<Directory> directories;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Load publication source and destination"))
            {
                // Applications are matched on ExternalId, not the integer key, and their Directory
                // is loaded because the admin branch reads each application's current directory
                // type.
                applications = await _db.Applications
                    .Include(a => a.Directory)
                        .Where(a => applicationIds.Contains(a.ExternalId))
                    .ToListAsync();

                // Only shared directories are loaded, so an id of a non-shared directory looks
                // missing and ends in NotFound below.
                directories = await _db.Directories
                    .Where(d => dirrectoryIds.Contains(d.Id) && d.DirectoryType == DirectoryType.Shared)
                    .ToListAsync();
            }

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Check publication constraints and access"))
            {

                // The application check compares counts, so duplicate ids fail it: requesting [A,
                // A] loads one row, 2 differs from 1, and the result is NotFound. The directory
                // check tests each id for presence, so duplicate directory ids pass.
                if (applicationIds.Count != applications.Count || !dirrectoryIds.All(id => directories.Any(d => d.Id == id)))
                    return OperationResult.NotFound<List<Application>>();

                // A single application that used the new query builder fails the whole batch
                // before any access check runs.
                if (applications.Exists(a => a.UsedNewQueryBuilder))
                    return OperationResult.Error<List<Application>>(new InvalidOperationForApplicationUsedNewQbException());

                if (isAdminApi)
                {
                    if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications,
                            AllowOperationType.Update, userId) ||
                        !applications.All(a => a.Directory.DirectoryType == DirectoryType.Shared))
                        return OperationResult.AccessDenied<List<Application>>();
                }
                else
                {
                    // Outside the admin API, the user needs Publish access to every application and
                    // to every destination directory (the application checker knows no Move).
                    if (!await _accessCheckerFacade
                           .WithUser(userId)
                           .CheckAllAccessResourcesAsync<Application, int>(
                               applications,
                               AllowOperationType.Publish
                           ))
                        return OperationResult.AccessDenied<List<Application>>();

                    if (!await _accessCheckerFacade
                           .WithUser(userId)
                           .CheckAllAccessResourcesAsync<Directory, int>(
                               directories,
                               AllowOperationType.Publish
                           ))
                        return OperationResult.AccessDenied<List<Application>>();

                }
            }

            // The move runs with needPublish set, and its result, including any status it reports,
            // is returned unchanged.
            return await _applicationService.MoveApplicationsAsync(
                userId, applicationIds, dirrectoryIds,
                overrideApplication, needPublish: true);
        }
    }
}

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.FileManager;
using ZaldeTec.Core.Formats;
using ZaldeTec.Core.Managers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Options.AppOptions;
using ZaldeTec.Core.QueryLoggers;
using ZaldeTec.Database.MainApplication;
using ZaldeTec.Services.BaseAccess.FolderItem;
using ZaldeTec.Services.DashboardServices.DashboardManager;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Database.Entities;
using ZaldeTec.Core.Hangfire.Jobs;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.AdminPageServices;
using ZaldeTec.Services.AppExportImport;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.Services.AppUserStuffServices;
using ZaldeTec.Services.ConnectionsServices;
using ZaldeTec.Services.WidgetServices.WidgetService;
using System.Security.Claims;
using ZaldeTec.Services.AccessServices;
using ZaldeTec.Services.AccessServices.Models;
using ZaldeTec.Services.AccessServices.FluidfModels.Checkers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Tags;
using ZaldeTec.Services.EntityAssemblers;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Services.WidgetServices.WidgetService.FullTextSearch;
using ZaldeTec.Core.APIModels;
using System.Data;
using ZaldeTec.Services.AccessServices.Services;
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
            // Preview needs Change rights on the applications manager page. A denied result
            // carries null.
            if (!await _accessService.IsMethodAccessible(
                    AdminPageType.ApplicationsManager,
                    AllowOperationType.Change
                )) return OperationResult.AccessDenied<ApplicationImportPreviewResponseModel?>(null);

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
            var result = await PublishApplicationsAsync(
                userId,
                [applicationPublishInput.ApplicationId],
                [applicationPublishInput.DirectoryId],
                applicationPublishInput.Override,
                isAdminApi
            );
            // Success takes element 0 because exactly one id was sent. Any status not listed here
            // throws.
            return result.Status switch
            {
                StatusOperation.Access => OperationResult.AccessDenied<Application>(null),
                StatusOperation.NotFound => OperationResult.NotFound<Application>(null),
                StatusOperation.Success => OperationResult.Success<Application>(result.Result?[0]!),
                StatusOperation.Error => OperationResult.Error<Application>(result.Exception!),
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
            // Null lists are reported as an Error result rather than thrown.
            if (applicationIds == null || dirrectoryIds == null)
                return OperationResult.Error<List<Application>>(new ArgumentException());

            List<Application> applications;
            List<Directory> directories;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Load publication source and destination"))
            {
                // Directory is included because the admin-path check reads each application's
                // DirectoryType.
                applications = await _db.Applications
                    .Include(a => a.Directory)
                        .Where(a => applicationIds.Contains(a.ExternalId))
                    .ToListAsync();

                directories = await _db.Directories
                    .Where(d => dirrectoryIds.Contains(d.Id) && d.DirectoryType == DirectoryType.Public)
                    .ToListAsync();
            }

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Check publication constraints and access"))
            {

                // Each matched application row comes back once, so a duplicate id in
                // applicationIds makes the counts differ and yields NotFound. Duplicate directory
                // ids pass, because every id only has to match some loaded directory. A directory
                // that exists but is not Public counts as not found. Empty lists pass all these
                // checks.
                if (applicationIds.Count != applications.Count || !dirrectoryIds.All(id => directories.Any(d => d.Id == id)))
                    return OperationResult.NotFound<List<Application>>(null);

                // One application that used the new query builder rejects the whole batch, before
                // any access check.
                if (applications.Exists(a => a.UsedNewQueryBuilder))
                    return OperationResult.Error<List<Application>>(new InvalidOperationForApplicationUsedNewQbException());

                if (isAdminApi)
                {
                    // The admin API needs Change rights on the applications manager page. Every
                    // application must also currently sit in a System directory, or the whole
                    // batch is denied.
                    if (!await _adminAccessService.IsMethodAccessible(AdminPageType.ApplicationsManager,
                            AllowOperationType.Change, userId) ||
                        !applications.All(a => a.Directory.DirectoryType == DirectoryType.System))
                        return OperationResult.AccessDenied<List<Application>>(null);
                }
                else
                {
                    // Outside the admin API, the user needs Move access to every application and
                    // to every destination directory.
                    if (!await _accessCheckerFacade
                           .WithUser(userId)
                           .CheckAllAccessResourcesAsync(
                               applications,
                               AllowOperationType.Move
                           ))
                        return OperationResult.AccessDenied<List<Application>>(null);

                    if (!await _accessCheckerFacade
                           .WithUser(userId)
                           .CheckAllAccessResourcesAsync(
                               directories,
                               AllowOperationType.Move
                           ))
                        return OperationResult.AccessDenied<List<Application>>(null);

                }
            }

            // The original id lists are passed on, not the loaded entities.
            return await _applicationService.MoveApplicationsAsync(
                userId, applicationIds, dirrectoryIds,
                overrideApplication, force: true);
        }
    }
}

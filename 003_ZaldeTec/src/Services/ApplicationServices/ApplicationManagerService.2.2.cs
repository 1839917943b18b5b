/*
 * Moves and duplicates applications for ApplicationManagerService. MoveApplications checks that
 * the current user may update in the admin Applications area. It rejects the whole request if any
 * listed application sits in a personal directory, and otherwise hands the move to the application
 * service. The two duplication methods are pre-checks. The first loads the source application and,
 * for non-admins, checks duplicate access. The second checks read access to every data set and
 * data source of the application and that the user has no enabled restrictions on it. Refusals are
 * returned through CheckAccessForAuditService, or audited directly when the application is
 * missing.
 */
using ZaldeTec.Database.Models.Enums;
using System.Text.Json;
using System.Transactions;

using AutoMapper;

using Cronos;

using Hangfire;

using Microsoft.AspNetCore.Html;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources.Localization;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Files;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.Application;

using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationManagerService
    {
        public async Task<IOperationResult> MoveApplications(IEnumerable<Guid> applicationIds, int destDirectoryId)
        {
            var userId = await _usersService.GetCurrentUserIdAsync();
            if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications,
                AllowOperationType.Update, userId))
            {
                return OperationResult.AccessDenied();
            }

            // Matches callers' Guids against ExternalId, but collects the internal integer Id, so
            // the error message lists internal ids rather than the Guids that were passed in.
            var personalApplicationIds = await _db.Applications
                .AsNoTracking()
                .Include(a => a.Directory)
                .Where(x => applicationIds.Contains(x.ExternalId) && x.Directory.DirectoryType == DirectoryType.Personal)
                .Select(a => a.Id)
                .ToArrayAsync();

            // One personal application is enough to refuse the whole batch, so nothing is moved.
            if (personalApplicationIds.Length > 0)
            {
                return OperationResult.AccessDenied(new ArgumentException(
                    $"Nobody can force move personal directory apps. This apps are located in personal directories: {String.Join(", ", personalApplicationIds)}",
                    nameof(applicationIds)));
            }

            // A single destination is passed as a one-item list. overrideApplication is false, so the
            // application service applies its normal move rules.
            var res = await _applicationService.MoveApplicationsAsync(
                userId,
                applicationIds.ToList(),
                new List<int>() { destDirectoryId },
                overrideApplication: false,
                needPublish: false);

            return res;
        }

        public async Task<IOperationResult<Application>> GetApplicationForCopyingOrMovingAsync(
            DuplicatingApplicationViewModel model,
            bool isAdmin, string userId, CancellationToken cToken)
        {
            // Only the Result of the service call is used; a null Result is recorded in the audit
            // as not found with the requested model.Id.
            var application = (await _applicationService.GetApplicationByIdAsync(model.Id, cToken)).Result;
            if (application == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, "application", null, model.Id, "Failed", "Application is not found");
                return OperationResult.NotFound<Application>();
            }
            // Admins skip the per-object duplicate check; isAdmin is trusted as given by the
            // caller.
            if (!isAdmin)
            {
                var hasAccessToReadApp = await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(AllowOperationType.Duplicate, application, cToken);
                if (!hasAccessToReadApp)
                {
                    return await CheckAccessForAuditService(LoggableAction.Duplicate, "application", application);
                }
            }
            return OperationResult.Success(application);
        }

        public async Task<IOperationResult> CheckApplicationForPossibilityOfCopyingAsync(
            DuplicatingApplicationViewModel model,
            Application sourceApplication,
            CancellationToken cToken)
        {
            // The application is read again through the repository, and only this copy's Id is
            // used for the lookups below. sourceApplication is used only for the restriction
            // refusal.
            var application = await _appRepo.GetAppOrDefaultAsync(model.Id, cToken);
            if (application == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, "application", null, model.Id, "Failed", "Application is not found");
                return OperationResult.NotFound<Application>();
            }

            // All checks below run for model.UserId, which may differ from the signed-in user.
            var userId = model.UserId;
            var dataSets = await _dataSetsService.GetDataSetsByApplicationAsync(application.Id);
            // Every data set must be readable; failing one refuses the copy, and the whole set is
            // passed on for the refusal.
            var hasAccessToReadAllDataSets = await _accessCheckerFacade.WithUser(userId).CheckAllAccessResourcesAsync<DataSet, int>(dataSets, AllowOperationType.Read, cToken);
            if (!hasAccessToReadAllDataSets)
            {
                return await CheckAccessForAuditService(LoggableAction.Duplicate, "dataSet", dataSets);
            }

            // Distinct drops repeated data source entries before checking, so a source shared by
            // several data sets is not checked twice.
            var dataSources = dataSets.Select(s => s.DataSource).Distinct().ToArray();
            var hasAccessToReadAllDataSources = await _accessCheckerFacade.WithUser(userId).CheckAllAccessResourcesAsync<DataSource, int>(dataSources, AllowOperationType.Read, cToken);
            if (!hasAccessToReadAllDataSources)
            {
                return await CheckAccessForAuditService(LoggableAction.Duplicate, "dataSource", dataSources);
            }

            var restrictions = await _restrictionsService.GetAllEnabledRestrictionByAppIdAndUserIdAsync(application.Id, userId, cToken);
            // Even one enabled restriction for this user on the application blocks copying.
            if (restrictions.Any())
            {
                return await CheckAccessForAuditService(LoggableAction.Duplicate, "application", sourceApplication);
            }
            // Success carries no value; the caller keeps using the application it already holds.
            return OperationResult.Success();
        }
    }
}

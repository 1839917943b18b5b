/*
 * Deletes, duplicates and loads applications for admins, checking access before each operation.
 * Deletion and duplication delegate the real work to _applicationService once their checks pass.
 * The admin read queries _db directly and fills in owner and related-resource data. Denials and
 * missing applications come back as OperationResult statuses rather than exceptions, and some of
 * them also write a failed audit record through _auditService.
 */
using AutoMapper.QueryableExtensions;

using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using ZaldeTec.Audit.LogEvents;
using ZaldeTec.Core.Common;
using ZaldeTec.Core.Configurations;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Caching.Interface;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.AccessRights;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.ExternalLogging.Audit.Facade;
using ZaldeTec.ExternalLogging.Audit.Interface;
using ZaldeTec.ExternalUserImport.Interfaces;
using ZaldeTec.ExternalUserImport.Providers;
using ZaldeTec.ExternalUserImport.Providers.Saml;
using ZaldeTec.ExternalUserImport.Providers.Saml.Interface;
using ZaldeTec.ExternalUserImport.UserImport;
using ZaldeTec.Restriction.Facade;
using ZaldeTec.Restriction.Interface;
using ZaldeTec.Services.AccessManager.Interfaces;
using ZaldeTec.Services.ApplicationServices.Interfaces;
using ZaldeTec.Services.DataSetServices.Interfaces;
using ZaldeTec.Services.Model;
using ZaldeTec.Services.RelatedEntitiesServices.Interfaces;
using ZaldeTec.Services.Tasks.ContentApproval;
using ZaldeTec.Services.Tasks.DataSetStorage;
using ZaldeTec.Services.Tasks.UsageReport.Interfaces;
using ZaldeTec.Services.UsersServices.Interfaces;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.ViewModels.Application;

using System.Linq.Expressions;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService
{
    /// <summary>
    /// Runs in three ordered phases (load, access check, delete), each in its own trace scope
    /// nested under the method's scope. The access check needs the loaded entity, so loading must
    /// come first.
    /// </summary>
    public async Task<IOperationResult> DeleteApplicationAsync(Guid applicationId)
    {
        using var traceEventsLog = _traceEventsLogger.DeriveTraceEventsLogScope($"{nameof(ApplicationManagerService)}.{nameof(DeleteApplicationAsync)}");

        Application application;
        using (var traceEventsLogForLoad = _traceEventsLogger.DeriveTraceEventsLogScope("Load application"))
        {
            var applicationResult = await _applicationService.GetApplicationByIdAsync(applicationId);
            // Assigning inside the condition leaves application set for the later phases, because
            // the null branch returns.
            if ((application = applicationResult.Result) == null)
            {
                // The name is passed as null because no application was loaded to read it from.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.DeleteResource, "application", null, applicationId, EventAuditTypes.Failed, "Application is not found");
                return OperationResult.NotFound();
            }
        }
        
        using (var traceEventsLogForCheckAccess = _traceEventsLogger.DeriveTraceEventsLogScope("Check application delete access"))
        {
            var hasDeleteAppAccess = await _accessCheckerFacade.CheckAsync(AllowOperationType.Remove, application);
            if (!hasDeleteAppAccess)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.DeleteResource, "application", application.Name, applicationId, EventAuditTypes.Failed, "AccessDenied");
                return OperationResult.AccessDenied();
            }
        }

        using (var traceEventsLogForLoad = _traceEventsLogger.DeriveTraceEventsLogScope("Delete application"))
        {
            // Returns whatever the inner service reports; no success audit is written at this
            // level.
            return await _applicationService.DeleteApplicationAsync(applicationId);
        }
    }

    /// <summary>
    /// Checks access to the application first, then access to its data sets only when
    /// DuplicateDataSets is set. Either failure is returned before any copying happens.
    /// </summary>
    public async Task<IOperationResult<Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model, string userId, bool isAdmin, CancellationToken cToken)
    {
        var checkAccessResult = await CheckAccessToDuplicateApplicationAsync(model, userId, isAdmin, cToken);
        if (!checkAccessResult.IsSuccess)
            return checkAccessResult;

        if (model.DuplicateDataSets)
        {
            // Receives the Application that the first check resolved, so it does not need to load
            // the application again.
            var checkAccessDataSetResult = await CheckAccessToDuplicateDatasetAsync(model, checkAccessResult.Result, cToken);
            if (!checkAccessDataSetResult.IsSuccess)
                return (OperationResult<Application>)checkAccessDataSetResult;
        }

        return await _applicationService.DuplicateApplicationAsync(model, userId, isAdmin, cToken);
    }

    /// <summary>
    /// Writes one failed EditResource audit keyed by the application's ExternalId, then returns a
    /// typed AccessDenied result.
    /// </summary>
    private async Task<IOperationResult<Application>> FailedAndAccessDeniedAsync(Application app, string objectName)
    {
        await _auditService.AddEventAuditRecordAsync(
            LoggableAction.EditResource,
            objectName,
            app.Name,
            app.ExternalId,
            EventAuditTypes.Failed,
            "AccessDenied");

        return OperationResult.AccessDenied<Application>();
    }

    /// <summary>
    /// Writes one audit record per object in order, each awaited before the next. An empty sequence
    /// writes nothing but still returns AccessDenied.
    /// </summary>
    private async Task<IOperationResult<Application>> FailedAndAccessDeniedAsync(IEnumerable<IResource<int>> objectsToAudit, string objectName)
    {
        foreach (var @object in objectsToAudit)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.EditResource,
                objectName,
                @object.Name,
                @object.Id,
                EventAuditTypes.Failed,
                "AccessDenied");
        }

        return OperationResult.AccessDenied<Application>();
    }

    public async Task<IOperationResult<AdminApplicationRelatedDto>> GetApplicationForCurrentAdmin(Guid applicationId)
    {
        // This is a page-level Read permission for the applications page, not a check against this
        // particular application.
        var isAllowed = await _accessService.IsMethodAccessible(AdminPageType.ApplicationsPage,
            AllowOperationType.Read);

        if (!isAllowed)
        {
            return OperationResult.AccessDenied<AdminApplicationRelatedDto>();
        }

        // ProjectTo builds the query's select list from the mapper configuration. The ExternalId
        // filter runs against the projected DTO, so the DTO must expose ExternalId.
        var applicationResult = await _db.Applications
            .Include(a => a.Directory)
                .AsNoTracking()
                .ProjectTo<AdminApplicationRelatedDto>(_mapper.ConfigurationProvider)
            .FirstOrDefaultAsync(f => f.ExternalId == applicationId);

        if (applicationResult == null)
        {
            return OperationResult.NotFound<AdminApplicationRelatedDto>();
        }

        // OwnerName stays null when no user matches OwnerId, because of the null-conditional
        // access.
        applicationResult.OwnerName = (await _usersService.GetUserByIdAsync(applicationResult.OwnerId))?.UserName;
        // Connected resources are looked up by the internal Id, not by the ExternalId the caller
        // passed in.
        applicationResult.ConnectedResources = await _relatedEntitiesService.GetConnectedResourcesAsync(applicationResult.Id, ResourceType.Application);

        return OperationResult.Success(applicationResult);
    }
}

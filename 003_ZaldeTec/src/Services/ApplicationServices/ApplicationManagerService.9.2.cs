/*
 * Guards updates to an application inside a directory. Both overloads load the directory named by
 * the view model with its applications, find the target application in it and check the caller's
 * rights before passing the change to _applicationService. The first overload requires the route
 * id and the body id to agree, checks rights on that application, writes an audit record on each
 * failure and passes the full view model on. The second matches on the route id alone, checks
 * admin page rights, writes no audit records and updates only the name and description.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService
{
    /// <summary>
    /// <param name="applicationViewModel">Full version of ApplicationViewModel.Id param is required</param>
    /// </summary>
    public async Task<IOperationResult<Application>> TryUpdateApplicationAsync(ApplicationViewModel applicationViewModel, Guid applicationId, string userId)
    {
        // Applications are loaded eagerly, so the lookup below runs in memory over this
        // directory's collection; an application in another directory is reported as not found.
        var directory = await _db.Directories
            .Include(d => d.Applications)
            .SingleOrDefaultAsync(a => a.Id == applicationViewModel.DirectoryId);

        if (directory == null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", applicationViewModel.Name, applicationId, "Failed", "Directory is not found");
            return OperationResult.NotFound<Application>();
        }

        // Both ids must equal ExternalId, so a route id of 5 with a body id of 7 matches nothing
        // and ends as NotFound; SingleOrDefault throws if more than one application matches.
        var application = directory.Applications.SingleOrDefault(a => a.ExternalId == applicationId && a.ExternalId == applicationViewModel.Id);

        if (application == null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", applicationViewModel.Name, applicationId, "Failed", "Application is not found");
            return OperationResult.NotFound<Application>();
        }

        // Rights are checked on the loaded application only after it is found, so a missing
        // application yields NotFound rather than AccessDenied.
        var isAccessible = await _accessCheckerFacade.CheckAsync(AllowOperationType.Update, application, userId);

        if (!isAccessible)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", application.Name, applicationId, "Failed", "AccessDenied");
            return OperationResult.AccessDenied<Application>();
        }

       return await _applicationService.UpdateApplicationAsync(userId, applicationId, applicationViewModel);
    }

    public async Task<IOperationResult<Application>> TryUpdateApplicationAsync(Guid applicationId, ApplicationViewModel applicationViewModel, string userId)
    {
        var directory = await _db.Directories
            .Include(d => d.Applications)
            .SingleOrDefaultAsync(a => a.Id == applicationViewModel.DirectoryId);

        if (directory == null)
        {
            return OperationResult.NotFound<Application>();
        }

        // Only the route id is matched here; the view model's Id plays no part.
        var application = directory.Applications.FirstOrDefault(a => a.ExternalId == applicationId);

        if (application == null)
        {
            return OperationResult.NotFound<Application>();
        }

        // Access depends on the user's rights to the Applications admin page, not on this
        // particular application.
        var isOperationAllowed = await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, userId);

        if (!isOperationAllowed)
        {
            return OperationResult.AccessDenied<Application>();
        }

        return await _applicationService.UpdateApplicationInfoAsync(
            applicationId,
            applicationViewModel.Name,
            applicationViewModel.Description,
            userId);
    }
}

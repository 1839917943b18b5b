/*
 * Creates and deletes application records through the shared database context, writing an audit
 * record for each failed check and each success. Create looks up the target directory, requires
 * the caller to own it and to pass the resource service's creation check, then saves a new
 * application. Delete loads the application, asks the resource service whether the user may delete
 * it, then removes it. A failed check returns a not-found or access-denied result before anything
 * is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services;

public sealed partial class ApplicationService
{
    public async Task<IOperationResult<Application>> Create(ApplicationViewModel applicationModel, string userId, string createdBy)
    {
        var directory = await _db.Directories.Include(a => a.Applications).SingleOrDefaultAsync(a => a.Id == applicationModel.DirectoryId);
        if (directory == null)
        {
            // No application exists yet, so the audit record carries id 0 and only the requested
            // name.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationModel.Name, 0, "Failed", "Directory is not found");
            return OperationResult.NotFound<Application>();
        }

        if (directory.OwnerId != userId)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationModel.Name, 0, "Failed", "Access denied");
            return OperationResult.AccessDenied<Application>();
        }

        // This check runs only after ownership passes; both denials log the same reason, so the
        // audit record does not tell them apart.
        if (!await _resourceService.IsResourceCreationAccessible(userId, ResourceType.Application))
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationModel.Name, 0, "Failed", "Access denied");
            return OperationResult.AccessDenied<Application>();
        }

        // Icon arrives as Base64 text: null or empty becomes null, anything else is decoded to
        // bytes, and a malformed string throws before the save with no audit record.
        var application = new Application
        {
            DirectoryId = applicationModel.DirectoryId,
            Name = applicationModel.Name,
            Description = applicationModel.Description,
            Icon = string.IsNullOrEmpty(applicationModel.Icon) ? null : Convert.FromBase64String(applicationModel.Icon),
            OwnerId = userId,
            ApplicationGroups = new List<ApplicationGroup>(),
            DateCreated = DateTime.UtcNow,
            CreatedBy = createdBy
        };

        _db.Applications.Add(application);
        await _db.SaveChangesAsync();
        // Auditing after SaveChangesAsync lets the record use the Id of the saved application
        // rather than 0.
        await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", application.Name, application.Id, "Success");

        return OperationResult.Success(application);
    }

    public async Task<IOperationResult> Delete(int applicationId, ClaimsPrincipal user)
    {
        var application = await _db.Applications.Include(f => f.Directory).FirstOrDefaultAsync(f => f.Id == applicationId);

        if (application == null)
        {
            // Nothing was found, so the name is null and the requested id is logged instead.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", null, applicationId, "Failed",
                "ApplicationIsNotFound");
            return OperationResult.NotFound();
        }

        // Unlike Create, which compares OwnerId directly, permission here is left to the resource
        // service, keyed by the id as a string and the Delete operation.
        if (!await _resourceService.IsResourceAccessible(user, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Delete))
        {
            await _auditService.AddEventAuditRecordAsync(
                     LoggableAction.Delete, "application", application.Name, applicationId, "Failed", "AccessDenied");
            return OperationResult.AccessDenied();
        }

        _db.Applications.Remove(application);
        await _db.SaveChangesAsync();
        // The removed entity is still in memory, so its Name can be read for the audit record.
        await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", application.Name, applicationId, "Success");
        return OperationResult.Success();
    }
}

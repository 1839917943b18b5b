/*
 * Publishes an application into a directory of type Public, either by overriding an already
 * published copy or by renaming and moving the application itself. If the application or a
 * matching public directory is missing, a not-found result is returned. The override path runs
 * only when a published application in that directory has an ExternalId equal to this
 * application's OriginalExternalId. The override path updates that copy, moves section access
 * tables to it, deletes the source application and adds directory and dashboard access rules.
 * Audit records are written only when needPublish is true.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Reports;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Application;
using ZaldeTec.Exceptions.Concrete.Directory;
using ZaldeTec.Exceptions.Concrete.SectionAccessTable;
using ZaldeTec.Infrastructure.Abstractions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ReportServices;
using ZaldeTec.Services.Interfaces.UserServices;
using System;
using System.Linq;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Infrastructure.Extensions;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class
    ApplicationService
    : IApplicationService
{
    public async Task<IOperationResult<Application>> PublishAppAsync(int applicationId, int directoryId, bool overrideApplication, bool needPublish)
    {
        var application = await _db.Applications
            .Include(a => a.Directory)
            .FirstOrDefaultAsync(a => a.Id == applicationId);

        var directory = await _db.Directories
            .FirstOrDefaultAsync(d => d.Id == directoryId && d.DirectoryType == DirectoryType.Public);

        if (application is null || directory is null)
            return OperationResult.NotFound<Application>(null);

        // Names are read before anything moves, so the new name is checked only against
        // applications already in the target directory.
        var namesUnderDirectory = await _db.Applications
            .Where(a => a.DirectoryId == directoryId)
            .Select(a => a.Name)
            .ToArrayAsync();

        application = await FetchRelatedEntitiesAsync(application, applicationId);

        // Both the override flag and a non-null OriginalExternalId are needed; failing either, or
        // finding no published copy, falls through to the rename-and-move path.
        if (overrideApplication && application.OriginalExternalId is not null)
        {
            var isPublished = await _db.Applications
                .AnyAsync(a => a.ExternalId == application.OriginalExternalId
                               && a.DirectoryId == directory.Id);

            if (isPublished)
            {
                var replacedApplication = await ReplaceApplicationAsync(application);

                if(needPublish)
                    replacedApplication.DatePublished = DateTime.UtcNow;
                
                _db.Update(replacedApplication);
                
                await _resourceMediator.Notify(replacedApplication);
                // The replaced application is saved before its id is used as the target for moving
                // section access tables from the source id.
                await _db.SaveChangesAsync();
                
                var result = await _sectionAccessTablesService.ReplaceAsync(application.Id, replacedApplication.Id);
                // A failed table move throws here, after the replacement is saved but before the
                // source application is deleted.
                if (result.Status == StatusOperation.Fail)
                    throw new ReplaceSectionAccessTableException(result.Exception.Message);

                // The source is deleted only after its access tables have been transferred.
                await _appDeleter.DeleteApplicationByEntityAsync(application, default);
                
                await _securityRuleService.AddAccessesByDirectoryRuleAsync(replacedApplication);
                await _securityRuleService.AddAccessByReadAllDashboardsAsync(replacedApplication);
                
                // Persists the access rules added for the replaced application.
                await _db.SaveChangesAsync();

                // The returned object is the source application, given the target directory for
                // the caller.
                application.Directory = directory;
                
                if (needPublish)
                {
                    await _auditService.AddEventAuditRecordAsync(
                        LoggableAction.PublishApp, "application", application.Name, application.ExternalId, "Success",
                        $"Published into: {directory.Name} (ID: {directory.Id}) old (ID: {application.OriginalExternalId}) replaced"
                    );
                }
                
                return OperationResult.Success(application);
            }
        }

        // NamingHelper derives a name from the current one, checked against the collected names.
        application.Name = NamingHelper.GetNameToCopyPreview(application.Name, namesUnderDirectory);

        if(needPublish)
            application.DatePublished = DateTime.UtcNow;
        
        application = await UpdateApplicationAsync(application, directory.Id);
        application.Directory = directory;
        
        if (needPublish)
        {
            // With overrideApplication set, this path still logs the 'replaced' wording even
            // though no published copy was found.
            var message = overrideApplication ? 
                $"Published into: {directory.Name} (ID: {directory.Id}) old (ID: {application.OriginalExternalId}) replaced" 
                : $"Published into: {directory.Name} (ID: {directory.Id})";
            
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.PublishApp, "application", application.Name, application.ExternalId, "Success",
                message
            );
        }
        
        
        return OperationResult.Success(application);
    }
}

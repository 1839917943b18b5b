/*
 * Changes an existing application's name, description and modification stamp through two entry
 * points that share one sequence: mark the entity updated, notify the resource mediator, save,
 * then write a success audit record. EditAsync finds the application inside a directory loaded
 * with its applications and also replaces the icon. UpdateAsync looks the application up directly
 * and reports NotFound when it is absent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationService : IApplicationService
    {
        public async Task<IOperationResult<Application>> EditAsync(string userId, ApplicationViewModel applicationViewModel,
            Guid applicationId)
        {
            // SingleAsync throws when no directory has the view model's DirectoryId, so a missing
            // directory surfaces as an exception rather than a result.
            var directory = await _db.Directories
                .Include(a => a.Applications)
                .SingleAsync(a => a.Id == applicationViewModel.DirectoryId);

            // The application must belong to the given directory; Single throws if no application
            // in that directory has this ExternalId.
            var application = directory.Applications.Single(a => a.ExternalId == applicationId);
            application.Name = applicationViewModel.Name;
            application.Description = applicationViewModel.Description;
            application.DateModified = DateTime.UtcNow;
            application.ModifiedBy = userId;
            // A null or empty icon clears the stored icon, while a non-empty value that is not
            // valid base64 makes Convert.FromBase64String throw a FormatException.
            application.Icon = string.IsNullOrEmpty(applicationViewModel.Icon)
                ? null
                : Convert.FromBase64String(applicationViewModel.Icon);

            _db.Applications.Update(application);

            // The mediator is notified before SaveChangesAsync, so if saving throws, the
            // notification has already been sent.
            await _resourceMediator.Notify(application, ChangeType.Updated);
            await _db.SaveChangesAsync();

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                "application",
                application.Name,
                applicationId,
                "Success",
                "Application was edited");

            return OperationResult.Success(application);
        }

        public async Task<IOperationResult<Application>> UpdateAsync(Guid applicationId,
            string newName, string newDescription, string modifierUserId)
        {
            // Unlike EditAsync, this path ignores the directory, leaves the icon untouched and
            // returns NotFound instead of throwing when the ExternalId has no match.
            var application = _db.Applications.FirstOrDefault(f => f.ExternalId == applicationId);
            if (application is null)
            {
                return OperationResult.NotFound<Application>();
            }

            application.Name = newName;
            application.Description = newDescription;
            application.DateModified = DateTime.UtcNow;
            application.ModifiedBy = modifierUserId;

            _db.Applications.Update(application);

            await _resourceMediator.Notify(application, ChangeType.Updated);
            await _db.SaveChangesAsync();

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                "application",
                application.Name,
                application.ExternalId,
                "Success",
                "Application was edited");

            return OperationResult.Success(application);
        }
    }
}

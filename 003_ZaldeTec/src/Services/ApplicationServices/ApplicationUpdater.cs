/*
 * Saves edits to an existing application with EF Core and writes an audit event after each
 * successful save. One method finds the application inside a directory named by the view model and
 * also replaces its icon. The other finds it by external id alone and returns a not-found result
 * when it is missing.
 */
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed class ApplicationUpdater : IApplicationUpdater
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IAuditService _auditService;

        public ApplicationUpdater(ZaldeTecDatabaseContext db, IAuditService auditService)
        {
            _db = db;
            _auditService = auditService;
        }

        public async Task<IOperationResult<Application>> UpdateApplicationAsync(string userId, Guid applicationId,
            ApplicationViewModel applicationViewModel)
        {
            // The directory is loaded with its applications so the match below runs in memory;
            // SingleAsync throws unless exactly one directory has the given id.
            var directory = await _db.Directories
                .Include(d => d.Applications)
                .SingleAsync(a => a.Id == applicationViewModel.DirectoryId);
            // Matched by the public ExternalId Guid; Single throws when this directory holds no
            // such application.
            var application = directory.Applications.Single(a => a.ExternalId == applicationId);

            application.Name = applicationViewModel.Name;
            application.Description = applicationViewModel.Description;
            application.DateModified = DateTime.UtcNow;
            application.ModifiedBy = userId;
            // A null or empty Icon clears the stored icon; otherwise the string must be valid
            // Base64, or FormatException is thrown before anything is saved.
            application.Icon = string.IsNullOrEmpty(applicationViewModel.Icon)
                ? null
                : Convert.FromBase64String(applicationViewModel.Icon);

            _db.Applications.Update(application);
            await _db.SaveChangesAsync();
            // The audit runs only after the save succeeds, and it logs the new name.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", application.Name,
                applicationId, "Success", "Application was edited");
            return OperationResult.Success(application);
        }

        public async Task<IOperationResult<Application>> UpdateApplicationInfoAsync(Guid applicationId, string newName,
            string? newDescription, string modifierUserId)
        {
            // This lookup is synchronous, ignores directories and leaves the icon unchanged.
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
            await _db.SaveChangesAsync();

            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", application.Name,
                application.ExternalId,
                "Success", "Application was edited");

            return OperationResult.Success(application);
        }
    }
}

/*
 * Guards application deletion, duplication and related-info lookups in front of the application
 * service. Each public method first checks that the target exists and that the user may act on it.
 * Missing or denied cases are written to the audit service as failed events before an early
 * NotFound or AccessDenied result is returned. Only after these checks pass do deletion and
 * duplication go to the inner application service. The related-info lookup reads the database
 * directly, then fills in the owner name, connected resources and rules from other services.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Models;
using System.Linq;
using System.Text.Json;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Application;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationManagerService
    {
        public async Task<IOperationResult> DeleteApplicationAsync(Guid applicationId)
        {
            // The lookup's Result is read directly; a null value means not found, and the audit
            // record then has no name, only the requested id.
            var application = (await _applicationService.GetApplicationByIdAsync(applicationId)).Result;
            if (application == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", null, applicationId, "Failed", "Application is not found");
                return OperationResult.NotFound();
            }

            var currentUserId = await _usersService.GetCurrentUserIdAsync();
            // The check runs for the current user against the loaded entity, so it relies on the
            // existence check above.
            if (!await _accessCheckerFacade.WithUser(currentUserId).CheckAsync<Application, int>(AllowOperationType.Delete, application))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "application", application.Name, applicationId, "Failed", "AccessDenied");
                return OperationResult.AccessDenied();
            }

            // The inner service does the deletion, and its result is returned unchanged.
            return await _applicationService.DeleteApplicationAsync(applicationId);
        }

        public async Task<IOperationResult<Application>> DuplicateApplicationAsync(
            DuplicatingApplicationViewModel model,
            string userId,
            bool isAdmin,
            CancellationToken cToken)
        {
            // This overload, with isAdmin before userId, runs the preliminary steps; a failure is
            // returned straight away.
            var operationResult = await DuplicateApplicationAsync(model, isAdmin, userId, cToken);
            if (!operationResult.IsSuccess)
                return operationResult;

            if (model.DuplicateDataSets)
            {
                // When datasets are copied too, the application from the preliminary step is
                // checked for dataset migration; a failure is cast to the application result type
                // and returned.
                var datasetOperationResult = await CanMigrateToDataSetUsing(model, operationResult.Result, cToken);
                if(!datasetOperationResult.IsSuccess)
                    return (OperationResult<Application>)datasetOperationResult;
            }

            // The inner service does the duplication with the original model and user arguments.
            return await _applicationService.DuplicateApplicationAsync(model, userId, isAdmin, cToken);
        }

        private async Task<IOperationResult<Application>> CheckAccessForAuditService(LoggableAction action,
            string objectName,
            Application app)
        {
            // Records a failed Duplicate event marked AccessDenied for the given application and
            // returns an AccessDenied result.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, objectName, app.Name, app.ExternalId, "Failed", "AccessDenied");
            return OperationResult.AccessDenied<Application>();
        }

        private async Task<IOperationResult<Application>> CheckAccessForAuditService(LoggableAction action,
            string objectName,
            IEnumerable<IResource<int>> objectsToAudit)
        {
            // One audit record is written for each denied object, with its own name and id,
            // followed by a single AccessDenied result.
            foreach (var obj in objectsToAudit)
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, objectName, obj.Name, obj.Id, "Failed", "AccessDenied");

            return OperationResult.AccessDenied<Application>();
        }

        /// <summary>
        /// Get detailed information about application considering related objects
        /// </summary>
        /// <param name="applicationId">Application identifier</param>
        /// <returns>Related to application information</returns>
        public async Task<IOperationResult<AdminApplicationRelatedDto>> GetApplicationRelatedAsync(Guid applicationId)
        {
            // Page-level read permission for Applications is checked before any query runs.
            if (!await _accessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Read))
                return OperationResult.AccessDenied<AdminApplicationRelatedDto>();

            // ProjectTo maps rows to the DTO inside the query, so the id filter applies to the
            // DTO's ExternalId.
            var application = await _db.Applications
                .Include(a => a.Directory)
                .AsNoTracking()
                .ProjectTo<AdminApplicationRelatedDto>(_mapper.ConfigurationProvider)
                .FirstOrDefaultAsync(f => f.ExternalId == applicationId);

            if (application == null)
                return OperationResult.NotFound<AdminApplicationRelatedDto>();

            var user = await _usersService.GetUserByIdAsync(application.OwnerId);
            // An unknown owner leaves OwnerName null instead of failing the request.
            application.OwnerName = user?.UserName;
            var model = application;
            // model refers to the same DTO, so these assignments fill in the object that is
            // returned.
            model.ConnectedResources = await _relatedEntitiesService
                .GetConnectedResourcesAsync(application.Id, ResourceType.Application);

            model = application;
            model.ConnectedRules = await _relatedEntitiesService
                .GetConnectedRulesAsync(application.Id, ResourceType.Application);

            return OperationResult.Success(application);
        }
    }
}

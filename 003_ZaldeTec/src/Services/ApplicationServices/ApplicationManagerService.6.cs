/*
 * Exports application data after checking which of the requested applications the caller may read.
 * Admin-API callers must pass a page and operation permission check, and then every requested id
 * is kept. Other callers have the requested ids intersected with the applications they can read,
 * and an empty intersection is audited as a failed export and denied. The first overload looks up
 * an external id for each accessible internal id and exports one application at a time, stopping
 * at the first non-success status. The second takes external Guids, loads those applications to
 * get internal ids, then hands all accessible external ids to a single export call.
 */
using AutoMapper;
using IdentityModel;
using Hangfire.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using NLog;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;
using ZaldeTec.Database.Models;
using ZaldeTec.ViewModels.DataSet;
using Hangfire.Common;
using AutoMapper.Execution;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swashbuckle.AspNetCore.Swagger;
using System.Security.Policy;
using System.Net.Http;
using QLicenseCore;
using ZaldeTec.Core.Exceptions;
using System.Runtime.CompilerServices;
using static System.Formats.Asn1.AsnWriter;
using ZaldeTec.Core.SerializationTypes;
using AutoMapper.QueryableExtensions;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationManagerService
    {
        public async Task<IOperationResult<IEnumerable<ExportedApplicationDataDto>>> GetApplicationsExportDataAsync(
            ApplicationsDataExportOptionsDto dto,
            CancellationToken cToken = default,
            ExportEnvironmentDto environmentDto = null)
        {
            // The sorted ids are joined for the audit record, so requested ids {7, 3} give "3, 7".
            string dtoIdString = string.Join(", ", dto.ApplicationIds.Order());
            List<ExportedApplicationDataDto> exportedApplicationsData = new List<ExportedApplicationDataDto>();
            var appIds = dto.ApplicationIds.Order().ToList();

            // The user is loaded before the access check so it can go into the audit record and
            // into each per-application export.
            ZaldeTecUser currentUser = await _usersService.GetUserByIdAsync(dto.UserId);

            IList<int> accessibleAppIds;
            if (dto.IsAdminApi)
            {
                bool hasAccessToApp = await _adminAccessService.IsMethodAccessible(dto.PageType, dto.OperationType, dto.UserId, cToken);
                if (!hasAccessToApp)
                {
                    return OperationResult.AccessDenied<IEnumerable<ExportedApplicationDataDto>>();
                }
                // The admin path does no per-resource filtering, so the requested ids pass through
                // unchanged.
                accessibleAppIds = appIds;
            }
            else
            {
                IQueryable<Application> queryable = await _accessCheckerFacade.GetAccessibleResourcesAsync<Application, int>(AllowOperationType.Read, cToken);

                // Requested ids that are not readable are dropped without comment, so partial
                // access gives a partial export rather than a denial.
                accessibleAppIds = await queryable
                    .Where(app => appIds.Contains(app.Id))
                    .Select(app => app.Id)
                    .ToListAsync(cToken);

                // This branch is also taken when no ids were requested, because the intersection
                // is then empty too.
                if (accessibleAppIds.Count == 0)
                {
                    await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.ApplicationsExported,
                    ImportanceLevel.Error,
                    "application",
                    dtoIdString,
                    string.Join(", ", appIds),
                    null,
                    "Failed",
                    "AccessDenied",
                    currentUser,
                    environmentDto?.serverName,
                    environmentDto?.clientAddress,
                    cToken);
                    return OperationResult.AccessDenied<IEnumerable<ExportedApplicationDataDto>>();
                }
            }

            // Cancellation is checked once more before the id map is fetched and the export loop
            // starts.
            cToken.ThrowIfCancellationRequested();
            var dictionary = await _appRepo.GetInternalToExternalAppIdMapAsync(accessibleAppIds, true);
            foreach (int appId in accessibleAppIds)
            {
                // Applications are exported one after another, each by its external id, with the
                // current user and environment passed along.
                var applicationExportDto = await _applicationService.GetApplicationsExportDataAsync(dictionary[appId], dto.NeedDataSourceExport, dto.NeedSecurityRulesExport, currentUser, environmentDto, cToken);
                if (applicationExportDto.Status != StatusOperation.Success)
                {
                    // On the first failure the results gathered so far are discarded. The status,
                    // and the exception if there is one, are copied into a result with a null
                    // payload.
                    return applicationExportDto.Exception == null
                        ? new OperationResult<IEnumerable<ExportedApplicationDataDto>>(applicationExportDto.Status, (IEnumerable<ExportedApplicationDataDto>)null)
                        : new OperationResult<IEnumerable<ExportedApplicationDataDto>>(applicationExportDto.Status, applicationExportDto.Exception, (IEnumerable<ExportedApplicationDataDto>)null);
                }
                exportedApplicationsData.Add(applicationExportDto.Result);
            }
            return OperationResult.Success(exportedApplicationsData);
        }

        public async Task<IOperationResult<(ApplicationsExportViewModel, List<string>)>> GetApplicationsExportDataAsync(IEnumerable<Guid> applicationIds, bool needDataSourceExport, bool needSecurityRulesExport, 
            bool isAdminApi, AdminPageType pageType, AllowOperationType operationType, string userId, CancellationToken cToken = default)
        {
            var apps = await _appRepo.GetAppsAsync(applicationIds, true);
            // Internal ids come from the loaded applications, not from the Guids the caller
            // passed.
            var appIds = apps.Select(a => a.Id).Order().ToList();
            var dtoIdString = string.Join(", ", appIds.OrderBy(o => o));

            IList<int> accessibleAppIds;
            if (isAdminApi)
            {
                // In this overload the cancellation token is not passed to the admin check, the
                // accessible-resources query, the id list or the audit call.
                bool hasAccessToApp = await _adminAccessService.IsMethodAccessible(pageType, operationType, userId);
                if (!hasAccessToApp)
                {
                    return OperationResult.AccessDenied<(ApplicationsExportViewModel, List<string>)>();
                }
                accessibleAppIds = appIds;
            }
            else
            {
                IQueryable<Application> queryable = await _accessCheckerFacade.GetAccessibleResourcesAsync<Application, int>(AllowOperationType.Read);

                accessibleAppIds = await queryable
                    .Where(app => appIds.Contains(app.Id))
                    .Select(app => app.Id)
                    .ToListAsync();

                if (accessibleAppIds.Count == 0)
                {
                    // This audit record carries no user or environment, since this overload
                    // receives neither.
                    await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.ApplicationsExported,
                    ImportanceLevel.Error,
                    "application",
                    dtoIdString,
                    string.Join(", ", appIds),
                    null,
                    "Failed",
                    "AccessDenied",
                    null);
                    return OperationResult.AccessDenied<(ApplicationsExportViewModel, List<string>)>();
                }
            }

            // The accessible applications are loaded again to get their external ids. The export
            // result is then returned as-is, whatever its status.
            var accessibleApps = await _appRepo.GetAppsAsync(accessibleAppIds, true);
            var result = await _applicationService.GetApplicationsExportDataAsync(accessibleApps.Select(a => a.ExternalId).ToArray(), needDataSourceExport, needSecurityRulesExport);
            return result;
        }
    }
}

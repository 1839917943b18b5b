/*
 * Reads applications and exports their data, checking access at each step before handing the work
 * to the application, directory, resource, user and audit services. Admin calls pass a
 * page-and-operation check through the admin access service. User calls are checked against
 * directory ownership and locking, then per-resource permissions. Export maps internal application
 * ids to external ids, exports each application in turn, and stops at the first failure.
 */
using ZaldeTec.Database.Models.Enums;
using System.Security.Claims;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Acquaintance;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Exceptions.Common;
using ZaldeTec.Core.Exceptions.ExportingExceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataContext;
using ZaldeTec.DataSourcesQueriesTemplateEngine;
using ZaldeTec.DataSourcesQueriesTemplateEngine.Constants;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DataMappingDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.ExportImport;
using ZaldeTec.ExportImport.Managers;
using ZaldeTec.ForeignIntegration.Dto.DataSourceDtos;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.OptionsModels;
using ZaldeTec.Repositories.Common;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.AccessRequestServices;
using ZaldeTec.Services.ClickhouseDataSourcesServices;
using ZaldeTec.Services.ExternalDataSource;
using ZaldeTec.Services.SecurityServices;
using ZaldeTec.Services.UserService;
using ZaldeTec.TransmittedObjects.ComputationalEntitiesTransmittedObjects;
using ZaldeTec.TransmittedObjects.DataExportObjectsTransmittedObject;
using ZaldeTec.TransmittedObjects.DataExportObjectsTransmittedObject.SecurityExport;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Directories;
using ZaldeTec.ViewModels.ExportImport;
using Application = ZaldeTec.Models.Application;
using ApplicationUserAccessExportTO =
    ZaldeTec.TransmittedObjects.DataExportObjectsTransmittedObject.SecurityExport.ApplicationUserAccessExportTO;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService
{
    /// <summary>
    /// Requires Update permission on the Applications admin page, then defers to the shared
    /// duplicate-options method with its flag set to true.
    /// </summary>
    public async Task<IOperationResult<DuplicateApplicationOptionsDTO>> GetDuplicateAdminApplicationOptionsAsync(
        AdminDuplicatingApplicationViewModel model, string adminUserId, CancellationToken cToken)
    {
        var accessable = await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, adminUserId);
        if (!accessable) return OperationResult.AccessDenied<DuplicateApplicationOptionsDTO>();

        return await GetDuplicateApplicationOptionsAsync(model, adminUserId, true, cToken);
    }

    #region Get application

    public async Task<IOperationResult<ApplicationInfoExportViewModel>> GetApplicationByIdAsync(
        Guid id, CancellationToken cToken, string userId)
    {
        var getApplicationResult = await _applicationService.GetApplicationByIdAsync(id, cToken);
        switch (getApplicationResult.Status)
        {
            case StatusOperation.Ok:
                var application = getApplicationResult.Result!;
                // Because && binds tighter than ||, this reads as (personal and not owned by the
                // caller) or locked. A locked directory therefore denies everyone, including its
                // owner, while a personal one denies only non-owners.
                if (application.Directory.DirectoryType == DirectoryType.Personal &&
                    application.Directory.OwnerId != userId || application.Directory.Locked)
                    return OperationResult.AccessDenied<ApplicationInfoExportViewModel>();

                // The per-resource Read check runs only after the directory rules pass, so both
                // must allow the caller.
                var isAccessible = await _resourceService.IsResourceAccessible(userId, ResourceType.DataSource,
                    application.Id.ToString(), ZaldeTecOperations.Read, cToken);

                if (!isAccessible)
                    return OperationResult.AccessDenied<ApplicationInfoExportViewModel>();

                // The modifier is worked out for this caller and application and goes into
                // building the view model.
                var resourceModifier = await GetResourceModifierAsync(userId, application, cToken);

                var viewModel = await _applicationService.CreateApplicationInfoViewModelAsync(
                    application!, resourceModifier, cToken);

                return OperationResult.Success(viewModel);

            case StatusOperation.NotFound:
                return OperationResult.NotFound<ApplicationInfoExportViewModel>();

            // Any status other than Ok or NotFound, including AccessDenied, throws instead of
            // being turned into a result.
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public async Task<IOperationResult<List<ApplicationDto>>> GetDirectoryApplicationsByIdAsync(
        ClaimsPrincipal user, int directoryId, DirectoryApplicationsRequest request)
    {
        var directoryInfoResult = await _directoriesService.GetDirectoryByIdAsync(
            user, directoryId);

        DirectoryDTO directoryInfo;

        // Maps the directory lookup status onto the list result type: Ok continues, while NotFound
        // and AccessDenied return at once. Any other status throws.
        switch (directoryInfoResult.Status)
        {
            case StatusOperation.Ok:
                directoryInfo = directoryInfoResult.Result!;
                break;
            case StatusOperation.NotFound:
                return OperationResult.NotFound<List<ApplicationDto>>();
            case StatusOperation.AccessDenied:
                return OperationResult.AccessDenied<List<ApplicationDto>>();
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Passes the already checked directory DTO rather than the raw id, so the listing works
        // from the access-checked data.
        return await _applicationService.GetApplicationsByDirectoryIdAsync(user, directoryInfo, request);
    }

    public async Task<IOperationResult<IEnumerable<ExportedApplicationDataDto>>>
        GetApplicationsExportDataByIdAsync(ApplicationsDataExportOptionsDto dto,
            ExportEnvironmentDto? environmentDto = null)
    {
        var applicationExportDTOs = new List<ExportedApplicationDataDto>();
        // Ids are sorted ascending, so requested ids {7, 3} become [3, 7] and the audit text below
        // reads "3, 7".
        var appIds = dto.ApplicationIds.Order().ToList();
        var appsQueriesParamsInformation =
            string.Join(", ", appIds.OrderBy(o => o));

        // The user is loaded once and reused for the audit record and for every export call.
        var user = await _usersService.GetUserByIdAsync(dto.UserId);

        IList<int> accessibleAppIds;

        // On the admin path one page-level check grants every requested id, with no filtering by
        // resource.
        if (dto.IsAdminApi)
        {
            var accessable =
                await _adminAccessService.IsMethodAccessible(dto.PageType, dto.OperationType, dto.UserId);
            if (!accessable)
                return OperationResult.AccessDenied<IEnumerable<ExportedApplicationDataDto>>();

            accessibleAppIds = appIds;
        }
        else
        {
            // The non-admin path takes the caller from the current HTTP context, not from
            // dto.UserId, and assumes a request context exists.
            var httpContextUser = _httpContextAccessor.HttpContext!.User;
            var accessibleResources = await _resourceService.GetAccessibleResourcesAsync(httpContextUser,
                ResourceType.Application, appIds, ZaldeTecOperations.Export, default);

            // A failed audit record is written and access denied only when none of the ids is
            // accessible. If some are accessible, the others are dropped from the export without
            // notice.
            if (!accessibleResources.Any())
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.ApplicationExported,
                    ImportanceLevel.Normal,
                    "application",
                    appsQueriesParamsInformation,
                    string.Join(", ", appIds), null,
                    "Failed", "AccessDenied",
                    user, environmentDto?.serverName, environmentDto?.clientAddress);

                return OperationResult.AccessDenied<IEnumerable<ExportedApplicationDataDto>>();
            }

            accessibleAppIds = accessibleResources;
        }

        // Builds a lookup from internal to external application ids, which the loop indexes by
        // each accessible internal id.
        var externalAppIds = await _appRepo.GetInternalToExternalAppIdMapAsync(accessibleAppIds, true, default);

        foreach (var appId in accessibleAppIds)
        {
            var exportResult = await _applicationService.GetApplicationsExportDataAsync(externalAppIds[appId],
                dto.NeedDataSourceExport, dto.NeedSecurityRulesExport, user, environmentDto);

            // The first non-Ok result ends the whole export and discards any results already
            // collected. Its status is carried over, along with its exception when there is one.
            if (exportResult.Status != StatusOperation.Ok)
                return exportResult.Exception == null
                    ? new OperationResult<IEnumerable<ExportedApplicationDataDto>>(exportResult.Status, null)
                    : new OperationResult<IEnumerable<ExportedApplicationDataDto>>(exportResult.Status,
                        exportResult.Exception, null);

            applicationExportDTOs.Add(exportResult.Result!);
        }

        // Results follow the order of accessibleAppIds. That order is ascending on the admin path
        // and whatever the resource service returned on the user path.
        return OperationResult.Success(applicationExportDTOs);
    }

    #endregion
}

/*
 * Provides admin operations that act for another user or on the server itself: creating,
 * duplicating and re-owning applications, saving model relationships, listing Special API
 * endpoints, exporting and importing applications through server folders, reporting license and
 * log-storage alerts, creating dashboard items, finding rules tied to a resource and starting
 * data-set loads. Most methods first ask the admin access service whether the caller has Create on
 * the SpecialAPI admin page. They then hand the work to a domain service and turn its
 * StatusOperation into an HTTP result, often writing an audit record on the way. The class is
 * abstract and most actions are protected, so they are reached through derived controllers. The
 * one piece of shared mutable state is the current-user switcher taken from the relationships
 * proxy, which SaveModelRelationshipsAsync overrides for each relationship and resets in a finally
 * block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Localizers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SerializationTypes.Swagger;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Services.Users;
using ZaldeTec.Swagger.Attributes;
using ZaldeTec.ViewModels.Admin;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Relations;

namespace ZaldeTec.ApiControllers.AdminApi.Admin;

/// <summary>
/// Methods API for admin users
/// </summary>
public abstract class AdminApiControllerBase : ControllerBase
{
    /// <summary>
    /// Written to in two places only: the default branch of DuplicateApplicationAsync and the
    /// failed export read in ImportApplicationsSpecialAsync.
    /// </summary>
    private readonly ILogger<AdminApiControllerBase> _logger;
    /// <summary>
    /// Supplies the named trace scopes that wrap each step of CheckExpirationAndOverflow. It is
    /// protected, so derived controllers can reach it too.
    /// </summary>
    protected readonly ITraceEventsLogger<TraceEventsLog> TraceEventsLogger;
    /// <summary>
    /// Typed as the service interface but filled from the admin proxy passed to the constructor,
    /// which also supplies the user switcher below.
    /// </summary>
    private readonly IModelRelationshipsService _modelRelationshipsService;
    /// <summary>
    /// Holds the user id that SaveModelRelationshipsAsync sets before each creation. The override
    /// stays until ResetOverriddenIdCurrentUser runs, which is why that call sits in a finally
    /// block.
    /// </summary>
    private readonly CurrentUserSwitcherProviderProxy _currentUserProviderProxy;
    
    /// <summary>
    /// Queried directly in two places only: the personal-directory lookup in CreateApplication and
    /// the application lookup by external id in SaveModelRelationshipsAsync.
    /// </summary>
    private ZaldeTecDatabaseContext db;
    /// <summary>
    /// Each message key is read through one of these controller-specific localizers or the shared
    /// one. A key is found only in the resource of the localizer that reads it, so moving a key
    /// means changing which field looks it up.
    /// </summary>
    private IStringLocalizer<ApplicationsApiController> localizer;
    private IStringLocalizer<DirectoriesApiController> directoriesLocalizer;
    private IStringLocalizer<AdminApiController> adminLocalizer;
    private IStringLocalizer<ModelsApiController> modelLocalizer;
    private IAuditService auditService;
    private IStringLocalizer<SharedResource> localizerShared;
    private ApplicationManagerService applicationManagerService;
    private UsersService usersService;
    private FilesService filesService;
    private IAdminAccessRelationshipsService accessService;
    /// <summary>
    /// Source of every registered MVC action, which GetSpecialApiList filters down to the Special
    /// API group.
    /// </summary>
    private IActionDescriptorCollectionProvider actionDescriptorCollectionProvider;
    /// <summary>
    /// Looked up by method name in GetSpecialApiList to fill each endpoint's description.
    /// </summary>
    private IPersistentDataService persistentDataService;
    private ILogStoragesService logStoragesService;
    private ILicensesService licensesService;
    private IHistoryLogStorageSizesService historyLogStorageSizesService;
    private IMapper mapper;
    private DashboardService dashboardService;
    private IDataSetsService dataSetsService;
    /// <summary>
    /// Used only by GetAssociatedRulesForResourceAsync to find the security rules tied to a
    /// resource.
    /// </summary>
    private IAccessAuditor _accessAuditor;
    
    /// <summary>
    /// traceEventsLogger is optional and is null when not supplied. modelRelationshipsService must
    /// not be null, because its CurrentUserProviderProxy property is read during construction.
    /// </summary>
    protected AdminApiControllerBase(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<ApplicationsApiController> localizer,
        IStringLocalizer<DirectoriesApiController> directoriesLocalizer,
        IStringLocalizer<AdminApiController> adminLocalizer,
        IStringLocalizer<ModelsApiController> modelLocalizer,
        IAuditService auditService,
        IStringLocalizer<SharedResource> localizerShared,
        ApplicationManagerService applicationManagerService,
        UsersService usersService,
        FilesService filesService,
        IAdminAccessRelationshipsService accessService,
        IActionDescriptorCollectionProvider actionDescriptorCollectionProvider,
        IPersistentDataService persistentDataService,
        ILogStoragesService logStoragesService,
        ILicensesService licensesService,
        IHistoryLogStorageSizesService historyLogStorageSizesService,
        IMapper mapper,
        DashboardService dashboardService,
        IDataSetsService dataSetsService,
        ILogger<AdminApiControllerBase> logger,
        ModelRelationshipsAdminServiceProxy modelRelationshipsService,
        IAccessAuditor accessAuditor,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger = null
    )
    {
        // The constructor only assigns fields; it does no validation and no other work.
        this.db = db;
        this.localizer = localizer;
        this.directoriesLocalizer = directoriesLocalizer;
        this.adminLocalizer = adminLocalizer;
        this.modelLocalizer = modelLocalizer;
        this.auditService = auditService;
        this.localizerShared = localizerShared;
        this.applicationManagerService = applicationManagerService;
        this.usersService = usersService;
        this.filesService = filesService;
        this.accessService = accessService;
        this.actionDescriptorCollectionProvider = actionDescriptorCollectionProvider;
        this.persistentDataService = persistentDataService;
        this.logStoragesService = logStoragesService;
        this.licensesService = licensesService;
        this.historyLogStorageSizesService = historyLogStorageSizesService;
        this.mapper = mapper;
        this.dashboardService = dashboardService;
        this.dataSetsService = dataSetsService;
        this._accessAuditor = accessAuditor;

        _logger = logger;
        this.TraceEventsLogger = traceEventsLogger;
        _modelRelationshipsService = modelRelationshipsService;
        // The switcher comes from the relationships proxy itself rather than being injected on its
        // own; SaveModelRelationshipsAsync overrides and resets this object around each
        // relationship it creates.
        _currentUserProviderProxy = modelRelationshipsService.CurrentUserProviderProxy;
    }

    /// <summary>
    /// Create an application with the Detail Model type on behalf of another user
    /// </summary>
    /// <param name="adminModel">
    /// { 
    /// "Name": "is the name of the new application", 
    /// "Description" : "is the description of the new application", 
    /// "UserId" : "is the user for which the application will be created" ,
    /// "Icon" : "is the icon in base64 format"
    /// }
    /// </param>
    /// <returns>{status : 200, data : Application, message : [massage] }</returns>
    protected async Task<IActionResult> CreateApplication([FromBody] AdminCreateApplicationViewModel adminModel)
    {
        // check permission
        bool permissionToApi = await accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
        // This gate is shared by most methods here. Without Create on the SpecialAPI page the call
        // ends with 403 before any input is examined.
        if (!permissionToApi)
        {
            return ResponseHelper.ErrorResponse(localizerShared["AccessDenied"].ToString(), 403);
        }

        // The target user is required because both the personal-directory lookup and the owner of
        // the new application are keyed to it.
        if (adminModel.UserId == null)
        {
            return BadRequest(new
            {
                message = localizerShared["UserIDIsNotSpecifiedError"].ToString()
            });
        }
        // The icon is optional. When present it is validated before any database work; the decoded
        // bytes go into IconFileArray, and the original string is still passed as Icon.
        if (!string.IsNullOrEmpty(adminModel.Icon))
        {
            var iconResult = filesService.CheckFileIcon(adminModel.Icon);            
            // Success stores the decoded bytes. Exception is treated as a malformed base64 string,
            // audited with external id 0 because no application exists yet, and answered with 400.
            // Any other status becomes a 404 NotFound message.
            switch (iconResult.Status) 
            { 
                case StatusOperation.Success:
                    adminModel.IconFileArray = iconResult.Result; 
                    break;
                case StatusOperation.Exception:
                    await auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", adminModel.Name, 0, "Failed", "Wrong base64 format");
                    Response.StatusCode = 400;
                    return new JsonResult(new ErrorResponse(
                        error: localizer["WrongBase64Format", "icon"].ToString())
                    );
                default:
                    Response.StatusCode = 404;
                    return new JsonResult(new
                    {
                        message = localizer["NotFound"].ToString()
                    });
            }
        }
        //Directory and user must be placed in the application model
        int directoryId = await db.Directories.Where(x => x.OwnerId == adminModel.UserId && x.DirectoryType == DirectoryType.Personal).Select(x => x.Id).FirstOrDefaultAsync();

        // FirstOrDefaultAsync yields 0 for an int when the user has no personal directory, so 0
        // means missing here. The new application always goes into the target user's personal
        // directory, never a directory chosen by the caller.
        if (directoryId == 0)
        {
            return BadRequest(new
            {
                message = adminLocalizer["PersonalDirectoryDoesNotExist"].ToString()
            });
        };
                
        // Builds the model the manager service expects from the admin request; DirectoryId and
        // UserId both refer to the target user, not the caller.
        var applicationModel = new ApplicationViewModel
        {
            DirectoryId = directoryId,
            Name = adminModel.Name,
            Description = adminModel.Description,
            UserId = adminModel.UserId,
            Icon = adminModel.Icon,
            IconFileArray = adminModel.IconFileArray
        };

        //Manager service
        var currentUserId = await this.usersService.GetCurrentUserIdAsync();
        // Passes the target user id and the calling admin's id as separate arguments, so the owner
        // and the acting user can differ.
        var operation = await applicationManagerService.CreateApplicationAsync(applicationModel, applicationModel.UserId, currentUserId);

        // NotFound, AccessDenied and an ArgumentException each end the request here with an error
        // response.
        switch (operation.Status)
        {
            case StatusOperation.NotFound:
                Response.StatusCode = 404;
                return new JsonResult(
                    new
                    {
                        message = directoriesLocalizer["DirectoryIsNotFound"].ToString()
                    }
                    );
            case StatusOperation.AccessDenied:
                Response.StatusCode = 403;
                return new JsonResult(new
                {
                    message = localizerShared["AccessDenied"].ToString()
                });
            case StatusOperation.Exception:
                // An ArgumentException is audited as a missing directory and answered with 403,
                // using the operation's Result as the message.
                if (operation.Exception is ArgumentException)
                {
                    await auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", applicationModel.Name, 0, "Failed", "Directory is not found");
                    Response.StatusCode = 403;
                    return new JsonResult(
                    new
                    {
                        Message = operation.Result
                    });
                }
                break;
        }

        // Success is audited with the new application's name and external id before the response
        // model is built.
        await auditService.AddEventAuditRecordAsync(LoggableAction.Create, "application", operation.Result.Name, operation.Result.ExternalId, "Success", "Application was created");
        // The export view model is built for the target user rather than for the caller.
        var application = await applicationManagerService.CreateApplicationInfoViewModel(applicationModel.UserId, operation.Result);
        
        return new JsonResult(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(localizer["ApplicationWasCreatedSuccessfully"].ToString(), "Application", application));
    }

    /// <summary>
    /// Duplicate an application with the Detail Model type on behalf of another user
    /// </summary>
    /// <param name="model">
    /// { 
    /// "Id": "auto-generated ID of the existing application",
    /// "Name": "is the name of the new application", 
    /// "Description" : "is the description of the new application", 
    /// "UserId" : "is the user for which the application will be created",
    /// "DirectoryID" : "is the directory ID of the new application"
    /// }
    /// </param>
    /// <returns>{status : 200, data : Application, message : [massage] }</returns>
    protected async Task<IActionResult> DuplicateApplicationAsync([FromBody] DuplicatingApplicationViewModel model, CancellationToken cToken = default)
    {
        // check permission
        bool permissionToApi = await accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
        // Same SpecialAPI Create gate, answered through the shared access-denied helper.
        if (!permissionToApi)
        {
            return ResponseHelper.AccessDeniedResponse(localizerShared);
        }

        // The target user is required; it is passed to the service as the user the copy is made
        // for.
        if (model.UserId == null)
        {
            return ResponseHelper.ErrorResponse(localizerShared["UserIDIsNotSpecifiedError"], 400);
        }

        // The flag true and the cancellation token go straight to the manager service; on success
        // only the copy's external id is returned.
        var operation = await applicationManagerService.DuplicateApplicationAsync(model, model.UserId, true, cToken);
        switch (operation.Status)
        {
            case StatusOperation.Success:
                return ResponseHelper.SuccessResponse(localizer["ApplicationDuplicateSuccessfully"], operation.Value.ExternalId);
            case StatusOperation.AccessDenied:
                return ResponseHelper.AccessDeniedResponse(localizerShared);
            case StatusOperation.NotFound:
                return ResponseHelper.NotFoundResponse(operation.Message);
            case StatusOperation.Exception:
                return ResponseHelper.ServerErrorResponse(operation.Message);
            // Any status not listed is logged together with this method's name and answered with a
            // generic unexpected-error response, so an unhandled status shows up in the log.
            default:
                string methodName = nameof(DuplicateApplicationAsync);
                _logger.LogError(ResponseHelper.UnexpectedOperationStatusLogMessage(operation.Status, methodName));
                return ResponseHelper.UnexpectedExceptionResponse(localizerShared);
        }
    }
    
    /// <summary>
    /// The method for changing user of the application
    /// </summary>
    /// <param name="applicationParameters">
    /// {
    /// "appId" : "is an application id", 
    /// "userId" : "is a user id"
    /// }
    /// </param>
    /// <returns>{status : 200, data : null, message : [massage] }</returns>
    protected async Task<IActionResult> SaveApplicationRelatedData([FromBody] ApplicationRelatedDataViewModel applicationParameters)
    {
        // check permission
        bool permissionToApi = await accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
        // Same SpecialAPI Create gate as the other application methods.
        if (!permissionToApi)
        {
            return ResponseHelper.ErrorResponse(localizerShared["AccessDenied"].ToString(), 403);
        }

        // The user id from the request body is passed through as given, together with the flag
        // true.
        var operation = await applicationManagerService.SaveApplicationRelatedDataAsync(applicationParameters, applicationParameters.UserId, true);

        // AccessDenied gives 403, Success a localized confirmation, NotFound 404 with the
        // application message, Exception 400 with the exception text, and anything else 404.
        switch (operation.Status)
        {
            case StatusOperation.AccessDenied:
                Response.StatusCode = 403;
                return new JsonResult(
                    new
                    {
                        message = localizerShared["AccessDenied"].ToString()
                    });
            case StatusOperation.Success:
                return new JsonResult(
                    new SuccessResponse(localizer["RelatedDataSourcesAndSetsWereSavedSuccessfully"].ToString()));
            case StatusOperation.NotFound:
                Response.StatusCode = 404;
                return new JsonResult(
                    new
                    {
                        message = localizerShared["ApplicationIsNotFound"].ToString()
                    });
            case StatusOperation.Exception:
                // operation.Exception is read without a null check, so the service must set it
                // whenever it reports Exception.
                return BadRequest(new ErrorResponse(operation.Exception.Message));
            default:
                Response.StatusCode = 404;
                return new JsonResult(
                    new
                    {
                        message = localizer["NotFound"].ToString()
                    });
        }
    }
    
    /// <summary>
    /// Save model relationships
    /// </summary>
    /// <param name="relationships">
    /// [
    /// {
    /// "leftFieldId": 1,
    /// "rightFieldId": 2,
    /// "applicationId": 208714818791424,
    /// "relationType": 0,
    /// "userId": "607d9439-e072-45aa-863e-c53527045972"
    /// }
    /// ]
    /// </param>
    /// <returns>Nothing</returns>
    protected async Task<IActionResult> SaveModelRelationshipsAsync([FromBody] IList<RelationshipViewModel> relationships)
    {
        // check permission
        bool permissionToApi = await accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
        if (!permissionToApi)
        {
            return ResponseHelper.ErrorResponse(localizerShared["AccessDenied"].ToString(), 403);
        }

        // The whole list is validated before anything is written, so one bad entry rejects the
        // request with 400 and no relationship is created. An empty list skips both loops and ends
        // in the 200 success response.
        foreach (var relationship in relationships)
        {
            if (relationship.UserId == null)
            {
                return BadRequest(new
                {
                    message = adminLocalizer["UserIDIsNotSpecifiedError"].ToString()
                });
            }

            // RelationType must be a named member of ModelRelationshipType. Enum.IsDefined rejects
            // a number that fits the underlying type but has no member, such as 99 when no member
            // has that value.
            if (!Enum.IsDefined(typeof(Core.Enums.ModelRelationshipType), relationship.RelationType))
            {
                return BadRequest(new
                {
                    message = adminLocalizer["ModelRelationshipTypeDoesNotExist"].ToString()
                });
            }
        }

        // The try covers every creation, so the user override below is undone however the loop
        // ends, including early returns and exceptions.
        try
        {
            // Relationships are created one at a time. If the third entry fails, the first two
            // stay created, because nothing here rolls them back.
            foreach (var relationship in relationships)
            {
                // The request carries the application's external id, but the creation parameters
                // need the entity's internal Id. A missing application stops the loop with 404.
                Database.Entities.Application application = await db.Applications.FirstOrDefaultAsync(x => x.ExternalId == relationship.ApplicationId);
                if (application == null)
                {
                    return NotFound(new ErrorResponse(localizerShared["ApplicationIsNotFound"]));
                }

                // ModelsApiControllerBase.Map turns the request's relation type into the type the
                // service takes.
                var parameters = new ModelRelationshipCreationParams(
                    LeftFieldId: relationship.LeftFieldId,
                    RightFieldId: relationship.RightFieldId,
                    ApplicationId: application.Id,
                    Type: ModelsApiControllerBase.Map(relationship.RelationType)
                );

                // Sets the switcher to this relationship's user before the service call, so
                // entries in one request can carry different user ids.
                _currentUserProviderProxy.OverrideCurrentUserId(relationship.UserId);
                var operation = await _modelRelationshipsService.CreateModelRelationshipAsync(parameters);

                switch (operation.Status)
                {
                    case StatusOperation.AccessDenied:
                        Response.StatusCode = 403;
                        return new JsonResult(
                            new
                            {
                                message = localizerShared["AccessDenied"].ToString()
                            });
                    case StatusOperation.Exception:
                        string message = null;
                        // A localizable exception supplies its own translated text through the
                        // model and shared localizers. If it yields nothing, or the exception is
                        // not localizable, the raw exception message is sent instead.
                        if (operation.Exception is ILocalizable localizable)
                        {
                            message = localizable.GetMessageOrDefault(modelLocalizer, localizerShared);
                        }

                        message ??= operation.Exception.Message;
                        return BadRequest(new ErrorResponse(message));
                    case StatusOperation.Success:
                        break;
                    default:
                        Response.StatusCode = 404;
                        return new JsonResult(
                            new
                            {
                                message = localizer["NotFound"].ToString()
                            });
                }
            }
        }
        finally
        {
            // Runs on every exit path and restores the real current user, so the override does not
            // stay set after this method.
            _currentUserProviderProxy.ResetOverriddenIdCurrentUser();
        }
        
        // Reached only when every relationship succeeded, or when the list was empty.
        Response.StatusCode = 200;
        return new JsonResult(
            new SuccessResponse(modelLocalizer["ModelRelationshipWasCreatedSuccessfully"])
        );
    }

    /// <summary>
    /// Get accessible admin pages.
    /// </summary>
    public async Task<IActionResult> GetAdminPages()
    {
        // There is no SpecialAPI gate here; the access service decides which admin pages to
        // return, and the result is serialized as is.
        return new JsonResult(await this.accessService.GetAccessibleAdminPages());
    }
    
    /// <summary>
    /// Get list of methods having the specific attribute
    /// </summary>
    /// <returns>List of API methods</returns>
    /// <response code="200">Dto object, having properties described below</response>
    /// <response code="403">Your account has insufficient rights to perform the action.</response>
    public async Task<IActionResult> GetSpecialApiList()
    {
        // check permission
        bool permissionToApi = await accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
        // Same SpecialAPI Create gate; listing the special endpoints needs the same right as
        // calling them.
        if (!permissionToApi)
        {
            return ResponseHelper.ErrorResponse(localizerShared["AccessDenied"].ToString(), 403);
        }

        // Keeps actions whose endpoint metadata has an ApiExplorerSettings attribute with group
        // name "Special API", that are controller actions, and that are not this listing action
        // itself.
        var methods = actionDescriptorCollectionProvider.ActionDescriptors.Items
            .Where(x => x.EndpointMetadata.Any(b => b is ApiExplorerSettingsAttribute settingsAttribute && settingsAttribute.GroupName == "Special API")
                        && x is ControllerActionDescriptor actionDescriptor
                        && actionDescriptor.ActionName != "GetSpecialApiList") 
            .Select(x =>
            {
                // One entry per action: the route template as Url, and the verbs of the first HTTP
                // method constraint joined with commas (for example "GET,HEAD"). It also holds the
                // last supported version when ApiSupportedUntil is present, and a summary found by
                // the first space-separated token of the display name, which for a controller
                // action is its fully qualified method name. AttributeRouteInfo is dereferenced,
                // so every matched action must be attribute-routed.
                var method = new ApiMethodMetaData()
                {
                    Url = x.AttributeRouteInfo.Template,
                    Method = string.Join(',', x.ActionConstraints.OfType<HttpMethodActionConstraint>().FirstOrDefault()?.HttpMethods!),
                    SupportEnd = x.EndpointMetadata.OfType<ApiSupportedUntilAttribute>().FirstOrDefault()?.LastVersion ?? null,
                    Description = persistentDataService.GetSummary(x.DisplayName.Split(' ')[0])
                };
                return method;
            })
            .OrderBy(x => x.Url.StartsWith("api/external"))
            .ThenBy(x => x.Url);
        // Sorting by a bool puts false first, so routes not starting with api/external come before
        // those that do, and each group is then ordered by Url. For example, "api/admin/x"
        // precedes "api/external/a". The query is deferred and runs when the JsonResult is
        // serialized.
        return new JsonResult(new DataBodyResponse<IEnumerable<ApiMethodMetaData>>(methods));
    }

    /// <summary>
    /// Special export method that writes export file to the applications server folder
    /// </summary>
    /// <param name="exportModel">
    /// {
    /// "outputFilePath": "...",
    /// "needDataSourceExport": "...",
    /// "exportSecurityRules": "...",
    /// "appIds": [..]
    /// }
    /// </param>
    /// <returns>
    /// </returns>
    protected async Task<IActionResult> ExportApplicationsSpecialAsync([FromBody] AdminApplicationExportToServerRequest exportModel)
    {
        // Stops with the folder helper's own status if the target folder cannot be written, before
        // any export data is gathered.
        var hasPermissionToWriteResult = await FolderHelper.HasPermissionToWriteAsync(exportModel.OutputFilePath);
        if (hasPermissionToWriteResult.Status != StatusOperation.Success)
        {
            return ResponseHelper.CreateResponse(hasPermissionToWriteResult);
        }

        var userId = await usersService.GetCurrentUserIdAsync();
        
        // Passes the chosen ids, the two export flags, true, the SpecialAPI page with Create, and
        // the caller's id. This method runs no accessService check of its own; the permission
        // inputs are handed to the service.
        var result = await applicationManagerService.GetApplicationsExportDataAsync(
            exportModel.AppIds,
            exportModel.NeedDataSourceExport,
            exportModel.ExportSecurityRules,
            true, AdminPageType.SpecialAPI, AllowOperationType.Create,
            userId
        );

        if (result.Status != StatusOperation.Success)
        {
            return ResponseHelper.CreateResponse(result);
        }
        // The service returns a pair, the applications' export model and their dashboards, and
        // both are packed into one zip.
        var (applicationsExportModel, applicationsDashboardList) = result.Result;
        var fileArray = await filesService.GetZip(applicationsExportModel, applicationsDashboardList);

        // The file name is fixed, so a second export to the same folder overwrites the earlier
        // ExportApplication.zip.
        await System.IO.File.WriteAllBytesAsync(Path.Combine(exportModel.OutputFilePath, "ExportApplication.zip"), fileArray);

        // The response reflects the export-data result with a localized completion message; the
        // file write itself is not part of that result.
        return ResponseHelper.CreateResponse(result, localizer["ExportCompletedSuccessfully"].ToString());
    }

    /// <summary>
    /// Special import method that takes import file from the applications server folder
    /// </summary>
    /// <param name="importModel">
    /// {
    /// "filePath": "...",
    /// "needDataSourceExport": "...",
    /// "exportSecurityRules": "...",
    /// "appIds": [..]
    /// }
    /// </param>
    /// <returns></returns>
    protected async Task<IActionResult> ImportApplicationsSpecialAsync(
        [FromBody] ApplicationImportFromServerRequest importModel,
        CancellationToken cToken = default
    )
    {
        // Checks read access to the given path before the export file is opened, and returns the
        // helper's status if the check fails.
        var hasPermissionToReadResult = await FolderHelper.HasPermissionToReadAsync(importModel.FilePath);
        if (hasPermissionToReadResult.Status != StatusOperation.Success)
        {
            return ResponseHelper.CreateResponse(hasPermissionToReadResult); 
        }
        
        // Reads and parses the export file at FilePath into an application export view.
        var export = await filesService.GetApplicationExportViewAsync(importModel.FilePath);

        if (export.Status != StatusOperation.Success)
        {
            // Logs the failing status under the service method's name before turning it into a
            // localized response.
            ResponseHelper.HandleOperationResult(export, _logger, nameof(filesService.GetApplicationExportViewAsync));
            return ResponseHelper.CreateResponse(export, localizerShared);
        }
        var application = export.Result;
        // Creates one AppImportInfo per application view in the file, all aimed at the request's
        // DirectoryId. A file holding three applications gives three entries with the same
        // directory.
        var applicationInfos = application.ApplicationViews
            .Select(x => new AppImportInfo { Id = x.Id, DirectoryId = importModel.DirectoryId })
            .ToList();
        // As with export, the SpecialAPI page and Create operation are passed to the service. The
        // file path is passed again alongside the parsed content, together with the cancellation
        // token.
        var result = await applicationManagerService.ImportApplicationsAsync(
            applicationInfos,
            application,
            importModel.NeedDataSourceExport,
            importModel.ExportSecurityRules,
            importModel.FilePath,
            AdminPageType.SpecialAPI, AllowOperationType.Create,
            cToken: cToken
        );

        return ResponseHelper.CreateResponse(result, localizer["ImportCompletedSuccessfully"].ToString());
    }

    /// <summary>
    /// Check expiration and overflow of license
    /// </summary>
    /// <returns>
    /// {
    ///  "notifications": [
    ///    {
    ///      "type": "<type of notification: LicenseExpiration, StorageOverflow>",
    ///      "date": <timestamp in Unix format: milliseconds. see https://learn.microsoft.com/ru-ru/dotnet/api/system.datetimeoffset.toununixtimemilliseconds?view=net-7.0#system-datetimeoffset-toununixtimemilliseconds> or null,
    ///      "size": <>
    ///    }
    ///    ]
    /// }
    /// </returns>
    public async Task<IActionResult> CheckExpirationAndOverflow()
    {
        var checkPermissionsForActions = new List<AdminPageType>
        {
            // The licence expiration alert belongs to the licences page, the table and CEF logs
            // overflow alerts to the logs page.
            AdminPageType.Licenses,
            AdminPageType.Logs
        };
        // Both pages go to the access service in one call, wrapped in a trace labelled for this
        // check. A denial ends with 403 before any license or storage service is queried.
        bool permissionToApi = await accessService
            .WithTrace("Check admin notifications permissions")
            .IsMethodAccessible(checkPermissionsForActions, AllowOperationType.Create);
        if (!permissionToApi)
        {
            return ResponseHelper.ErrorResponse(localizerShared["AccessDenied"].ToString(), 403);
        }

        // Notifications start as an empty list, so a caller with no pending alerts receives an
        // empty array rather than null.
        var notificationResponse = new AdminNotificationsResponse { Notifications = new() };

        // Each check runs inside its own derived trace scope, disposed when its using block ends,
        // so each step is recorded under its own label.
        using (var checkLicenseExpirationScope = TraceEventsLogger.DeriveTraceEventsLogScope("Check license expiration"))
        {
            // A non-null result becomes a LicenseExpiration notification dated with that value and
            // no size; null adds nothing.
            var licenseExpiration = await licensesService.CheckLicenseExpiration();
            // add notification if license will be expired
            if (licenseExpiration.HasValue)
            {
                notificationResponse.Notifications.Add(new AdminNotification
                {
                    Type = "LicenseExpiration",
                    Date = licenseExpiration,
                    Size = null
                });
            }
        }

        // add notification if overflow
        using (var checkTableLogsOverflowScope = TraceEventsLogger.DeriveTraceEventsLogScope("Check table logs overflow"))
        {
            // Only when the table storage is flagged as nearing overflow are the predicted date,
            // the current size and an audit record produced.
            if (await logStoragesService.IsComingLogOverflowAsync(LogStorageType.Tables))
            {
                // Predicts when table storage reaches its configured maximum in megabytes. A
                // failed prediction leaves the date null instead of failing the request.
                var dateOverflowResult = await historyLogStorageSizesService.GetPredictedOverflowStorageLogTimeAsync(
                    LogStorageType.Tables,
                    maxStorageSizeMb: logStoragesService.GetMaxSize(LogStorageType.Tables)
                );

                DateTime? dateOverflow = dateOverflowResult.Status != StatusOperation.Success
                    ? null
                    : dateOverflowResult.Result;
                var tableStorageSize = await logStoragesService.GetCurrentLogStorageSizeAsync(LogStorageType.Tables);
                long? tableStorageSizeLong = tableStorageSize; // implicit additional cast for null-value
                // The audit message below divides the size by 1024 twice and shows one decimal,
                // treating it as bytes, so 5242880 prints as 5.0 MB. When the date is null, the
                // conditional yields default and no overflow-date sentence is appended.
                notificationResponse.Notifications.Add(new AdminNotification
                {
                    Type = "TableLogsOverflow",
                    Date = dateOverflow,
                    Size = tableStorageSizeLong
                });

                // audit api call for calculating table logs table overflow in MBs
                await auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.TableLogIsCloseToOverflowNotificated,
                    ImportanceLevel.Info,
                    nameof(LogStorageType.Tables),
                    operationObjectName: null,
                    operationObjectAddress: null,
                    changedParametersData: null,
                    operationResult: "Success",
                    message: $"An API for checking logs overflow was called." +
                                      $" The user who called the API: {usersService.GetCurrentUserName()}." +
                                      $" Сurrent table storage size: {tableStorageSizeLong / 1024d / 1024d:f1} MB." +
                                      (dateOverflow?.ToString() is not { } ?
                                          default
                                          : $" Overflow date: {dateOverflow}")
                );
            }
        }

        // Same sequence for CEF file storage, with its own notification type and audit action;
        // both storages can raise alerts in one response.
        using (var checkCefLogsOverflowScope = TraceEventsLogger.DeriveTraceEventsLogScope("Check CEF logs overflow"))
        {
            if (await logStoragesService.IsComingLogOverflowAsync(LogStorageType.CefFile))
            {
                var dateOverflowResult = await historyLogStorageSizesService.GetPredictedOverflowStorageLogTimeAsync(
                    LogStorageType.CefFile,
                    maxStorageSizeMb: logStoragesService.GetMaxSize(LogStorageType.CefFile)
                );

                DateTime? dateOverflow = dateOverflowResult.Status != StatusOperation.Success
                    ? null
                    : dateOverflowResult.Result;
                var cefStorageSize = await logStoragesService.GetCurrentLogStorageSizeAsync(LogStorageType.CefFile);
                long? cefStorageSizeLong = cefStorageSize; // implicit additional cast for null-value
                notificationResponse.Notifications.Add(new AdminNotification
                {
                    Type = "CefLogsOverflow",
                    Date = dateOverflow,
                    Size = cefStorageSizeLong
                });

                // audit api call for calculating cef logs table overflow in MBs
                await this.auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.CefFileLogIsCloseToOverflowNotificated,
                    ImportanceLevel.Info,
                    nameof(LogStorageType.CefFile),
                    operationObjectName: null,
                    operationObjectAddress: null,
                    changedParametersData: null,
                    operationResult: "Success",
                    message: $"An API for checking logs overflow was called." +
                                      $" The user who called the API: {usersService.GetCurrentUserName()}." +
                                      $" Сurrent .cef storage size: {cefStorageSizeLong / 1024d / 1024d:f1} MB." +
                                      (dateOverflow?.ToString() is not { } ?
                                          default
                                          : $" Overflow date: {dateOverflow}")
                    );
            }
        }

        // The final mapping also gets a trace scope. Returning inside the using disposes the scope
        // after the result object is created.
        using (TraceEventsLogger.DeriveTraceEventsLogScope("Map admin notifications response"))
        {
            return new JsonResult(notificationResponse);
        }
    }

    /// <summary>
    /// Create dashboard item
    /// </summary>
    /// <param name="dashboardItemCreateRequest">
    /// Create dashboard item request
    /// </param>
    /// <returns>Dashboard item view model</returns>
    protected async Task<IActionResult> CreateDashboardItemSpecialAsync(
        [FromBody] DashboardItemCreateRequest dashboardItemCreateRequest    
    )
    {
        bool permissionToApi = await accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
        // A denied caller is audited as a failed dashboardItem creation with no object name or id
        // before the 403 response.
        if (!permissionToApi)
        {
            await auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                "dashboardItem",
                operationObjectName: null,
                operationObjectId: null,
                operationResult: "Failed",
                message: "AccessDenied"
            );
            return ResponseHelper.AccessDeniedResponse(localizerShared);
        }

        // Passes the item and target dashboard id from the request, with hasAdminAccess set to
        // true.
        var dashboardItemViewModelTypedResult = await dashboardService.CreateDashboardItemInDashboardAsync(
            dashboardItemCreateRequest.DashboardItem,
            dashboardItemCreateRequest.DashboardId,
            hasAdminAccess: true
        );

        // Every outcome is audited. Success records the new item's title and id; each other status
        // records a failure with its own message and is answered with 400.
        switch (dashboardItemViewModelTypedResult.Status)
        {
            case StatusOperation.Success:
                await auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create,
                    "dashboardItem",
                    operationObjectName: dashboardItemViewModelTypedResult.Result.Title,
                    operationObjectId: dashboardItemViewModelTypedResult.Result.Id,
                    operationResult: "Success",
                    message: "Visualization was created successfully"
                );
                // The mapper converts the service's view model into DashboardItemViewModelOld,
                // which is wrapped in a new OperationResult built from that value for the
                // response.
                return ResponseHelper.CreateResponse(
                    new OperationResult<DashboardItemViewModelOld>(mapper.Map<DashboardItemViewModelOld>(dashboardItemViewModelTypedResult.Result))
                );
            case StatusOperation.AccessDenied:
                await auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create,
                    "dashboardItem",
                    operationObjectName: null,
                    operationObjectId: null,
                    operationResult: "Failed",
                    message: "AccessDenied"
                );
                // The error text is the operation's Exception turned to a string, so these
                // branches need the service to set Exception.
                return ResponseHelper.ErrorResponse(dashboardItemViewModelTypedResult.Exception.ToString(), 400);
            case StatusOperation.NotFound:
                await auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create,
                    "dashboardItem",
                    operationObjectName: null,
                    operationObjectId: null,
                    operationResult: "Failed",
                    message: "Dashboard item is not found"
                );
                return ResponseHelper.ErrorResponse(dashboardItemViewModelTypedResult.Exception.ToString(), 400);
            case StatusOperation.Exception:
                await auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create,
                    "dashboardItem",
                    operationObjectName: null,
                    operationObjectId: null,
                    operationResult: "Failed",
                    message: "An error occurred while creating the visuzalization"
                );
                return ResponseHelper.ErrorResponse(dashboardItemViewModelTypedResult.Exception.ToString(), 400);
            default:
                await auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create,
                    "dashboardItem",
                    operationObjectName: null,
                    operationObjectId: null,
                    operationResult: "Unexpected behaviour",
                    message: "An error occurred while creating the visuzalization"
                );
                return ResponseHelper.ErrorResponse(localizerShared["UnexpectedBehaviour"], 400);
        }
    } 

    /// <summary>
    /// Returns all security rules associated with a resource.
    /// </summary>
    /// <param name="resourceType"></param>
    /// <param name="resourceId"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    protected async Task<IActionResult> GetAssociatedRulesForResourceAsync(
        string resourceType,
        string resourceId,
        CancellationToken cToken = default
    )
    {
        // cToken is also forwarded to the permission check. The denial text here is a fixed
        // English sentence rather than a localized one.
        bool permissionToApi = await accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create, cToken: cToken);
        if(!permissionToApi)
        {
            return ResponseHelper.ErrorResponse("Access denied. User has no access to SpecialAPI Create or has no Pro license.", 403);
        }

        // An unrecognized type becomes an ArgumentException wrapped in an error OperationResult,
        // which the helper turns into the response.
        if (!TryParseAssociatedResourceType(resourceType, out ResourceType parsedResourceType))
        {
            return ResponseHelper.CreateNotSuccessResponse(
                OperationResult.Error(new ArgumentException("Invalid resourceType", nameof(resourceType)))
            );
        }

        // The parsed type and the raw resourceId form the lookup key passed to the auditor;
        // resourceId is not examined here.
        var result = await _accessAuditor.FindAssociatedRulesForResourceAsync(
            new(parsedResourceType, resourceId), cToken: cToken
        );
        return ResponseHelper.CreateResponse(result);
    }

    /// <summary>
    /// Accepts five resource names, ignoring case and surrounding whitespace. Null, blank or
    /// unknown input returns false and sets the out value to default.
    /// </summary>
    private static bool TryParseAssociatedResourceType(string resourceType, out ResourceType parsedResourceType)
    {
        if (string.IsNullOrWhiteSpace(resourceType))
        {
            parsedResourceType = default;
            return false;
        }

        string key = resourceType.Trim().ToLowerInvariant();
        // Example: "  DataSet " trims and lowers to "dataset" and maps to ResourceType.DataSet.
        // "folder" falls to the discard arm and yields default, so the method returns false.
        parsedResourceType = key switch
        {
            "directory" => ResourceType.Directory,
            "application" => ResourceType.Application,
            "dashboard" => ResourceType.Dashboard,
            "dataset" => ResourceType.DataSet,
            "datasource" => ResourceType.DataSource,
            _ => default
        };

        // ResourceType starts at 1, so the default 0 stands for "not defined".
        return parsedResourceType != default;
    }

    /// <summary>
    /// Load data set to DWH.
    /// </summary>
    /// <param name="id">DataSet unique identifier.</param>
    /// <param name="dataSetLoadRequest">DataSet load params.</param>
    /// <returns></returns>
    protected async Task<IActionResult> LoadDataSetToDwh(int id,
        DataSetLoadRequest dataSetLoadRequest,
        CancellationToken cancellationToken = default
    )
    {
        // check permission
        bool permissionToApi = await accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
        // Same SpecialAPI Create gate as the other special methods.
        if (!permissionToApi)
        {
            return ResponseHelper.ErrorResponse(localizerShared["AccessDenied"].ToString(), 403);
        }

        // Passes forceReload from the request, the caller's ClaimsPrincipal from
        // ControllerBase.User and the cancellation token.
        var operation = await dataSetsService.LoadDataSetToDwhAsync(
            id, dataSetLoadRequest.forceReload, User, cancellationToken
        );

        // Success reports that loading started, with the result as a string id. Conflict returns
        // 409 with the id of the load already running. Exception gives 400 with its message,
        // AccessDenied 403, NotFound 404, and any other status 500 naming that status.
        return operation.Status switch
        {
            StatusOperation.Success => Ok(new LoadDataSetResponseDto
            {
                Status = localizerShared["DataLoadingStarted"].ToString(),
                Id = operation.Result.ToString()
            }),
            StatusOperation.Exception => BadRequest(new ErrorResponse(operation.Exception.Message)),
            StatusOperation.AccessDenied => StatusCode(403, new ErrorResponse(localizerShared["AccessDenied"])),
            StatusOperation.Conflict => Conflict(new LoadDataSetConflictResponseDto
            {
                Status = localizerShared["DataIsLoading"],
                TransferId = operation.Result
            }),
            StatusOperation.NotFound => NotFound(new ErrorResponse(localizer["NotFound"])),
            _ => StatusCode(500, new ErrorResponse($"Unexpected operation status: {operation.Status}")),
        };
    }
}

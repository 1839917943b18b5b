/*
 * Exposes the admin-page HTTP endpoints for applications: paged listing, reading one, metadata
 * update, publishing, bulk duplicate, move and delete, ZIP export (immediate or started in the
 * background), and import from an uploaded archive (preview, then import). Nearly every action
 * follows the same path: it resolves the current user where needed, calls one
 * ApplicationManagerService method, and maps the returned StatusOperation to an HTTP response with
 * a localized message. The background export is the exception: it checks admin access itself,
 * loads the applications from the repository and hands off to an exporter chosen by a selection
 * strategy. Statuses that an action does not map mostly end in ArgumentOutOfRangeException, while
 * the newer actions return a 400 or a logged generic error instead.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Users;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ETL;
using ZaldeTec.SelectionStrategies;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZALDETEC.ExternalUserImport.Concrete;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Exceptions.Concrete.ArchiveExceptions;
using ZaldeTec.Exceptions.Concrete.DatasetExceptions;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Constants;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using AccessDeniedLocalizableException = ZaldeTec.Exceptions.Concrete.AccessDeniedLocalizableException;
using ValidationException = ZaldeTec.Exceptions.Concrete.ValidationException;

namespace ZaldeTec.ApiControllers.AdminApi;

/// <summary>
/// Every action needs a JWT bearer token and passes the blocked-token check. Routes are rooted at
/// api/v0 and bodies may be JSON or multipart form data.
/// </summary>
[ApiController]
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[Consumes("application/json", "multipart/form-data")]
[Produces("application/json")]
[Tags("Admin Application API")]
[Route("api/v0")]
public sealed class AdminApplicationPageApiController : ControllerBase
{
    /// <summary>
    /// Does most of the work behind the actions and returns operation results whose Status drives
    /// the response.
    /// </summary>
    private readonly ApplicationManagerService _applicationManagerService;
    /// <summary>
    /// Localizer keyed to ApplicationsApiController, so application-specific texts such as
    /// "FileIsNotFound" or "ImportCompletedSuccessfully" come from that controller's resources
    /// rather than the shared set.
    /// </summary>
    private readonly IStringLocalizer<ApplicationsApiController> _localizer;
    /// <summary>
    /// Shared resource texts, mainly "AccessDenied" and "ApplicationIsNotFound".
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    /// <summary>
    /// Export resource texts. The "SuccessStart" message is read only by the background export
    /// start.
    /// </summary>
    private readonly IStringLocalizer<ExportApiController> _localizerExport;
    private readonly UsersService _usersService;
    private readonly IFilesService _filesService;
    /// <summary>
    /// Strategy keyed by ProcessType. The private ApplicationDataToArchiveFileExporter property
    /// asks it for the Export implementation on each access instead of caching the result.
    /// </summary>
    private readonly ISelectionStrategy<IApplicationsDataToArchiveFileExporter, ProcessType> _selectionStrategyApplicationDataToArchiveFileExporter;
    /// <summary>
    /// Used only by the background export start, which checks admin-page permissions here because
    /// it bypasses the manager service.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _adminAccessService;
    /// <summary>
    /// Loads Application entities for the background export so that the requested ids can be
    /// checked before the export is queued.
    /// </summary>
    private readonly IApplicationRepository _appRepo;
    private readonly ILogger<AdminApplicationPageApiController> _logger;
    
    /// <summary>
    /// Dependencies are injected per request and stored unchanged. No call order is needed before
    /// the actions run.
    /// </summary>
    public AdminApplicationPageApiController(
        ApplicationManagerService applicationManagerService,
        IStringLocalizer<ApplicationsApiController> applicationsApiLocalizer,
        IStringLocalizer<SharedResource> localizerShared,
        IStringLocalizer<ExportApiController> localizerExport,
        UsersService usersService,
        IFilesService filesService,
        ISelectionStrategy<IApplicationsDataToArchiveFileExporter, ProcessType> selectionStrategyApplicationDataToArchiveFileExporter,
        IAdminAccessRelationshipsService accessService,
        IApplicationRepository appRepo, 
        ILogger<AdminApplicationPageApiController> logger)
    {
        _applicationManagerService = applicationManagerService;
        _localizer = applicationsApiLocalizer;
        _localizerShared = localizerShared;
        _localizerExport = localizerExport;
        _usersService = usersService;
        _filesService = filesService;
        _selectionStrategyApplicationDataToArchiveFileExporter = selectionStrategyApplicationDataToArchiveFileExporter;
        _adminAccessService = accessService;
        _appRepo = appRepo;
        _logger = logger;
    }

     /// <summary>
     /// Returns one page of applications for the admin list. The filter and paging fields come from
     /// the POSTed request body.
     /// </summary>
     [HttpPost("admin/applications")]
     [ProducesResponseType(typeof(PagedList<AdminPageApplicationViewModel>), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> GetPagedAllApplicationsAsync([FromBody] ApplicationPageRequest request, CancellationToken cancellationToken = default)
     {
         // The service does both the access check and the paging and returns TotalCount together
         // with the rows of the current page.
         var result = await _applicationManagerService.GetPagedApplicationsAsync(request, cancellationToken);
         switch (result.Status)
         {
             case StatusOperation.Ok:
                 // TotalCount is copied unchanged so the client can compute the page count, for
                 // example 45 total with a page size of 20 gives 3 pages. Only Data is mapped to
                 // the admin view model.
                 var pagedList = new PagedList<AdminPageApplicationViewModel>()
                 {
                     TotalCount = result.Result.TotalCount,
                     Data = BasicApplicationMapper.MapToAdminPageApplicationViewModels(result.Result.Data).ToList()
                 };
                 return Ok(pagedList);
             case StatusOperation.AccessDenied:
                 return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
             case StatusOperation.Error:
                 // On Error the service is expected to set Exception. Its message is returned as
                 // the 400 body.
                 return BadRequest(new ErrorResponse(result.Exception!.Message));
             default:
                 // Any other status is treated as a programming error rather than a client error.
                 throw new ArgumentOutOfRangeException();
         }
     }

     /// <summary>
     /// Synchronous export. It builds the export data and returns it straight away as a ZIP
     /// download named ExportApplication.zip.
     /// </summary>
     [HttpPost("admin/applications/export")]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [CommunityAccess]
     [AccessesDescription(ResourceType.Application, AllowOperationType.Export)]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> ExportApplicationsAsync([FromBody] ViewModels.Application.ApplicationExportViewModels.AdminApplicationExportViewModel exportModel)
     {
         // The current user id is passed so the service can check Update rights on the
         // Applications admin page for this user.
         var userId = await _usersService.GetCurrentUserIdAsync();
         IOperationResult<(ApplicationsExportViewModel, List<string>)> result;

         try
         {
             // The service returns a tuple: the export view model, plus a list of ids that the
             // files service packs into the archive together with it.
             result = await _applicationManagerService.GetApplicationsExportDataAsync(userId, exportModel.AppIds,
                 exportModel.NeedDataSourceExport, exportModel.ExportSecurityRules, true, AdminPageType.Applications,
                 AllowOperationType.Update);
         }
         catch (ApplicationNotFoundException)
         {
             // A missing application can surface either as this exception or as the
             // ApplicationNotFound status below. Both give the same 404.
             return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
         }

         if (result.Status == StatusOperation.Ok)
         {
             var exportData = result.Result.Item1;
             var modelQbIds = result.Result.Item2;
             // The archive is built in full before the response is sent, so large exports keep the
             // request open until the ZIP is ready.
             var model = await _filesService.GetZip(exportData, modelQbIds);
             return File(model, "application/zip", "ExportApplication.zip");
         }

         if (result.Status == StatusOperation.AccessDenied) 
             return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden);
         if (result.Status == StatusOperation.ApplicationNotFound)
             return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
             
         // Any other status, Error included, has no mapping here and throws.
         throw new ArgumentOutOfRangeException();
     }

     /// <summary>
     /// Background export. It has the same method name as the synchronous one but a different route
     /// and an extra CancellationToken parameter. It only queues the work and returns a success
     /// message.
     /// </summary>
     [HttpPost("admin/applications/export/start")]
     [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> ExportApplicationsAsync([FromBody] ViewModels.Application.ApplicationExportViewModels.AdminApplicationExportViewModel exportModel, CancellationToken cToken)
     {
         var userId = await _usersService.GetCurrentUserIdAsync(cToken);
         // The permission check runs first, so a user without Update rights on the Applications
         // page gets 403 before any application is loaded.
         if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, userId))
         {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
         }
         
         List<Application> applications;
         try
         {
             // The repository reports unknown ids by throwing ApplicationNotFoundException, which
             // becomes a 404 before anything is queued.
             applications = await _appRepo.GetAppsAsync(exportModel.AppIds, true, cToken);
         }
         catch (ApplicationNotFoundException)
         {
             return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
         }

         // The ids are taken from the loaded entities rather than from the request. The flags and
         // the page type mirror the arguments of the synchronous export.
         var exportOptionsDto = new ApplicationsDataExportOptionsDto(userId, applications.Select(a => a.Id).ToArray(), 
             exportModel.NeedDataSourceExport, exportModel.ExportSecurityRules, true, AdminPageType.Applications, AllowOperationType.Update);
         // Records the server host name and the caller's IP address for the export. The IP is null
         // when the connection has no remote address.
         var environmentDto = new ExportEnvironmentDto(Dns.GetHostName(), HttpContext.Connection.RemoteIpAddress?.ToString());

         // Each access to ApplicationDataToArchiveFileExporter resolves the Export exporter from
         // the selection strategy.
         var operationResult = await ApplicationDataToArchiveFileExporter.ExportAsync(
             exportOptionsDto, environmentDto, cToken);

         // CreateResponse turns the operation result into the HTTP response. On success it uses
         // the localized "SuccessStart" text.
         return ResponseHelper.CreateResponse(operationResult, _localizerExport["SuccessStart"]);
     }

     /// <summary>
     /// Updates the metadata of the application given in the route from the request body and
     /// returns the refreshed application info.
     /// </summary>
     [HttpPut("admin/applications/{id}")]
     [ProducesResponseType(typeof(SuccessWithDataResponse<ApplicationInfoExportViewModel>), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [CommunityAccess]
     [AccessesDescription(ResourceType.Application, AllowOperationType.Update)]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> UpdateApplicationMetadataAsync([FromBody] ApplicationViewModel applicationViewModel, [FromRoute] Guid id)
     {
         var userId = await _usersService.GetCurrentUserIdAsync();
         // The service checks the user's rights and returns the updated application as Result when
         // the status is Ok.
         var operationResult = await _applicationManagerService.UpdateApplicationMetadataAsync(userId, id, applicationViewModel);

         switch (operationResult.Status)
         {
             case StatusOperation.ApplicationNotFound:
                 return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound);

             case StatusOperation.AccessDenied:
                 return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
        
             case StatusOperation.Ok:
                 // A second service call builds the response model from the updated application.
                 // This model is what the client receives, not the request body.
                 ApplicationInfoExportViewModel? model = await _applicationManagerService.CreateApplicationInfoViewModel(userId, operationResult.Result!);
                 return Ok(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(_localizer["ApplicationWasEditedSuccessfully"].ToString(), "Application", model));
             
             // Error shares the throwing default, so a failed update ends in an unhandled
             // exception rather than a 400.
             case StatusOperation.Error:
             default:
                 throw new ArgumentOutOfRangeException();
         }
     }

     //GET Id
     [HttpGet("admin/applications/{id}")]
     [ProducesResponseType(typeof(AdminApplicationRelatedViewModel), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> GetApplicationAsync([FromRoute] Guid id)
     {
         // No user id is passed here. The service returns the application together with its
         // related data, or a not-found or access-denied status.
         var operationResult = await _applicationManagerService.GetAdminApplicationRelatedModelAsync(id);
        
         // The not-found text is read from the application localizer, unlike most actions, which
         // use the shared one.
         return operationResult.Status switch
         {
             StatusOperation.Ok => Ok(BasicApplicationMapper.MapToAdminApplicationRelatedViewModel(operationResult.Result!)),
             StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden),
             StatusOperation.ApplicationNotFound => ResponseHelper.ErrorResponse(_localizer["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound),
             _ => throw new ArgumentOutOfRangeException()
         };
     }

     //Publish
     [HttpPost("admin/applications/publish")]
     [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [CommunityAccess]
     [AccessesDescription(ResourceType.Application, AllowOperationType.Publish)]
     [AccessesDescription(ResourceType.Directory, AllowOperationType.Publish)]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> PublishApplicationsAsync(BulkPublishApplicationsViewModel request)
     {
         // Publishes the listed applications and the applications in the listed directories. The
         // Override flag is passed through to the service unchanged.
         var userId = await _usersService.GetCurrentUserIdAsync();
         var result = await _applicationManagerService.PublishApplicationsAsync(userId, request.ApplicationIds,
             request.DirectoryIds, request.Override);
         switch (result.Status)
         {
             case StatusOperation.Ok:
                 return ResponseHelper.SuccessResponse(_localizerShared["AllApplicationsWasPublishedSuccessfully"]
                     .ToString());

             case StatusOperation.ApplicationNotFound:
                 return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(),
                     StatusCodes.Status404NotFound);

             case StatusOperation.AccessDenied:
                 return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                     StatusCodes.Status403Forbidden);

             case StatusOperation.Error:
                 // Only this exception type becomes a 422 with its localized message. Any other
                 // Error leaves the switch and throws below.
                 if (result.Exception is InvalidOperationForApplicationUsedNewQbException ex)
                 {
                     return ResponseHelper.ErrorResponse(ex.GetMessageOrDefault(_localizer),
                         StatusCodes.Status422UnprocessableEntity);
                 }
                 break;
         }

         // Reached by unmapped statuses and by Error results that carry a different exception.
         throw new ArgumentOutOfRangeException();
     }

     [HttpPost("admin/applications/duplicate")]
     [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [CommunityAccess]
     [ApiTypeDescription(ApiAccessType.Private)]
     [Obsolete("Массовое дублирование приложений не поддерживается")]
     public async Task<IActionResult> BulkDuplicateApplicationsAsync(BulkDuplicateApplicationsViewModel request)
     {
         // Needs no current user. Each listed application is duplicated for the listed users, as
         // decided by the service.
         var result = await _applicationManagerService.BulkDuplicateApplicationsAsync(request.ApplicationIds, request.UserIds);
         switch (result.Status)
         {
             case StatusOperation.Ok:
                 return ResponseHelper.SuccessResponse(_localizerShared["AllApplicationsWasDuplicatedSuccessfully"]
                     .ToString());

             case StatusOperation.ApplicationNotFound:
                 return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(),
                     StatusCodes.Status404NotFound);

             case StatusOperation.AccessDenied:
                 return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                     StatusCodes.Status403Forbidden);
         }

         // An Error status has no case in this action and so ends here.
         throw new ArgumentOutOfRangeException();
     }

     [HttpPost("admin/applications/move")]
     [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status417ExpectationFailed)]
     [CommunityAccess]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> BulkMoveApplicationsAsync(BulkMoveApplicationsViewModel request)
     {
         // Moves every listed application into the destination directory. The service reports the
         // outcome for the whole batch as a single status.
         var result = await _applicationManagerService.BulkMoveApplicationsAsync(request.ApplicationIds, request.DestDirectoryId);
         switch (result.Status)
         {
             case StatusOperation.Ok:
                 return ResponseHelper.SuccessResponse(_localizerShared["AllApplicationsWasMovedSuccessfully"]
                     .ToString());

             case StatusOperation.AccessDenied:
                 // Unlike the other actions, the exception text is appended after the localized
                 // message. An empty exception adds only a trailing space.
                 return ResponseHelper.ErrorResponse($"{_localizerShared["AccessDenied"]} {result.Exception}", StatusCodes.Status403Forbidden);
             
             case StatusOperation.ApplicationNotFound:
                 return ResponseHelper.ErrorResponse($"{_localizerShared["NotFound"]} {result.Exception}", StatusCodes.Status404NotFound);
             
             case StatusOperation.Error:
                 // Errors are returned as 500 responses containing the exception text, not thrown.
                 return ResponseHelper.ErrorResponse($"{result.Exception}", StatusCodes.Status500InternalServerError);
         }

         throw new ArgumentOutOfRangeException();
     }
     
     // DELETE
     [HttpPost("admin/applications/delete")]
     [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [CommunityAccess]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> BulkDeleteApplicationsAsync(BulkDeleteApplicationsViewModel request)
     {
         // Deletes all listed applications through the service. Only Ok, ApplicationNotFound and
         // AccessDenied are mapped.
         var result = await _applicationManagerService.BulkDeleteApplicationsAsync(request.ApplicationIds);
         switch (result.Status)
         {
             case StatusOperation.Ok:
                 return ResponseHelper.SuccessResponse(_localizerShared["AllApplicationsWasDeletedSuccessfully"]
                     .ToString());

             case StatusOperation.ApplicationNotFound:
                 return ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(),
                     StatusCodes.Status404NotFound);

             case StatusOperation.AccessDenied:
                 return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                     StatusCodes.Status403Forbidden);
         }

         throw new ArgumentOutOfRangeException();
     }
     
     [HttpPost("admin/applications/import")]
     [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [CommunityAccess]
     [ApiTypeDescription(ApiAccessType.Private)]
     [Obsolete("Новый api для импорта ImportApplicationAsync")]
     public async Task<IActionResult> ImportApplicationsAsync(ViewModels.Application.ApplicationImportViewModels.ApplicationsImportViewModel importModel, CancellationToken cToken = default)
     {
         // Legacy import: the archive must already be on the server and is found by FileName, not
         // uploaded with this request.
         OperationResult<ApplicationsExportViewModel> fileReadingResult;
         try
         {
             // Reads the stored archive into an export view model. ApplicationNotFound from this
             // read means the file is missing, so the action returns 404.
             fileReadingResult = await _filesService.GetApplicationExportViewAsync(importModel.FileName);
             if (fileReadingResult.Status != StatusOperation.Ok)
             {
                 if (fileReadingResult.Status == StatusOperation.ApplicationNotFound)
                 {
                     return NotFound(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
                 }
                 // Other failures are rethrown so that the catch below turns them into a 400. With
                 // no exception attached, a plain Exception carries the default message instead.
                 if (fileReadingResult.Exception is not null) throw fileReadingResult.Exception;
                 throw new Exception();
             }
         } 
         catch (Exception ex)
         {
             // This 400 body is an anonymous object with a single Error property rather than an
             // ErrorResponse.
             return BadRequest(new
             {
                 Error = ex.Message
             });
         }

         // The request chooses which applications from the archive to import. Permissions are
         // checked against Update on the Applications admin page.
         var operationResult = await _applicationManagerService.ImportApplicationsAsync(importModel.Applications,
             fileReadingResult.Result, importModel.NeedDataSourceExport,
             importModel.ExportSecurityRules, importModel.FileName, importContext: AdminPageType.Applications, 
             permissionsAllowOperationType: AllowOperationType.Update, cToken: cToken);

         // Only Ok, AccessDenied and Error are mapped. Any other status falls through and throws.
         switch (operationResult.Status)
         {
             case StatusOperation.Ok:
                 return ResponseHelper.SuccessResponse(_localizer["ImportCompletedSuccessfully"].ToString());
             case StatusOperation.AccessDenied:
                 return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
             case StatusOperation.Error:
                 return ResponseHelper.ErrorResponse(operationResult.Exception!.Message, StatusCodes.Status400BadRequest);
         }

         throw new ArgumentOutOfRangeException();
     }

     // Helpers

     private IApplicationsDataToArchiveFileExporter ApplicationDataToArchiveFileExporter =>
         _selectionStrategyApplicationDataToArchiveFileExporter.Get(ProcessType.Export);
     
     /// <summary>
     /// Duplicates one application as set out in the model on behalf of the current user. Unlike
     /// the bulk variant, it handles every status without throwing.
     /// </summary>
     [HttpPost("admin/application/duplicate")]
     [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> DuplicateApplicationAsync(AdminDuplicatingApplicationViewModel model,
         CancellationToken cToken = default)
     {
         var userId = await _usersService.GetCurrentUserIdAsync(cToken);
         // Unlike the other actions, this result exposes Value and Message, and the error
         // responses are built from Message.
         var result = await _applicationManagerService.AdminPageDuplicateApplicationAsync(model, userId, cToken);
         switch (result.Status)
         {
             case StatusOperation.Ok:
                 // On success the ExternalId of the new copy is returned with the message, so the
                 // client can navigate to the copy.
                 return ResponseHelper.SuccessResponse(_localizer["ApplicationDuplicateSuccessfully"],
                     result.Value!.ExternalId);
    
             case StatusOperation.AccessDenied:
                 return ResponseHelper.AccessDeniedResponse(_localizerShared);
        
             case StatusOperation.ApplicationNotFound:
                 return ResponseHelper.NotFoundResponse(result.Message!);
             
             case StatusOperation.Error:
                 return ResponseHelper.ServerErrorResponse(result.Message!);
    
             default:
                 // The method name is used as context in the log entry for a status this switch
                 // does not know.
                 const string unexpectedOperationStatusMessage = nameof(_applicationManagerService.AdminPageDuplicateApplicationAsync);
                 _logger.LogError(ResponseHelper.UnexpectedOperationStatusLogMessage(result.Status,
                     unexpectedOperationStatusMessage));
                 // The client gets a generic localized error while the unexpected status is logged
                 // on the server.
                 return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
         }
     }

     /// <summary>
     /// Returns the choices available before duplicating an application for the given user,
     /// currently the datasets that can be duplicated with it.
     /// </summary>
     [HttpGet("admin/application/duplicate/options")]
     [ProducesResponseType(typeof(DuplicateApplicationOptionsResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> GetDuplicateOptionsAsync([FromQuery] Guid applicationId, [FromQuery] string userId, CancellationToken cToken = default)
     {
         // The userId from the query names the target user of the duplicate. The signed-in user id
         // is resolved separately and used for the permission check.
         var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
         
         // The duplicate request model is reused so this lookup and the actual duplicate receive
         // the same inputs.
         var request = new AdminDuplicatingApplicationViewModel() { ApplicationId = applicationId, UserId = userId };
         var operationResult = await _applicationManagerService.GetAdminPageDuplicateApplicationsOptionsAsync(request, currentUserId, cToken);
         return operationResult.Status switch
         {
             StatusOperation.Ok => ResponseHelper.CreateResponse(Core.Operations.OperationResult.Success(
                 new DuplicateApplicationOptionsResponse(operationResult.Result!.DuplicateDatasets))),
             
             StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizer["AccessDenied"].ToString(),
                 StatusCodes.Status403Forbidden),
             
             StatusOperation.ApplicationNotFound => ResponseHelper.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString(),
                 StatusCodes.Status404NotFound),
             
             StatusOperation.Error => ResponseHelper.ErrorResponse(operationResult.Exception!.Message,
                 StatusCodes.Status400BadRequest),
             
             _ => ResponseHelper.ErrorResponse(new ArgumentOutOfRangeException(nameof(operationResult.Status)).Message,
                 StatusCodes.Status400BadRequest)
         };
     }

     /// <summary>
     /// First step of the newer import. The uploaded archive is saved and parsed, and a preview of
     /// its contents is returned without importing anything.
     /// </summary>
     [HttpPost("admin/application/import-preview")]
     [Consumes("multipart/form-data")]
     [ProducesResponseType(typeof(ApplicationImportPreviewResponseModel), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
     [CommunityAccess]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> ImportPreviewAsync(IFormFile? file, CancellationToken cToken = default)
     {
         // A request without a file gets 404, not 400.
         if (file == null) return NotFound(new ErrorResponse(_localizer["FileIsNotFound"].ToString())); 
         // The extension comparison is exact, so "app.zip" passes but "app.ZIP" or a file with no
         // extension gets 400.
         if (Path.GetExtension(file.FileName) != ".zip")
         {
             return BadRequest(new ErrorResponse(_localizer["WrongExtension"].ToString()));
         }
         
         OperationResult<ApplicationsExportViewModel> fileReadingResult;
         string fileName;
         try
         {
             // The upload is saved to a temp folder first, and the returned name is used both to
             // read the archive and in the preview call.
             fileName = await _filesService.SaveFormFileToTempFolder(file);
             fileReadingResult = await _filesService.GetApplicationExportViewAsync(fileName);
             if (fileReadingResult.Status != StatusOperation.Ok)
             {
                 if (fileReadingResult.Status == StatusOperation.ApplicationNotFound)
                 {
                     return NotFound(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
                 }
                 // Same conversion as the legacy import: any read failure other than a missing
                 // file ends as a 400 with the exception message.
                 if (fileReadingResult.Exception is not null) throw fileReadingResult.Exception;
                 throw new Exception();
             }
         }
         catch (Exception ex)
         {
             return BadRequest(new
             {
                 Error = ex.Message
             });
         }

         // Passes the temp file name on with the parsed contents. Reaching this line means the
         // read succeeded, so Result is set.
         var result = await _applicationManagerService.ImportPreviewAsync(fileName, fileReadingResult.Result!, cToken);
         return result.Status switch
         {
             StatusOperation.Ok => Ok(result.Result),
             StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                 StatusCodes.Status403Forbidden),
             StatusOperation.Error => ResponseHelper.ErrorResponse(result.Exception!.Message, StatusCodes.Status400BadRequest),
             _ => ResponseHelper.ErrorResponse(new ArgumentOutOfRangeException(nameof(result.Status)).Message,
                 StatusCodes.Status400BadRequest)
         };
     }

     /// <summary>
     /// Second step of the newer import. The request model alone describes what to import, and the
     /// service works out rights and data from it.
     /// </summary>
     [HttpPost("admin/application/import")]
     [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
     [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
     [CommunityAccess]
     [ApiTypeDescription(ApiAccessType.Private)]
     public async Task<IActionResult> ImportApplicationAsync(ApplicationImportRequestModel importModel,
         CancellationToken cToken = default)
     {
         // The service does all the work. The mapping below returns 400 for errors and unknown
         // statuses instead of throwing.
         var operationResult = await _applicationManagerService.ImportApplicationAsync(importModel, cToken);
         return operationResult.Status switch
         {
             StatusOperation.Ok => ResponseHelper.SuccessResponse(_localizer["ImportCompletedSuccessfully"].ToString()),
             StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                 StatusCodes.Status403Forbidden),
             StatusOperation.Error => ResponseHelper.ErrorResponse(operationResult.Exception!.Message,
                 StatusCodes.Status400BadRequest),
             _ => ResponseHelper.ErrorResponse(new ArgumentOutOfRangeException().Message,
                 StatusCodes.Status400BadRequest)
         };
     }
}

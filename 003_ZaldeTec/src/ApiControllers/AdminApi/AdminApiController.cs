/*
 * Admin HTTP API under api/v0/admin that requires a bearer token and exchanges JSON. Most actions
 * first ask the access-relationship service whether the caller may use a given admin page and
 * operation, and return 403 if not. Export and import instead pass the page type and operation on
 * to the application manager service. Each action then delegates to an injected service and turns
 * the returned StatusOperation into an HTTP status with a localized message, often writing an
 * audit record along the way. Actions tagged with the "Special API" explorer group are discovered
 * at runtime by GetSpecialApiList. Export and import read and write zip files on the server's file
 * system after a folder permission check.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SerializationTypes.Swagger;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.ApplicationExportViewModels;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.License;
using ZaldeTec.ViewModels.Notifications;
using ZaldeTec.ViewModels.Relations;
using LoggableActions = ZaldeTec.Core.Enums.LoggableActions.LoggableAction;
using SecurityLoggableActions = ZaldeTec.Core.Enums.LoggableActions.SecurityLoggableAction;

namespace ZaldeTec.ApiControllers.AdminApi
{
    /// <summary>
    /// CheckBlockedTokens runs on every action in addition to bearer authorization. The route,
    /// Consumes and Produces attributes apply to all actions below.
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/admin")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Admin API")]
    public sealed class AdminApiController : ControllerBase
    {
        /// <summary>
        /// The database context is queried directly only by CreateApplication, to find the owner's
        /// personal directory; every other data access goes through the services.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// The localizers are typed to other controllers so that their resource strings can be
        /// reused here: this one supplies application messages, and the next ones supply directory,
        /// admin and model messages.
        /// </summary>
        private readonly IStringLocalizer<ApplicationsApiController> _localizer;
        private readonly IStringLocalizer<DirectoriesApiController> _directoriesLocalizer;
        private readonly IStringLocalizer<AdminApiController> _adminLocalizer;
        private readonly IStringLocalizer<ModelsApiController> _modelsLocalizer;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IAuditService _auditService;
        private readonly ApplicationManagerService _applicationManagerService;
        private readonly ModelService _modelService;
        private readonly UsersService _usersService;
        private readonly FilesService _filesService;
        private readonly IAdminAccessRelationshipsService _accessService;
        /// <summary>
        /// Used by GetSpecialApiList to enumerate every routed action in the application, not only
        /// the actions of this controller.
        /// </summary>
        private readonly IActionDescriptorCollectionProvider _actionDescriptorCollectionProvider;
        /// <summary>
        /// Supplies the description text for each listed special API method, looked up by the
        /// action's full method name.
        /// </summary>
        private readonly IPersistentDataService _persistentDataService;
        private readonly ILogStoragesService _logStoragesService;
        private readonly ILicensesService _licensesService;
        private readonly IHistoryLogStorageSizesService _historyLogStorageSizesService;
        /// <summary>
        /// Used only to map a created dashboard item to its view model.
        /// </summary>
        private readonly AutoMapper.IMapper _mapper;
        private readonly DashboardItemsService _dashboardItemsService;


        /// <summary>
        /// All dependencies come from dependency injection and are only stored; the constructor
        /// does no work and has no side effects.
        /// </summary>
        public AdminApiController(
            ZaldeTecDatabaseContext db,
            IStringLocalizer<ApplicationsApiController> localizer,
            IStringLocalizer<DirectoriesApiController> directoriesLocalizer,
            IStringLocalizer<AdminApiController> adminLocalizer,
            IStringLocalizer<ModelsApiController> modelLocalizer,
            IAuditService auditService,
            IStringLocalizer<SharedResource> localizerShared,
            ApplicationManagerService applicationManagerService,
            ModelService modelService,
            UsersService usersService,
            FilesService filesService,
            IAdminAccessRelationshipsService accessService,
            IActionDescriptorCollectionProvider actionDescriptorCollectionProvider,
            IPersistentDataService persistentDataService,
            ILogStoragesService logStoragesService,
            ILicensesService licensesService,
            IHistoryLogStorageSizesService historyLogStorageSizesService,
            DashboardItemsService dashboardItemsService,
            AutoMapper.IMapper mapper)
        {
            this._db = db;
            this._localizer = localizer;
            this._directoriesLocalizer = directoriesLocalizer;
            this._mapper = mapper;
            this._auditService = auditService;
            this._localizerShared = localizerShared;
            this._applicationManagerService = applicationManagerService;
            this._modelService = modelService;
            this._usersService = usersService;
            this._filesService = filesService;
            this._accessService = accessService;
            this._actionDescriptorCollectionProvider = actionDescriptorCollectionProvider;
            this._persistentDataService = persistentDataService;
            this._modelsLocalizer = modelLocalizer;
            this._adminLocalizer = adminLocalizer;
            this._logStoragesService = logStoragesService;
            this._licensesService = licensesService;
            this._historyLogStorageSizesService = historyLogStorageSizesService;
            _dashboardItemsService = dashboardItemsService;

        }

        /// <summary>
        /// Create application
        /// </summary>
        [HttpPost("create-application")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [CommunityAccess]
        public async Task<IActionResult> CreateApplication([FromBody] ApplicationViewModel applicationModel)
        {
            // Every special API action in this controller that checks access uses the SpecialAPI
            // page with the Create permission, including the read-only listing.
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // UserId is the owner of the new application and decides which personal directory it
            // goes into, so a request without it is rejected before any other work.
            if (applicationModel.UserId == null)
                return BadRequest(new { error = _localizerShared["UserIDIsNotSpecifiedError"].ToString() });


            // The icon is optional. When it is present, CheckFileIcon validates the base64 text,
            // and on success the decoded bytes are stored on the model for the service to save.
            if (!string.IsNullOrEmpty(applicationModel.Icon))
            {
                var operationRes = _filesService.CheckFileIcon(applicationModel.Icon);

                switch (operationRes.Status)
                {
                    case StatusOperation.Success:
                        applicationModel.IconFileArray = operationRes.Result;
                        break;
                    case StatusOperation.Error:
                        {
                            // The failed attempt is audited with id 0 because no application
                            // exists yet.
                            await _auditService.AddEventAuditRecordAsync(LoggableActions.Create, "application", applicationModel.Name, 0,
                                "Failed", "Wrong base64 format");

                            Response.StatusCode = 400;
                            return new JsonResult(new ErrorResponse(_localizer["WrongBase64Format", "icon"].ToString()));
                        }
                    // Any status other than Success or Error from the icon check is answered with
                    // 404.
                    default:
                        Response.StatusCode = 404;
                        return new JsonResult(new { error = _localizer["NotFound"].ToString() });
                }
            }

            // This looks up the id of the owner's Personal directory. Because only the id is
            // selected, FirstOrDefaultAsync returns the default 0 when the owner has none, which
            // the next check relies on.
            var directory = await _db.Directories
                    .Where(x => x.OwnerId == applicationModel.UserId && x.DirectoryType == DirectoryType.Personal)
                    .Select(x => x.Id)
                    .FirstOrDefaultAsync();

            if (directory == 0)
            {
                return BadRequest(new { error = _adminLocalizer["PersonalDirectoryDoesNotExist"].ToString() });
            }

            // Any DirectoryId sent in the request is overwritten, so an application created here
            // always lands in the owner's personal directory.
            applicationModel.DirectoryId = directory;

            // The creator is the calling admin, resolved from the identity name, and is kept
            // separate from the owner UserId. This lets an admin create an application on another
            // user's behalf.
            var createdBy = await _usersService.GetUserIdByName(User.Identity.Name);

            var operation = await _applicationManagerService.CreateApplication(applicationModel, applicationModel.UserId, createdBy);

            // Only failure statuses are matched here. Any status not matched, Success included,
            // continues to the audit record and success response below.
            switch (operation.Status)
            {
                case StatusOperation.NotFound:
                    Response.StatusCode = 404;
                    return new JsonResult(new { error = _directoriesLocalizer["DirectoryIsNotFound"].ToString() });
                case StatusOperation.AccessDenied:
                    Response.StatusCode = 403;
                    return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
                // Only an Error carrying an ArgumentException is handled here. It is audited as a
                // missing directory and answered with 403, with operation.Result as the body.
                case StatusOperation.Error when operation.Exception is ArgumentException:
                    {
                        await _auditService.AddEventAuditRecordAsync(LoggableActions.Create, "application", applicationModel.Name, 0,
                            "Failed", "Directory is not found");

                        Response.StatusCode = 403;
                        return new JsonResult(new { result = operation.Result });
                    }
            }

            await _auditService.AddEventAuditRecordAsync(LoggableActions.Create, "application",
                                operation.Result.Name, operation.Result.Id,
                                "Success", $"Application was created");

            // The response data is an export-style info model built for the owner, not the raw
            // entity returned by the create operation.
            var exportModel = await _applicationManagerService.CreateApplicationInfoViewModel(applicationModel.UserId, operation.Result);
            return new JsonResult(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(_localizer["ApplicationWasCreatedSuccessfully"].ToString(), "Application", exportModel));

        }

        /// <summary>
        /// Duplicate application
        /// </summary>
        [HttpPost("duplicate-application")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [CommunityAccess]
        public async Task<IActionResult> DuplicateApplication([FromBody] DuplicatingApplicationViewModel model)
        {
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            if (model.UserId == null)
            {
                return BadRequest(new { error = _localizerShared["UserIDIsNotSpecifiedError"].ToString() });
            }

            // The caller's admin rights were checked above. The application is duplicated on
            // behalf of model.UserId.
            var operation = await _applicationManagerService.DuplicateApplicationAsync(model, model.UserId, true);

            // Success returns the new copy's id. AccessDenied maps to 403 and NotFound to 404.
            // Error returns the exception message as a 400 body. Any other status also maps to
            // 404.
            switch (operation.Status)
            {
                case StatusOperation.Success:
                    return new JsonResult(new SuccessResponse(_localizer["ApplicationDuplicateSuccessfully"].ToString(), operation.Result.Id));
                case StatusOperation.AccessDenied:
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString()));
                case StatusOperation.NotFound:
                    Response.StatusCode = 404;
                    return new JsonResult(new ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString()));
                case StatusOperation.Error:
                    return BadRequest(new ErrorResponse(operation.Exception.Message));
                default:
                    Response.StatusCode = 404;
                    return new JsonResult(new { error = _localizer["NotFound"].ToString() });
            }
        }

        /// <summary>
        /// Save application data sources and sets
        /// </summary>
        [HttpPost("application-data")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [CommunityAccess]
        public async Task<IActionResult> SaveApplicationRelatedData([FromBody] ApplicationRelatedDataViewModel applicationParameters)
        {
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // Unlike the two actions above, this one does not check UserId for null here; the id
            // is passed to the service as received.
            var operation = await _applicationManagerService.SaveApplicationRelatedDataAsync(applicationParameters, applicationParameters.UserId, true);

            // The status mapping matches DuplicateApplication, but success returns only a message
            // and no id.
            switch (operation.Status)
            {
                case StatusOperation.AccessDenied:
                    Response.StatusCode = 403;
                    return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
                case StatusOperation.Success:
                    return new JsonResult(new { message = _localizer["RelatedDataSourcesAndSetsWereSavedSuccessfully"].ToString() });
                case StatusOperation.NotFound:
                    Response.StatusCode = 404;
                    return new JsonResult(new { error = _localizerShared["ApplicationIsNotFound"].ToString() });
                case StatusOperation.Error:
                    return BadRequest(new ErrorResponse(operation.Exception.Message));
                default:
                    Response.StatusCode = 404;
                    return new JsonResult(new { error = _localizer["NotFound"].ToString() });
            }
        }

        /// <summary>
        /// Save model relationships
        /// </summary>
        [HttpPost("model-relationship")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [CommunityAccess]
        public async Task<IActionResult> SaveModelRelationships([FromBody] List<RelationshipViewModel> relationships)
        {
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // The first pass checks every item before anything is saved. A missing UserId or an
            // unknown relation type anywhere in the list rejects the whole batch with 400, and
            // nothing is written.
            foreach (RelationshipViewModel relationship in relationships)
            {
                if (relationship.UserId == null)
                    return BadRequest(new { error = _adminLocalizer["UserIDIsNotSpecifiedError"].ToString() });

                // Enum.IsDefined accepts only values declared in ModelRelationshipType. A numeric
                // RelationType outside the declared members fails here, even though the enum type
                // itself could hold it.
                if (!Enum.IsDefined(typeof(ModelRelationshipType), relationship.RelationType))
                    return BadRequest(new { error = _adminLocalizer["ModelRelationshipTypeDoesNotExist"].ToString() });
            }

            // The second pass saves items one at a time. The first result other than Success ends
            // the request, and relationships already saved earlier in the loop are not undone by
            // this method.
            foreach (RelationshipViewModel relationship in relationships)
            {
                var operation = await _modelService.SaveModelRelationships(relationship, relationship.UserId);

                switch (operation.Status)
                {
                    case StatusOperation.AccessDenied:
                        Response.StatusCode = 403;
                        return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
                    case StatusOperation.Error:
                        // The exception message is used as a resource key into the models
                        // localizer, not shown as raw text.
                        return BadRequest(new ErrorResponse(_modelsLocalizer[operation.Exception.Message]));
                    default:
                        Response.StatusCode = 404;
                        return new JsonResult(new { error = _localizer["NotFound"].ToString() });
                    // The Success case sits after default only in source order; C# picks the
                    // matching case regardless of position, so Success simply moves on to the next
                    // relationship.
                    case StatusOperation.Success:
                        break;
                }
            }

            // An empty list skips both loops and still reaches this success response.
            Response.StatusCode = 200;
            return new JsonResult(new SuccessResponse(_modelsLocalizer["ModelRelationshipWasCreatedSuccessfully"]));
        }

        [HttpGet("pages")]
        [ProducesResponseType(typeof(AdminPages), 200)]
        public async Task<IActionResult> GetAdminPages()
        {
            // No page permission check is made here. The result is whatever the access service
            // returns as the caller's accessible admin pages, with null as its argument.
            return new JsonResult(await _accessService.GetAccessibleAdminPages(null));
        }


        /// <summary>
        /// List of special API methods
        /// </summary>
        [HttpGet("special-api/list")]
        [ProducesResponseType(typeof(DataBodyResponse<IEnumerable<ApiMethodMetaData>>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ApiExplorerSettings(GroupName = "Special API")]
        public async Task<IActionResult> GetSpecialApiList()
        {
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // Actions are kept when their endpoint metadata carries an ApiExplorerSettings
            // attribute with group "Special API" and they are controller actions. This method is
            // excluded by name, so actions from other controllers in that group are listed too.
            return new JsonResult(new DataBodyResponse<IEnumerable<ApiMethodMetaData>>(_actionDescriptorCollectionProvider
                    .ActionDescriptors
                    .Items
                    .Where(x =>
                        x.EndpointMetadata.Any(b => b is ApiExplorerSettingsAttribute settingsAttribute && settingsAttribute.GroupName == "Special API") &&
                        x is ControllerActionDescriptor descriptor && descriptor.ActionName != nameof(GetSpecialApiList))
                    .Select(x => new ApiMethodMetaData
                    {
                        Url = x.AttributeRouteInfo.Template,
                        Method = string.Join(',', x.ActionConstraints.OfType<HttpMethodActionConstraint>().FirstOrDefault()?.HttpMethods),
                        Description = _persistentDataService.GetSummary(x.DisplayName.Split(' ')[0])
                    })));
        }



        /// <summary>
        /// Export list of applications
        /// </summary>
        [HttpPost("applications/special/export")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [CommunityAccess]
        public async Task<IActionResult> ExportApplicationsSpecialAsync([FromBody] AdminApplicationExportToServerRequest exportModel)
        {
            // Write permission on the target folder is checked before any export data is built. A
            // failure is returned as the response as-is.
            var isFolderAccess = await FolderHelper.HasPermissionToWriteAsync(exportModel.OutputFilePath);

            if (isFolderAccess.Status != StatusOperation.Success)
                return ResponseHelper.CreateResponse<bool>(isFolderAccess);

            var userId = await _usersService.GetCurrentUserIdAsync();

            // The SpecialAPI page and Create permission are passed in so that the service performs
            // the access check along with gathering the export data.
            var exportModelResult = await _applicationManagerService.GetApplicationsExportDataAsync(userId, exportModel.AppIds, exportModel.NeedDataSourceExport, exportModel.ExportSecurityRules,
                true, AdminPageType.SpecialAPI, AllowOperationType.Create);
            if (exportModelResult.Status != StatusOperation.Success)
                return ResponseHelper.CreateResponse(exportModelResult);

            // The successful result is a pair of values: the exported application views and the
            // images that go into the zip next to them.
            var (exportModel2, imageCollection) = exportModelResult.Result;

            //Закачиваем вьюшки в обертку
            var fileArray = await _filesService.GetZip(exportModel2, imageCollection);
            // The file name is appended to OutputFilePath with no separator added. "/data/out/"
            // gives "/data/out/ExportApplication.zip", while "/data/out" gives
            // "/data/outExportApplication.zip". WriteAllBytesAsync replaces any existing file.
            await System.IO.File.WriteAllBytesAsync(exportModel.OutputFilePath + "ExportApplication.zip", fileArray);


            //Адаптируем под API контроллеры
            return ResponseHelper.CreateResponse((IOperationResult)exportModelResult, _localizer["ExportCompletedSuccessfully"].ToString());
        }


        /// <summary>
        /// Из внешней папки
        /// </summary>
        [HttpPost("applications/special/import")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [CommunityAccess]
        public async Task<IActionResult> ImportApplicationsSpecialAsync([FromBody] ApplicationImportFromServerRequest importModel, CancellationToken cToken = default)
        {
            // Read permission on the source path is checked before the archive is opened. A
            // failure is returned as the response as-is.
            var isFolderAccess = await FolderHelper.HasPermissionToReadAsync(importModel.FilePath);

            if (isFolderAccess.Status != StatusOperation.Success)
                return ResponseHelper.CreateResponse<bool>(isFolderAccess);

            // The export view read from the archive drives the import, and its application views
            // decide which applications are imported.
            var exportModel = await _filesService.GetApplicationExportViewAsync_New(importModel.FilePath);
            // Every application in the archive gets the same target DirectoryId from the request,
            // keyed by the id it had in the export.
            var appInfos = exportModel.ApplicationViews.Select(x => new AppImportInfo
            {
                Id = x.Id,
                DirectoryId = importModel.DirectoryId
            }).ToList();

            // Only the file name is passed on. For example, "/data/in/apps.zip" gives "apps.zip".
            var zipName = Path.GetFileName(importModel.FilePath);


            // Access is checked inside the service against the SpecialAPI page with Create. The
            // request's cancellation token is passed through so an aborted request can stop the
            // import.
            var importResult = await _applicationManagerService.ImportApplicationsAsync(
                appInfos,
                exportModel,
                importModel.NeedDataSourceExport,
                importModel.ExportSecurityRules,
                zipName,
                AdminPageType.SpecialAPI,
                AllowOperationType.Create,
                cToken
            );

            //Адаптируем под API контроллеры
            return ResponseHelper.CreateResponse(importResult, _localizer["ImportСompletedSuccessfully"].ToString());
        }

        /// <summary>
        /// check expiration and overflow and get notifications
        /// </summary>
        [HttpGet("admin-notifications")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        public async Task<IActionResult> CheckExpirationAndOverflow()
        {
            // Access is checked against the three license page types at once, through the list
            // overload of IsMethodAccessible, all with the Create permission.
            var adminPageTypesList = new List<AdminPageType>()
                { AdminPageType.Licenses, AdminPageType.LicensesPro, AdminPageType.LicensesBase };
            if (!await _accessService.IsMethodAccessible(adminPageTypesList, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // Notifications start empty, so a caller with access and nothing to report gets 200
            // with an empty list.
            var notificationResponse = new AdminNotificationsResponse { Notifications = new List<AdminNotification>() };
            // A non-null date from the license service is reported as a LicenseExpiration notice.
            // Null means there is nothing to report.
            DateTime? licenseExpirationDate = await _licensesService.CheckLicenseExpiration();
            if (licenseExpirationDate != null)
            {
                notificationResponse.Notifications.Add(new AdminNotification
                {
                    Type = "LicenseExpiration",
                    Date = licenseExpirationDate,
                    Size = null
                });
            }

            // The table log notice is added only when the service reports an overflow is coming.
            // The predicted overflow date is computed against the storage's configured maximum
            // size.
            if (await _logStoragesService.IsComingLogOverflowAsync(LogStorageType.Table))
            {

                IOperationResult<DateTime> comingTableLogOverflowGigabytesDayPredictedDate =
                    await _historyLogStorageSizesService.
                        GetPredictedOverflowStorageLogTimeAsync(LogStorageType.Table,
                            await _logStoragesService.GetMaxSizeAsync(LogStorageType.Table));

                // A failed prediction does not fail the request. The notice is still sent, with a
                // null Date.
                DateTime? comingTableLogOverflowGigabytesDayDate = comingTableLogOverflowGigabytesDayPredictedDate.
                    Status == StatusOperation.Success
                    ? comingTableLogOverflowGigabytesDayPredictedDate.Result
                    : null;
                // Size is the current table log storage size, which the audit text below reports
                // in bytes.
                long? currentTableLogSize = _logStoragesService.
                    GetCurrentLogStorageSize(LogStorageType.Table);
                notificationResponse.Notifications.Add(new AdminNotification
                {
                    Type = "TableLogsOverflow",
                    Date = comingTableLogOverflowGigabytesDayDate,
                    Size = currentTableLogSize
                });
                // A low-importance security audit record is written each time this endpoint finds
                // a coming table overflow, naming the calling user, the current size and the
                // predicted date.
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableActions.LogsOverflowCheck,
                    ImportanceLevel.Low,
                    description: $"An API for checking logs overflow was called." +
                                 $"The user who called the API: {_usersService.GetCurrentUserName()}." +
                                 $"Сurrent table storage size: {currentTableLogSize} bytes. " +
                                 $"Overflow date: {comingTableLogOverflowGigabytesDayDate}");
            }

            // This repeats the table-log steps for the .cef log storage, with its own maximum
            // size, notice type and audit action.
            if (await _logStoragesService.IsComingLogOverflowAsync(LogStorageType.Cef))
            {
                IOperationResult<DateTime> comingCefLogOverflowGigabyteDayPredictedDate =
                    await _historyLogStorageSizesService.
                        GetPredictedOverflowStorageLogTimeAsync(LogStorageType.Cef,
                            await _logStoragesService.GetMaxSizeAsync(LogStorageType.Cef));
                DateTime? comingCefLogOverflowGigabyteDayDate = comingCefLogOverflowGigabyteDayPredictedDate.
                    Status == StatusOperation.Success
                    ? comingCefLogOverflowGigabyteDayPredictedDate.Result
                    : null;
                long? currentCefLogSize = _logStoragesService.
                    GetCurrentLogStorageSize(LogStorageType.Cef);
                notificationResponse.Notifications.Add(new AdminNotification
                {
                    Type = "CefLogsOverflow",
                    Date = comingCefLogOverflowGigabyteDayDate,
                    Size = currentCefLogSize
                });
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableActions.CefStorageOverflowCheck,
                    ImportanceLevel.Low,
                    description: $"An API for checking logs overflow was called." +
                                 $"The user who called the API: {_usersService.GetCurrentUserName()}." +
                                 $"Сurrent .cef storage size: {currentCefLogSize} bytes. " +
                                 $"Overflow date: {comingCefLogOverflowGigabyteDayDate}");
            }

            // All notices are returned together in one 200 response; no partial failure changes
            // the status.
            return new JsonResult(notificationResponse);
        }

        /// <summary>
        /// Create dashboard item in dashboard
        /// </summary>
        [HttpPost("create-item-in-dashboard")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [CommunityAccess]
        public async Task<IActionResult> CreateDashboardItemSpecialAsync([FromBody] DashboardItemCreateRequest dashboardItemCreateRequest)
        {
            // No page permission check is made here; the dashboard service handles the request
            // directly with the item and the target dashboard id.
            var operationResult = await _dashboardItemsService.CreateDashboardItemInDashboardAsync(
                dashboardItemCreateRequest.DashboardItem,
                dashboardItemCreateRequest.DashboardId);

            switch (operationResult.Status)
            {
                // On success the created item is audited with its title and id, then mapped to
                // DashboardItemViewModel for the response.
                case StatusOperation.Success:
                    await _auditService.AddEventAuditRecordAsync(LoggableActions.Create, "dashboardItem",
                        operationResult.Result.Title, operationResult.Result.Id,
                        "Success", $"Visualization was created successfully");
                    return ResponseHelper.CreateResponse(new OperationResult<DashboardItemViewModel>(
                        _mapper.Map<DashboardItemViewModel>(operationResult.Result)));
                // AccessDenied, NotFound and Error are each audited as failures with id 0, and all
                // three return 400 with the exception's full ToString text as the message.
                case StatusOperation.AccessDenied:
                    await _auditService.AddEventAuditRecordAsync(LoggableActions.Create, "dashboardItem",
                        null, 0,
                        "Failed", $"AccessDenied");
                    return ResponseHelper.ErrorResponse(
                        operationResult.Exception.ToString(), 400);
                case StatusOperation.NotFound:
                    await _auditService.AddEventAuditRecordAsync(LoggableActions.Create, "dashboardItem",
                        null, 0,
                        "Failed", $"Dashboard item is not found");
                    return ResponseHelper.ErrorResponse(
                        operationResult.Exception.ToString(), 400);
                case StatusOperation.Error:
                    await _auditService.AddEventAuditRecordAsync(LoggableActions.Create, "dashboardItem",
                        null, 0,
                        "Failed", $"An error occurred while creating the visuzalization");
                    return ResponseHelper.ErrorResponse(
                        operationResult.Exception.ToString(), 400);
                // Any other status is audited as unexpected behaviour and answered with a
                // localized generic message, again with 400.
                default:
                    await _auditService.AddEventAuditRecordAsync(LoggableActions.Create, "dashboardItem",
                        null, 0,
                        "Unexpected behaviour", $"An error occurred while creating the visuzalization");
                    return ResponseHelper.ErrorResponse(_localizerShared["UnexpectedBehaviour"], 400);

            }
        }

    }
}

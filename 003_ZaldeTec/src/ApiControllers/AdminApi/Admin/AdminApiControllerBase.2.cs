/*
 * Implements admin-panel actions that create, duplicate and configure applications for a chosen
 * user, list the routes grouped as special API, export and import applications through files on
 * the server, report license expiration and log storage overflow, and add dashboard
 * visualizations. Most actions first ask the access-relationships service whether the caller may
 * perform Create on an admin page. They then delegate to an application, file, dashboard or
 * license service and turn the returned StatusOperation into an HTTP status with a localized
 * message. Several actions write event audit records on success and on failure. Creating model
 * relationships temporarily overrides the current user id on a shared provider proxy and restores
 * it in a finally block.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse.Models.ResultModels;
using ZaldeTec.ClickhouseSystem.RequestModel;
using ZaldeTec.ClickhouseSystem.Services.Interface;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.JobStatuses;
using ZaldeTec.Core.Interfaces.Localizers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.Queries;
using ZaldeTec.Jobs.EventActions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Enums.Pro;
using ZaldeTec.Parameters;
using ZaldeTec.Parameters.JobParameters;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SerializationTypes.Swagger;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.ProServices;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.ApplicationExportViewModels;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using ZaldeTec.ViewModels.Connections;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Directories;
using ZaldeTec.ViewModels.Models;
using ZaldeTec.ViewModels.Notifications;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.ViewModels.Security;
using ZaldeTec.ViewModels.Security.SecurityRuleScopes;
using ZaldeTec.ViewModels.Users;

namespace ZaldeTec.ApiControllers.AdminApi.Admin
{
    /// <summary>
    /// Abstract, so it is reached only through a derived controller. The actions here declare no
    /// route or HTTP-verb attributes of their own; apart from [FromBody] on their inputs, those
    /// come from the derived class.
    /// </summary>
    public abstract class AdminApiControllerBase : ControllerBase
    {
        /// <summary>
        /// Used directly, without a service, in two places: looking up the owner's personal
        /// directory in CreateApplication, and resolving applications by ExternalId in
        /// SaveModelRelationshipsAsync.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Localizer keyed to the applications controller. It supplies most application-related
        /// messages here, such as WrongBase64Format, NotFound and the export/import success texts.
        /// </summary>
        private readonly IStringLocalizer<Applications.ApplicationsApiController> _localizer;
        private readonly IStringLocalizer<Directories.DirectoriesApiController> _localizerDirectories;
        /// <summary>
        /// Admin-specific texts, for example PersonalDirectoryDoesNotExist and the per-item
        /// validation errors in SaveModelRelationshipsAsync.
        /// </summary>
        private readonly IStringLocalizer<AdminApiController> _localizerAdmin;
        /// <summary>
        /// Used for relationship messages, and passed together with the shared localizer when an
        /// ILocalizable exception builds its own text.
        /// </summary>
        private readonly IStringLocalizer<Models.ModelsApiController> _localizerModel;
        private readonly IAuditService _auditService;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly ApplicationManagerService _applicationManagerService;
        private readonly UsersService _usersService;
        private readonly FilesService _filesService;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly IActionDescriptorCollectionProvider _actionDescriptorCollectionProvider;
        private readonly IPersistentDataService _persistentDataService;
        private readonly ILogStoragesService _logStoragesService;
        private readonly ILicensesService _licensesService;
        private readonly IHistoryLogStorageSizesService _historyLogStorageSizesService;
        private readonly IMapper _mapper;
        private readonly DashboardService _dashboardService;
        private readonly ILogger<AdminApiControllerBase> _logger;
        private readonly IModelRelationshipsService _modelRelationshipsService;
        /// <summary>
        /// Not injected separately. It is read from the relationships proxy in the constructor, so
        /// overriding the user id here changes the provider that this same proxy object exposes.
        /// </summary>
        private readonly Services.Users.CurrentUserSwitcherProviderProxy _currentUserProviderProxy;

        /// <summary>
        /// The relationships parameter has the concrete proxy type rather than the interface
        /// because the constructor reads its CurrentUserProviderProxy property. The same object is
        /// then stored as the interface-typed _modelRelationshipsService.
        /// </summary>
        protected AdminApiControllerBase(
                            ZaldeTecDatabaseContext db,
                            IStringLocalizer<Applications.ApplicationsApiController> localizer,
                            IStringLocalizer<Directories.DirectoriesApiController> directoriesLocalizer,
                            IStringLocalizer<AdminApiController> adminLocalizer,
                            IStringLocalizer<Models.ModelsApiController> modelLocalizer,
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
                            ILogger<AdminApiControllerBase> logger,
                            ZaldeTec.Services.AppModels.Proxy.ModelRelationshipsAdminServiceProxy modelRelationshipsService
            )
        {
            _db = db;
            _localizer = localizer;
            _localizerDirectories = directoriesLocalizer;
            _localizerAdmin = adminLocalizer;
            _localizerModel = modelLocalizer;
            _auditService = auditService;
            _localizerShared = localizerShared;
            _applicationManagerService = applicationManagerService;
            _usersService = usersService;
            _filesService = filesService;
            _accessService = accessService;
            _actionDescriptorCollectionProvider = actionDescriptorCollectionProvider;
            _persistentDataService = persistentDataService;
            _logStoragesService = logStoragesService;
            _licensesService = licensesService;
            _historyLogStorageSizesService = historyLogStorageSizesService;
            _mapper = mapper;
            _dashboardService = dashboardService;
            _logger = logger;
            _modelRelationshipsService = modelRelationshipsService;
            // Taken from the same proxy instance that is stored above, which keeps the override
            // and the relationship calls tied to one object.
            _currentUserProviderProxy = modelRelationshipsService.CurrentUserProviderProxy;
        }

        /// <summary>
        /// ОПАСНЫЙ МЕТОД!! Использовать только в необходимых случаях!
        /// Данный метод создает приложение для пользователя по шаблону. 
        /// При успешном завершении возвращает созданное приложение.
        /// </summary>
        /// <param name="applicationModel">Модель описывающая приложение и необходимый шаблон</param>
        /// <returns>Статус-код 200 и созданное приложение при успешном завершении, иначе 400</returns>
        public async Task<IActionResult> CreateApplication([FromBody] ApplicationViewModel applicationModel)
        {
            // The caller needs Create permission on the SpecialAPI admin page. If the check fails,
            // a 403 error response is returned before the body is examined.
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
            }

            // UserId identifies the future owner. Both the personal directory lookup and
            // CreateApplicationAsync depend on it, so a null value stops the request with 400.
            if (applicationModel.UserId == null)
            {
                return BadRequest(new { Message = _localizerShared["UserIDIsNotSpecifiedError"].ToString() });
            }
            // The icon is optional. When it is given, the files service validates it and the
            // decoded bytes go into IconFileArray. An Exception status is audited with id 0 and
            // answered with 400. Any other status that is not Success is answered with 404.
            if (!string.IsNullOrEmpty(applicationModel.Icon))
            {
                var resultCheckFileIcon = _filesService.CheckFileIcon(applicationModel.Icon);
                switch (resultCheckFileIcon.Status)
                {
                    case StatusOperation.Success:
                        applicationModel.IconFileArray = resultCheckFileIcon.Result;
                        break;
                    case StatusOperation.Exception:
                        await _auditService.AddEventAuditRecordAsync(LoggableAction.Create,
                            "application", applicationModel.Name, 0, "Failed", "Wrong base64 format");
                        Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        return new JsonResult(
                            new ZaldeTec.Core.Responses.ErrorResponse(_localizer["WrongBase64Format", "icon"].ToString()));
                    default:
                        Response.StatusCode = (int)HttpStatusCode.NotFound;
                        return new JsonResult(new { Message = _localizer["NotFound"].ToString() });
                }
            }

            // Получаем id личной папки.
            var directoryId = await _db.Directories.Where(x =>
                x.OwnerId == applicationModel.UserId &&
                x.DirectoryType == DirectoryType.Personal
            ).Select(x => x.Id).FirstOrDefaultAsync();

            // FirstOrDefaultAsync on a projected numeric Id yields 0 when no personal directory
            // matches. 0 therefore means that the user has no personal directory.
            if (directoryId == 0)
            {
                return BadRequest(new { Message = _localizerAdmin["PersonalDirectoryDoesNotExist"].ToString() });
            }

            // Overwrites any DirectoryId sent in the body, so the new application is placed in the
            // owner's personal directory.
            applicationModel.DirectoryId = directoryId;

            // Resolves the id of the calling admin from the identity name. It is passed to the
            // service separately from applicationModel.UserId, which is the owner.
            var user = await _usersService.GetUserIdByName(User.Identity.Name);

            var operation = await _applicationManagerService.CreateApplicationAsync(applicationModel,
                applicationModel.UserId, user);

            // RightsException is reported as a missing directory with 404, and PermissionException
            // as 403. For Exception, only an ArgumentException is audited and answered here, with
            // 403 and the operation's Result in the body.
            switch (operation.Status)
            {
                case StatusOperation.RightsException:
                    Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return new JsonResult(new { Message = _localizerDirectories["DirectoryIsNotFound"].ToString() });
                case StatusOperation.PermissionException:
                    Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    return new JsonResult(new { Message = _localizerShared["AccessDenied"].ToString() });
                case StatusOperation.Exception:
                    if (operation.Exception is ArgumentException)
                    {
                        await _auditService.AddEventAuditRecordAsync(LoggableAction.Create,
                            "application", applicationModel.Name, 0, "Failed",
                            "Directory is not found");
                        Response.StatusCode = (int)HttpStatusCode.Forbidden;
                        return new JsonResult(new { Result = operation.Result });
                    }
                    break;
            }
            // The success audit uses the created application's name and ExternalId. The failure
            // audits above use the requested name and id 0.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create,
                "application", operation.Result.Name, operation.Result.ExternalId, "Success",
                "Application was created");

            // Builds the info view for the owner's id rather than the calling admin's id, from the
            // application the service returned.
            var applicationInfoViewModel =
                await _applicationManagerService.CreateApplicationInfoViewModel(applicationModel.UserId,
                    operation.Result);

            // Wraps the view in a success response that carries the localized message and the
            // literal type name "Application" produced by nameof.
            return new JsonResult(
                new Core.Responses.SuccessWithDataResponse<ApplicationInfoExportViewModel>(
                    _localizer["ApplicationWasCreatedSuccessfully"].ToString(),
                    nameof(Application),
                    applicationInfoViewModel)
            );
        }

        /// <summary>
        /// ОПАСНЫЙ МЕТОД!! Использовать только в необходимых случаях!
        /// Создание копии приложения для личной папки пользователя. 
        /// При успешном завершении возвращает созданное приложение.
        /// </summary>
        /// <param name="model">Модель описывающая приложение копию которого нужно создать</param>
        /// <returns>Статус-код 200 и описание дубликата приложения при успешном завершении, иначе 400</returns>
        public async Task<IActionResult> DuplicateApplicationAsync([FromBody] DuplicatingApplicationViewModel model,
            CancellationToken cToken = default)
        {
            // Same SpecialAPI Create check as CreateApplication. The 403 body comes from
            // ResponseHelper.AccessDeniedResponse instead of being built by hand.
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.AccessDeniedResponse(_localizerShared);
            }

            if (model.UserId == null)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["UserIDIsNotSpecifiedError"]);
            }

            // The cancellation token is forwarded only to the duplication call. Nothing earlier in
            // this action observes it.
            var result = await _applicationManagerService.DuplicateApplicationAsync(model, model.UserId,
                cancellationToken: cToken);

            // On Success only the copy's ExternalId goes back to the client. RightsException maps
            // to not found and Exception to a server error, both with the service's message. Any
            // other status is logged with the status and method name before a generic
            // unexpected-error response is returned.
            switch (result.Status)
            {
                case StatusOperation.Success:
                    return ResponseHelper.SuccessResponse(_localizer["ApplicationDuplicateSuccessfully"],
                        result.Value.ExternalId);
                case StatusOperation.PermissionException:
                    return ResponseHelper.AccessDeniedResponse(_localizerShared);
                case StatusOperation.RightsException:
                    return ResponseHelper.NotFoundResponse(result.Message);
                case StatusOperation.Exception:
                    return ResponseHelper.ServerErrorResponse(result.Message);
                default:
                    _logger.LogError(ResponseHelper.UnexpectedOperationStatusLogMessage(result.Status,
                        nameof(DuplicateApplicationAsync)));
                    return ResponseHelper.UnexpectedExceptionResponse(_localizerShared);
            }
        }

        /// <summary>
        /// ОПАСНЫЙ МЕТОД!! Использовать только в необходимых случаях!
        /// Сохранение новых связанных данных a для имеющегося приложения.
        /// Сохранение новых связывающих множеств для имеющиегося приложения.
        /// </summary>
        /// <returns>Статус-код 200 и сообщение об успешном завершении при успешном завершении, иначе 400</returns>
        public async Task<IActionResult> SaveApplicationRelatedData(
            [FromBody] ApplicationRelatedDataViewModel applicationParameters)
        {
            // Same SpecialAPI Create check as the other application actions, answered with 403 on
            // failure.
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
            }

            // The service receives the whole parameter object and, as a separate argument, the
            // user id taken from it.
            var result = await _applicationManagerService.SaveApplicationRelatedDataAsync(applicationParameters,
                applicationParameters.UserId);

            // The success body uses a property named Created rather than Message. Exception
            // returns 400 with the raw exception message. Any status not listed falls to 404 with
            // NotFound.
            switch (result.Status)
            {
                case StatusOperation.PermissionException:
                    Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    return new JsonResult(new { Message = _localizerShared["AccessDenied"].ToString() });

                case StatusOperation.Success:
                    return new JsonResult(new
                        {
                            Created = _localizer["RelatedDataSourcesAndSetsWereSavedSuccessfully"].ToString()
                        }
                    );

                case StatusOperation.RightsException:
                    Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return new JsonResult(new { Message = _localizerShared["ApplicationIsNotFound"].ToString() });

                case StatusOperation.Exception:
                    return BadRequest(new
                        Core.Responses.ErrorResponse(result.Exception.Message));
                default:
                    Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return new JsonResult(new { Message = _localizer["NotFound"].ToString() });
            }
        }

        /// <summary>
        /// Создает связи моделей явно, используя левое и правое поля, а так же, собственно, Pix-скрипт из приложения.
        /// Используется для подготовки приложения после создания его для пользователя с помощью адми-панели.
        /// </summary>
        /// <returns>status-code 200</returns>
        public async Task<IActionResult> SaveModelRelationshipsAsync(
            [FromBody] IList<RelationshipViewModel> relationships)
        {
            // Same SpecialAPI Create check, done once for the whole list.
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
            }

            // Every item is validated before any relationship is created, so a single missing
            // UserId or undefined RelationType rejects the whole batch with 400 and nothing is
            // written. An empty list passes both loops and returns the success message.
            foreach (var relationship in relationships)
            {
                if (relationship.UserId == null)
                {
                    return BadRequest(new { Message = _localizerAdmin["UserIDIsNotSpecifiedError"].ToString() });
                }

                // Enum.IsDefined is true only for values that match a named member of
                // ModelRelationshipType. An integer cast to the enum that matches no member is
                // rejected.
                if (!Enum.IsDefined(typeof(ModelRelationshipType), relationship.RelationType)) 
                {
                    return BadRequest(new { Message = _localizerAdmin["ModelRelationshipTypeDoesNotExist"].ToString() });
                }
            }

            // The finally block resets the overridden user id on every exit, including the early
            // returns from inside the loop and any exception thrown by the service.
            try
            {
                
            // Items are created one after another in list order. If one fails, the method returns
            // at once, and this method does not undo relationships already created for earlier
            // items.
            foreach (var relationship in relationships)
            {
                // The request carries the application's ExternalId. The internal Id found here is
                // what the creation parameters need.
                var app = await _db.Applications.FirstOrDefaultAsync(x => x.ExternalId == relationship.ApplicationId);

                if (app == null)
                {
                    return base.NotFound(
                        new Core.Responses.ErrorResponse(_localizerShared["ApplicationIsNotFound"].ToString())
                    );
                }

                // The view-model relation type is converted by ModelsApiControllerBase.Map into
                // the type that the creation parameters take.
                var parameters = new ModelRelationshipCreationParams(
                    relationship.LeftFieldId,
                    relationship.RightFieldId,
                    app.Id,
                    Models.ModelsApiControllerBase.Map(relationship.RelationType)
                );

                // The override is set for each item because items in one batch can name different
                // users. The same proxy then acts as that user for the creation call.
                _currentUserProviderProxy.OverrideCurrentUserId(relationship.UserId);
                var opResult = await _modelRelationshipsService.CreateModelRelationshipAsync(parameters);
                switch (opResult.Status)
                {
                    case StatusOperation.PermissionException:
                        Response.StatusCode = (int)HttpStatusCode.Forbidden;
                        return new JsonResult(new { Message = _localizerShared["AccessDenied"].ToString() });

                    case StatusOperation.Exception:
                        // When the exception implements ILocalizable, its localized text is
                        // preferred, using the model and shared localizers. If that yields null,
                        // the raw exception message is used instead.
                        string message = null;
                        if (opResult.Exception is ILocalizable localizable)
                        {
                            message = localizable.GetMessageOrDefault(_localizerModel, _localizerShared);
                        }

                        message ??= opResult.Exception.Message;

                        return BadRequest(new
                            Core.Responses.ErrorResponse(message));

                    case StatusOperation.Success:
                        // Moves on to the next relationship. Only Success lets the loop continue;
                        // every other status ends the request.
                        continue;

                    default:
                        Response.StatusCode = (int)HttpStatusCode.NotFound;
                        return new JsonResult(new { Message = _localizer["NotFound"].ToString() });
                }
            }
            }
            finally
            {
                _currentUserProviderProxy.ResetOverriddenIdCurrentUser();
            }

            // Reached only when every item succeeded, or when the list was empty.
            Response.StatusCode = (int)HttpStatusCode.OK;
            return new JsonResult(new Core.Responses.SuccessResponse(
                _localizerModel["ModelRelationshipWasCreatedSuccessfully"].ToString()
            ));
        }

        /// <summary>
        /// Возвращает список страниц админки для суперадмина
        /// </summary>
        public async Task<IActionResult> GetAdminPages()
        {
            // Returns the access service's page list directly as JSON, without the
            // DataBodyResponse wrapper that GetSpecialApiList uses.
            return new JsonResult(await _accessService.GetAccessibleAdminPages());
        }

        /// <summary>
        /// Возвращает список методов особых (особыми считаются те, что добавнны в соответствующие группы)
        /// Используется в админ-панели
        /// </summary>
        public async Task<IActionResult> GetSpecialApiList()
        {
            // Listing the special methods requires the same SpecialAPI Create permission as
            // calling them.
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
            }

            // Keeps controller actions whose endpoint metadata has an ApiExplorerSettingsAttribute
            // with GroupName "Special API", and excludes this action by name. The Select is lazy,
            // so the route templates and GetSummary lookups run when the JsonResult is serialized,
            // not inside this method.
            return new JsonResult(
                new DataBodyResponse<IEnumerable<ApiMethodMetaData>>(
                    _actionDescriptorCollectionProvider.ActionDescriptors.Items
                        .Where(x => x.EndpointMetadata.Any(b =>
                            b is ApiExplorerSettingsAttribute attribute && attribute.GroupName == "Special API") &&
                                x is Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor action &&
                                action.ActionName != "GetSpecialApiList")
                        .Select(x => new ApiMethodMetaData
                        {
                            Url = x.AttributeRouteInfo.Template,
                            Method = String.Join(',',
                                    x.ActionConstraints.OfType<
                                        Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint>().FirstOrDefault()
                                        ?.HttpMethods
                                ),
                            Description = _persistentDataService.GetSummary(x.DisplayName.Split(' ')[0])
                        })
                ));
        }

        /// <summary>
        /// ОПАСНЫЙ МЕТОД!! Использовать только в необходимых случаях!
        /// Экспортирует заранее определённый список приложений пользователя.
        /// </summary>
        /// <returns>Статус-код 200 и сообщение об успешном завершении при успешном завершении, иначе 400</returns>
        public async Task<IActionResult> ExportApplicationsSpecialAsync(
            [FromBody] AdminApplicationExportToServerRequest exportModel)
        {
            // Write access to OutputFilePath is checked before any export work, and a failing
            // check result is returned as the response as is.
            var result = await ZaldeTec.Core.Infrastructure.Helpers.FolderHelper.HasPermissionToWriteAsync(exportModel.OutputFilePath);
            if (result.Status != StatusOperation.Success)
                return ResponseHelper.CreateResponse(result);
            // Export data is gathered for the current user's id, not for a target user. The admin
            // page and operation type are passed to the service along with the flags, and the
            // result is a pair of the export payload and the ids of applications for folder
            // sharing.
            var operation = await _applicationManagerService.GetApplicationsExportDataAsync(
                                                                            await _usersService.GetCurrentUserIdAsync(),
                                                                            exportModel.AppIds,
                                                                            exportModel.NeedDataSourceExport,
                                                                            exportModel.ExportSecurityRules,
                                                                            true,
                                                                            AdminPageType.SpecialAPI,
                                                                            AllowOperationType.Create
                                                                            );

            if (operation.Status != StatusOperation.Success)
                return ResponseHelper.CreateResponse(operation);

            var export = operation.Result.Item1;
            var folderToShareAppIds = operation.Result.Item2;

            var zip = await _filesService.GetZip(export, folderToShareAppIds);

            // The file name is appended by plain concatenation, so OutputFilePath must end with a
            // separator. "/data/out/" gives "/data/out/ExportApplication.zip", while "/data/out"
            // gives "/data/outExportApplication.zip". WriteAllBytesAsync replaces any existing
            // file of that name.
            await System.IO.File.WriteAllBytesAsync(exportModel.OutputFilePath + "ExportApplication.zip", zip);

            // The response is built from the export operation, whose status was already Success,
            // together with the localized completion message.
            return ResponseHelper.CreateResponse(operation,
                _localizer["ExportCompletedSuccessfully"].ToString());
        }

        /// <summary>
        /// ОПАСНЫЙ МЕТОД!! Использовать только в необходимых случаях!
        /// Импортирует ранее экспортированные приложения в указанную папку.
        /// </summary>
        /// <returns>Статус-код 200 и сообщение об успешном завершении при успешном завершении, иначе 400</returns>
        public async Task<IActionResult> ImportApplicationsSpecialAsync(
            [FromBody] ApplicationImportFromServerRequest importModel,
            CancellationToken cToken = default)
        {
            // Read access to FilePath is checked first, and a failing result is returned directly.
            var result = await ZaldeTec.Core.Infrastructure.Helpers.FolderHelper.HasPermissionToReadAsync(importModel.FilePath);
            if (result.Status != StatusOperation.Success)
                return ResponseHelper.CreateResponse(result);

            // The files service reads the export file into an export view. Any status other than
            // Success is returned as the response.
            var operation = await _filesService.GetApplicationExportViewAsync(importModel.FilePath);
            if (operation.Status != StatusOperation.Success)
                return ResponseHelper.CreateResponse(operation);

            var export = operation.Result;
            // Every application in the export gets the same target DirectoryId from the request,
            // and keeps its id from the export as the key.
            var appImportInfos = export.ApplicationViews.Select(x => new AppImportInfo()
            {
                Id = x.Id,
                DirectoryId = importModel.DirectoryId,
            }).ToList();
            // Only the file name, without its directory, is passed to the import service.
            var fileName = System.IO.Path.GetFileName(importModel.FilePath);

            // The import service receives the two flags from the request, the admin page and
            // operation type, and the cancellation token.
            var importOperation = await _applicationManagerService.ImportApplicationsAsync(appImportInfos, export,
                                                                                        importModel.NeedDataSourceExport,
                                                                                        importModel.ExportSecurityRules,
                                                                                        fileName,
                                                                                        AdminPageType.SpecialAPI,
                                                                                        AllowOperationType.Create,
                                                                                        cToken);

            return ResponseHelper.CreateResponse(importOperation,
                _localizer["ImportCompletedSuccessfully"].ToString());
        }

        /// <summary>
        /// Осуществляет проверку на окончание срока действия лицензии и получения
        /// информации о переполнении логов.
        /// </summary>
        /// <returns>
        /// Список уведомлений об окончании срока действия лицензии и переполнении логов
        /// </returns>
        public async Task<IActionResult> CheckExpirationAndOverflow()
        {
            // All three license page types are passed to the access check in a single call.
            var pageList = new List<AdminPageType>(3)
            {
                AdminPageType.Licenses, AdminPageType.LicensesPro, AdminPageType.LicensesBase
            };
            // The caller needs Create permission, judged against the license page list, to see
            // these notifications.
            if (!await _accessService.IsMethodAccessible(pageList, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
            }

            // The list is created up front, so a response with nothing to report contains an empty
            // Notifications array rather than null.
            AdminNotificationsResponse notificationResponse =
                new AdminNotificationsResponse { Notifications = new List<AdminNotification>() };
            // A non-null date means the license is about to expire, and that date becomes the
            // LicenseExpiration notification.
            var endDatetimeLicense = await _licensesService.CheckLicenseExpiration();
            if (endDatetimeLicense != null)
            {
                notificationResponse.Notifications.Add(
                    new AdminNotification
                    {
                        Type = "LicenseExpiration",
                        Date = endDatetimeLicense
                    });
            }

            // The table log block runs only when the storage service reports a coming overflow.
            // The predicted date comes from the size history and the configured maximum size, and
            // is null when that prediction does not succeed. The notification is still added in
            // that case, with the current size in bytes.
            if (await _logStoragesService.IsComingLogOverflowAsync(LogStorageType.TableLogs))
            {
                var overflowTableLogsOperation =
                    await _historyLogStorageSizesService.GetPredictedOverflowStorageLogTimeAsync(
                        LogStorageType.TableLogs,
                        await _logStoragesService.GetMaxSizeAsync(LogStorageType.TableLogs));
                var overflowDateTableLogs = overflowTableLogsOperation.Status == StatusOperation.Success
                    ? overflowTableLogsOperation.Result
                    : (DateTime?)null;
                var currentSizeTableLogs = _logStoragesService.GetCurrentLogStorageSize(LogStorageType.TableLogs);
                notificationResponse.Notifications.Add(
                    new AdminNotification
                    {
                        Type = "TableLogsOverflow",
                        Date = overflowDateTableLogs,
                        Size = currentSizeTableLogs
                    });
                // Each overflow report also writes a low-importance security audit record that
                // names the calling user, the current size and the predicted date.
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.ApiCheckingLogOverflow,
                    ImportanceLevel.Low, message: $"An API for checking logs overflow was called." +
                                                  $"The user who called the API: {_usersService.GetCurrentUserName()}." +
                                                  $"Сurrent table storage size: {currentSizeTableLogs} bytes. " +
                                                  $"Overflow date: {overflowDateTableLogs}");
            }

            // Checked independently of the table logs. The response can carry zero to three
            // notifications, always in the order license, table logs, .cef logs.
            if (await _logStoragesService.IsComingLogOverflowAsync(LogStorageType.FileCefLogs))
            {
                var overflowCefLogsOperation =
                    await _historyLogStorageSizesService.GetPredictedOverflowStorageLogTimeAsync(
                        LogStorageType.FileCefLogs, await _logStoragesService.GetMaxSizeAsync(LogStorageType.FileCefLogs)
                    );
                var overflowDateCefLogs = overflowCefLogsOperation.Status == StatusOperation.Success
                    ? overflowCefLogsOperation.Result
                    : (DateTime?)null;
                var currentSizeCefLogs = _logStoragesService.GetCurrentLogStorageSize(LogStorageType.FileCefLogs);
                notificationResponse.Notifications.Add(
                    new AdminNotification
                    {
                        Type = "CefLogsOverflow",
                        Date = overflowDateCefLogs,
                        Size = currentSizeCefLogs
                    });
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.ApiCheckingCefLogOverflow,
                    ImportanceLevel.Low, message: $"An API for checking logs overflow was called." +
                                                  $"The user who called the API: {_usersService.GetCurrentUserName()}." +
                                                  $"Сurrent .cef storage size: {currentSizeCefLogs} bytes. " +
                                                  $"Overflow date: {overflowDateCefLogs}");
            }

            return new JsonResult(notificationResponse);
        }

        /// <summary>
        /// Создает визуализацию и доски под нее, либо добавляет визуализацию в одну из досок через API.
        /// </summary>
        public async Task<IActionResult> CreateDashboardItemSpecialAsync(
            [FromBody] DashboardItemCreateRequest dashboardItemCreateRequest)
        {
            // The service either places the new visualization in the given dashboard or creates it
            // together with its boards, as the summary describes. This action maps its status to a
            // response.
            var result = await _dashboardService.CreateDashboardItemInDashboardAsync(
                dashboardItemCreateRequest.DashboardItem,
                dashboardItemCreateRequest.DashboardId
            );

            switch (result.Status)
            {
                // Success is audited with the item's title and id. The entity is then mapped to
                // DashboardItemViewModelOld and wrapped in a new OperationResult so that
                // CreateResponse builds the reply.
                case StatusOperation.Success:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create,
                        "dashboardItem", result.Result.Title, result.Result.Id, "Success",
                        "Visualization was created successfully");
                    return ResponseHelper.CreateResponse(
                        new OperationResult<DashboardItemViewModelOld>(_mapper.Map<DashboardItemViewModelOld>(result.Result)));
                // Failure audits carry null name and id. The response body holds the exception's
                // ToString text, which includes its type and message.
                case StatusOperation.PermissionException:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create,
                        "dashboardItem", null, null, "Failed", "AccessDenied");
                    return ResponseHelper.ErrorResponse(result.Exception.ToString());
                case StatusOperation.RightsException:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create,
                        "dashboardItem", null, null, "Failed", "Dashboard item is not found");
                    return ResponseHelper.ErrorResponse(result.Exception.ToString());
                case StatusOperation.Exception:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create,
                        "dashboardItem", null, null, "Failed", "An error occurred while creating the visuzalization");
                    return ResponseHelper.ErrorResponse(result.Exception.ToString());
                // A status not handled above is audited with the result "Unexpected behaviour" and
                // answered with the shared UnexpectedBehaviour message.
                default:
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create,
                        "dashboardItem", null, null, "Unexpected behaviour", "An error occurred while creating the visuzalization");
                    return ResponseHelper.ErrorResponse(_localizerShared["UnexpectedBehaviour"]);
            }
        }
    }
}

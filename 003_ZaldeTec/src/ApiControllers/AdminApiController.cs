/*
 * Admin endpoints under api/v0/admin that act on behalf of a user whose id is named in the request
 * body. Every action except the pages listing first checks User.IsAdmin() itself and returns 403
 * with a localized error. Each action then validates its input and delegates to
 * ApplicationService, ModelService or the access-relationships service. It maps the returned
 * StatusOperation to an HTTP status and JSON body, either by setting Response.StatusCode before
 * returning a JsonResult or by returning BadRequest. Application creation also writes audit
 * records through AuditService for both failures and success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Relations;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Requests must authenticate with the Bearer scheme and pass the CheckBlockedTokens attribute;
    /// role checks happen inside each action rather than through attributes.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/admin")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Admin API")]
    [ApiController]
    public class AdminApiController : Controller
    {
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Typed to ApplicationsApiController resources, so keys such as WrongBase64Format and
        /// ApplicationWasCreatedSuccessfully are looked up there, not in this controller's own
        /// resource set.
        /// </summary>
        private readonly IStringLocalizer<ApplicationsApiController> _localizer;
        private readonly IStringLocalizer<AdminApiController> _adminLocalizer;
        private readonly IStringLocalizer<ModelsApiController> _modelsLocalizer;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly ILogger<AdminApiController> _logger;
        private readonly AuditService _auditService;
        private readonly ApplicationService _applicationService;
        private readonly ModelService _modelService;
        private readonly UsersService _usersService;
        private readonly FilesService _filesService;
        private readonly IAdminAccessRelationshipsService _accessService;

        public AdminApiController(ZaldeTecDatabaseContext db,
            IStringLocalizer<ApplicationsApiController> localizer,
            IStringLocalizer<AdminApiController> adminLocalizer,
            IStringLocalizer<ModelsApiController> modelLocalizer,
            ILogger<AdminApiController> logger,
            AuditService auditService,
            IStringLocalizer<SharedResource> localizerShared,
            ApplicationService applicationService,
            ModelService modelService,
            UsersService usersService,
            FilesService filesService,
            IAdminAccessRelationshipsService accessService)
        {
            _db = db;
            _localizer = localizer;
            _logger = logger;
            _auditService = auditService;
            _localizerShared = localizerShared;
            _applicationService = applicationService;
            _modelService = modelService;
            _usersService = usersService;
            _filesService = filesService;
            _accessService = accessService;
            _modelsLocalizer = modelLocalizer;
            _adminLocalizer = adminLocalizer;
        }

        [HttpPost("create-application")]
        [ProducesResponseType(statusCode: 200, type: typeof(SuccessResponse))]
        public async Task<IActionResult> CreateApplication([FromBody] ApplicationViewModel applicationModel)
        {
            #region Validate Admin Role

            // The admin check runs before any input validation, so a non-admin gets 403 even for a
            // malformed body.
            if (!User.IsAdmin())
            {
                Response.StatusCode = 403;
                return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
            }

            // UserId names the user the application is created for; a null id is rejected before
            // any file or database work.
            if (applicationModel.UserId == null)
            {
                return BadRequest(new { error = _localizerShared["UserIDIsNotSpecifiedError"].ToString() });
            }

            #endregion

            // The icon is optional; when present, CheckFileIcon's Result is stored in
            // IconFileArray, a Failure is audited with id 0 and answered with 400, and any other
            // status returns 404.
            if (!string.IsNullOrEmpty(applicationModel.Icon))
            {
                var iconResult = _filesService.CheckFileIcon(applicationModel.Icon);
                switch (iconResult.Status)
                {
                    case StatusOperation.Success:

                        applicationModel.IconFileArray = iconResult.Result;

                        break;
                    case StatusOperation.Failure:

                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.Create,
                            "application",
                            applicationModel.Name, 0, "Failed", "Wrong base64 format");

                        Response.StatusCode = 400;
                        return new JsonResult(new ErrorResponse(
                            _localizer["WrongBase64Format", "icon"],
                            null));
                    default:
                        Response.StatusCode = 404;
                        return new JsonResult(new { error = _localizer["NotFound"].ToString() });
                }
            }

            // Looks up the target user's personal directory; FirstOrDefaultAsync yields 0 when
            // there is none, which is why the next check compares against 0.
            var directoryId = await _db.Directories
                .Where(x => x.OwnerId == applicationModel.UserId
                            && x.DirectoryType == DirectoryType.Personal)
                .Select(x => x.Id)
                .FirstOrDefaultAsync();

            if (directoryId == 0)
            {
                return BadRequest(new { error = _adminLocalizer["PersonalDirectoryDoesNotExist"].ToString() });
            }

            // The new application is always placed in the target user's personal directory,
            // whatever DirectoryId the request body carried.
            applicationModel.DirectoryId = directoryId;

            // The id of the calling admin is resolved from the identity name and passed alongside
            // the target user's id, so the service receives both the owner and the acting user.
            var currentUserId = await _usersService.GetUserIdByName(User.Identity.Name);

            var operation = await _applicationService
                .CreateApplication(applicationModel, applicationModel.UserId, currentUserId);

            if (operation.Status == StatusOperation.NotFound)
            {
                Response.StatusCode = 404;
                return new JsonResult(new { error = _localizerShared["DirectoryIsNotFound"].ToString() });
            }

            if (operation.Status == StatusOperation.AccessDenied)
            {
                Response.StatusCode = 403;
                return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
            }

            // An ArgumentException failure is audited and returned as 403 carrying
            // operation.Result rather than an error message.
            if (operation.Status == StatusOperation.Failure && operation.Exception is ArgumentException)
            {
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create,
                    "application",
                    applicationModel.Name, 0, "Failed", "Direcory is not found");

                Response.StatusCode = 403;
                return new JsonResult(new { result = operation.Result });
            }

            // The success audit uses the created application's name and id, unlike the failure
            // audits above, which record id 0.
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                "application",
                operation.Result.Name, operation.Result.Id, "Success", null);

            //return JSON
            var applicationInfoData = await _applicationService.CreateApplicationInfoViewModel(applicationModel.UserId,
                operation.Result);
            // The response data is built by CreateApplicationInfoViewModel for the target user
            // from the created application.
            return new JsonResult(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(
                _localizer["ApplicationWasCreatedSuccessfully"], "Application", applicationInfoData));
        }

        [HttpPost("duplicate-application")]
        [ProducesResponseType(statusCode: 200, type: typeof(SuccessResponse))]
        [ProducesResponseType(statusCode: 403, type: typeof(ErrorResponse))]
        [ProducesResponseType(statusCode: 404, type: typeof(ErrorResponse))]
        public async Task<IActionResult> DuplicateApplication([FromBody] DuplicatingApplicationViewModel model)
        {
            #region Validate Admin Role

            if (!User.IsAdmin())
            {
                Response.StatusCode = 403;
                return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
            }

            if (model.UserId == null)
            {
                return BadRequest(new { error = _localizerShared["UserIDIsNotSpecifiedError"].ToString() });
            }

            #endregion

            // On Success the new copy's id is returned; AccessDenied maps to 403, NotFound and
            // unknown statuses to 404, and Failure to 400 with the exception's message.
            var operation = await _applicationService.DuplicateApplication(model, model.UserId, true);
            switch (operation.Status)
            {
                case StatusOperation.Success:
                    return new JsonResult(new SuccessResponse(
                        _localizer["ApplicationDuplicateSuccessfully"], operation.Result.Id));
                case StatusOperation.AccessDenied:
                    Response.StatusCode = 403;
                    return new JsonResult(new ErrorResponse(_localizer["AccessDenied"]));
                case StatusOperation.NotFound:
                    Response.StatusCode = 404;
                    return new JsonResult(new ErrorResponse(_localizerShared["ApplicationIsNotFound"]));
                case StatusOperation.Failure:
                    return BadRequest(new ErrorResponse(operation.Exception.Message));
                default:
                    Response.StatusCode = 404;
                    return new JsonResult(new { error = _localizer["NotFound"].ToString() });
            }
        }

        [HttpPost("application-data")]
        [ProducesResponseType(statusCode: 200, type: typeof(SuccessResponse))]
        [ProducesResponseType(statusCode: 403, type: typeof(ErrorResponse))]
        [ProducesResponseType(statusCode: 404, type: typeof(ErrorResponse))]
        public async Task<IActionResult> SaveApplicationRelatedData(
            [FromBody] ApplicationRelatedDataViewModel applicationParameters)
        {
            #region Validate Admin Role

            if (!User.IsAdmin())
            {
                Response.StatusCode = 403;
                return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
            }

            #endregion

            // UserId comes straight from the body; the service receives it with checkForAdmin:
            // true, and its status is mapped below the same way as the duplicate endpoint.
            var userId = applicationParameters.UserId;
            var operation = await _applicationService
                .SaveApplicationRelatedData(applicationParameters, userId, checkForAdmin: true);

            switch (operation.Status)
            {
                case StatusOperation.AccessDenied:
                    Response.StatusCode = 403;
                    return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
                case StatusOperation.Success:
                    return new JsonResult(new
                    {
                        message = _localizer["RelatedDataSourcesAndSetsWereSavedSuccessfully"].ToString()
                    });
                case StatusOperation.NotFound:
                    Response.StatusCode = 404;
                    return new JsonResult(new { error = _localizerShared["ApplicationIsNotFound"].ToString() });
                case StatusOperation.Failure:
                    return BadRequest(new ErrorResponse(operation.Exception.Message));
                default:
                    Response.StatusCode = 404;
                    return new JsonResult(new { error = _localizer["NotFound"].ToString() });
            }
        }

        [HttpPost("model-relationship")]
        [ProducesResponseType(statusCode: 200, type: typeof(SuccessResponse))]
        [ProducesResponseType(statusCode: 403, type: typeof(ErrorResponse))]
        [ProducesResponseType(statusCode: 404, type: typeof(ErrorResponse))]
        public async Task<IActionResult> SaveModelRelationships([FromBody] List<RelationshipViewModel> relationships)
        {
            #region Validate Admin Role

            if (!User.IsAdmin())
            {
                Response.StatusCode = 403;
                return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
            }

            // Every relationship is validated before any is saved, so one bad item anywhere in the
            // list rejects the whole request with nothing written. An empty list skips both loops
            // and still returns the success response.
            foreach (var relationship in relationships)
            {
                if (relationship.UserId == null)
                {
                    return BadRequest(new { error = _adminLocalizer["UserIDIsNotSpecifiedError"].ToString() });
                }

                // Enum.IsDefined rejects numeric values that match no ModelRelationshipType
                // member, which plain JSON enum binding of an integer would otherwise let through.
                if (!Enum.IsDefined(typeof(ModelRelationshipType), relationship.RelationType))
                {
                    return BadRequest(
                        new { error = _adminLocalizer["ModelRelationshipTypeDoesNotExist"].ToString() });
                }
            }

            #endregion

            // Relationships are saved one at a time, and the first non-success status returns
            // immediately; items saved earlier in the loop are not rolled back here.
            foreach (var relationship in relationships)
            {
                var operation = await _modelService.SaveModelRelationships(relationship, relationship.UserId);

                switch (operation.Status)
                {
                    case StatusOperation.AccessDenied:
                        Response.StatusCode = 403;
                        return new JsonResult(new { error = _localizerShared["AccessDenied"].ToString() });
                    case StatusOperation.Failure:
                        // The exception message is used as a resource key in the models localizer,
                        // so the service's message text must match a key there to be translated.
                        return BadRequest(new ErrorResponse(_modelsLocalizer[operation.Exception.Message]));
                    // Case order in a C# switch does not affect matching; only Success breaks out
                    // to continue the loop, every other status ends the request.
                    default:
                        Response.StatusCode = 404;
                        return new JsonResult(new { error = _localizer["NotFound"].ToString() });
                    case StatusOperation.Success:
                        break;
                }
            }

            // One success message covers the whole batch, so the response carries id 0 rather than
            // any single relationship's id.
            Response.StatusCode = 200;
            return new JsonResult(
                new SuccessResponse(_modelsLocalizer["ModelRelationshipWasCreatedSuccessfully"], 0));
        }

        [HttpGet("pages")]
        [ProducesResponseType(statusCode: 200, type: typeof(AdminPages))]
        public async Task<IActionResult> GetAdminPages()
        {
            // This action has no IsAdmin check, so any caller who passes the class-level
            // authentication reaches it. It passes null to GetAccessibleAdminPages and serializes
            // the result as is.
            return new JsonResult(await _accessService.GetAccessibleAdminPages(null));
        }
    }
}

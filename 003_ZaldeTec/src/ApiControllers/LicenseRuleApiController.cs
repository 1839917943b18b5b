/*
 * Serves the license rule endpoints under api/v0 behind JWT bearer authentication: create, update,
 * delete, get one, get a page, and list license types. Create, Update and Delete first ask the
 * admin access service whether the caller may perform that operation on the LicensesRules page,
 * then call the license rule service and write security audit records. CreateResponse turns the
 * service's operation result into JSON. The read endpoints skip the permission check and auditing
 * and pass their results to ResponseHelper. Each endpoint catches its own exceptions, and most of
 * them become 400 responses carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using NLog;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Exceptions.Licenses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.License;
using System.Net;
using ErrorResponse = ZaldeTec.Core.Responses.ErrorResponse;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// LicenseRule API controller
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokensAttribute]
[ApiController]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("LicenseRule API")]
public sealed class LicenseRuleApiController : ControllerBase
{
    /// <summary>
    /// Used only by Create, to turn the incoming request into a LicenseRule entity before it is
    /// handed to the service.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// Localizer keyed to UserLicensesApiController, so the license messages (LicNotFound,
    /// LicNotEnough, UserRolesDoNotAllowToAllocateThisLicense) come from that controller's
    /// resources.
    /// </summary>
    private readonly IStringLocalizer<UserLicensesApiController> _localizerUserLicense;
    /// <summary>
    /// Supplies the AccessDenied text and the LicenseRule.* success and not-found messages.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizerShared;

    /// <summary>
    /// Decides, per admin page and operation type, whether the current caller may create, update or
    /// delete rules.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IAuditService _auditService;
    private readonly ILicenseRuleService _licenseRuleService;

    /// <summary>
    /// All dependencies arrive through dependency injection and are only stored here.
    /// </summary>
    public LicenseRuleApiController(
        ILicenseRuleService licenseRuleService,
        IMapper mapper,
        IStringLocalizer<UserLicensesApiController> localizerUserLicense,
        IStringLocalizer<SharedResource> localizerShared,
        IAdminAccessRelationshipsService accessService,
        IAuditService auditService)
    {
        _licenseRuleService = licenseRuleService;
        _mapper = mapper;
        _localizerUserLicense = localizerUserLicense;
        _localizerShared = localizerShared;
        _accessService = accessService;
        _auditService = auditService;


    }

    /// <summary>
    /// Wraps a message in an ErrorResponse body with the given HTTP status; the message can be null
    /// when an operation failed without an exception.
    /// </summary>
    private JsonResult ErrorResponse(string message, int status)
    {
        return new JsonResult(new ErrorResponse(message))
        {
            StatusCode = status
        };
    }
    /// <summary>
    /// Success is always 200 and carries the id of the affected rule so the client can refer to it.
    /// </summary>
    private JsonResult SuccessResponse(string message, int id)
    {
        return new JsonResult(new SuccessResponse(message, id))
        {
            StatusCode = 200
        };
    }
    /// <summary>
    /// Warnings also return 200, so clients must tell them apart from success by the body type;
    /// callers here always pass id 0.
    /// </summary>
    private JsonResult WarningResponse(string message, int id)
    {
        return new JsonResult(new WarningResponse(message, id))
        {
            StatusCode = 200
        };
    }
    /// <summary>
    /// Maps an operation result to JSON by status. For example, an Exception status holding
    /// LicenseNotAllocateToUser becomes a 200 warning, a Delete that is NotFound becomes a 404, and
    /// a NotFound on Create or Update becomes a 200 "LicNotEnough" warning.
    /// </summary>
    private IActionResult CreateResponse(TypeResponseOperation type, IOperationResult<LicenseRule> operation, string message = "")
    {
        switch (operation.Status)
        {
            case StatusOperation.Success:
                // Reads Result.Id, so a Success status is expected to always carry a non-null
                // entity.
                return SuccessResponse(message, operation.Result.Id);
            case StatusOperation.Exception:
                // Null when the status is Exception but no exception object was attached; the
                // warning branch then falls back to a localized text.
                var mes = operation.Exception?.Message;
                switch (operation.Exception)
                {
                    // Matches on the exception's runtime type only; the instance itself is not
                    // needed because its message was captured above.
                    case LicenseNotAllocateToUser _:
                        return WarningResponse(mes ?? _localizerUserLicense["UserRolesDoNotAllowToAllocateThisLicense"].ToString(), 0);
                    default:
                        return ErrorResponse(mes, (int)HttpStatusCode.BadRequest);
                }
            case StatusOperation.NotFound:
                // The same NotFound status means different things depending on the caller, so the
                // response type decides the wording and status code.
                switch (type)
                {
                    case TypeResponseOperation.Delete:
                        return ErrorResponse(_localizerShared["LicenseRule.LicenseRuleNotFound"].ToString(), (int)HttpStatusCode.NotFound);
                    default:
                        return WarningResponse(_localizerUserLicense["LicNotEnough"].ToString(), 0);
                }
            case StatusOperation.AccessDenied:
                // A service-level denial maps to 403, separate from the controller's own
                // permission check in each write endpoint.
                return ErrorResponse(operation.Exception?.Message, (int)HttpStatusCode.Forbidden);
            default:
                return ErrorResponse(operation.Exception?.Message, (int)HttpStatusCode.BadRequest);
        }
    }
    /// <summary>
    /// Create new license rule
    /// </summary>
    /// <returns>Returns new license rule info</returns>
    /// <response code="200">License rule was created successfully</response >
    /// <response code="400">Bad request</response >
    [HttpPost("license/rule")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Create(LicenseRuleRequest input, CancellationToken cancellationToken = default)
    {
        // Built before the permission check so that denied attempts, failures and successes all
        // record the requested values; a null Description is stored as an empty string, and the
        // user filter is flattened to text by SecurityFilterHelper.
        var changed = new List<ChangedParameterRecord> {
            new() { ParameterName = "Name", Value = input.Name },
            new() { ParameterName = "Description", Value = input.Description ?? "" },
            new() { ParameterName = "Enable", Value = input.Enable.ToString() },
            new() { ParameterName = "LicenseType", Value = input.LicenseType.GetEnumDescriptionOrName() },
            new() { ParameterName = "UserFilter", Value = SecurityFilterHelper.SecurityFiltersAsString(input.UserFilter) },
            new() { ParameterName = "ApplyToNewUserOnly", Value = input.ApplyToNewUserOnly.ToString() }
        };
        var action = SecurityLoggableAction.LicenseRuleCreated;

        // Permission is checked before any mapping or service call, so a denied request never
        // reaches the service.
        if (!await _accessService.IsMethodAccessible(AdminPageType.LicensesRules, AllowOperationType.Create))
        {
            // Name and id are null here because nothing has been mapped or created yet.
            await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Info, "LicenseRule", null, null, changed, "Failed", "AccessDenied");

            return ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
        }

        // Declared outside the try so the catch blocks can audit whatever was known before the
        // failure; both stay null if mapping throws.
        ZaldeTec.Core.Operations.IOperationResult<LicenseRule>? res = null;
        string? entityName = null;
        string? entityId = null;
        try
        {
            LicenseRule licenseRule = _mapper.Map<LicenseRule>(input);
            entityName = licenseRule.Name;
            res = await _licenseRuleService.CreateAsync(licenseRule, cancellationToken);
            // Stays null when the service returned no entity, for example on a failed create.
            entityId = res.Result?.Id.ToString();

            // Written whatever the status, before the response is built; the outcome label is
            // "Success" or "Failed" according to the status.
            await _auditService.AddSecurityAuditRecordAsync(action, res.Status == StatusOperation.Success ? ImportanceLevel.Info : ImportanceLevel.Info, "LicenseRule", entityName, entityId,
                changed, res.Status == StatusOperation.Success ? "Success" : "Failed", "New license rule was created");
            // The localized string converts implicitly to string for the success message.
            return CreateResponse(TypeResponseOperation.Create, res, _localizerShared["LicenseRule.Created"]);
        }
        catch (LicenseNotFoundException lex)
        {
            // LicenseNotFoundException is audited with its own reason and answered through
            // BadRequest with the LicNotFound text, instead of the raw exception message.
            await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Info, "LicenseRule", entityName, entityId, changed, "Failed", "LicenseRule is not found");
            return BadRequest(new ErrorResponse(_localizerUserLicense["LicNotFound"].ToString()));
        }
        catch (Exception ex)
        {
            var error = ex.Message;
            // Any other failure goes through the error variant of the audit call, with the
            // exception message as the detail, and the same message is returned with 400.
            await _auditService.AddSecurityAuditRecordErrorAsync(action, "LicenseRule", entityName, entityId, changed, error);

            return ErrorResponse(error, (int)HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// Update new license rule
    /// </summary>
    /// <returns>Returns license rule info</returns>
    /// <response code="200">License rule was update successfully</response >
    /// <response code="400">Bad request</response >
    /// <response code="404">License rule was not found</response >
    [HttpPut("license/rule/{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Update([FromRoute] int id, LicenseRuleRequest input, CancellationToken cancellationToken = default)
    {
        // The audit records the name from the request, not the stored rule's name, and the route
        // id as text.
        var name = input.Name;
        var idStr = id.ToString();
        var action = SecurityLoggableAction.LicenseRuleEdited;

        if (!await _accessService.IsMethodAccessible(AdminPageType.LicensesRules, AllowOperationType.Update))
        {
            // Update passes no changed-parameter list, so its audit records carry only name, id
            // and outcome.
            await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Info, "LicenseRule", name, idStr, null, "Failed", "AccessDenied");

            return ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
        }

        try
        {
            // The request object goes to the service unmapped; on this path the controller writes
            // no audit record and only builds the response.
            var res = await _licenseRuleService.UpdateAsync(id, input, cancellationToken);
            return CreateResponse(TypeResponseOperation.Update, res, _localizerShared["LicenseRule.Updated"]);
        }
        catch (LicenseNotFoundException ex)
        {
            // Handled like Create: audited as not found and answered with 400 and the LicNotFound
            // text.
            await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Info, "LicenseRule", name, idStr, null, "Failed", "LicenseRule is not found");
            return BadRequest(new ErrorResponse(_localizerUserLicense["LicNotFound"].ToString()));
        }
        catch (Exception ex)
        {
            var mess = ex.Message;
            // Other exceptions are audited as errors with the requested name and id, then returned
            // as 400 with the message.
            await _auditService.AddSecurityAuditRecordErrorAsync(action, "LicenseRule", name, idStr, null, mess);

            return ErrorResponse(mess, (int)HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// Delete license rule
    /// </summary>
    /// <response code="200">License rule was deleted successfully</response >
    /// <response code="400">Bad request</response >
    /// <response code="404">LicenseRule was not found</response >
    [HttpDelete("license/rule/{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cancellationToken = default)
    {
        var action = SecurityLoggableAction.LicenseRuleDeleted;

        if (!await _accessService.IsMethodAccessible(AdminPageType.LicensesRules, AllowOperationType.Delete))
        {
            // Name and id are null in the denial record because the rule has not been looked up
            // yet.
            await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Info, "LicenseRule", null, null, null, "Failed", "AccessDenied");

            return ErrorResponse(_localizerShared["AccessDenied"].ToString(), (int)HttpStatusCode.Forbidden);
        }

        // Kept outside the try so the error audit can include the rule's name and id if they were
        // read before the failure.
        string? entityName = null;
        string? entityId = null;
        try
        {
            var result = await _licenseRuleService.DeleteAsync(id, cancellationToken);
            // The deleted entity's name and id are read from the service result and used for the
            // success audit record.
            var entity = result.Result!;
            entityName = entity.Name;
            entityId = entity.Id.ToString();

            await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Info, "LicenseRule", entityName, entityId,
                ChangedParameterRecordHelper.GetOneChangeParameter("Name", entity.Name),
                "Success", "Deleted");
            // Built with the Delete type so that a NotFound status becomes a 404 instead of a
            // warning.
            return CreateResponse(TypeResponseOperation.Delete, result, _localizerShared["LicenseRule.Deleted"]);
        }
        catch (Exception ex)
        {
            // Any failure during delete or auditing is recorded as an error and returned as 400
            // with the exception message.
            var mes = ex.Message;
            await _auditService.AddSecurityAuditRecordErrorAsync(action, "LicenseRule", entityName, entityId, null, mes);

            return ErrorResponse(ex.Message, (int)HttpStatusCode.BadRequest);
        }
    }


    /// <summary>
    /// Get license rule by Id
    /// </summary>
    [HttpGet("license/rule/{id}")]
    [ProducesResponseType(typeof(LicenseRule), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cancellationToken = default)
    {
        // Read access needs no admin page permission and writes no audit record; ResponseHelper
        // picks the status code from the operation result.
        try
        {
            ZaldeTec.Core.Operations.OperationResult<LicenseRule?> res = await _licenseRuleService.GetAsync(id, cancellationToken);
            return ResponseHelper.CreateResponse(res);
        }
        catch (Exception ex)
        {
            // Exceptions are wrapped in an error operation result, so failures go through the same
            // response shape as service-reported errors.
            return ResponseHelper.CreateNotSuccessResponse(ZaldeTec.Core.Operations.OperationResult.Error(ex));
        }
    }

    /// <summary>
    /// Get license rule page
    /// </summary>
    [HttpPost("license/rules/list")]
    [ProducesResponseType(typeof(ZaldeTec.Core.Query.PagedList<LicenseRule>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetPageAsync(LicenseRulePageRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Paging uses POST so the filter and page settings can travel in the JSON body.
            ZaldeTec.Core.Operations.OperationResult<ZaldeTec.Core.Query.PagedList<LicenseRule>> licenses = await _licenseRuleService.GetPageAsync(request);
            return ResponseHelper.CreateResponse(licenses);
        }
        catch (Exception ex)
        {
            return ResponseHelper.CreateNotSuccessResponse(ZaldeTec.Core.Operations.OperationResult.Error(ex));
        }
    }

    /// <summary>
    /// Lists the available license types, with no parameters, no permission check and no auditing.
    /// </summary>
    [HttpGet("license/types")]
    [ProducesResponseType(typeof(ZaldeTec.Core.Query.PagedList<LicenseTypeViewRecord>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]

    public async Task<IActionResult> GetLicensesTypes()
    {
        try
        {
            // The service's result is returned through ResponseHelper like the other read
            // endpoints, and any exception is wrapped as an error result below.
            var licenses = await _licenseRuleService.GetLicensesTypes();
            return ResponseHelper.CreateResponse(licenses);
        }
        catch (Exception ex)
        {
            return ResponseHelper.CreateNotSuccessResponse(ZaldeTec.Core.Operations.OperationResult.Error(ex));
        }
    }

}

/*
 * Exposes JSON REST endpoints under api/v0 to list, page, read, create, update and delete user
 * groups, with JWT authentication and a blocked-token check on every action. Each action first
 * asks the admin access service whether the caller may perform the operation, turns a refusal into
 * an AccessDenied operation result, and otherwise calls the user group service. Read actions pass
 * that result to ResponseHelper with a deferred AutoMapper projection into view models. Create,
 * update and delete also write a security audit record with the outcome, and for create and
 * update, the changed parameters. Those three then choose the HTTP response from the operation
 * status.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.UserGroup;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// User groups Rest Api Controller.
/// </summary>
[ApiController]
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("User Groups API")]
public sealed class UserGroupsApiController : ControllerBase
{
    private readonly IUserGroupService<UserGroupDto> _userGroupService;
    private readonly IMapper _mapper;
    private readonly IStringLocalizer<UserGroupsApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Answers whether the current caller may perform a given operation on an admin page; every
    /// action consults it before touching the user group service.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _accessService;
    /// <summary>
    /// Opens named trace scopes; a scope declared with `using var` stays open until its enclosing
    /// block ends.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    /// <summary>
    /// User groups Rest Api Controller constructor.
    /// </summary>
    public UserGroupsApiController(
        IUserGroupService<UserGroupDto> userGroupService,
        IMapper mapper,
        IStringLocalizer<UserGroupsApiController> localizer,
        IAuditService auditService,
        IAdminAccessRelationshipsService accessService,
        IStringLocalizer<SharedResource> localizerShared,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        _userGroupService = userGroupService;
        _mapper = mapper;
        _localizer = localizer;
        _auditService = auditService;
        _accessService = accessService;
        _localizerShared = localizerShared;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    /// Returns all user groups.
    /// </summary>
    /// <returns>Returns all user groups.</returns>
    [HttpGet("user-groups")]
    [TraceEventsCollecting]
    [ApiTypeDescription(ApiAccessType.Private)]
    [ProducesResponseType(typeof(List<UserGroupViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetAllUserGroupsAsync(CancellationToken cToken = new())
    {
        // A caller who may create or update users also needs the group list, so either that right
        // or plain group read access grants access here.
        bool access = await _accessService
            .WithTrace("Check admin permissions")
            .IsMethodAccessible(AdminPageType.Users, new[] { AllowOperationType.Create, AllowOperationType.Update });

        if (access is false)
        {
            // Fallback check, reached only when the Users page check fails.
            access = await _accessService.WithTrace("Check admin permissions").IsMethodAccessible(AdminPageType.Groups, AllowOperationType.Read);
        }

        // Filled either with a synthetic AccessDenied result or the service's result, so a single
        // CreateResponse call handles both paths.
        Core.Operations.IOperationResult<IEnumerable<UserGroupDto>> operation;

        if (access is false)
        {
            operation = Core.Operations.OperationResult.AccessDenied<IEnumerable<UserGroupDto>>();
        }
        else
        {
            // Declared inside the else block, so this scope closes as soon as the block ends and
            // covers only the service query.
            using var rootTraceScope = _traceEventsLogger.DeriveTraceEventsLogScope("Querying all user groups");

            operation = await _userGroupService.GetAllUserGroupsAsync(cToken);
        }

        // Declared at method level, so this scope stays open across the mapping and response
        // creation below until the method returns.
        using var responseTraceScope = _traceEventsLogger.DeriveTraceEventsLogScope("Map user groups response");

        // Mapping is passed as a lambda so the view-model projection is left to ResponseHelper
        // rather than run up front against a possibly empty Result.
        return ResponseHelper.CreateResponse(operation, () => _mapper.Map<IEnumerable<UserGroupViewModel>>(operation.Result),
            new ResponseHelper.CustomMessagesWithStatusOperation { AccessDeniedMessage = _localizerShared["AccessDenied"] });
    }

    /// <summary>
    /// Returns a user group page with suitable filters.
    /// </summary>
    /// <param name="request">Contains data for request fields.</param>
    /// <returns>List of specific user groups with suitable filters.</returns>
    [HttpPost("user-groups/list")]
    [TraceEventsCollecting]
    [ApiTypeDescription(ApiAccessType.Private)]
    [ProducesResponseType(typeof(PagedList<UserGroupViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetUserGroupsPageAsync(UserGroupPageRequest request, CancellationToken cToken = new())
    {
        // Same two-step permission rule as the full list: Users create/update rights, or else
        // Groups read.
        bool access = await _accessService
            .WithTrace("Check admin permissions")
            .IsMethodAccessible(AdminPageType.Users, new[] { AllowOperationType.Create, AllowOperationType.Update });

        if (access is false)
        {
            access = await _accessService.WithTrace("Check admin permissions").IsMethodAccessible(AdminPageType.Groups, AllowOperationType.Read);
        }

        Core.Operations.IOperationResult<PagedList<UserGroupDto>> operation;

        if (access is false)
        {
            operation = Core.Operations.OperationResult.AccessDenied<PagedList<UserGroupDto>>();
        }
        else
        {
            // Scope ends with the else block, so it times only the page load.
            using var rootTraceScope = _traceEventsLogger.DeriveTraceEventsLogScope("Load user groups page");

            operation = await _userGroupService.GetUserGroupPageAsync(request);
        }

        using var responseTraceScope = _traceEventsLogger.DeriveTraceEventsLogScope("Map user groups page response");

        // PagedList is mapped as a whole, so the page metadata travels with the mapped items.
        return ResponseHelper.CreateResponse(operation, () => _mapper.Map<PagedList<UserGroupViewModel>>(operation.Result),
            new ResponseHelper.CustomMessagesWithStatusOperation { AccessDeniedMessage = _localizerShared["AccessDenied"] });
    }

    /// <summary>
    /// Returns a user group by id.
    /// </summary>
    /// <param name="id">User group id.</param>
    /// <returns>User group.</returns>
    [HttpGet("user-group/{id}")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [ProducesResponseType(typeof(UserGroupViewModel), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    public async Task<IActionResult> GetUserGroup(int id, CancellationToken cToken = new())
    {
        // Unlike the list endpoints, a single group needs Groups read rights; Users page rights
        // are not checked here.
        bool access = await _accessService.IsMethodAccessible(AdminPageType.Groups, AllowOperationType.Read);

        Core.Operations.IOperationResult<UserGroupDto> operation;

        if (access is false)
        {
            operation = Core.Operations.OperationResult.AccessDenied<UserGroupDto>();
        }
        else
        {
            operation = await _userGroupService.GetUserGroupByIdAsync(id, cToken);
        }

        // NotFoundMessage is supplied because GetUserGroupByIdAsync can report a missing id, which
        // the list endpoints never do.
        return ResponseHelper.CreateResponse(operation, () => _mapper.Map<UserGroupViewModel>(operation.Result),
            new ResponseHelper.CustomMessagesWithStatusOperation { AccessDeniedMessage = _localizerShared["AccessDenied"], NotFoundMessage = _localizer["GroupIsNotFound"] });
    }

    /// <summary>
    /// Creates a new user group.
    /// </summary>
    /// <param name="group">User group data.</param>
    [HttpPost("user-group")]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    [ProducesResponseType(typeof(SuccessWithDataResponse<UserGroupViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> CreateUserGroup(InputUserGroupRequest group, CancellationToken cToken = new())
    {
        // Mapped before the access check because the same DTO is later compared with the created
        // group for the audit record.
        var dto = _mapper.Map<UserGroupDto>(group);

        bool access = await _accessService.IsMethodAccessible(AdminPageType.Groups, AllowOperationType.Create);
      
        Core.Operations.IOperationResult<UserGroupDto> operation;

        if (access is false)
        {
            operation = Core.Operations.OperationResult.AccessDenied<UserGroupDto>();
        }
        else
        {
            operation = await _userGroupService.CreateUserGroupAsync(dto, cToken);
        }

        // The status picks both the audit record and the response; statuses not listed below end
        // in ArgumentOutOfRangeException.
        switch (operation.Status)
        {
            case Core.Operations.StatusOperation.AccessDenied:

                // No id exists yet on refusal, so the audit carries only the requested name and a
                // null object id.
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.GroupCreated, Core.Enums.ImportanceLevel.Info, "UserGroup", group.Name, null,
                    null, "Failed", "AccessDenied", null);

                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"]))
                {
                    StatusCode = 403
                };

            case Core.Operations.StatusOperation.Success:

                // Diffs the stored group against the requested DTO and drops Id, which only the
                // stored copy has. The result becomes the change list in the audit record.
                var shortInfo = operation.Result.ShowDifferenceWithDto(dto)
                    .Where(x => x.ParameterName != nameof(UserGroupViewModel.Id)).ToList().Cast<ChangedParameterRecord>().ToList();

                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.GroupCreated, Core.Enums.ImportanceLevel.Info, "UserGroup", group.Name,
                    operation.Result.Id.ToString(),
                    shortInfo, "Success", "User group was created", null);

                return new JsonResult(new SuccessWithDataResponse<UserGroupViewModel>(_localizer["GroupWasCreatedSuccessfully"], "UserGroup",
                    _mapper.Map<UserGroupViewModel>(operation.Result)));

            case Core.Operations.StatusOperation.Exception:

                // A duplicate name is returned as an error response and writes no audit record;
                // any other exception type becomes NotImplementedException.
                if (operation.Exception is Exceptions.Concrete.GroupWithNameAlreadyExistsException)
                {
                    return ResponseHelper.ErrorResponse(_localizer["GroupWithTheSameNameAlreadyExists"].ToString());
                }

                throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");

            default: throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Updates user group.
    /// </summary>
    /// <param name="id">User group id.</param>
    /// <param name="group">User group data.</param>
    [HttpPut("user-group/{id}")]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    [ProducesResponseType(typeof(SuccessWithDataResponse<UserGroupViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    public async Task<IActionResult> UpdateUserGroup(int id, InputUserGroupRequest group, CancellationToken cToken = new())
    {
        // Starts empty so the AccessDenied path, which never computes a diff, still has a valid
        // list.
        var changedParameters = new List<ChangedParameterRecord>();

        // Loaded before the permission check both to detect a missing id and to supply the old
        // values for the diff and the audit name.
        var operationOldGroup = await _userGroupService.GetUserGroupByIdAsync(id, cToken);

        // Runs before the access check, so a missing id yields 404 and a "Group is not found"
        // audit even for callers without update rights.
        if (operationOldGroup.Status == Core.Operations.StatusOperation.NotFound)
        {
            return await GroupNotFoundResult(id, group);
        }

        bool access = await _accessService.IsMethodAccessible(AdminPageType.Groups, AllowOperationType.Update);

        Core.Operations.IOperationResult<UserGroupDto> operation;

        if (access is false)
        {
            // On refusal the old group is wrapped as AccessDenied so the audit can name it. Any
            // other non-success load result, such as an exception, is passed through unchanged and
            // handled by its own case below.
            operation = operationOldGroup.Status == Core.Operations.StatusOperation.Success ? Core.Operations.OperationResult.AccessDenied(operationOldGroup.Result) : operationOldGroup;
        }
        else
        {
            // The request carries no creation date, so it is copied from the stored group. Without
            // this the diff would report DateCreated as changed, and the DTO sent to the update
            // would lack the original date.
            var updatingGroup = _mapper.Map<UserGroupDto>(group);

            updatingGroup.DateCreated = operationOldGroup.Result.DateCreated;

            var changedGroup = operationOldGroup.Result.ShowDifferenceWithDto(updatingGroup);

            // Id and ActiveDirectorySid are excluded, so they never appear in the audit change
            // list.
            changedParameters = changedGroup.Where(x => x.ParameterName != nameof(UserGroupViewModel.Id)
                                                        && x.ParameterName != nameof(UserGroupDto.ActiveDirectorySid))
                .ToList().Cast<ChangedParameterRecord>().ToList();

            // The diff is taken before this call, so it reflects the stored state prior to the
            // update.
            operation = await _userGroupService.UpdateUserGroupAsync(id, updatingGroup, cToken);
        }

        switch (operation.Status)
        {
            case Core.Operations.StatusOperation.AccessDenied:

                // Result here is the previously loaded group, so the audit records the current
                // name rather than the requested one; the null-conditionals guard a missing
                // Result.
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.GroupEdited, Core.Enums.ImportanceLevel.Info, "UserGroup", operation?.Result?.Name, id.ToString(),
                    null, "Failed", "AccessDenied", null);

                return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"]))
                {
                    StatusCode = 403
                };

            case Core.Operations.StatusOperation.NotFound:
                // Covers a group that vanished between the initial load and the update call.
                return await GroupNotFoundResult(id, group);

            case Core.Operations.StatusOperation.Success:

                // Uses the requested name, which after a successful update is the group's new
                // name.
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.GroupEdited, Core.Enums.ImportanceLevel.Info, "UserGroup", group.Name, id.ToString(),
                    changedParameters, "Success", "User group was updated", null);

                return new JsonResult(new SuccessWithDataResponse<UserGroupViewModel>(_localizer["GroupWasEditedSuccessfully"], "UserGroup",
                    _mapper.Map<UserGroupViewModel>(operation.Result)));

            case Core.Operations.StatusOperation.Exception:

                // Also reached when loading the old group failed for a caller without update
                // rights, because that result is passed through unchanged.
                if (operation.Exception is Exceptions.Concrete.GroupWithNameAlreadyExistsException)
                {
                    return ResponseHelper.ErrorResponse(_localizer["GroupWithTheSameNameAlreadyExists"].ToString());
                }

                throw new NotImplementedException("Not all possible errors in the answer of the operation are described in the condition.");

            default: throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Shared by both not-found branches of the update endpoint. It writes a failed GroupEdited
    /// audit with the requested name and id, then wraps the localized error in a 404 JSON result.
    /// </summary>
    private async Task<IActionResult> GroupNotFoundResult(int id, InputUserGroupRequest group)
    {
        await _auditService.AddSecurityAuditRecordAsync(
            SecurityLoggableAction.GroupEdited, Core.Enums.ImportanceLevel.Info, "UserGroup", group.Name, id.ToString(),
            null, "Failed", "Group is not found", null);

        return new JsonResult(ResponseHelper.ErrorResponse(_localizer["GroupIsNotFound"])) { StatusCode = 404 };
    }

    /// <summary>
    /// Deletes a user group.
    /// </summary>
    /// <param name="id">User group id.</param>
    [HttpDelete("user-group/{id}")]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    public async Task<IActionResult> DeleteUserGroup(int id, CancellationToken cToken = new())
    {
        bool access = await _accessService.IsMethodAccessible(AdminPageType.Groups, AllowOperationType.Delete);

        Core.Operations.IOperationResult<UserGroupDto> operation;

        if (access is false)
        {
            // The group is loaded only so the audit can record its name. If loading fails, for
            // example as NotFound, that status is kept and decides the response instead of
            // AccessDenied.
            var opGroup = await _userGroupService.GetUserGroupByIdAsync(id, cToken);
            operation = opGroup.Status == Core.Operations.StatusOperation.Success ?

            Core.Operations.OperationResult.AccessDenied(opGroup.Result) : opGroup;
        }
        else
        {
            operation = await _userGroupService.DeleteUserGroupAsync(id, cToken);
        }

        // Records the deleted group's name as a single change entry; the empty string stands in
        // when no group was returned, as in a not-found delete.
        var changedParameters = Core.Infrastructure.Helpers.ChangedParameterRecordHelper.GetOneChangeParameter(
            nameof(UserGroupViewModel.Name), operation.Result?.Name ?? "");

        // Builds the audit status, the audit message and the HTTP response together from one
        // switch. Any status other than these three, such as Exception, throws here before any
        // audit record is written.
        var loggingValues = operation.Status switch
        {
            Core.Operations.StatusOperation.AccessDenied => new
                { Status = "Failed", Message = "AccessDenied", Response = ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], 403) },

            Core.Operations.StatusOperation.NotFound => new
            {
                Status = "Failed", Message = "Group is not found",
                Response = ResponseHelper.ErrorResponse(_localizer["GroupIsNotFound"], 404)
            },

            Core.Operations.StatusOperation.Success => new
            {
                Status = "Success", Message = (string)null,
                Response = ResponseHelper.SuccessResponse(_localizer["GroupWasDeletedSuccessfully"])
            },

            _ => throw new ArgumentOutOfRangeException()
        };

        // Written for every handled outcome before the response is returned. The name comes from
        // whatever group the operation returned, and is null if none.
        await _auditService.AddSecurityAuditRecordAsync(
            SecurityLoggableAction.GroupDeleted, Core.Enums.ImportanceLevel.Info, "UserGroup", operation.Result?.Name, id.ToString(),
            changedParameters, loggingValues.Status, loggingValues.Message, null);

        // The response was already built with its status code inside the switch: 403, 404, or
        // success.
        return loggingValues.Response;
    }
}

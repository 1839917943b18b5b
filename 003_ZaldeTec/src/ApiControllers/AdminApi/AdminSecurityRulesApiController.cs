/*
 * Serves the authenticated admin API for security rules: it creates, updates, patches, reads,
 * lists and deletes them, and returns the configured admin pages. Create, Update, Patch and Delete
 * first ask IAdminAccessRelationshipsService whether the caller may perform that operation on the
 * AdminSecurityRules page. Create and Update go through AdminSecurityRulesService, while Patch,
 * Get, list and Delete call the repository directly. Update and Delete also write security audit
 * records. Read results have user ids replaced by user names, and list results reorder each rule's
 * Matrix to follow the page order in persistent data. Exceptions are turned into 400 responses
 * that carry the exception message.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.AdminSecurityRules;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Repositories.Interfaces.Admin;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.Services;

namespace ZaldeTec.ApiControllers.AdminApi;

/// <summary>
/// Every action needs a Bearer-authenticated caller and also carries CheckBlockedTokens; the routes
/// below are relative to api/v0/admin/access-rule and declare JSON for both request and response.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0/admin/access-rule")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Admin security rules API")]
public sealed class AdminSecurityRulesApiController : ControllerBase
{
    private readonly IMapper _mapper;
    /// <summary>
    /// The concrete rules service, used only by Create and Update.
    /// </summary>
    private readonly AdminSecurityRulesService _service;
    /// <summary>
    /// Repository used directly by Patch, both Get actions and Delete, bypassing the service.
    /// </summary>
    private readonly IAdminSecurityRulesRepository _adminSecurityRulesRepository;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IUsersService _usersService;
    /// <summary>
    /// Holds AdminPages, which GetAdminPages returns and whose page order SortInPageOrder uses to
    /// sort each rule's Matrix.
    /// </summary>
    private readonly IPersistentDataService _persistentDataService;
    /// <summary>
    /// Answers the per-operation permission checks made at the start of the write actions.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _accessService;
    /// <summary>
    /// Writes the security audit records made by Update and Delete.
    /// </summary>
    private readonly IAuditService _auditService;

    /// <summary>
    /// All dependencies come from injection and are stored as given, without null checks.
    /// </summary>
    public AdminSecurityRulesApiController(IMapper mapper,
        AdminSecurityRulesService service,
        IStringLocalizer<SharedResource> localizer,
        IUsersService usersService,
        IPersistentDataService persistentDataService,
        IAdminAccessRelationshipsService accessService,
        IAuditService auditService,
        IAdminSecurityRulesRepository adminSecurityRulesRepository)
    {
        _mapper = mapper;
        _service = service;
        _localizer = localizer;
        _usersService = usersService;
        _persistentDataService = persistentDataService;
        _accessService = accessService;
        _auditService = auditService;
        _adminSecurityRulesRepository = adminSecurityRulesRepository;
    }



    /// <summary>
    /// Create a new security rule.
    /// </summary>
    /// <response code="200">Returns success result.</response>
    /// <response code="400">A validation error occurred; check the response content for details.</response>
    /// <response code="403">Access is denied.</response>
    /// <response code="409">A service error occurred; check the response content for details.</response>
    [HttpPost]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 409)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Create(AdminSecurityRuleRequest input,
        CancellationToken cancellationToken)
    {
        // The permission check runs before any mapping or persistence; unlike Update and Delete, a
        // denial here is not audited.
        if (!await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules,
                AllowOperationType.Create))
        {
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());
        }

        try
        {
            // The request is mapped into a new entity and handed to the service, which performs
            // creation and reports an operation result.
            var entity = _mapper.Map<AdminSecurityRule>(input);
            var operation = await _service.CreateAsync(entity, cancellationToken);
            // The localized "created" text is the success message; the service's ResultMessage is
            // added as a one-item extra list only when it is non-empty, otherwise null is passed.
            return ResponseHelper.CreateResponse(operation, _localizer["AdminSecurityRule.Created"],
                operation.ResultMessage.IsNullOrEmpty() ? null : new List<string> { operation.ResultMessage });
        }
        catch (Exception ex)
        {
            // Any exception, mapping failures included, becomes a 400 carrying the raw exception
            // message.
            return ResponseHelper.ErrorResponse(ex.Message, 400);
        }
    }

    /// <summary>
    /// Update a security rule by ID.
    /// </summary>
    /// <response code="200">Returns success result.</response>
    /// <response code="400">A validation error occurred; check the response content for details.</response>
    /// <response code="404">Record not found.</response>
    /// <response code="403">Access is denied.</response>
    /// <response code="409">A service error occurred; check the response content for details.</response>
    [HttpPut("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 409)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Update([FromRoute] int id, AdminSecurityRuleRequest input,
        CancellationToken cancellationToken)
    {
        // Prepare data for audit
        var operationType = SecurityLoggableAction.AdminSecurityRuleEdited;
        // The route id is turned into a string to serve as the audit record's instance id.
        var dbInstanceId = id.ToString();
        // The entity name for the audit comes from the submitted request, not the stored record,
        // so it shows the name the caller sent.
        var nameAddressRuleTypeName = input.Name;
        // Prepare data for audit ends

        if (!await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules,
                AllowOperationType.Update))
        {
            // A denied update is logged at Warn level as "Failed" with reason "AccessDenied"
            // before the denial is returned.
            await _auditService.AddSecurityAuditRecordAsync(operationType,
                ImportanceLevel.Warn,
                "AdminSecurityRule",
                nameAddressRuleTypeName,
                dbInstanceId,
                null,
                "Failed",
                "AccessDenied");
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());
        }

        try
        {
            // The route id names the record, and the body is mapped into a fresh entity that the
            // service applies to it.
            var operation = await _service.UpdateAsync(id,
                _mapper.Map<AdminSecurityRule>(input),
                cancellationToken);
            // The response is built the same way as in Create: a localized message plus the
            // service's non-empty ResultMessage.
            return ResponseHelper.CreateResponse(operation, _localizer["AdminSecurityRule.Updated"],
                operation.ResultMessage.IsNullOrEmpty() ? null : new List<string> { operation.ResultMessage });
        }
        catch (Exception ex)
        {
            // The audit gets a fixed error text, while the client still receives the exception's
            // own message.
            await _auditService.AddSecurityAuditRecordErrorAsync(operationType,
                "AdminSecurityRule",
                nameAddressRuleTypeName,
                dbInstanceId,
                null,
                "An error occurred while updating AdminSecurityRule");
            return ResponseHelper.ErrorResponse(ex.Message, 400);
        }
    }

    /// <summary>
    /// Patch a security rule by ID.
    /// </summary>
    /// <response code="200">Returns success result.</response>
    /// <response code="400">A validation error occurred; check the response content for details.</response>
    /// <response code="404">Record not found.</response>
    /// <response code="403">Access is denied.</response>
    [HttpPatch("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Patch([FromRoute] int id,
        [FromBody] AdminSecurityRulePatchRequest input,
        CancellationToken cancellationToken)
    {
        // Patching is checked against the same Update permission as a full update.
        if (!await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules,
                AllowOperationType.Update))
        {
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());
        }

        try
        {
            // The record is loaded first so that the patch can be applied onto the stored values.
            var operation = await _adminSecurityRulesRepository.GetByIdAsync(id, cancellationToken);
            if (operation.Status == StatusOperation.Success)
            {
                // This AutoMapper overload writes into the loaded entity instead of creating a new
                // one, so stored values remain wherever the mapping does not write.
                _mapper.Map(input, operation.Result);
                // Saves the modified entity under the Id it was loaded with.
                var result = await _adminSecurityRulesRepository.UpdateAsync(operation.Result.Id,
                    operation.Result,
                    cancellationToken);
                return ResponseHelper.CreateResponse(operation, _localizer["AdminSecurityRule.Patch"]);
            }

            // When loading fails, for example because the record is missing, that load result is
            // returned as it is.
            return ResponseHelper.CreateResponse(operation);
        }
        catch (Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message, 400);
        }
    }

    /// <summary>
    /// Get a security rule by ID.
    /// </summary>
    /// <response code="200">Returns a security rule entity.</response>
    /// <response code="400">A validation error occurred; check the response content for details.</response>
    /// <response code="404">Record not found.</response>
    /// <response code="403">Access is denied.</response>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(AdminSecurityRule), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cancellationToken)
    {
        try
        {
            var operation = await _adminSecurityRulesRepository.GetByIdAsync(id, cancellationToken);
            // The id-to-name substitution is passed as a callback rather than run here, so
            // ResponseHelper decides when to apply it to operation.Result.
            return await ResponseHelper.CreateResponseAsync(operation, () => PrepareDataAsync(operation.Result));
        }
        catch (Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message, 400);
        }
    }

    /// <summary>
    /// Get admin security-rules pages as an enumerable collection.
    /// </summary>
    /// <response code="200">Returns a security rule entities.</response>
    /// <response code="400">A validation error occurred; check the response content for details.</response>
    /// <response code="403">Access is denied.</response>
    [HttpPost("list")]
    [ProducesResponseType(typeof(PagedList<AdminSecurityRule>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get(AdminSecurityRulePageRequest request, CancellationToken cToken)
    {
        try
        {
            // GetAllQueryable returns a task whose queryable is taken by blocking on Result.
            // Newest-first ordering is applied before the request's search, ordering and filters,
            // and ToPagedListAsync then cuts out the requested page.
            var list = await _adminSecurityRulesRepository.GetAllQueryable()
                .Result
                .OrderByDescending(x => x.DateCreated)
                .ApplySearchFilter(request)
                .ApplyOrdering(request)
                .ApplyFilter(request)
                .ToPagedListAsync(request, cToken);
            // Names are resolved after paging, so users are looked up only for the rules on the
            // returned page.
            await ReplaceUserIdWithNameAsync(list.Data);
            // Values of each rule's user filters are rewritten in place by SecurityFilterHelper.
            await ReplaceUserFilterIdWithNameAsync(list.Data);

            // SortInPageOrder is an iterator, so its Matrix reordering runs when the mapped
            // sequence is enumerated.
            list = list.Map(SortInPageOrder);
            return Ok(list);
        }
        catch (Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message, 400);
        }
    }

    /// <summary>
    /// Delete a security rule by ID.
    /// </summary>
    /// <response code="200">Returns success result.</response>
    /// <response code="400">A validation error occurred; check the response content for details.</response>
    /// <response code="404">Record not found.</response>
    /// <response code="403">Access is denied.</response>
    [HttpDelete("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cancellationToken)
    {
        // Prepare data for audit
        var operationType = SecurityLoggableAction.AdminSecurityRuleDeleted;
        // The deleted record's id as a string, used in every audit record below.
        var dbInstanceId = id.ToString();
        // Prepare data for audit ends

        if (!await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules,
                AllowOperationType.Delete))
        {
            // A denial is audited with a null name because the record has not been loaded yet.
            await _auditService.AddSecurityAuditRecordAsync(operationType,
                ImportanceLevel.Warn,
                "AdminSecurityRule",
                null,
                dbInstanceId,
                null,
                "Failed",
                "AccessDenied");
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());
        }

        try
        {
            // Loading before deleting lets a missing record be detected and its name captured for
            // the audit.
            var entity = await _adminSecurityRulesRepository.GetByIdAsync(id, cancellationToken);

            // A missing record is audited as failed and answered with a NotFound result.
            if (entity.Result == null)
            {
                await _auditService.AddSecurityAuditRecordAsync(operationType,
                    ImportanceLevel.Warn,
                    "AdminSecurityRule",
                    null,
                    dbInstanceId,
                    null,
                    "Failed",
                    "AccessDenied");
                return ResponseHelper.CreateResponse(OperationResult.NotFound<AdminSecurityRule>(entity.Result));
            }

            // The name is captured before deletion and falls back to an empty string.
            string entityName = entity.Result?.Name ?? string.Empty;
            var operation = await _adminSecurityRulesRepository.DeleteByIdAsync(id, cancellationToken);
            var operationResult = operation;
            // The success audit records a single changed parameter "Name", read from the Result of
            // the delete operation.
            await _auditService.AddSecurityAuditRecordAsync(operationType,
                ImportanceLevel.Warn,
                "AdminSecurityRule",
                entityName,
                dbInstanceId,
                ChangedParameterRecordHelper.GetOneChangeParameter("Name",
                    operationResult.Result.Name),
                "Success",
                "Admin panel rule was deleted");
            return ResponseHelper.CreateResponse(operationResult, _localizer["AdminSecurityRule.Deleted"]);
        }
        catch (Exception ex)
        {
            // Unlike Update, the error audit here stores the exception's own message.
            await _auditService.AddSecurityAuditRecordErrorAsync(operationType,
                "AdminSecurityRule",
                null,
                dbInstanceId,
                null,
                ex.Message);

            return ResponseHelper.ErrorResponse(ex.Message, 400);
        }
    }

    /// <summary>
    /// Get admin security-rule pages as an enumerable collection.
    /// </summary>
    /// <response code="200">Returns admin security-rule page entities.</response>
    [HttpGet("pages")]
    [ProducesResponseType(typeof(AdminPages), 200)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public IActionResult GetAdminPages()
    {
        // Returns the configured pages as they are held in persistent data, with no permission
        // check and no exception handling.
        return new JsonResult(_persistentDataService.AdminPages);
    }

    /// <summary>
    /// Wraps the single rule in an array so the collection-based name substitution can be reused;
    /// the same instance is changed in place and returned.
    /// </summary>
    private async Task<AdminSecurityRule> PrepareDataAsync(AdminSecurityRule model)
    {
        AdminSecurityRule[] affectedEntities = { model };

        await ReplaceUserIdWithNameAsync(affectedEntities);

        return model;
    }

    private async Task ReplaceUserIdWithNameAsync(IEnumerable<AdminSecurityRule> collection)
    {
        // Collects the distinct non-empty ids from CreatedBy and ModifiedBy. For example, rules
        // (CreatedBy "a", ModifiedBy "a") and (CreatedBy "b", ModifiedBy null) produce {"a", "b"}.
        IEnumerable<string> usersIds = collection
            .SelectMany(x => new[] { x.CreatedBy, x.ModifiedBy })
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct();

        // A single lookup resolves all the collected ids at once.
        Dictionary<string, string> usersData = await _usersService.GetUserNamesByIdsDictionary(usersIds);

        // An empty result skips the loop, so the stored ids stay as they are.
        if (usersData.Any())
        {
            foreach (var entity in collection)
            {
                // Ids with no entry in the dictionary are left unchanged; loginValue is reused for
                // the ModifiedBy lookup.
                if (!string.IsNullOrEmpty(entity.CreatedBy) && usersData.TryGetValue(entity.CreatedBy, out var loginValue))
                {
                    entity.CreatedBy = loginValue;
                }

                if (!string.IsNullOrEmpty(entity.ModifiedBy) && usersData.TryGetValue(entity.ModifiedBy, out loginValue))
                {
                    entity.ModifiedBy = loginValue;
                }
            }
        }
    }

    private async Task ReplaceUserFilterIdWithNameAsync(IEnumerable<AdminSecurityRule> collection)
    {
        // Rules whose UserFilter is null or empty are skipped, and the filters of all the other
        // rules are flattened into one sequence.
        IEnumerable<SecurityFilter> usersFilters = collection
            .Where(x => !x.UserFilter.IsNullOrEmpty())
            .SelectMany(y => y.UserFilter);

        // Each filter is resolved by its own awaited helper call, one after another, and its
        // Values list is replaced in place.
        foreach (var userFilter in usersFilters)
        {
            var usersFilterValues = await SecurityFilterHelper.GetUpdatedUserFilterValuesAsync(_usersService,
                userFilter);
            userFilter.Values = usersFilterValues;
        }
    }

    private IEnumerable<AdminSecurityRule> SortInPageOrder(IEnumerable<AdminSecurityRule> collection)
    {
        // Page keys in the order they are configured in persistent data.
        var pageKeys = _persistentDataService.AdminPages.Pages.Select(p => p.Key).ToArray();

        foreach (var rule in collection)
        {
            // Array.IndexOf gives -1 for keys that are not configured, so those entries sort
            // first, and the stable OrderBy keeps their relative order. With pageKeys [P1, P2], a
            // Matrix [X, P2, P1] maps to [-1, 1, 0] and becomes [X, P1, P2].
            rule.Matrix = rule.Matrix.OrderBy(m => Array.IndexOf(pageKeys, m.Key)).ToList();
            yield return rule;
        }
    }
}

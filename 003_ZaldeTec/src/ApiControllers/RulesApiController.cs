/*
 * Serves the HTTP endpoints for administering security rules: paged listing, fetching one rule,
 * create, update, delete, reset, and audit views of which subjects hold which operations on which
 * resources. Each action asks the admin access service whether the caller may perform one
 * operation on one admin page (SecurityRules or ModifiersAudit), and it returns an access-denied
 * response if not. Only DeleteRule reads data before that check, so that it can name the rule in
 * the audit record. Rules are read and written directly through the database context. Access
 * recalculation is handed to the security rule service, queued in the background after a create
 * and awaited inline during a delete. Create, delete and a denied update write security audit
 * records.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.License;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Rule;
using ZaldeTec.UserAuth;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.Responses;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Infrastructure.DataBase;
using ZaldeTec.Infrastructure.LogsCenter;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Security Admin API.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[ZaldeTec.UserAuth.CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[ApiController]
[Tags("Rules API")]
public sealed class RulesApiController : ControllerBase
{
    /// <summary>
    /// Used directly for rule queries and saves. The rule service does its own persistence for
    /// updates, access recalculation and reset.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Used both through this instance (update, short filter names, access recalculation, reset)
    /// and through its static helpers (filter join reset, resource name lookup).
    /// </summary>
    private readonly SecurityRuleService _securityRuleService;
    private readonly AuditService _auditService;
    private readonly ILogger<RulesApiController> _logger;
    private readonly IAdminAccessRelationshipsService _accessService;
    /// <summary>
    /// Runs the access calculation for a newly created, enabled rule under a string key, so the
    /// create request does not await that work.
    /// </summary>
    private readonly IBackgroundProcessing _backgroundProcessing;
    private readonly IMapper _mapper;
    /// <summary>
    /// Supplies the subject-by-resource audit matrix and the rule lookup for a resource/subject
    /// pair.
    /// </summary>
    private readonly IAccessAuditor _accessAuditor;
    /// <summary>
    /// Used only when building list view models, to refresh the user filters of custom rules.
    /// </summary>
    private readonly IUsersService _usersService;

    /// <summary>
    /// Dependencies come from dependency injection and are stored without validation. Nothing here
    /// is shared between requests except the static audit subject table further down.
    /// </summary>
    public RulesApiController(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<SharedResource> localizer,
        SecurityRuleService securityRuleService,
        AuditService auditService,
        ILogger<RulesApiController> logger,
        IAdminAccessRelationshipsService accessService,
        IBackgroundProcessing backgroundProcessing,
        IMapper mapper,
        IAccessAuditor accessAuditor,
        IUsersService usersService)
    {
        _db = db;
        _localizer = localizer;
        _securityRuleService = securityRuleService;
        _auditService = auditService;
        _logger = logger;
        _accessService = accessService;
        _backgroundProcessing = backgroundProcessing;
        _mapper = mapper;
        _accessAuditor = accessAuditor;
        _usersService = usersService;
    }

    /// <summary>
    /// Get the rules.
    /// </summary>
    /// <param name="request">The data for request.</param>
    /// <returns>The IActionResult.</returns>
    [HttpPost("rules/list")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetRulePageAsync([FromBody] SecurityRulePageRequest request)
    {
        // Needs Read on the SecurityRules page. A denial returns before any query runs.
        var checkAccess = await _accessService.IsMethodAccessible(AdminPageType.SecurityRules, AllowOperationType.Read);
        if (!checkAccess)
            return ResponseHelper.CreateResponse(OperationResult.AccessDenied());

        // Soft-deleted rows are excluded. A base order of newest first, then rule type descending,
        // is set before the request's search, ordering and filter extensions run. ToPagedListAsync
        // then takes the page described by the same request.
        var result = await _db.SecurityRules
            .Where(x => !x.IsDeleted)
            .OrderByDescending(x => x.DateCreated)
            .ThenByDescending(x => x.SecurityRuleType)
            .ApplySearchFilter(request)
            .ApplyOrdering(request)
            .ApplyFilter(request)
            .ToPagedListAsync(request);
        // Only the rules on the current page are converted. Map pairs the paged result with the
        // converted view models.
        return Ok(result.Map(await CreateRuleViewModel(result.Data)));
    }

    /// <summary>
    /// Builds view models one rule at a time, awaiting inside the loop, so output order matches
    /// page order. Default (system) rules get empty filter lists instead of resolved ones. Custom
    /// rules make two awaited calls: one refreshes the user filters through the users service, the
    /// other turns the resource filters into short names. A page of 20 custom rules therefore makes
    /// 40 sequential calls.
    /// </summary>
    private async Task<IEnumerable<RuleViewModel>> CreateRuleViewModel(IEnumerable<SecurityRule> result)
    {
        var list = new List<RuleViewModel>();
        foreach (var rule in result)
            list.Add(new RuleViewModel
            {
                Id = rule.Id,
                Name = rule.Name,
                Description = rule.Description,
                IsEnabled = rule.Enable,
                ResourceType = rule.ResourceType,
                UserFilter = rule.SecurityRuleType == SecurityRuleType.Default
                    ? new()
                    : await SecurityFilterHelper.GetUpdatedUserFiltersAsync(_usersService, rule.UserFilter),
                ResourceFilter = rule.SecurityRuleType == SecurityRuleType.Default
                    ? new()
                    : await _securityRuleService.GetShortResourceFiltersNameAsync(
                        new RuleFiltersDTO(rule.ResourceType, rule.ResourceFilter)),
                Modifiers = rule.AllowOperations,
                DateCreated = rule.DateCreated,
                DateModified = rule.DateModified,
                ModifiedBy = rule.ModifiedBy,
                IsSystem = rule.SecurityRuleType == SecurityRuleType.Default,
                TriggeredRuleIds = rule.TriggeredRuleIds
            });

        return list;
    }

    /// <summary>
    /// Get the rule by id.
    /// </summary>
    /// <param name="id">The id of rule.</param>
    /// <returns>The IActionResult.</returns>
    [HttpGet("rule/{id:int}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetRuleById([FromRoute] int id)
    {
        var checkAccess = await _accessService.IsMethodAccessible(AdminPageType.SecurityRules, AllowOperationType.Read);
        if (!checkAccess)
            return ResponseHelper.CreateResponse(OperationResult.AccessDenied());

        // Read-only, so the entity is not tracked. A rule flagged IsDeleted is treated the same as
        // a missing id.
        var rule = await _db.SecurityRules.AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == id && f.IsDeleted == false);
        if (rule is null)
        {
            // A missing or soft-deleted id returns status 404 with the localized NotFound message.
            Response.StatusCode = 404;
            return new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString()));
        }
        
        // Unlike the list endpoint, filters are returned exactly as stored. They are neither
        // refreshed nor emptied for system rules.
        return Ok(new RuleViewModel
        {
            Id = rule.Id,
            Name = rule.Name,
            Description = rule.Description,
            IsEnabled = rule.Enable,
            ResourceType = rule.ResourceType,
            UserFilter = rule.UserFilter,
            ResourceFilter = rule.ResourceFilter,
            Modifiers = rule.AllowOperations,
            DateCreated = rule.DateCreated,
            DateModified = rule.DateModified,
            ModifiedBy = rule.ModifiedBy,
            IsSystem = rule.SecurityRuleType == SecurityRuleType.Default,
            TriggeredRuleIds = rule.TriggeredRuleIds
        });
    }

    /// <summary>
    /// Add the new rule.
    /// </summary>
    /// <param name="securityRule">The data for new rule.</param>
    /// <returns>The IActionResult.</returns>
    [HttpPost("rule")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> AddSecurityRule([FromBody] RuleRequestModel securityRule)
    {
        // Creating a rule needs Create on the SecurityRules page.
        var checkAccess = await _accessService.IsMethodAccessible(AdminPageType.SecurityRules, AllowOperationType.Create);
        if (!checkAccess)
            return ResponseHelper.CreateResponse(OperationResult.AccessDenied());

        // The name check has no IsDeleted condition, so it also matches rows still flagged as
        // deleted. A duplicate name returns 400 with the localized message and saves nothing.
        if (await _db.SecurityRules.AnyAsync(a => a.Name == securityRule.Name))
        {
            Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse(_localizer["RuleNameAlreadyExist", securityRule.Name].ToString()));
        }
        
        // Rules created here are always Custom, never Default. The creator's identity name is
        // recorded as ModifiedBy, and both timestamps are taken in UTC.
        var newRule = new SecurityRule
        {
            Name = securityRule.Name,
            Description = securityRule.Description,
            ResourceType = securityRule.ResourceType,
            ResourceFilter = securityRule.ResourceFilter,
            AllowOperations = securityRule.Modifiers,
            UserFilter = securityRule.UserFilter,
            DateCreated = DateTime.UtcNow,
            DateModified = DateTime.UtcNow,
            ModifiedBy = User.Identity.Name,
            Enable = securityRule.IsEnabled,
            SecurityRuleType = SecurityRuleType.Custom
        };
        
        // Each filter list goes through the static join reset before the rule is added to the
        // context, so the saved rule holds the normalized filters.
        SecurityRuleService.ResetJoinForFirstFilter(newRule.UserFilter);
        SecurityRuleService.ResetJoinForFirstFilter(newRule.ResourceFilter);
        
        _db.SecurityRules.Add(newRule);
        // The save has to happen before the background trigger and the audit record, because both
        // use newRule.Id, which is only known after the insert.
        await _db.SaveChangesAsync();

        if (securityRule.IsEnabled)
        {
            // The key contains the new id, so each rule gets its own key. For example, id 42 gives
            // "saving_accesses_by_rule_42". Disabled rules skip this step, and no access
            // calculation is queued for them here.
            var actionKey = $"saving_accesses_by_rule_{newRule.Id}";
            _backgroundProcessing.TriggerNow(actionKey, () => _securityRuleService.AddAccessesWithDefault(newRule));
        }

        // Resolves the names of the resources the filter selects. Only the size of the first group
        // is used, for the ResourcesAmount audit parameter.
        var selectedResourceNames =
            await SecurityRuleService.GetNamesResource(_db, new(newRule.ResourceType, newRule.ResourceFilter), _logger);
        // One audit record per input field, holding its value as text. A null Description is
        // logged as an empty string. Modifiers are joined with '-', so two operations whose
        // description-or-name values are A and B give "A-B". ResourcesAmount is empty when no name
        // groups come back; otherwise it is the count in the first group, so three names give "3".
        var changedParams = new List<ChangedParameterRecord>()
        {
            new()
            {
                ParameterName = "RuleName",
                Value = securityRule.Name
            },
            new()
            {
                ParameterName = "Description",
                Value = securityRule.Description ?? ""
            },
            new()
            {
                ParameterName = "IsEnabled",
                Value = securityRule.IsEnabled.ToString()
            },
            new()
            {
                ParameterName = "ResourceType",
                Value = securityRule.ResourceType.ToString()
            },
            new()
            {
                ParameterName = "AllowOperations",
                Value = string.Join('-', securityRule.Modifiers.Select(x => x.GetEnumDescriptionOrName()))
            },
            new()
            {
                ParameterName = "ResourceFilter",
                Value = SecurityFilterHelper.SecurityFiltersAsString(securityRule.ResourceFilter)
            },
            new()
            {
                ParameterName = "ResourcesAmount",
                Value = string.Join(',', selectedResourceNames.Count <= 0 ? string.Empty : selectedResourceNames[0].Values.Count.ToString())
            },
            new()
            {
                ParameterName = "UserFilter",
                Value = SecurityFilterHelper.SecurityFiltersAsString(securityRule.UserFilter)
            },
        };

        // The success audit is written after the save and after the background trigger. It carries
        // the generated id as dataId.
        await _auditService.AddSecurityAuditRecordAsync(
            loggableAction: SecurityLoggableAction.NewSecurityRuleAdded,
            importanceLevel: ImportanceLevel.Normal,
            nameType: "SecurityRule",
            nameValue: securityRule.Name,
            dataId: newRule.Id.ToString(),
            parameters: changedParams,
            processingStatus: "Success",
            message: "Security rule was created");

        // The response contains the saved entity itself, including the id just generated.
        return Ok(new
        {
            message = _localizer["SavedSuccessful"].ToString(),
            Rule = newRule
        });
    }

    /// <summary>
    /// Saves the security rule.
    /// </summary>
    /// <param name="id">The id.</param>
    /// <param name="input">The input.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The IActionResult.</returns>
    [HttpPut("rule/{id:int}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UpdateSecurityRule([FromRoute] int id, [FromBody] RuleRequestModel input,
        CancellationToken cancellationToken)
    {
        // Needs Update on the SecurityRules page. This is the only permission check that also
        // writes a failed audit record. input?.Name keeps the record valid when the body is null.
        var checkAccess = await _accessService.IsMethodAccessible(AdminPageType.SecurityRules, AllowOperationType.Update);
        if (!checkAccess)
        {
            await _auditService.AddSecurityAuditRecordAsync(
                loggableAction: SecurityLoggableAction.ExistingSecurityRuleSaved,
                importanceLevel: ImportanceLevel.Normal,
                nameType: "SecurityRule",
                nameValue: input?.Name,
                dataId: id.ToString(),
                processingStatus: "Failed",
                message: "AccessDenied");

            // The denial carries the localized AccessDenied text as the exception message.
            return ResponseHelper.CreateResponse(
                OperationResult.AccessDenied(new Exception(_localizer["AccessDenied"].ToString())));
        }

        try
        {
            // AutoMapper turns the request model into an entity. The service then loads the rule
            // by id, applies the changes and persists them.
            var model = _mapper.Map<SecurityRule>(input);
            var updated = await _securityRuleService.UpdateAsync(id, model, cancellationToken);

            // Returns the service's result together with the localized success message.
            return ResponseHelper.CreateResponse(updated, _localizer["SavedSuccessful"]);
        }
        catch (Exception ex)
        {
            // Any exception thrown by mapping or by the service returns 400 with the exception's
            // message. This includes an OperationCanceledException from the cancellation token.
            return ResponseHelper.ErrorResponse(ex.Message, statusCode: 400);
        }
    }

    /// <summary>
    /// Delete security rule
    /// </summary>
    /// <param name="id">The id of rule.</param>
    /// <returns>The IActionResult.</returns>
    [HttpDelete("rule/{id:int}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DeleteRule([FromRoute] int id)
    {
        // The rule is loaded and tracked before the permission check, so its name can appear in
        // the audit even on a denial. The lookup ignores IsDeleted, so a row still flagged deleted
        // can be found and processed again.
        var currentRule = await _db.SecurityRules.FirstOrDefaultAsync(f => f.Id == id);
        // A missing rule is logged with an empty name parameter.
        var auditParameters = ChangedParameterRecordHelper.GetOneChangeParameter("SecurityRuleName", currentRule?.Name ?? "");

        // Deletion needs Delete on the SecurityRules page.
        var checkAccess = await _accessService.IsMethodAccessible(AdminPageType.SecurityRules, AllowOperationType.Delete);
        if (!checkAccess)
        {
            await _auditService.AddSecurityAuditRecordAsync(
                loggableAction: SecurityLoggableAction.SecurityRuleDeleted,
                importanceLevel: ImportanceLevel.Normal,
                nameType: "SecurityRule",
                nameValue: currentRule?.Name,
                dataId: id.ToString(),
                parameters: auditParameters,
                processingStatus: "Failed",
                message: "AccessDenied");

            // A denial is written as a JSON error with an explicit 403, not through
            // ResponseHelper.
            Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString()));
        }

        // A missing id is audited as failed, with a null name, before the 404 is returned.
        if (currentRule == null)
        {
            await _auditService.AddSecurityAuditRecordAsync(
                loggableAction: SecurityLoggableAction.SecurityRuleDeleted,
                importanceLevel: ImportanceLevel.Normal,
                nameType: "SecurityRule",
                nameValue: currentRule?.Name,
                dataId: id.ToString(),
                parameters: auditParameters,
                processingStatus: "Failed",
                message: "NotFound");

            Response.StatusCode = 404;
            return new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString()));
        }
        
        // Default (system) rules can never be deleted. The attempt is audited and reported as 403
        // AccessDenied, not as a validation error.
        if (currentRule.SecurityRuleType == SecurityRuleType.Default)
        {
            await _auditService.AddSecurityAuditRecordAsync(
                loggableAction: SecurityLoggableAction.SecurityRuleDeleted,
                importanceLevel: ImportanceLevel.Normal,
                nameType: "SecurityRule",
                nameValue: currentRule.Name,
                dataId: id.ToString(),
                parameters: auditParameters,
                processingStatus: "Failed",
                message: "Can't delete Default Rule");
 
            Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString()));
        }

        // Marking the rule deleted and disabled is saved before the recalculation. That way
        // UpdateAccessesByRuleAsync receives a rule that no longer grants anything.
        currentRule.IsDeleted = true;
        currentRule.Enable = false;
        await _db.SaveChangesAsync();

        // This call is awaited, unlike the background trigger used on create. If it throws, the
        // method exits with the row saved as deleted and disabled but not yet removed.
        await _securityRuleService.UpdateAccessesByRuleAsync(currentRule);
        
        // The row is then physically removed, so the IsDeleted flag lasts only between the two
        // saves.
        _db.Remove(currentRule);
        await _db.SaveChangesAsync();
        
        // The success audit reuses the name parameter captured before the delete.
        await _auditService.AddSecurityAuditRecordAsync(
            loggableAction: SecurityLoggableAction.SecurityRuleDeleted,
            importanceLevel: ImportanceLevel.Normal,
            nameType: "SecurityRule",
            nameValue: currentRule.Name,
            dataId: id.ToString(),
            parameters: auditParameters,
            processingStatus: "Success",
            message: "Security rule was deleted");

        return Ok();
    }

    /// <summary>
    /// Gets the security rules audit data.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>The IActionResult.</returns>
    [HttpPost("rules/audit")]
    [ProducesResponseType(typeof(RulesAuditResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAuditRules([FromBody] RulesAuditRequest request)
    {
        // The audit views need Read on the ModifiersAudit page, not on SecurityRules.
        var checkAccess = await _accessService.IsMethodAccessible(AdminPageType.ModifiersAudit, AllowOperationType.Read);
        if (!checkAccess)
            return ResponseHelper.CreateResponse(OperationResult.AccessDenied());

        // request.Filters and its ResourceType and SubjectType sub-filters are read without null
        // checks, so a body missing them throws here. The whole request is also passed on for
        // paging.
        var operation = await _accessAuditor.CollectAccessAuditDataAsync(new ParamsAuditDataCollection(request.Filters.ResourceType.Equal.GetValue(), request.Filters.SubjectType.Equal.GetValue(), request.Filters.ResourceName, request.Filters.SubjectName, request));

        // Resources become the columns and subjects become the rows. Each cell holds a resource id
        // and that subject's operation names concatenated with no separator, so A and B give "AB".
        // The Any check comes first because Aggregate without a seed throws on an empty sequence;
        // an empty set yields an empty string.
        return ResponseHelper.CreateResponse(operation, () => new RulesAuditResponse
        {
            TotalResources = operation.Result.Resources.TotalCount,
            TotalSubjects = operation.Result.Subjects.TotalCount,
            Columns = operation.Result.Resources.Data.Select(x => new ExtendRecordValue(x.Id, x.Name, x.ParentName)).ToList(),
            Rows = operation.Result.Subjects.Data.Select(x => new Row
            {
                Key = x.Id,
                Title = x.Name,
                Data = x.Accesses.Select(y => new RecordValue(y.Resource.Id, y.AllowOperations.Any() ? y.AllowOperations.Select(o => o.GetEnumDescriptionOrName()).Aggregate((a,b) => a+b) : string.Empty)).ToList()
            }).ToList()
        }, new()
        {
            NotFoundMessage = _localizer["NotFound"].ToString()
        });
    }

    /// <summary>
    /// Gets the security rules associated with the given resource and subject pair for the specified operations.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>The IActionResult.</returns>
    [HttpPost("rules/associated")]
    [ProducesResponseType(typeof(IEnumerable<RuleAssociatedResponse>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAssociatedRules([FromBody] RulesAssociatedRequest request)
    {
        // Needs the same ModifiersAudit read permission as the audit matrix.
        var checkAccess = await _accessService.IsMethodAccessible(AdminPageType.ModifiersAudit, AllowOperationType.Read);
        if (!checkAccess)
            return ResponseHelper.CreateResponse(
                OperationResult.AccessDenied());

        // Collects the distinct operations to search for, in the order they first appear in the
        // request.
        ICollection<AllowOperationType> modifiers = new LinkedList<AllowOperationType>();
        // Iterating the string yields single characters, and each character is matched separately
        // against operation descriptions. A three-character value with one character repeated
        // yields two entries. An empty or whitespace value skips the loop.
        if (!string.IsNullOrWhiteSpace(request.Modifiers))
        {
            foreach (var modifier in request.Modifiers)
            {
                // Any character that matches no description stops the request with an "Invalid
                // format." error. Operations parsed before it are discarded.
                if (!NamingHelper.TryGetEnumByDescription<AllowOperationType>(modifier.ToString(),
                        out var enumModifier))
                    return ResponseHelper.CreateResponse(OperationResult.Error(
                        new ArgumentException("Invalid format.", nameof(request.Modifiers))));

                if(!modifiers.Contains(enumModifier.Value))
                    modifiers.Add(enumModifier.Value);
            }
        }

        // Reached with an empty collection when Modifiers was blank. The search does not run
        // without at least one operation.
        if (!modifiers.Any())
            return ResponseHelper.CreateResponse(OperationResult.Error(
                new ArgumentException("Not found allow operations.", nameof(request.Modifiers))));

        // The auditor finds the rules linking the given resource and subject for the parsed
        // operations.
        var operationResult = await _accessAuditor.FindAssociatedRulesAsync(
            new ParamsSearchingAssociatedRulesDto(request.ResourceType, request.ResourceId, request.SubjectType, request.SubjectId, modifiers));

        // Results are made distinct by Id, keeping the first occurrence. Operation names are
        // concatenated without a separator, as in the audit matrix.
        return ResponseHelper.CreateResponse(operationResult, () => operationResult.Result.Select(x =>
                new RuleAssociatedResponse
                    { Id = x.Id, Name = x.Name, Description = x.Description, IsEnabled = x.IsEnabled, IsSystem = x.IsSystem, Modifiers = x.AllowOperations.Any()? x.AllowOperations.Select(y => y.GetEnumDescriptionOrName()).Aggregate((a,b) => a+b): string.Empty, TriggeredRuleIds = x.TriggeredRuleIds })
            .DistinctBy(p => p.Id).ToList(), new()
            {
                NotFoundMessage = _localizer["NotFound"].ToString()
            });
    }

    /// <summary>
    /// Resets the security rules.
    /// </summary>
    /// <returns>The IActionResult.</returns>
    [HttpGet("rules/reset")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> ResetRules()
    {
        // Resetting rules needs Create permission on SecurityRules; Update or Delete permission is
        // not enough.
        var checkAccess = await _accessService.IsMethodAccessible(AdminPageType.SecurityRules, AllowOperationType.Create);
        if (!checkAccess)
            return ResponseHelper.CreateResponse(
                OperationResult.AccessDenied());

        try
        {
            // The reset itself runs entirely in the rule service, which does its own persistence.
            await _securityRuleService.ResetRules();
        }
        catch (Exception ex)
        {
            // Any exception from the reset returns 400 with the exception's message.
            return ResponseHelper.ErrorResponse(ex.Message, 400);
        }

        return ResponseHelper.SuccessResponse(_localizer["Success"].ToString());
    }

    /// <summary>
    /// Built once, when the type is first used, and then shared by all requests. There is one entry
    /// per AuditSubjectType value: Id is the numeric value and Value is the name from the "G"
    /// format. ToArray runs the projection once, so requests do not enumerate it again.
    /// </summary>
    private static readonly IEnumerable<IdValue<int, string>> _typesAuditSubjectsValues =
        Enum.GetValues<AuditSubjectType>().Select(s => new IdValue<int, string>
        {
            Id = (int) s,
            Value = s.ToString("G")
        }).ToArray();

    /// <summary>
    /// Gets the various types of audit subjects.
    /// </summary>
    /// <returns>The IActionResult.</returns>
    [HttpGet("rules/audit/types-subjects")]
    [ProducesResponseType(typeof(IEnumerable<IdValue<int, string>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetTypesAuditSubjectsAsync()
    {
        // This endpoint touches no data; it only checks ModifiersAudit read permission.
        var checkAccess =
            await _accessService.IsMethodAccessible(AdminPageType.ModifiersAudit, AllowOperationType.Read);
        
        // When the caller is allowed, the cached table is returned unchanged.
        return checkAccess
            ? ResponseHelper.CreateResponse(
                OperationResult.Success(_typesAuditSubjectsValues))
            : ResponseHelper.CreateResponse(
                OperationResult.AccessDenied());
    }
}

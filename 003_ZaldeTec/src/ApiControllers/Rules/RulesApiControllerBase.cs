/*
 * Serves the admin endpoints for security rules: a paged list, a fetch by id, create, update and
 * delete, plus access-audit queries. Every action first asks the admin access service whether the
 * caller may perform the matching read, create, update or delete operation on the security rules
 * or modifiers audit page, and returns an access-denied response if not. Create and delete write
 * through the database context, then clear the custom-rule cache and write a security audit
 * record. Update hands the mapped entity to the security rule service. The audit actions call the
 * access auditor and flatten its results into response models.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Rule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using DirectoryType = ZaldeTec.Database.Models.Enums.DirectoryType;
using AuditSubjectType = ZaldeTec.SerializationTypes.Enums.AuditSubjectType;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Services;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.ApiControllers.Rules;

/// <summary>
/// Methods for working with security rules
/// </summary>
public abstract class RulesApiControllerBase : ControllerBase
{
    /// <summary>
    /// The context is used for direct reads and writes here, and it is also passed into the rule
    /// service when resource names are resolved for the create audit.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ISecurityRuleService _securityRuleService;
    private readonly IAuditService _auditService;
    private readonly ILogger<RulesApiControllerBase> _logger;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IBackgroundProcessing _backgroundProcessing;
    private readonly IMapper _mapper;
    private readonly IAccessAuditor _accessAuditor;
    private readonly IUsersService _usersService;
    private readonly ISecurityRuleCacheService _securityRuleCacheService;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    /// <summary>
    /// Built once for the type and materialized with ToArray, so every call returns the same array
    /// without enumerating the enum again. Each member becomes its integer value paired with its
    /// name from the "G" format; for example, a member with value 2 becomes Id 2 with that member's
    /// name as Value.
    /// </summary>
    private static readonly IEnumerable<IdValue<int, string>> _typesAuditSubjectsValues = Enum.GetValues<AuditSubjectType>()
        .Select(s => new IdValue<int, string>
        {
            Id = (int)s,
            Value = s.ToString("G"),
        }).ToArray();

    /// <summary>
    /// Stores the injected services so that derived controllers only need to pass their
    /// dependencies through.
    /// </summary>
    public RulesApiControllerBase(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<SharedResource> localizer,
        ISecurityRuleService securityRuleService,
        IAuditService auditService,
        ILogger<RulesApiControllerBase> logger,
        IAdminAccessRelationshipsService accessService,
        IBackgroundProcessing backgroundProcessing,
        IMapper mapper,
        IAccessAuditor accessAuditor,
        IUsersService usersService,
        ISecurityRuleCacheService securityRuleCacheService,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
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
        _securityRuleCacheService = securityRuleCacheService;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    /// Lists only rules not flagged deleted. The base order is newest first, with ties broken by
    /// rule type descending, and it is applied before the request's search, ordering, filter and
    /// paging steps. View models are built only for the rows of the returned page.
    /// </summary>
    public async Task<IActionResult> GetRulePageAsync([FromBody] SecurityRulePageRequest request)
    {
        var isAccessAdminSecurity = await _accessService.IsMethodAccessible(
            AdminPageType.SecurityRules,
            AllowOperationType.Read);

        if (!isAccessAdminSecurity)
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

        var query = _db.SecurityRules.Where(x => x.IsDeleted == false);
        var result = await query.OrderByDescending(x => x.DateCreated).ThenByDescending(x => x.SecurityRuleType)
            .ApplySearchFilter(request)
            .ApplyOrdering(request)
            .ApplyFilter(request)
            .ToPagedListAsync(request);
        // Runs after paging, so the per-rule lookups inside cost one round per rule on the page,
        // not per matching rule.
        var viewModel = await CreateRuleViewModel(result.Data);
        return Ok(result.Map(viewModel));
    }

    /// <summary>
    /// Builds view models one rule at a time, awaiting the user-filter refresh and the
    /// resource-filter name lookup for each rule in turn. Default rules skip both lookups, get
    /// empty filter lists and are marked IsSystem. Custom rules return their filters as resolved by
    /// the helper and the rule service, not as stored.
    /// </summary>
    private async Task<IEnumerable<RuleViewModel>> CreateRuleViewModel(IEnumerable<SecurityRule> result)
    {
        List<RuleViewModel> list = new();
        foreach (var rule in result)
        {
            list.Add(new RuleViewModel
            {
                Id = rule.Id,
                Name = rule.Name,
                Description = rule.Description,
                IsEnabled = rule.Enable,
                ResourceType = rule.ResourceType,
                UserFilter = rule.SecurityRuleType == SecurityRuleType.Default
                    ? new() : await SecurityFilterHelper.GetUpdatedUserFiltersAsync(_usersService, rule.UserFilter),
                ResourceFilter = rule.SecurityRuleType == SecurityRuleType.Default
                ? new()
                : await _securityRuleService.GetShortResourceFiltersNameAsync(new RuleFiltersDTO(rule.ResourceType, rule.ResourceFilter)),
                Modifiers = rule.AllowOperations,
                DateCreated = rule.DateCreated,
                DateModified = rule.DateModified,
                ModifiedBy = rule.ModifiedBy,
                IsSystem = rule.SecurityRuleType == SecurityRuleType.Default
            });
        }

        return list;
    }

    /// <summary>
    /// Loads the rule without tracking. The local functions below rewrite filter values in memory,
    /// and those changes only shape this response: nothing is saved here, and the entity is not
    /// tracked. Only Custom rules have their id filters pruned. Default rules are returned as
    /// stored.
    /// </summary>
    public async Task<IActionResult> GetRuleById([FromRoute] int id)
    {
        var isAccess = await _accessService.IsMethodAccessible(
            AdminPageType.SecurityRules, AllowOperationType.Read);

        if (!isAccess)
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

        var rule = await _db.SecurityRules.AsNoTracking().
            FirstOrDefaultAsync(f => f.Id == id && f.IsDeleted == false);

        // Soft-deleted rules are treated the same as missing ones and get a 404 with the localized
        // NotFound message.
        if (rule == null)
        {
            Response.StatusCode = 404;
            return new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString()));
        }

        if (rule.SecurityRuleType == SecurityRuleType.Custom)
        {
            await CheckValueForUserFilters(rule.UserFilter);
            await CheckValueForResourceIdFilters(rule.ResourceFilter);
        }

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
        });

        // Prunes user filters on the "Id" attribute that use in, notin, eq or neq, so the response
        // lists only user ids that still exist. Values are compared directly with user ids in one
        // query per matching filter. Intersect keeps the order of the stored values and drops
        // duplicates: stored ["a","b","a"] with only "a" existing gives ["a"].
        async Task CheckValueForUserFilters(IEnumerable<SecurityFilter> filters)
        {
            foreach (var filter in filters)
            {
                if (filter.Attribute == "Id")
                {
                    if (filter.FilterType is FilterType.@in or FilterType.notin or FilterType.eq or FilterType.neq)
                    {
                        var ids = await _db.Users.Where(e => filter.Values.Contains(e.Id))
                            .Select(e => e.Id)
                            .ToListAsync();
                        filter.Values = filter.Values.Intersect(ids).ToList();
                    }
                }
            }
        }

        // Does the same for "Resource.Id" filters, but the ids must also fall within the set of
        // rows allowed for the rule's resource type. Ids are compared as strings, so a stored
        // value must match an id's plain text form. For example, stored ["5","7"] for a directory
        // rule where only directory 5 is shared gives ["5"].
        async Task CheckValueForResourceIdFilters(IEnumerable<SecurityFilter> filters)
        {
            foreach (var filter in filters)
            {
                if (filter.Attribute == "Resource.Id")
                {
                    if (filter.FilterType is FilterType.@in or FilterType.notin or FilterType.eq or FilterType.neq)
                    {
                        // Typed as a queryable of integer-keyed entities so that every branch can
                        // feed the same id query below.
                        IQueryable<IEntity<int>> queryable;

                        // Each case restricts the lookup to rows this rule can target, such as
                        // shared directories or public dashboards. An unlisted resource type throws, and nothing here
                        // catches it.
                        switch (rule.ResourceType)
                        {
                            case ResourceType.Directory:
                                queryable = _db.Directories.Where(a => a.DirectoryType == DirectoryType.Shared);
                                break;
                            // Application and Model rules both look up the applications table and
                            // share the same shared-directory restriction.
                            case ResourceType.Application:
                            case ResourceType.Model:
                                queryable = _db.Applications.Include(a => a.Directory)
                                    .Where(a => a.Directory.DirectoryType == DirectoryType.Shared);
                                break;
                            case ResourceType.Dashboard:
                                queryable = _db.Dashboards
                                    .Include(d => d.Application)
                                    .ThenInclude(ap => ap.Directory)
                                    .Where(d => d.IsPublic && d.Application.Directory.DirectoryType == DirectoryType.Shared);
                                break;
                            case ResourceType.DataSource:
                                queryable = _db.DataSources;
                                break;
                            case ResourceType.DataSet:
                                // EtlTableType has no external-file data sets, so every data set qualifies.
                                queryable = _db.DataSets;
                                break;
                            case ResourceType.Theme:
                                queryable = _db.Themes;
                                break;
                            case ResourceType.Visualization:
                                queryable = _db.Visualizations;
                                break;
                            default:
                                throw new NotImplementedException($"Entity ID validation for resourceType \"{rule.ResourceType}\" is not implemented");
                        }

                        // Runs one query per qualifying filter. Ids that exist but fall outside
                        // the selected set are dropped as well.
                        var ids = await queryable.Where(e => filter.Values.Contains(e.Id.ToString())).Select(e => e.Id.ToString()).ToListAsync();
                        filter.Values = filter.Values.Intersect(ids).ToList();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps the request into a new entity that is always of type Custom, so rules created through
    /// this overload can never be system rules. Access checking, validation and saving all happen
    /// in the entity overload.
    /// </summary>
    protected Task<IActionResult> AddSecurityRuleAsync([FromBody] RuleRequestModel securityRule, CancellationToken cToken = default)
        => AddSecurityRuleAsync(new SecurityRule
        {
            Name = securityRule.Name,
            Description = securityRule.Description,
            ResourceType = securityRule.ResourceType,
            ResourceFilter = securityRule.ResourceFilter,
            AllowOperations = securityRule.Modifiers,
            UserFilter = securityRule.UserFilter,
            Enable = securityRule.IsEnabled,
            SecurityRuleType = SecurityRuleType.Custom
        }, cToken);

    /// <summary>
    /// Checks create permission, rejects a duplicate name with a 400, stamps dates and author,
    /// saves, clears the custom-rule cache, then writes an audit record. The steps after the save
    /// run only once the row is committed, so a failure in the cache clear or the audit leaves the
    /// rule stored.
    /// </summary>
    protected async Task<IActionResult> AddSecurityRuleAsync(SecurityRule securityRule, CancellationToken cToken = default)
    {
        var isAccess = await _accessService.IsMethodAccessible(
         AdminPageType.SecurityRules, AllowOperationType.Create);

        if (!isAccess)
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

        // The name check covers every row in the table, including rows flagged deleted.
        var isExist = await _db.SecurityRules.AnyAsync(a => a.Name == securityRule.Name);
        if (isExist)
        {
            Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse(_localizer["RuleNameAlreadyExist", securityRule.Name].ToString()));
        }

        // This is the same object as the parameter, not a copy, so the Id assigned on save is
        // visible through both names.
        var rule = securityRule;
        rule.DateCreated = DateTime.UtcNow;
        rule.DateModified = DateTime.UtcNow;
        // The author is taken from the current user's identity name.
        rule.ModifiedBy = User.Identity.Name;

        SecurityRuleService.ResetJoinForFirstFilter(rule.UserFilter);
        SecurityRuleService.ResetJoinForFirstFilter(rule.ResourceFilter);

        _db.SecurityRules.Add(rule);
        // Saving assigns rule.Id, which the audit record below uses as the subject id.
        await _db.SaveChangesAsync(cToken);

        // Cleared after the save so that the next cache load includes the new row.
        await _securityRuleCacheService.ClearCacheByTypeAsync(SecurityRuleType.Custom, cToken);

        // Resource names are resolved from the saved filters. Only the first entry's value count
        // goes into the audit.
        var resourceAmount = await _securityRuleService.GetNamesResourceAsync(_db, new RuleFiltersDTO(rule.ResourceType, rule.ResourceFilter), _logger);

        // Multi-valued parameters are flattened to text: allowed operations are joined with '-'
        // using each operation's description or name, and filters go through the filter helper.
        var auditParameters = new List<ChangedParameterRecord>
        {
            new ChangedParameterRecord {ParameterName = "RuleName", Value = securityRule.Name},
            new ChangedParameterRecord {ParameterName = "Description", Value = securityRule.Description??""},
            new ChangedParameterRecord {ParameterName = "IsEnabled", Value = securityRule.Enable.ToString()},
            new ChangedParameterRecord {ParameterName = "ResourceType", Value = securityRule.ResourceType.ToString()},
            new ChangedParameterRecord
            {
                ParameterName = "AllowOperations", Value = string.Join('-',
                    securityRule.AllowOperations.Select(x => NamingHelper.GetEnumDescriptionOrName(x)))
            },
            new ChangedParameterRecord
            {
                ParameterName = "ResourceFilter",
                Value = SecurityFilterHelper.SecurityFiltersAsString(securityRule.ResourceFilter)
            },
            new ChangedParameterRecord
            {
                ParameterName = "ResourcesAmount", Value = string.Join('\n', new[]
                {
                    resourceAmount.Count > 0
                        ? resourceAmount[0].Values.Count.ToString()
                        : string.Empty
                })
            },
            new ChangedParameterRecord
            {
                ParameterName = "UserFilter", Value = SecurityFilterHelper.SecurityFiltersAsString(securityRule.UserFilter)
            }
        };

        await _auditService.AddSecurityAuditRecordAsync(
            SecurityLoggableAction.SecurityRuleCreated,
            ImportanceLevel.Info,
            nameof(SecurityRule),
            securityRule.Name,
            rule.Id.ToString(),
            auditParameters,
            "Success",
            "Security rule was created");

        string? message = _localizer["SavedSuccessful"].ToString();
        // Returns the stored entity, including its generated Id and the server-set dates and
        // author.
        return Ok(new SuccessWithDataResponse<SecurityRule>(message, "Rule", rule));
    }

    /// <summary>
    /// Everything, including the access check and the denial audit, runs inside the try, so any
    /// exception becomes an error response carrying only its message.
    /// </summary>
    public async Task<IActionResult> UpdateSecurityRule([FromRoute] int id, [FromBody] RuleRequestModel input, CancellationToken cancellationToken)
    {
        try
        {
            var isAccess = await _accessService.IsMethodAccessible(
                AdminPageType.SecurityRules, AllowOperationType.Update);

            if (!isAccess)
            {
                // A denied update is audited as Failed with no parameters. The null-conditional on
                // input allows the name to be logged as null when no body was bound.
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.SecurityRuleEdited,
                    ImportanceLevel.Info,
                    nameof(SecurityRule),
                    input?.Name,
                    id.ToString(),
                    null,
                    "Failed",
                    "AccessDenied");
                
                return ResponseHelper.CreateNotSuccessResponse(
                    OperationResult.AccessDenied(new Exception(_localizer["AccessDenied"].ToString())));
            }

            // Mapping and all update rules, from lookup to validation and saving, are left to the
            // mapper configuration and the rule service. The service's result decides the
            // response.
            SecurityRule? securityRule = _mapper.Map<SecurityRule>(input);

            IOperationResult? operationResult = await _securityRuleService.UpdateAsync(id, securityRule, cancellationToken);

            return ResponseHelper.CreateResponse(operationResult, _localizer["SavedSuccessful"]);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    /// <summary>
    /// The rule is loaded before the permission check so that even a denied attempt can be audited
    /// with the rule's name, or an empty string if no rule has that id. The checks then run in
    /// order: access, existence, then the Default type. Each failure writes a Failed audit record
    /// before responding.
    /// </summary>
    public async Task<IActionResult> DeleteRule([FromRoute] int id)
    {
        var currentRule = await _db.SecurityRules.FirstOrDefaultAsync(f => f.Id == id);

        List<ChangedParameterRecord> auditParameters = ChangedParameterRecordHelper.GetOneChangeParameter("SecurityRuleName", currentRule?.Name ?? "");

        var isAccess = await _accessService.IsMethodAccessible(AdminPageType.SecurityRules, AllowOperationType.Delete);

        if (!isAccess)
        {
            await _auditService.AddSecurityAuditRecordAsync(
                SecurityLoggableAction.SecurityRuleDeleted,
                ImportanceLevel.Info,
                nameof(SecurityRule),
                currentRule?.Name,
                id.ToString(),
                auditParameters,
                "Failed",
                "AccessDenied");

            Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString()));
        }

        if (currentRule == null)
        {
            await _auditService.AddSecurityAuditRecordAsync(
                SecurityLoggableAction.SecurityRuleDeleted,
                ImportanceLevel.Info,
                nameof(SecurityRule),
                null,
                id.ToString(),
                auditParameters,
                "Failed",
                "NotFound");

            Response.StatusCode = 404;
            return new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString()));
        }

        // System rules cannot be deleted. The refusal uses 403 and the generic AccessDenied
        // message, not a dedicated one.
        if (currentRule.SecurityRuleType == SecurityRuleType.Default)
        {
            await _auditService.AddSecurityAuditRecordAsync(
                SecurityLoggableAction.SecurityRuleDeleted,
                ImportanceLevel.Info,
                nameof(SecurityRule),
                currentRule.Name,
                id.ToString(),
                auditParameters,
                "Failed",
                "Can't delete Default Rule");

            Response.StatusCode = 403;
            return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString()));
        }
        
        // Deletion takes two saves. The first saves the rule as deleted and disabled, the second
        // removes the row. If the removal fails, the row stays flagged and disabled, so the
        // listing and the by-id lookup still exclude it.
        currentRule.IsDeleted = true;
        currentRule.Enable = false;
        await _db.SaveChangesAsync();
        _db.Remove(currentRule);
        await _db.SaveChangesAsync();

        // Uses CancellationToken.None because this action takes no token, and the rule is already
        // gone by this point.
        await _securityRuleCacheService.ClearCacheByTypeAsync(SecurityRuleType.Custom, CancellationToken.None);

        await _auditService.AddSecurityAuditRecordAsync(
            SecurityLoggableAction.SecurityRuleDeleted,
            ImportanceLevel.Info,
            nameof(SecurityRule),
            currentRule.Name,
            id.ToString(),
            auditParameters,
            "Success",
            "Security rule was deleted");
    
        return Ok();
    }
    
    /// <summary>
    /// Builds an access grid for the modifiers audit page. Resources become columns and subjects
    /// become rows, paged separately in each direction. Each cell holds the resource id and the
    /// subject's allowed operation names concatenated with no separator, so operations named A and
    /// B give "AB". The Any check guards the seedless Aggregate, which would throw on an empty
    /// sequence.
    /// </summary>
    public async Task<IActionResult> GetAuditRules([FromBody] RulesAuditRequest request)
    {
        var isAccess = await _accessService.WithTrace($"Check admin permissions")
            .IsMethodAccessible(AdminPageType.ModifiersAudit, AllowOperationType.Read);

        if (!isAccess)
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

        // Trace scopes nest, so the response-building scope below is recorded inside the
        // data-collection scope.
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Getting access audit data"))
        {
            var operation = await _accessAuditor.CollectAccessAuditDataAsync(new ParamsAuditDataCollection
            {
                SubjectsPaging = request,
                ResourceType = request.Filters.ResourceType.Equal.GetValue(),
                SubjectType = request.Filters.SubjectType.Equal.GetValue(),
                ResourcesNameFilter = request.Filters.ResourceName,
                SubjectsNameFilter = request.Filters.SubjectName,
                HorizonalPageNumber = request.HorizontalPageNumber,
                HorizonalPageSize = request.HorizontalPageSize,
            });

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Creating response"))
                return ResponseHelper.CreateResponse(operation, () => new RulesAuditResponse
                {
                    TotalResources = operation.Result.Resources.TotalCount,
                    TotalSubjects = operation.Result.Subjects.TotalCount,
                    Columns = operation.Result.Resources.Data.Select(x =>
                        new ExtendRecordValue(x.Id, x.Name, x.ParentName)).ToList(),
                    Rows = operation.Result.Subjects.Data.Select(x => new Row
                    {
                        Key = x.Id,
                        Title = x.Name,
                        Data = x.Accesses.Select(y => new RecordValue(y.Resource.Id,
                                y.AllowOperations.Any() ? y.AllowOperations.Select(o => NamingHelper.GetEnumDescriptionOrName(o))
                                    .Aggregate((a, b) => a + b) : string.Empty))
                            .ToList(),
                    }).ToList()
                }, new()
                {
                    NotFoundMessage = _localizer["NotFound"].ToString(),
                });
        }
    }

    /// <summary>
    /// Modifiers arrives as one string, and each character is parsed on its own as an operation
    /// description. One unknown character fails the whole request. Repeated characters are added
    /// once, in first-seen order. A null or blank string yields no operations and gets the "Not
    /// found allow operations" error.
    /// </summary>
    public async Task<IActionResult> GetAssociatedRules([FromBody] RulesAssociatedRequest request)
    {
        var isAccess = await _accessService.IsMethodAccessible(AdminPageType.ModifiersAudit, AllowOperationType.Read);
        if (!isAccess) return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

        ICollection<AllowOperationType> opsAllow = new LinkedList<AllowOperationType>();
        if (!string.IsNullOrWhiteSpace(request.Modifiers))
        {
            foreach (var description in request.Modifiers)
            {
                // Any whitespace inside a non-blank string is also parsed as a character and
                // therefore fails this lookup.
                if (!NamingHelper.TryGetEnumByDescription<AllowOperationType>(description.ToString(), out var ops))
                    return ResponseHelper.CreateNotSuccessResponse(OperationResult.Error(
                        new ArgumentException("Invalid format.", nameof(request.Modifiers))));
                if (!opsAllow.Contains(ops.Value))
                    opsAllow.Add(ops.Value);
            }
        }

        if (!opsAllow.Any())
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.Error(
                new ArgumentException("Not found allow operations.", nameof(request.Modifiers))));

        // Only the auditor decides which rules are associated with the given resource, subject and
        // operations.
        var operationResult = await _accessAuditor.FindAssociatedRulesAsync(new ParamsSearchingAssociatedRulesDto(
            request.ResourceType, request.ResourceId, request.SubjectType, request.SubjectId, opsAllow));
        // Operation names are concatenated with no separator, as in the audit grid, and DistinctBy
        // keeps the first entry for each rule id, so a rule reported more than once appears once.
        return ResponseHelper.CreateResponse(operationResult,
            () => operationResult.Result.Select(x => new RuleAssociatedResponse
            {
                Id = x.Id,
                Name = x.Name,
                Description = x.Description,
                IsEnabled = x.IsEnabled,
                IsSystem = x.IsSystem,
                Modifiers = x.AllowOperations.Any() ? x.AllowOperations.Select(y => NamingHelper.GetEnumDescriptionOrName(y))
                .Aggregate((a, b) => a + b) : string.Empty
            }).DistinctBy(p => p.Id).ToList(), new ResponseHelper.CustomMessagesWithStatusOperation
            {
                NotFoundMessage = _localizer["NotFound"].ToString()
            });
    }

    /// <summary>
    /// Returns the precomputed array of audit subject types after the same modifiers-audit read
    /// check used by the other audit actions.
    /// </summary>
    public async Task<IActionResult> GetTypesAuditSubjectsAsync()
    {
        var isAccess = await _accessService.WithTrace($"Check admin permissions")
            .IsMethodAccessible(AdminPageType.ModifiersAudit, AllowOperationType.Read);

        if (!isAccess)
            return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Create audit subject types response"))
            return ResponseHelper.CreateResponse(OperationResult.Success(_typesAuditSubjectsValues));
    }
}

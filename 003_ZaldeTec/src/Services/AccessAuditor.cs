/*
 * Builds security-rule reports for users and resources, and a paged audit matrix of subjects
 * against resources. Each public entry point switches on ResourceType to a generic helper that
 * loads rows through the EF Core context. The helpers build access-attempt parameters and ask a
 * checker from IAccessCheckerFactory to evaluate them. The rule lookups either read a checker's
 * computed filter tree or pair a user's direct rules with a resource's default-allowed rules.
 * CollectAccessAuditDataAsync validates the request, then stores the audit result in a named
 * FusionCache under a hash of its paging and filter parameters.
 */
using AutoMapper;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using System.Text.Json;

using ZiggyCreatures.Caching.Fusion;

using ZaldeTec.Core.Configuration;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.QueryLogs;
using System.Linq.Expressions;
using ZaldeTec.DTOs;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.ViewModels.Etl;

namespace ZaldeTec.Services;
public sealed partial class AccessAuditor : IAccessAuditor
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    private readonly IStringLocalizer<ResourceService> _resourceServiceLocalizer;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IIncludeService _includeService;
    private readonly IAccessCheckerFactory _accessCheckerFactory;
    private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;
    private readonly IFusionCacheProvider _cacheProvider;
    private readonly IOptions<CurrentScopeUserInfoSettings> _currentScopeUserInfoSettings;
    private readonly IMapper _mapper;
    private readonly ResourceQueryFilterFactory _resourceQueryFilterFactory;
    /// <summary>
    /// Named cache resolved once in the constructor; CollectAccessAuditDataAsync reads and writes
    /// its results here rather than through the provider on each call.
    /// </summary>
    private readonly IFusionCache _rulesAuditCache;
    private ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public AccessAuditor(
        ZaldeTecDatabaseContext dbContext,
        IFusionCacheProvider cacheProvider,
        IOptions<CurrentScopeUserInfoSettings> currentScopeUserInfoSettings,
        IStringLocalizer<SharedResource> sharedLocalizer,
        IStringLocalizer<ResourceService> resourceServiceLocalizer,
        IAccessCheckerFacade accessCheckerFacade,
        IAccessCheckerFactory accessCheckerFactory,
        ICachedCurrentScopeUserInfo currentScopeUserInfo,
        IIncludeService includeService,
        IMapper mapper,
        ResourceQueryFilterFactory resourceQueryFilterFactory,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _dbContext = dbContext;
        _cacheProvider = cacheProvider;
        _currentScopeUserInfoSettings = currentScopeUserInfoSettings;
        _sharedLocalizer = sharedLocalizer;
        _resourceServiceLocalizer = resourceServiceLocalizer;
        _accessCheckerFacade = accessCheckerFacade;
        _includeService = includeService;
        _accessCheckerFactory = accessCheckerFactory;
        _currentScopeUserInfo = currentScopeUserInfo;
        _mapper = mapper;
        _resourceQueryFilterFactory = resourceQueryFilterFactory;
        // The cache is looked up by name at construction, so every method on this instance shares
        // the same cache object.
        _rulesAuditCache = cacheProvider.GetCache("RulesAudit");
        _traceLogger = traceLogger;
    }

    /// <summary>
    /// FindAssociatedRulesAsync is not marked async, so an unlisted ResourceType throws
    /// NotImplementedException straight to the caller instead of coming back as a faulted Task.
    /// ModelApplication loads an Application row and maps it with AutoMapper, so the checker
    /// receives the model type. Every other branch hands the loaded entity to the checker
    /// unchanged. Each branch applies the include service so the navigation properties the checkers
    /// read are loaded with the row.
    /// </summary>
    public Task<IOperationResult<IEnumerable<RuleAssociatedDto>>> FindAssociatedRulesAsync(ParamsSearchingAssociatedRulesDto paramsSearching, CancellationToken cToken = default)
    {
        return paramsSearching.ResourceType switch
        {
            ResourceType.ModelApplication =>
              FindAssociatedRulesAsync<Application, ModelApplication>(
                  paramsSearching,
                  query => _includeService.AddNecessaryIncludes(query),
                  resource => _mapper.Map<ModelApplication>(resource),
                  cToken),

            ResourceType.Application =>
              FindAssociatedRulesAsync<Application, Application>(
                  paramsSearching,
                  query => _includeService.AddNecessaryIncludes(query),
                  resource => resource,
                  cToken),

            ResourceType.Dashboard =>
              FindAssociatedRulesAsync<Dashboard, Dashboard>(
                  paramsSearching,
                  query => _includeService.AddNecessaryIncludes(query),
                  resource => resource,
                  cToken),

            ResourceType.Directory =>
              FindAssociatedRulesAsync<ZaldeTec.Database.Entities.Directory, ZaldeTec.Database.Entities.Directory>(
                  paramsSearching,
                  query => _includeService.AddNecessaryIncludes(query),
                  resource => resource,
                  cToken),

            ResourceType.DataSource =>
              FindAssociatedRulesAsync<DataSource, DataSource>(
                  paramsSearching,
                  query => _includeService.AddNecessaryIncludes(query),
                  resource => resource,
                  cToken),

            ResourceType.DataSet =>
              FindAssociatedRulesAsync<DataSet, DataSet>(
                  paramsSearching,
                  query => _includeService.AddNecessaryIncludes(query),
                  resource => resource,
                  cToken),

            ResourceType.Theme =>
              FindAssociatedRulesAsync<Theme, Theme>(
                  paramsSearching,
                  query => _includeService.AddNecessaryIncludes(query),
                  resource => resource,
                  cToken),

            ResourceType.Visualization =>
              FindAssociatedRulesAsync<Visualization, Visualization>(
                  paramsSearching,
                  query => _includeService.AddNecessaryIncludes(query),
                  resource => resource,
                  cToken),

            _ => throw new NotImplementedException($"FindAssociatedRulesAsync not implemented for ResourceType: {paramsSearching.ResourceType}")
        };
    }

    /// <summary>
    /// TDbResource is the entity set that is queried, and TCheckResource is the type the checker
    /// evaluates. The converter bridges the two, which lets one body serve both the pass-through
    /// branches and the mapped ModelApplication branch.
    /// </summary>
    private async Task<IOperationResult<IEnumerable<RuleAssociatedDto>>> FindAssociatedRulesAsync<TDbResource, TCheckResource>(
        ParamsSearchingAssociatedRulesDto paramsSearching,
        Func<IQueryable<TDbResource>, IQueryable<TDbResource>> includeBuilder,
        Func<TDbResource, TCheckResource> resourceConverter,
        CancellationToken cToken = default)
        where TDbResource : class, IEntity<int>
        where TCheckResource : class, IEntity<int>
    {
        // The include builder wraps the set before the id filter, so the single row comes back
        // with its navigations already populated.
        var resource = await includeBuilder(_dbContext.Set<TDbResource>()).FirstOrDefaultAsync(d => d.Id == paramsSearching.ResourceId, cToken);

        // The user is the current scope user, but the rules are the caller-supplied UserRules,
        // copied into a new collection. The tree is therefore computed for exactly the rules in
        // the request, not for rules stored against the user.
        var attemptParams = new AccessAttemptParams<TCheckResource>
        {
            Resource = resourceConverter(resource),
            User = _currentScopeUserInfo.Info.User,
            SecurityRules = [.. paramsSearching.UserRules]
        };

        // The checker is chosen by both the resource type and the resource service type, so the
        // same resource can be evaluated by different checker implementations.
        var checker = _accessCheckerFactory.CreateChecker(paramsSearching.ResourceType, paramsSearching.ResourceServiceType);
        var tree = await checker.GetTreeAsync(attemptParams);

        // Only Contribute grants are reported; rules that evaluate true for other operations are
        // ignored here.
        var grantedRules = ExtractGrantedRules(tree.FilterTree, AllowOperationType.Contribute);

        return OperationResult<IEnumerable<RuleAssociatedDto>>.CreateResult(grantedRules);
    }

    /// <summary>
    /// Walks the tree's true rules, keeps nodes for the requested operation whose Result is true,
    /// and drops nodes with no SecurityRule. DistinctBy on Id keeps the first node per rule, so a
    /// rule that fires in several branches is reported once. Example: nodes (A, Contribute, true),
    /// (A, Contribute, true) and (B, View, true) asked for Contribute give one DTO for A. The allow
    /// flag is true only when SecurityRuleType is Allow.
    /// </summary>
    private static List<RuleAssociatedDto> ExtractGrantedRules(
        ComputedFilterNode tree,
        AllowOperationType operation) =>
        tree.EnumerateTrueRules()
            .Where(l => l.OperationType == operation && l.Result)
            .Select(n => n.SecurityRule)
            .OfType<SecurityRule>()
            .DistinctBy(x => x.Id)
            .Select(x => new RuleAssociatedDto(
                x.Id,
                x.Name,
                x.Description,
                x.Enable,
                x.SecurityRuleType == SecurityRuleType.Allow,
                x.AllowOperations))
            .ToList();
    /// <summary>
    /// Only the user's direct rules are loaded; rules inherited through user groups play no part in
    /// this report.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<RuleAssociatedShortDto>>> FindAssociatedRulesForResourceAsync(ParamsSearchingAssociatedRulesForResourceDto paramsSearching, CancellationToken cToken = default)
    {
        var user = await _dbContext.Users
            .Include(u => u.DirectRulesUsers)
            .FirstOrDefaultAsync(u => u.Id == paramsSearching.UserId, cToken);

        // A missing user is reported by exception rather than as an empty result.
        if (user == null)
        {
            throw new InvalidOperationException($"User with Id '{paramsSearching.UserId}' does not exist.");
        }

        // OrderBy is deferred over the loaded collection, so output rows follow ascending Priority
        // when the helper projects them.
        IEnumerable<SecurityRule> userRules = user.DirectRulesUsers
            .OrderBy(l => l.Priority);

        // ModelApplication and Application both read the Application table, and ModelEntity reads
        // Entity; all branches key on int ids.
        return paramsSearching.ResourceType switch
        {
            ResourceType.ModelEntity =>
                await FindAssociatedRulesForResourceByIdAsync<Entity, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken),

            ResourceType.ModelApplication =>
                await FindAssociatedRulesForResourceByIdAsync<Application, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken),

            ResourceType.Application =>
                await FindAssociatedRulesForResourceByIdAsync<Application, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken),
            ResourceType.Dashboard =>
                await FindAssociatedRulesForResourceByIdAsync<Dashboard, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken),
            ResourceType.Directory =>
                await FindAssociatedRulesForResourceByIdAsync<ZaldeTec.Database.Entities.Directory, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken),
            ResourceType.DataSetField =>
                await FindAssociatedRulesForResourceByIdAsync<Field, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken
                ),
            ResourceType.DataSource =>
                await FindAssociatedRulesForResourceByIdAsync<DataSource, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken
                ),
            ResourceType.DataSet =>
                await FindAssociatedRulesForResourceByIdAsync<DataSet, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken
                ),
            ResourceType.Theme =>
                await FindAssociatedRulesForResourceByIdAsync<Theme, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken
                ),
            ResourceType.Visualization =>
                await FindAssociatedRulesForResourceByIdAsync<Visualization, int>(
                    paramsSearching.ResourceType,
                    paramsSearching.ResourceId,
                    userRules,
                    cToken
                ),
            _ => throw new NotImplementedException($"GetVersionedItemsAsync not implemented for ResourceType: {paramsSearching.ResourceType}")
        };
    }

    /// <summary>
    /// Checks that the resource exists, then loads its default-allowed rules and projects every
    /// user rule into a short DTO. The default flag is true when the rule id appears among the
    /// defaults, and the default operations are copied from that match, or null otherwise. Example:
    /// user rules 3 and 7, and defaults holding rule 7 with {View}, give rule 3 as false/null and
    /// rule 7 as true/{View}.
    /// </summary>
    private async Task<IOperationResult<IEnumerable<RuleAssociatedShortDto>>> FindAssociatedRulesForResourceByIdAsync<TEntity, TId>(
        ResourceType resourceType, int resourceId, IEnumerable<SecurityRule> rules,
        CancellationToken cToken = default)
        where TEntity : class, IEntity<TId>
    {
        // The whole entity is loaded only to prove it exists; none of its columns are used
        // afterwards.
        var resourceProperties = await _dbContext.Set<TEntity>()
            .FirstOrDefaultAsync(d => d.Id.Equals(resourceId), cToken);

        if (resourceProperties == null)
        {
            throw new InvalidOperationException($"{typeof(TEntity).Name} with Id '{resourceId}' does not exist.");
        }

        // The defaults come back as a materialized list, so the Any and FirstOrDefault calls below
        // scan memory and make no further database round trips.
        var getRules = await GetAssociatedDefaultRulesByResourceTypeAsync(resourceType, resourceId, cToken);

        // AllowOperations are sorted before being turned into a HashSet, so the set is built in
        // enum order.
        var result = rules
            .Select(x => new RuleAssociatedShortDto(
                x.Id,
                x.Name,
                x.IsAllow,
                x.AllowOperations
                    .OrderBy(l => l)
                    .ToHashSet(),
                getRules.Any(l => l.RuleId == x.Id),
                getRules.FirstOrDefault(l => l.RuleId == x.Id)?.AllowOperationsDefault))
            .ToList();

        return OperationResult<IEnumerable<RuleAssociatedShortDto>>.CreateResult(result);
    }

    /// <summary>
    /// Each branch filters one resource by id and flattens its default-allowed link rows into DTOs.
    /// The rule's own operations are taken from the linked Rule, and the defaults from the link
    /// row. The flag is hard-coded true because every row here is a default link. A resource with
    /// no links, or no matching id, yields an empty list, while a type missing from the switch
    /// throws InvalidOperationException.
    /// </summary>
    private async Task<IEnumerable<RuleAssociatedShortDto>> GetAssociatedDefaultRulesByResourceTypeAsync(
        ResourceType resourceType,
        int resourceId,
        CancellationToken cToken = default)
    {
        return resourceType switch
        {
            ResourceType.DataSource =>
                await _dbContext.DataSources
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.DataSourceAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            ResourceType.DataSet =>
                await _dbContext.DataSets
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.DataSetAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            ResourceType.Theme =>
                await _dbContext.Themes
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.ThemeAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            ResourceType.Visualization =>
                await _dbContext.Visualizations
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.VisualizationAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            ResourceType.DataSetField =>
                await _dbContext.Fields
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.FieldAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            ResourceType.ModelEntity =>
                await _dbContext.Entities
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.EntityAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            ResourceType.Application =>
                await _dbContext.Applications
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.ApplicationAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            ResourceType.Directory =>
                await _dbContext.Directories
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.DirectoryAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            ResourceType.Dashboard =>
                await _dbContext.Dashboards
                    .Where(x => x.Id == resourceId)
                    .SelectMany(x => x.DashboardAllowedRulesByDefault)
                    .Select(x => new RuleAssociatedShortDto(
                        x.RuleId,
                        x.Rule.Name,
                        x.Rule.IsAllow,
                        x.Rule.AllowOperations.ToHashSet(),
                        true,
                        x.AllowOperationsDefault.ToHashSet<AllowOperationType>()))
                    .ToListAsync(cToken),

            _ => throw new InvalidOperationException($"Resource type '{resourceType}' is not supported.")
        };
    }

    /// <summary>
    /// Both checks run before the cache is touched, so unsupported resource or subject types throw
    /// and never create cache entries.
    /// </summary>
    public async Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataAsync(
        ParamsAuditDataCollection auditParams,
        CancellationToken cToken = default)
    {
        if (!_supportedResourceTypes.Contains(auditParams.ResourceType))
        {
            throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", auditParams.ResourceType.ToString()]);
        }

        // Only User and UserGroup subjects get past this check, which is what lets the uncached
        // dispatcher treat any non-User value as a group.
        if (auditParams.SubjectType is not AuditSubjectType.User and not AuditSubjectType.UserGroup)
        {
            throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditSubjectType", auditParams.SubjectType.ToString()]);
        }

        var cacheKey = CreateRulesAuditCacheKey(auditParams);

        // GetOrSetAsync runs the factory only on a cache miss, and passes the factory its own
        // cancellation token.
        return await _rulesAuditCache.GetOrSetAsync<IOperationResult<RulesAuditDto>>(
            cacheKey,
            async (_, ct) => await CollectAccessAuditDataUncachedAsync(auditParams, ct),
            token: cToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validation upstream leaves only two subject types, so anything that is not User is routed to
    /// the user-group audit.
    /// </summary>
    private Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataUncachedAsync(
        ParamsAuditDataCollection auditParams,
        CancellationToken cToken = default)
    {
        if (auditParams.SubjectType == AuditSubjectType.User)
        {
            return CollectAccessAuditDataForUserAsync(auditParams, cToken);
        }

        return CollectAccessAuditDataForUserGroupAsync(auditParams, cToken);
    }

    /// <summary>
    /// Serializes an anonymous object to JSON, hashes it with SHA-256 and prefixes it with
    /// "rules-audit:". Property order is fixed by declaration, so equal parameters always produce
    /// the same key. Missing subject paging serializes as nulls, and only the Contains part of each
    /// name filter enters the key.
    /// </summary>
    private static string CreateRulesAuditCacheKey(ParamsAuditDataCollection auditParams)
    {
        var keyObject = new
        {
            auditParams.ResourceType,
            auditParams.SubjectType,
            SubjectsPageNumber = auditParams.SubjectsPaging?.PageNumber,
            SubjectsPageSize = auditParams.SubjectsPaging?.PageSize,
            auditParams.HorizonalPageNumber,
            auditParams.HorizonalPageSize,
            ResourcesName = GetContainsFilterValue(auditParams.ResourcesNameFilter),
            SubjectsName = GetContainsFilterValue(auditParams.SubjectsNameFilter)
        };

        return "rules-audit:" + CryptographyHelper.GetSHA256StringHash(System.Text.Json.JsonSerializer.Serialize(keyObject));
    }

    /// <summary>
    /// Returns null when there is no filter or when its Contains value is not set, so both cases
    /// hash identically.
    /// </summary>
    private static string? GetContainsFilterValue(StringFilter? filter)
    {
        if (filter is null || !filter.Contains.TryGetValue(out var value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Resolves which users and resources are in scope, and counts and pages the users. Each paged
    /// user's rules are evaluated for View on the resource type. The current horizontal page of
    /// resources is then loaded with their allow checks, and both halves are combined into one
    /// RulesAuditDto.
    /// </summary>
    public async Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataForUserAsync(
        ParamsAuditDataCollection auditParams,
        CancellationToken cToken = default)
    {
        // These includes bring in groups, the groups' direct rules and the user's direct rules,
        // which the per-user rule union below reads.
        var users = _dbContext.Users
            .Include(u => u.UserUserGroups)
            .ThenInclude(u => u.UserGroup).ThenInclude(ug => ug.DirectRulesUserGroups)
            .Include(l => l.DirectRulesUsers);

        var resources = GetResources(auditParams.ResourceType);

        // Without a name filter, every user id is collected. The set is later used in Contains,
        // which EF Core translates into an IN list.
        HashSet<int> auditUserIds = auditParams.SubjectsNameFilter is null ?
            (await users.Select(u => u.Id).ToHashSetAsync(cToken).ConfigureAwait(false)) :
            (await _resourceQueryFilterFactory.Filter(users, auditParams.SubjectsNameFilter).Select(l => l.Id).ToHashSetAsync(cToken).ConfigureAwait(false));

        // Resource ids are collected the same way, so ResourcesTotalCount and the horizontal
        // paging both reflect the name filter.
        HashSet<int> auditResourceIds = auditParams.ResourcesNameFilter is null ?
            (await resources.Select(x => x.Id).ToHashSetAsync(cToken).ConfigureAwait(false)) :
            (await _resourceQueryFilterFactory.Filter(resources, auditParams.ResourcesNameFilter).Select(x => x.Id).ToHashSetAsync(cToken));

        // The ":0" format applies to the nullable page numbers, so missing subject paging prints
        // an empty segment rather than failing.
        _traceLogger.LogTrace($"Rules audit: users={auditUserIds.Count}, resources={auditResourceIds.Count}, " +
            $"horizontal page {auditParams.HorizonalPageNumber}/{auditParams.HorizonalPageSize}, " +
            $"subjects page {auditParams.SubjectsPaging?.PageNumber:0}/{auditParams.SubjectsPaging?.PageSize:0}");

        // Ordering by Name and then Id gives a stable order, so users with equal names do not
        // shift between pages.
        var auditSubjects = users
            .Where(u => auditUserIds.Contains(u.Id))
            .OrderBy(u => u.Name)
            .ThenBy(u => u.Id).AsQueryable();

        // The total is counted before Skip/Take, so it reports all matching subjects and not just
        // the page size.
        int totalAuditSubjectsCount = await auditSubjects.CountAsync();

        // Pages are 1-based: PageNumber 3 with PageSize 20 skips 40 rows and takes the next 20.
        // Without paging, every matching subject is audited.
        if (auditParams.SubjectsPaging is null == false)
        {
            auditSubjects = auditSubjects
                .Skip((auditParams.SubjectsPaging.PageNumber - 1) * auditParams.SubjectsPaging.PageSize)
                .Take(auditParams.SubjectsPaging.PageSize);
        }

        // Each subject's rules are its direct rules plus every rule of every group it belongs to,
        // deduplicated by Id and ordered by Priority. Example: direct rule r1 (priority 5) and a
        // group holding r1 and r2 (priority 1) give r2 then r1.
        var chunk = auditSubjects.Select(l => new
        {
            Id = l.Id,
            Name = l.Name,
            AllRules = new HashSet<SecurityRule>(l.DirectRulesUsers)
                .Concat(l.UserUserGroups.SelectMany(ug => ug.UserGroup.DirectRulesUserGroups))
                .DistinctBy(l => l.Id)
                .OrderBy(l => l.Priority)
                .ToHashSet()
        });

        var result = new List<RulesAuditSubjectDto>();
        // Enumerating the projection executes the subject query here; each element is a user,
        // despite the loop variable's name.
        foreach (var resource in chunk)
        {
            // Resource is null, so access is evaluated for the resource type as a whole. The user
            // is rebuilt from id and name only, with an empty Guid and the flag set to false.
            var attemptParams = new AccessAttemptParamsForRore
            {
                Resource = null,
                User = new UserInfo(resource.Id, Guid.Empty, resource.Name, false),
                SecurityRules = resource.AllRules.ToHashSet()
            };
            var required = _accessCheckerFactory.CreateChecker(auditParams.ResourceType);
            // Only the View right is checked, so MatchedRules lists rules that took part in
            // deciding View access.
            var accessAttemptvalue = await required.CheckForAccessRightsAsync(attemptParams, AccessRights.View);
            result.Add(new RulesAuditSubjectDto
            {
                SubjectId = resource.Id,
                Name = resource.Name,
                MatchedRules = accessAttemptvalue.FilterNodes.Where(l => l.SecurityRule != null)
                .Select(l => l.SecurityRule)
                .OfType<SecurityRule>()
                .Distinct()
                .Select(l => new RuleAssociatedDto(
                     l.Id,
                     l.Name,
                     l.Description,
                     l.Enable,
                     l.SecurityRuleType == SecurityRuleType.Allow,
                     l.AllowOperations
                     )).ToHashSet()
            });
        }

        // Pages are counted from the filtered resource total: 45 resources at page size 20 give
        // Ceiling(2.25) = 3 pages.
        var horizontalTotalPages = (int)Math.Ceiling(auditResourceIds.Count / (double)auditParams.HorizonalPageSize);

        // The same Name-then-Id ordering as the subject list keeps horizontal pages stable across
        // requests.
        var horizontallyFiltered = resources.Where(l => auditResourceIds.Contains(l.Id))
            .OrderBy(l => l.Name)
                .ThenBy(l => l.Id).AsQueryable();

        // Only the ids of the current horizontal page are loaded, again using 1-based page
        // numbers.
        var ids = await horizontallyFiltered
        .Skip((auditParams.HorizonalPageNumber - 1) * auditParams.HorizonalPageSize)
        .Take(auditParams.HorizonalPageSize)
        .Select(x => x.Id)
        .ToListAsync(cToken);

        // Joining the page's ids back to the resources loses their order, so Name and Id ordering
        // is applied again. AllowOps keeps only checks whose rule belongs to an audited user.
        // Access receives the runtime type name of the entity.
        var resourcesAccessEnabled = await resources
            .AsNoTracking()
            .Join(
                ids,
                r => r.Id,
                id => id,
                (r, id) => r)
            .OrderBy(r => r.Name).ThenBy(r => r.Id)
            .Select(x => new ResourceForAuditDto
            {
                Id = x.Id,
                Name = x.Name,
                AllowOps = x.AllowChecks
                    .Where(l => l.SecurityRule != null && auditUserIds.Contains(l.SecurityRule!.User.Id))
                    .ToList(),
                Access = ((object)x).GetType().Name
            })
            .ToListAsync(cToken);

        // AuditPageNumber falls back to 0 when no subject paging was requested, while PageNumber
        // echoes the horizontal page.
        var resultDto = new RulesAuditDto
        {
            SubjectAccesses = result.ToHashSet(),
            ResourcesAccessEnabled = resourcesAccessEnabled,
            AuditSubjectsTotalCount = totalAuditSubjectsCount,
            ResourcesTotalCount = auditResourceIds.Count,
            PageNumber = auditParams.HorizonalPageNumber,
            AuditPageNumber = auditParams.SubjectsPaging?.PageNumber ?? 0,
            HorizotalTotalPages = horizontalTotalPages
        };

        return OperationResult<RulesAuditDto>.CreateResult(resultDto);
    }

    /// <summary>
    /// Builds the base audit query for a resource type, with includes applied. Directories and
    /// applications are limited to System directories. Dashboards must be public and belong to an
    /// application in a System directory, and data sets exclude the Procedure type. The Creator
    /// types reuse their base type's query, and any other type throws NotImplementedException.
    /// </summary>
    private IQueryable<IResource<int>> GetResources(ResourceType resourceType)
    {
        IQueryable<IResource<int>> res = resourceType switch
        {
            ResourceType.Directory => _includeService.AddNecessaryIncludes(_dbContext.Directories)
                .Where(d => d.DirectoryType == DirectoryType.System),
            ResourceType.DirectoryCreator => _includeService.AddNecessaryIncludes(_dbContext.Directories)
                .Where(d => d.DirectoryType == DirectoryType.System),
            ResourceType.ModelApplication => _includeService.AddNecessaryIncludes(_dbContext.Applications)
                .Where(a => a.Directory.DirectoryType == DirectoryType.System),
            ResourceType.Application => _includeService.AddNecessaryIncludes(_dbContext.Applications)
                .Where(a => a.Directory.DirectoryType == DirectoryType.System),
            ResourceType.ApplicationCreator => _includeService.AddNecessaryIncludes(_dbContext.Applications)
                .Where(a => a.Directory.DirectoryType == DirectoryType.System),
            ResourceType.DataSet => _includeService.AddNecessaryIncludes(_dbContext.DataSets)
                .Where(ds => ds.Type != DataSetType.Procedure),
            // Procedure data sets are filtered out of the audit.
            ResourceType.DataSource => _includeService.AddNecessaryIncludes(_dbContext.DataSources),
            ResourceType.Visualization => _includeService.AddNecessaryIncludes(_dbContext.Visualizations),
            ResourceType.Theme => _includeService.AddNecessaryIncludes(_dbContext.Themes),
            ResourceType.Dashboard => _includeService.AddNecessaryIncludes(_dbContext.Dashboards).Where(d => d.IsPublic && d.Application.Directory.DirectoryType == DirectoryType.System),
            _ => throw new NotImplementedException($"Access audit not implemented for resourceType: {resourceType}")
        };
        // The Name-then-Id ordering set here is what the audit pages rely on when they apply Skip
        // and Take.
        return res.OrderBy(e => e.Name).ThenBy(e => e.Id);
    }
}

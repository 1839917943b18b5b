using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

using AutoMapper;

using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Access.Checkers;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Services.Interfaces;

using ZiggyCreatures.Caching.Fusion;

using static ZaldeTec.DTOs.RulesDTOs.RulesAuditDto;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Services;

// The current members of AccessAuditor that AccessAuditor.cs and AccessAuditor.2.cs hold among
// methods of another code line (ResourceType.ModelApplication, SecurityRuleType.Allow, users'
// direct rules, rule trees from a checker factory, default-rule navigations; a group audit over a
// UserInfo with group ids and a facade built from a checker list): those two files stay out of the
// build, and their constructor, fields and current helpers stand here as they are (with the enum
// names mended to the current ones). The entry points of IAccessAuditor that no piece holds for the
// current access checkers are written here: the audit dispatch to the user audit of .4 and the
// group audit of .auditor, and the two rule searches.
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
        // The named cache is resolved once per instance, and all audit results are stored in it.
        _rulesAuditCache = cacheProvider.GetCache("RulesAudit");
        _traceLogger = traceLogger;
    }

    /// <summary>
    /// Lists the eight types that the switches in this class handle.
    /// </summary>
    static private readonly HashSet<ResourceType> _supportedResourceTypes =
    [
        ResourceType.Model,
        ResourceType.Application,
        ResourceType.Directory,
        ResourceType.DataSet,
        ResourceType.Visualization,
        ResourceType.Theme,
        ResourceType.Dashboard,
        ResourceType.DataSource,
    ];

    public async Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataAsync(
        ParamsAuditDataCollection auditParams,
        CancellationToken cToken = default)
    {
        // Validation runs before the cache lookup, so unsupported resource or subject types throw
        // every time and never create a cache entry.
        if (!_supportedResourceTypes.Contains(auditParams.ResourceType))
        {
            throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", auditParams.ResourceType.ToString()]);
        }

        if (auditParams.SubjectType is not AuditSubjectType.User and not AuditSubjectType.UserGroup)
        {
            throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditSubjectType", auditParams.SubjectType.ToString()]);
        }

        var cacheKey = CreateRulesAuditCacheKey(auditParams);

        // The factory runs only on a cache miss. The whole operation result is cached, so repeated
        // calls with the same key skip the database and the access checkers.
        return await _rulesAuditCache.GetOrSetAsync<IOperationResult<RulesAuditDto>>(
            cacheKey,
            async (_, ct) => await CollectAccessAuditDataUncachedAsync(auditParams, ct),
            token: cToken).ConfigureAwait(false);
    }

    /// <summary>
    /// SubjectType was already limited to User or UserGroup, so any value that is not User is
    /// handled as a user group.
    /// </summary>
    private Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataUncachedAsync(
        ParamsAuditDataCollection auditParams,
        CancellationToken cToken = default)
    {
        if (auditParams.SubjectType == AuditSubjectType.User)
        {
            return GetAccessesPagedAsync(auditParams, cToken);
        }

        return QueryRulesInfoAsync(auditParams, cToken);
    }

    private static string CreateRulesAuditCacheKey(ParamsAuditDataCollection auditParams)
    {
        // Property order here sets the JSON order and so the hash. Reordering or renaming
        // properties changes every key, and older entries are no longer found until they expire.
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

        // The key is a SHA-256 hash of the JSON form of keyObject. Any parameter that changes the
        // audit result must be added to keyObject, or two different requests will share one cached
        // result.
        return "rules-audit:" + CryptographyHelper.GetSHA256StringHash(System.Text.Json.JsonSerializer.Serialize(keyObject));
    }

    /// <summary>
    /// Returns null both when no filter is given and when the filter has no Contains value, so
    /// those two requests hash to the same key part.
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
    /// Builds the resource set to audit, ordered by Name then Id for stable paging. Directories and
    /// applications must be shared (not personal) ones, dashboards must be public and inside an
    /// application of a shared directory. Model rows are Application entities; GetModifiersAsync
    /// projects them to models.
    /// </summary>
    private IQueryable<IResource<int>> GetResources(ResourceType resourceType)
    {
        IQueryable<IResource<int>> res = resourceType switch
        {
            ResourceType.Directory => _includeService.AddNecessaryIncludes(_dbContext.Directories)
                .Where(d => d.DirectoryType == DirectoryType.Shared),
            ResourceType.Model => _includeService.AddNecessaryIncludes(_dbContext.Applications)
                .Where(a => a.Directory.DirectoryType == DirectoryType.Shared),
            ResourceType.Application => _includeService.AddNecessaryIncludes(_dbContext.Applications)
                .Where(a => a.Directory.DirectoryType == DirectoryType.Shared),
            ResourceType.DataSet => _includeService.AddNecessaryIncludes(_dbContext.DataSets),
            ResourceType.DataSource => _includeService.AddNecessaryIncludes(_dbContext.DataSources),
            ResourceType.Visualization => _includeService.AddNecessaryIncludes(_dbContext.Visualizations),
            ResourceType.Theme => _includeService.AddNecessaryIncludes(_dbContext.Themes),
            ResourceType.Dashboard => _includeService.AddNecessaryIncludes(_dbContext.Dashboards)
                .Where(d => d.IsPublic && d.Application.Directory.DirectoryType == DirectoryType.Shared),
            _ => throw new NotImplementedException($"Access audit not implemented for resourceType: {resourceType}")
        };
        return res.OrderBy(e => e.Name).ThenBy(e => e.Id);
    }

    /// <summary>
    /// resources must contain only the entity type named by resourceType, or Cast throws when the
    /// query is enumerated. Model rows are Application entities and are projected to models.
    /// </summary>
    private Task<IEnumerable<Modifiers<ResourceValue>>> GetModifiersAsync(
        ResourceType resourceType,
        IAccessCheckerFacade localChecker,
        List<IResource<int>> resources,
        CancellationToken cToken)
    {
        return resourceType switch
        {
            ResourceType.Directory => GetValues(resources.Cast<Directory>().AsQueryable(), localChecker, cToken),
            ResourceType.Application => GetValues(resources.Cast<Application>().AsQueryable(), localChecker, cToken),
            ResourceType.Model => GetApplicationWithGroupValues(resources.Cast<Application>().AsQueryable(), localChecker, cToken),
            ResourceType.DataSet => GetValues(resources.Cast<DataSet>().AsQueryable(), localChecker, cToken),
            ResourceType.DataSource => GetValues(resources.Cast<DataSource>().AsQueryable(), localChecker, cToken),
            ResourceType.Visualization => GetValues(resources.Cast<Visualization>().AsQueryable(), localChecker, cToken),
            ResourceType.Theme => GetValues(resources.Cast<Theme>().AsQueryable(), localChecker, cToken),
            ResourceType.Dashboard => GetValues(resources.Cast<Dashboard>().AsQueryable(), localChecker, cToken),
            _ => throw new NotImplementedException($"Access audit not implemented for resourceType: {resourceType}")
        };
    }

    /// <summary>
    /// Keeps only the nodes for the requested operation that evaluated to true. OfType drops nodes
    /// without a rule, and DistinctBy keeps one entry per rule Id when several nodes share a rule.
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
                x.SecurityRuleType == SecurityRuleType.Default,
                x.AllowOperations))
            .ToList();

    /// <summary>
    /// Lists the rules through which the subject (a user, or a user group judged by the group
    /// conditions of the rules alone) holds the requested operations on one resource: the rule
    /// leaves that evaluate true in the subject's access filter of each operation. With no
    /// operations given, every operation is searched. NotFound when the resource does not exist or
    /// no rule grants the operations.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<RuleAssociatedDto>>> FindAssociatedRulesAsync(ParamsSearchingAssociatedRulesDto paramsSearching, CancellationToken cToken = default)
    {
        var (resourceType, resourceId, subjectType, subjectId, operations) = paramsSearching;

        ArgumentException.ThrowIfNullOrEmpty(resourceId);
        ArgumentException.ThrowIfNullOrEmpty(subjectId);

        if (!_supportedResourceTypes.Contains(resourceType))
        {
            throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()]);
        }

        if (subjectType is not AuditSubjectType.User and not AuditSubjectType.UserGroup)
        {
            throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditSubjectType", subjectType.ToString()]);
        }

        if (!int.TryParse(resourceId, out var id))
        {
            throw new FormatException(nameof(paramsSearching.ResourceId));
        }

        ICachedCurrentScopeUserInfo? userScope = null;
        UserInfo? groupUser = null;
        if (subjectType == AuditSubjectType.User)
        {
            userScope = new CachedCustomScopeUserInfo(_dbContext, _cacheProvider, _currentScopeUserInfoSettings, subjectId, _traceLogger);
        }
        else
        {
            if (!int.TryParse(subjectId, out var groupId))
            {
                throw new FormatException(nameof(paramsSearching.SubjectId));
            }

            var group = await _dbContext.Groups.FirstOrDefaultAsync(g => g.Id == groupId, cToken);
            if (group is null)
            {
                return OperationResult.NotFound<IEnumerable<RuleAssociatedDto>>();
            }

            groupUser = CreateGroupUserInfo(group);
        }

        // The checker of the subject for the resource's entity type.
        IAccessChecker<T, int> Checker<T>() where T : IEntity<int> =>
            userScope is not null
                ? _accessCheckerFactory.CreateForUser<T, int>(userScope)
                : CreateAccessCheckerForUserGroup<T, int>(groupUser!);

        var ops = operations is not null && operations.Any() ? operations.Distinct().ToList() : Enum.GetValues<AllowOperationType>().ToList();

        List<RuleAssociatedDto>? rules = resourceType switch
        {
            ResourceType.Model => await FindGrantingRulesAsync(ProjectToModels(_includeService.AddNecessaryIncludes(_dbContext.Applications)), id, Checker<ModelApplication>(), ops),
            ResourceType.Application => await FindGrantingRulesAsync(_includeService.AddNecessaryIncludes(_dbContext.Applications), id, Checker<Application>(), ops),
            ResourceType.Directory => await FindGrantingRulesAsync(_includeService.AddNecessaryIncludes(_dbContext.Directories), id, Checker<Directory>(), ops),
            ResourceType.DataSet => await FindGrantingRulesAsync(_includeService.AddNecessaryIncludes(_dbContext.DataSets), id, Checker<DataSet>(), ops),
            ResourceType.Visualization => await FindGrantingRulesAsync(_includeService.AddNecessaryIncludes(_dbContext.Visualizations), id, Checker<Visualization>(), ops),
            ResourceType.Theme => await FindGrantingRulesAsync(_includeService.AddNecessaryIncludes(_dbContext.Themes), id, Checker<Theme>(), ops),
            ResourceType.Dashboard => await FindGrantingRulesAsync(_includeService.AddNecessaryIncludes(_dbContext.Dashboards), id, Checker<Dashboard>(), ops),
            ResourceType.DataSource => await FindGrantingRulesAsync(_includeService.AddNecessaryIncludes(_dbContext.DataSources), id, Checker<DataSource>(), ops),
            _ => throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()])
        };

        return rules is null || rules.Count == 0
            ? OperationResult.NotFound<IEnumerable<RuleAssociatedDto>>()
            : OperationResult.Success<IEnumerable<RuleAssociatedDto>>(rules);
    }

    /// <summary>
    /// Null when the resource does not exist; else the rules granting any of the operations, one
    /// entry per rule.
    /// </summary>
    private static async Task<List<RuleAssociatedDto>?> FindGrantingRulesAsync<T>(
        IQueryable<T> resources,
        int resourceId,
        IAccessChecker<T, int> checker,
        IEnumerable<AllowOperationType> operations)
        where T : class, IEntity<int>
    {
        var resource = await resources.FirstOrDefaultAsync(r => r.Id == resourceId);
        if (resource is null)
        {
            return null;
        }

        var result = new List<RuleAssociatedDto>();
        foreach (var operation in operations)
        {
            var filterNode = await checker.GetFilterAsync(operation);
            result.AddRange(ExtractGrantedRules(filterNode.GetTree(resource), operation));
        }

        return result.DistinctBy(r => r.Id).ToList();
    }

    /// <summary>
    /// Lists the enabled rules of the resource's type whose resource conditions take in the
    /// resource (evaluated for the calling user), whoever they are given to. A default rule carries
    /// its operations as the resource's default operations. NotFound when the resource does not
    /// exist or no rule takes it in.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<RuleAssociatedShortDto>>> FindAssociatedRulesForResourceAsync(ParamsSearchingAssociatedRulesForResourceDto paramsSearching, CancellationToken cToken = default)
    {
        var (resourceType, resourceId) = paramsSearching;

        ArgumentException.ThrowIfNullOrEmpty(resourceId);

        if (!_supportedResourceTypes.Contains(resourceType))
        {
            throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()]);
        }

        if (!int.TryParse(resourceId, out var id))
        {
            throw new FormatException(nameof(paramsSearching.ResourceId));
        }

        var rules = await _dbContext.SecurityRules.AsNoTracking()
            .Where(r => r.Enable && !r.IsDeleted && r.ResourceType == resourceType)
            .OrderBy(r => r.Id)
            .ToListAsync(cToken);

        List<SecurityRule>? matched = resourceType switch
        {
            ResourceType.Model => await MatchRulesWithResourceAsync(ProjectToModels(_includeService.AddNecessaryIncludes(_dbContext.Applications)), id, rules, cToken),
            ResourceType.Application => await MatchRulesWithResourceAsync(_includeService.AddNecessaryIncludes(_dbContext.Applications), id, rules, cToken),
            ResourceType.Directory => await MatchRulesWithResourceAsync(_includeService.AddNecessaryIncludes(_dbContext.Directories), id, rules, cToken),
            ResourceType.DataSet => await MatchRulesWithResourceAsync(_includeService.AddNecessaryIncludes(_dbContext.DataSets), id, rules, cToken),
            ResourceType.Visualization => await MatchRulesWithResourceAsync(_includeService.AddNecessaryIncludes(_dbContext.Visualizations), id, rules, cToken),
            ResourceType.Theme => await MatchRulesWithResourceAsync(_includeService.AddNecessaryIncludes(_dbContext.Themes), id, rules, cToken),
            ResourceType.Dashboard => await MatchRulesWithResourceAsync(_includeService.AddNecessaryIncludes(_dbContext.Dashboards), id, rules, cToken),
            ResourceType.DataSource => await MatchRulesWithResourceAsync(_includeService.AddNecessaryIncludes(_dbContext.DataSources), id, rules, cToken),
            _ => throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()])
        };

        if (matched is null || matched.Count == 0)
        {
            return OperationResult.NotFound<IEnumerable<RuleAssociatedShortDto>>();
        }

        // Rules only grant operations, so every rule is an allowing one.
        var result = matched.Select(x =>
            {
                var isDefault = x.SecurityRuleType == SecurityRuleType.Default;
                return new RuleAssociatedShortDto(
                    x.Id,
                    x.Name,
                    true,
                    x.AllowOperations.OrderBy(o => o).ToHashSet(),
                    isDefault,
                    isDefault ? x.AllowOperations.OrderBy(o => o).ToHashSet() : null);
            })
            .ToList();

        return OperationResult.Success<IEnumerable<RuleAssociatedShortDto>>(result);
    }

    /// <summary>
    /// Null when the resource does not exist; else the rules whose resource conditions take it in.
    /// A rule with no resource conditions takes in every resource of its type.
    /// </summary>
    private async Task<List<SecurityRule>?> MatchRulesWithResourceAsync<T>(
        IQueryable<T> resources,
        int resourceId,
        IEnumerable<SecurityRule> rules,
        CancellationToken cToken)
        where T : class, IEntity<int>
    {
        var resource = await resources.FirstOrDefaultAsync(r => r.Id == resourceId, cToken);
        if (resource is null)
        {
            return null;
        }

        var filterContext = new FilterContext(_currentScopeUserInfo.UserIdOrNull);
        var matched = new List<SecurityRule>();
        foreach (var rule in rules)
        {
            var filter = _resourceQueryFilterFactory.CreateFilter<T>(rule.ResourceFilter ?? [], filterContext);
            if (new[] { resource }.AsQueryable().ApplyFilter(filter).Any())
            {
                matched.Add(rule);
            }
        }

        return matched;
    }

    /// <summary>
    /// Application rows seen as models, with the fields the model checker and the labels read (the
    /// projection of GetApplicationWithGroupValues).
    /// </summary>
    private static IQueryable<ModelApplication> ProjectToModels(IQueryable<Application> applications) =>
        applications.Select(app => new ModelApplication
        {
            Id = app.Id,
            ExternalId = app.ExternalId,
            Name = app.Name,
            Description = app.Description,
            DirectoryId = app.DirectoryId,
            Directory = app.Directory,
            OwnerId = app.OwnerId,
            Owner = app.Owner,
            DatasourceId = app.DatasourceId,
            DateCreated = app.DateCreated,
            DateModified = app.DateModified,
            DatePublished = app.DatePublished,
            CreatedBy = app.CreatedBy,
            ModifiedBy = app.ModifiedBy
        });

    /// <summary>
    /// A stand-in user that belongs to the group alone, as the group audit (QueryRulesInfoAsync)
    /// builds it: no admin bypass and a base licence, so only the group's rules decide.
    /// </summary>
    private static UserInfo CreateGroupUserInfo(Group group)
    {
        var userEmulated = new ZaldeTec.Database.Entities.Identity.ZaldeTecUser
        {
            Id = Guid.NewGuid().ToString(),
            UserName = "GroupName: " + group.Name,
            UserGroups = new List<Group> { group }
        };

        return new UserInfo
        {
            UserId = userEmulated.Id,
            IsAdmin = false,
            HasActiveBaseLicense = true,
            LicenseType = QLicenseCore.BILicenseTypes.Base,
            User = userEmulated
        };
    }

    /// <summary>
    /// Scope user info over a fixed UserInfo (the stand-in user of a group audit); nothing is read
    /// from the database or cached.
    /// </summary>
    private sealed class CurrentScopeUserInfoMock : ICachedCurrentScopeUserInfo
    {
        private readonly UserInfo _userInfo;

        public CurrentScopeUserInfoMock(UserInfo userInfo) => _userInfo = userInfo;

        public string? UserIdOrNull => _userInfo.UserId;

        public bool IsSharedLinkUser => false;

        public Task<UserInfo> GetInfoAsync() => Task.FromResult(_userInfo);

        public Task WarmUpUserInfosAsync(IEnumerable<string> userIds) => Task.CompletedTask;

        public Task InvalidateUserInfoByUserIdAsync(string userId) => Task.CompletedTask;

        public Task InvalidateUserInfoByTicketAsync(string ticket) => Task.CompletedTask;
    }

    /// <summary>
    /// The switch matches on the simple type name, so a same-named type from another namespace
    /// would match too. A type with no case, or a built checker that does not implement
    /// IAccessChecker&lt;T, TId&gt;, leaves localChecker null and ends in the ArgumentException.
    /// </summary>
    private IAccessChecker<T, TId> CreateAccessCheckerForUserGroup<T, TId>(UserInfo userInfoMock) where T : IEntity<TId>
    {
        IAccessChecker<T, TId>? localChecker = null;

        var scopeUserInfo    = new CurrentScopeUserInfoMock(userInfoMock);
        var ruleGetter       = new AccessCheckerRuleGetterWithUserGroupsFilter(_dbContext, scopeUserInfo, _resourceQueryFilterFactory);
        switch (typeof(T).Name)
        {
            case nameof(Theme):
                localChecker = new ThemeAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>;
                break;

            case nameof(Directory):
                localChecker = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>;
                break;

            // Dashboard, DataSet, Application and Model checkers get their own nested directory
            // and application checkers. All of these share this call's scopeUserInfo and
            // ruleGetter.
            case nameof(Dashboard):
                {
                    var directoryChecker    = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger);
                    var appChecker          = new ApplicationAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, directoryChecker, _traceLogger);
                    localChecker            = new DashboardAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, appChecker, directoryChecker, _traceLogger) as IAccessChecker<T, TId>;
                }
                break;

            case nameof(Visualization):
                localChecker = new VizualizationAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>;
                break;

            case nameof(DataSource):
                localChecker = new DataSourceAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger) as IAccessChecker<T, TId>;
                break;

            case nameof(DataSet):
                {
                    var directoryChecker    = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger);
                    var appChecker          = new ApplicationAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, directoryChecker, _traceLogger);
                    localChecker            = new DataSetAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, appChecker, _traceLogger) as IAccessChecker<T, TId>;
                }
                break;

            case nameof(Application):
                {
                    var directoryChecker    = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger);
                    localChecker            = new ApplicationAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, directoryChecker, _traceLogger) as IAccessChecker<T, TId>;
                }
                break;

            case nameof(ModelApplication):
                {
                    var directoryChecker = new DirectoryAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, _traceLogger);
                    localChecker = new ModelAccessChecker(scopeUserInfo, ruleGetter, _resourceQueryFilterFactory, directoryChecker, _traceLogger) as IAccessChecker<T, TId>;
                }
                break;
        }

        return localChecker ?? throw new ArgumentException($"Не удалось создать реализацию {typeof(IAccessChecker<T, TId>).Name} for {typeof(T).Name}");
    }

    /// <summary>
    /// The checker must be built for the entity type that matches resourceType. The "as" casts
    /// below give null on a mismatch, and the call on that null checker then fails. Every query is
    /// ordered by Name and then Id, so rows with equal names still come out in a fixed order.
    /// </summary>
    private Task<Modifiers<ResourceValue>[]> ResourceModifiersForUserGroupsAsync<T, TId>(
        ResourceType resourceType,
        StringFilter? nameFilter,
        IAccessChecker<T, TId> checker)
        where T : class, IEntity<TId>
    {
        return resourceType switch
        {
            ResourceType.Application => GetValuesForResource((_dbContext.Applications
                .Include(a => a.Directory)
                .OrderBy(d => d.Name)
                .ThenBy(d => d.Id)
                .Where(a => a.Directory.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Shared)
                ), nameFilter, checker as IAccessChecker<Application, int>),
            ResourceType.Model => GetModelsModifiersForUserGroupAsync((_dbContext.Applications
                .Include(a => a.Directory)
                .OrderBy(m => m.Name)
                .ThenBy(d => d.Id)
                .Where(a => a.Directory.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Shared)
                ), nameFilter, checker as IAccessChecker<ModelApplication, int>),
            ResourceType.Directory =>  GetValuesForResource((_dbContext.Directories
                .OrderBy(d => d.Name)
                .ThenBy(d => d.Id)
                .Where(a => a.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Shared)
                ), nameFilter, checker as IAccessChecker<Directory, int>),
            ResourceType.DataSet => GetValuesForResource((_dbContext.DataSets
                .OrderBy(ds => ds.Name)
                .ThenBy(d => d.Id)
                ), nameFilter, checker as IAccessChecker<DataSet, int>),
            ResourceType.Visualization => GetValuesForResource((_dbContext.Visualizations
                .OrderBy(v => v.Name)
                .ThenBy(d => d.Id)
                ), nameFilter, checker as IAccessChecker<Visualization, int>),
            ResourceType.Theme => GetValuesForResource((_dbContext.Themes
                .OrderBy(t => t.Name)
                .ThenBy(d => d.Id)
                ), nameFilter, checker as IAccessChecker<Theme, int>),
            ResourceType.Dashboard => GetValuesForResource((_dbContext.Dashboards
                .OrderBy(d => d.Name)
                .ThenBy(d => d.Id)
                .Where(d => d.IsPublic)
                ), nameFilter, checker as IAccessChecker<Dashboard, int>),
            ResourceType.DataSource => GetValuesForResource((_dbContext.DataSources
                .OrderBy(ds => ds.Name)
                .ThenBy(d => d.Id)
                ), nameFilter, checker as IAccessChecker<DataSource, int>),
            _ => throw new NotImplementedException($"ResourceModifiersForUserGroupAsync not implemented for resourceType: {resourceType}")
        };
    }

    private async Task<Modifiers<ResourceValue>[]> GetModelsModifiersForUserGroupAsync(
        IQueryable<Application> query,
        StringFilter? nameFilter,
        IAccessChecker<ModelApplication, int> checker)
    {
        IQueryable<IResource<int>> filteredQuery = query;
        filteredQuery = filteredQuery.ApplyFilter(new IdNameFilter() { Name = nameFilter });
        query = filteredQuery.Cast<Application>();

        // Includes are added while the query is still typed as Application, because the Select
        // below changes the element type.
        query = _includeService.AddNecessaryIncludes(query);

        // The same Applications rows are audited a second time as models. This projection decides
        // which fields and navigations reach the checker and the label builder.
        var models = query.Select(app => new ModelApplication
        {
            Id = app.Id,
            ExternalId = app.ExternalId,
            Name = app.Name,
            Description = app.Description,
            DirectoryId = app.DirectoryId,
            Directory = app.Directory,
            OwnerId = app.OwnerId,
            Owner = app.Owner,
            DatasourceId = app.DatasourceId,
            DateCreated = app.DateCreated,
            DateModified = app.DateModified,
            DatePublished = app.DatePublished,
            CreatedBy = app.CreatedBy,
            ModifiedBy = app.ModifiedBy
        });

        return (await checker.WithModifiersAsync(models))
            .ToArray()
            .Select(m => m.Map(entity => CreateResourceValue(entity)))
            .ToArray();
    }

    /// <summary>
    /// The third ResourceValue argument is the parent-location label. It is empty for directories,
    /// data sources, themes and visualizations. Cases are tested in order, so an object matching
    /// several types takes the first one. Anything unmatched throws NotSupportedException with a
    /// localized message.
    /// </summary>
    private ResourceValue CreateResourceValue<T>(T resource)
    {
        switch (resource)
        {
            case Directory directory:
                {
                    return new ResourceValue(directory.Id.ToString(), DirectoryDisplayName(directory), string.Empty);
                }

            case Application app:
                {
                    return new ResourceValue(app.Id.ToString(), app.Name, DirectoryDisplayName(app.Directory));
                }

            case Dashboard dashboard:
                {
                    // The dashboard's Application and its Directory must be loaded, or this line
                    // throws on null.
                    return new ResourceValue(dashboard.Id.ToString(), dashboard.Name, _resourceServiceLocalizer["ParentDirectoryApplication", DirectoryDisplayName(dashboard.Application.Directory), dashboard.Application.Name].ToString());
                }

            case DataSet dataSet:
                {
                    // The Id and DataSource are read through EtlTable. DataSource must be loaded
                    // for the label.
                    return new ResourceValue(((EtlTable)dataSet).Id.ToString(), dataSet.Name, _resourceServiceLocalizer["ParentDataSource", ((EtlTable)dataSet).DataSource.Name].ToString());
                }

            case DataSource dataSource:
                {
                    return new ResourceValue(dataSource.Id.ToString(), dataSource.Name, string.Empty);
                }

            case Theme theme:
                {
                    return new ResourceValue(theme.Id.ToString(), theme.Name, string.Empty);
                }

            case Visualization viz:
                {
                    return new ResourceValue(viz.Id.ToString(), viz.Name, string.Empty);
                }

            default:
                throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", typeof(T).Name]);
        }
    }

    /// <summary>
    /// Non-personal directories show their own Name. Personal ones show the owner, with DisplayName
    /// falling back to UserName, plus the localized "Personal" tag. For example, an owner with no
    /// DisplayName and UserName "u1" gives "u1 (Personal)" in an English locale. A personal
    /// directory with no owner gets a fixed English placeholder.
    /// </summary>
    private string DirectoryDisplayName(Directory dir) => dir.DirectoryType != ZaldeTec.Database.Models.Enums.DirectoryType.Personal ? dir.Name :
        dir.Owner is null ? "unidentified personal directory" : $"{dir.Owner.DisplayName ?? dir.Owner.UserName} ({_sharedLocalizer["Personal"]})";
}

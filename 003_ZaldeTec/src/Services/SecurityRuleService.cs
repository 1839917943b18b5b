/*
 * Manages security rules stored in the database. It seeds a fixed set of default rules, updates
 * existing rules while writing an audit trail of what changed, and turns rule resource filters
 * into readable names. UpdateAsync builds its change list through DetermineChangedParametersAsync
 * before it maps the new values onto the tracked entity. That comparison calls
 * GetNamesResourceAsync to count the resources a filter selects. GetNamesResourceAsync and
 * GetShortResourceFiltersNameAsync only work on filters that IsValidResourceFilterForQuery
 * accepts, and on any exception they return the input filters unchanged. Query building depends on
 * the current scope user, and after a successful update the rule cache for the edited rule's type
 * is cleared.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Services.Interfaces;
using AllowOperationType = ZaldeTec.Database.Models.Enums.AllowOperationType;
using ZaldeTec.Connectors.GeoServer.HTTP.ResponseModels.REST.Resources;

namespace ZaldeTec.Services;

public partial class SecurityRuleService : ISecurityRuleService
{
    /// <summary>
    /// Resource types accepted by GetNamesResourceAsync. A type missing here makes the lookup there
    /// throw, and the unresolved filters are returned. Keep this in step with CreateQueryBuilder.
    /// </summary>
    private static readonly Dictionary<ResourceType, Type> ResourceTypes = new()
    {
        { ResourceType.Directory, typeof(Database.Entities.Directory) },
        { ResourceType.Application, typeof(Application) },
        { ResourceType.Dashboard, typeof(Dashboard) },
        { ResourceType.DataSource, typeof(DataSource) },
        { ResourceType.DataSet, typeof(DataSet) },
        { ResourceType.User, typeof(Database.Entities.Identity.ZaldeTecUser) },
        { ResourceType.License, typeof(Database.Entities.Licenses.UserLicense) },
        { ResourceType.DataSetField, typeof(DataSetField) },
        { ResourceType.Theme, typeof(Theme) },
        { ResourceType.Visualization, typeof(Visualization) }
    };

    /// <summary>
    /// Shared by every method here. InitDefaultRules and UpdateAsync both stage changes on it and
    /// save through it.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly ILogger<SecurityRuleService> _logger;
    private readonly IMapper _mapper;
    private readonly IResourceService _resourceService;
    private readonly IUsersService _usersService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly Audit.Services.Interfaces.IAuditService _auditService;
    /// <summary>
    /// Supplies the current user whose id CreateQueryBuilder puts into the filter context of each
    /// query builder.
    /// </summary>
    private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;
    /// <summary>
    /// Handed to every query builder proxy that CreateQueryBuilder creates.
    /// </summary>
    private readonly ResourceQueryFilterFactory _resourceQueryFilterFactory;
    /// <summary>
    /// Its cache for a rule type is cleared at the end of a successful UpdateAsync.
    /// </summary>
    private readonly ISecurityRuleCacheService _securityRuleCacheService;

    /// <summary>
    /// Builds a query builder typed to the entity class that matches the resource type. It fetches
    /// the user info by waiting on the async call, which keeps this method synchronous. Any type
    /// outside the ten listed cases throws NotSupportedException. GetNamesResourceAsync catches
    /// that exception and returns the original filters instead.
    /// </summary>
    private ResourceQueryBuilder CreateQueryBuilder(ResourceType type)
    {
        var currentUser = _currentScopeUserInfo.GetInfoAsync().Result;
        // The filter context carries only the current user's id, so the queries built from it
        // depend on who is calling.
        var queryBuilderContext = new ZaldeTec.Infrastructure.Helpers.FilterHandlers.FilterContext(currentUser.UserId);
        // Each case here must line up with an entry in ResourceTypes. For example,
        // ResourceType.Theme yields a proxy over Theme entities, and its ResourceTypes entry is
        // typeof(Theme).
        return type switch
        {
            ResourceType.Directory => new ResourceQueryBuilderProxy<Database.Entities.Directory>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.Application => new ResourceQueryBuilderProxy<Application>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.Dashboard => new ResourceQueryBuilderProxy<Dashboard>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.DataSource => new ResourceQueryBuilderProxy<DataSource>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.DataSet => new ResourceQueryBuilderProxy<DataSet>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.User => new ResourceQueryBuilderProxy<Database.Entities.Identity.ZaldeTecUser>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.License => new ResourceQueryBuilderProxy<Database.Entities.Licenses.UserLicense>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.DataSetField => new ResourceQueryBuilderProxy<DataSetField>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.Theme => new ResourceQueryBuilderProxy<Theme>(queryBuilderContext, _resourceQueryFilterFactory),
            ResourceType.Visualization => new ResourceQueryBuilderProxy<Visualization>(queryBuilderContext, _resourceQueryFilterFactory),
            _ => throw new NotSupportedException("QueryBuilderProxy.CreateQueryBuilder: Unsupported ResourceType"),
        };
    }

    /// <summary>
    /// All collaborators come in through the constructor and are stored as given. Nothing is
    /// checked for null here.
    /// </summary>
    public SecurityRuleService(ZaldeTecDatabaseContext dbContext,
        IResourceService resourceService,
        IUsersService usersService,
        ILogger<SecurityRuleService> logger,
        IMapper mapper,
        IStringLocalizer<SharedResource> localizerShared,
        Audit.Services.Interfaces.IAuditService auditService,
        ICachedCurrentScopeUserInfo currentScopeUserInfo,
        ResourceQueryFilterFactory resourceQueryFilterFactory,
        ISecurityRuleCacheService securityRuleCacheService)
    {
        _dbContext = dbContext;
        _resourceService = resourceService;
        _usersService = usersService;
        _logger = logger;
        _mapper = mapper;
        _localizerShared = localizerShared;
        _auditService = auditService;
        _currentScopeUserInfo = currentScopeUserInfo;
        _resourceQueryFilterFactory = resourceQueryFilterFactory;
        _securityRuleCacheService = securityRuleCacheService;
    }

    /// <summary>
    /// Инициализация предустановленных правил
    /// </summary>
    public void InitDefaultRules()
    {
        // Ten default rules are built fresh on each call. Every one has SecurityRuleType.Default,
        // Enable set to true, no ModifiedBy and a creation time of now. Their names come from
        // DefaultRulesNamesValues and are the key that matches each rule to a row already in the
        // database.
        var defaultRules = new List<SecurityRule>
        {
            new SecurityRule
            {
                // The name is the match key for the upsert below. Renaming a constant here creates
                // a new row on the next run, and the row with the old name stays in place.
                Name = DefaultRulesNamesValues.CREATE_APP,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Create },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Все пользователи должны иметь возможность создавать приложение в персональной директории",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.Application,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // nameof(Directory.Id) yields the plain text "Id". Filter values are
                        // stored as strings, so numbers are written as text.
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.eq,
                        Join = null,
                        Values = new List<string>
                        {
                            "0"
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // On the user side, this rule pairs an in comparison with the single
                        // wildcard value.
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.@in,
                        Join = null,
                        Values = new List<string>
                        {
                            "*"
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
            new SecurityRule
            {
                Name = DefaultRulesNamesValues.CREATE_SET,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Create },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Все пользователи должны иметь возможность создавать наборы",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.DataSet,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // Same resource filter and user filter shape as the application creation
                        // rule above. Only the resource type and name differ.
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.eq,
                        Join = null,
                        Values = new List<string>
                        {
                            "0" //Personal
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.@in,
                        Join = null,
                        Values = new List<string>
                        {
                            "*" //All
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
            new SecurityRule
            {
                Name = DefaultRulesNamesValues.CREATE_DASHBOARDS_IN_PUBLISHED_APP,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Create },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Все, кто имеют права на чтение приложения, должны иметь возможность создавать персональные дашборды",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.Dashboard,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // This rule and the next combine two filters with And, and their
                        // attributes are literal strings rather than nameof. UpdateAsync clears
                        // the first filter's Join only for non-default rules, so on seeded rules
                        // the Join stays as written here.
                        Attribute = "Resource",
                        FilterType = FilterType.like,
                        Join = FilterJoinType.And,
                        Values = new List<string>
                        {
                            "Application"
                        }
                    },
                    new SecurityFilter
                    {
                        Attribute = "AllowOperation",
                        FilterType = FilterType.like,
                        Join = FilterJoinType.And,
                        Values = new List<string>
                        {
                            "Read"
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // nameof on the user Id also yields "Id", the same text that the
                        // Directory-based attributes produce.
                        Attribute = nameof(Database.Entities.Identity.ZaldeTecUser.Id),
                        FilterType = FilterType.@in,
                        Join = null,
                        Values = new List<string>
                        {
                            "*" //All
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },

            new SecurityRule
            {
                Name = DefaultRulesNamesValues.READ_ALL_DASHBOARDS_IN_PUBLISHED_APP,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Read },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Все, кто имеют права на чтение приложения, должны видеть все дашборды",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.Dashboard,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // Same two resource filters as the dashboard creation rule. The only
                        // difference is the allowed operation, Read instead of Create.
                        Attribute = "Resource",
                        FilterType = FilterType.like,
                        Join = FilterJoinType.And,
                        Values = new List<string>
                        {
                            "Application"
                        }
                    },
                    new SecurityFilter
                    {
                        Attribute = "AllowOperation",
                        FilterType = FilterType.like,
                        Join = FilterJoinType.And,
                        Values = new List<string>
                        {
                            "Read"
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // Unlike the dashboard creation rule, this user filter compares the
                        // wildcard with like instead of in.
                        Attribute = nameof(Database.Entities.Identity.ZaldeTecUser.Id),
                        FilterType = FilterType.like,
                        Join = null,
                        Values = new List<string>
                        {
                            "*" //All
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
            new SecurityRule
            {
                Name = DefaultRulesNamesValues.ALL_RIGHTS_TO_APP_IN_PERSONAL_DIRECTORY,
                AllowOperations = new List<AllowOperationType>
                {
                    AllowOperationType.Read,
                    AllowOperationType.Create,
                    AllowOperationType.Update,
                    AllowOperationType.Delete,
                    AllowOperationType.Duplicate,
                    AllowOperationType.Publish,
                    AllowOperationType.Export,
                },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Максимальные права на приложения, находящееся в персональной директории",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.Application,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // nameof returns only the last member name, so this interpolation yields
                        // "Directory.DirectoryType". That path is compared with like against the
                        // text "Personal".
                        Attribute = $"{nameof(Application.Directory)}.{nameof(Application.Directory.DirectoryType)}",
                        FilterType = FilterType.like,
                        Join = null,
                        Values = new List<string>
                        {
                            "Personal" //Personal
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // A like user filter with the wildcard value, the same shape as the
                        // read-dashboards rule.
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.like,
                        Join = null,
                        Values = new List<string>
                        {
                            "*" //All
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
            new SecurityRule
            {
                Name = DefaultRulesNamesValues.CREATE_SOURCES,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Create },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Все пользователи могут создавать источники",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.DataSource,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // Same filter shape as the set and application creation rules, applied to
                        // data sources.
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.eq,
                        Join = null,
                        Values = new List<string>
                        {
                            "0"
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.@in,
                        Join = null,
                        Values = new List<string>
                        {
                            "*"
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
            new SecurityRule
            {
                Name = DefaultRulesNamesValues.EXPORT_DATA,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Export },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Все пользователи могут экспортировать данные из видимых приложений",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.Application,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // nameof(Application.Id) is also just "Id", so this attribute text is
                        // identical to the Directory-based filters above.
                        Attribute = nameof(Application.Id),
                        FilterType = FilterType.eq,
                        Join = null,
                        Values = new List<string>
                        {
                            "0" //Personal
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        Attribute = nameof(Application.Id),
                        FilterType = FilterType.@in,
                        Join = null,
                        Values = new List<string>
                        {
                            "*" //All
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
            new SecurityRule
            {
                Name = DefaultRulesNamesValues.OWNER,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Read, AllowOperationType.Update, AllowOperationType.Delete },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Владелец имеет RUD права на собственные ресурсы",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.Application,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        Attribute = nameof(Application.Id),
                        FilterType = FilterType.eq,
                        Join = null,
                        Values = new List<string>
                        {
                            "0" //Personal
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // The user filter uses the isowner comparison, and the wildcard value is
                        // stored with it as in the other rules.
                        Attribute = nameof(Application.Id),
                        FilterType = FilterType.isowner,
                        Join = null,
                        Values = new List<string>
                        {
                            "*" //All
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
            new SecurityRule
            {
                Name = DefaultRulesNamesValues.OWNER_PUBLISH_DUPLICATE,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Publish, AllowOperationType.Duplicate },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Владелец может публиковать и дублировать овладеваемые объекты",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.Application,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // Same resource filter as the Owner rule. This rule grants Publish and
                        // Duplicate instead of Read, Update and Delete.
                        Attribute = nameof(Application.Id),
                        FilterType = FilterType.eq,
                        Join = null,
                        Values = new List<string>
                        {
                            "0" //Personal
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // The isowner user filter is shared with the Owner rule, so both rules
                        // pick out the same users.
                        Attribute = nameof(Application.Id),
                        FilterType = FilterType.isowner,
                        Join = null,
                        Values = new List<string>
                        {
                            "*" //All
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
            new SecurityRule
            {
                Name = DefaultRulesNamesValues.DIRECTORY,
                AllowOperations = new List<AllowOperationType>() { AllowOperationType.Read },
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                Description = "Все, кто имеют R на директорию, имеют R на все содержимое",
                Enable = true,
                ModifiedBy = null,
                ResourceType = ResourceType.Application,
                ResourceFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        // Stored with ResourceType.Application and an isowner user filter, the
                        // same shape as the two owner rules, granting Read only.
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.eq,
                        Join = null,
                        Values = new List<string>
                        {
                            "0"
                        }
                    }
                },
                UserFilter = new List<SecurityFilter>
                {
                    new SecurityFilter
                    {
                        Attribute = nameof(Directory.Id),
                        FilterType = FilterType.isowner,
                        Join = null,
                        Values = new List<string>
                        {
                            "*"
                        }
                    }
                },
                SecurityRuleType = SecurityRuleType.Default
            },
        };

        // Only default-type rows are loaded, so a custom rule that shares a name with a default is
        // not matched here. In that case the default rule is added as a new row. The rows are read
        // once, and each default rule is then looked up in memory.
        var dbRules = _dbContext.SecurityRules.Where(x => x.SecurityRuleType == SecurityRuleType.Default).ToList();

        foreach (var rule in defaultRules)
        {
            // If several default rows share a name, FirstOrDefault picks one of them and only that
            // row is updated.
            var duplicate = dbRules.FirstOrDefault(r => r.Name == rule.Name);

            if (duplicate != null)
            {
                // The seeded values are mapped onto the tracked row, so its key is kept while the
                // mapped fields take the values defined above.
                _mapper.Map(rule, duplicate);
                _dbContext.SecurityRules.Update(duplicate);
            }
            else
            {
                // New default rules are only staged here. Nothing reaches the database until the
                // single SaveChanges below.
                _dbContext.SecurityRules.Add(rule);
            }
        }

        // One SaveChanges call writes every staged add and update from the loop together.
        _dbContext.SaveChanges();
    }

    /// <summary>
    /// Updates the rule with the given id and, on success, returns the caller's entity rather than
    /// the stored row. Custom rules take all mapped values from the input but keep their stored
    /// type and creation date. Default rules take only Enable. A missing rule produces a Failed
    /// audit record. A duplicate name or an exception returns an error without any audit record.
    /// </summary>
    public async Task<IOperationResult<SecurityRule>> UpdateAsync(int id, SecurityRule entity, CancellationToken cToken = default)
    {
        try
        {
            // Names must be unique among rules: another row with this name and a different id
            // stops the update before anything is loaded. The check uses the input name even for
            // default rules, whose name is never applied.
            if (await _dbContext.SecurityRules.AnyAsync(a => a.Name == entity.Name && a.Id != id, cToken))
                return OperationResult.Error<SecurityRule>(new Exception(_localizerShared["RuleNameAlreadyExist", entity.Name].ToString()));

            // A rule flagged as deleted is treated as missing, which leads to the not-found
            // branch.
            var rule = await _dbContext.SecurityRules.FirstOrDefaultAsync(f => f.Id == id && f.IsDeleted == false, cToken);

            if (rule == null)
            {
                // The failed attempt is still audited, with the caller's name and id, no changed
                // parameters and a Failed status.
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.SecurityRuleEdited, ImportanceLevel.Warn, nameof(SecurityRule), entity.Name, id.ToString(),
                    null, "Failed", "SecurityRule is not found");

                return OperationResult.NotFound<SecurityRule>(new Exception(_localizerShared["NotFound"].ToString()), entity);
            }

            // The change list must be built while rule still holds the stored values. After the
            // map below, both arguments would compare equal and nothing would be recorded.
            var changedParameters = await DetermineChangedParametersAsync(entity, rule);

            // Non-default rules accept the full edit. Default rules only switch Enable, so the
            // names, filters and operations of seeded rules cannot change through this method.
            if(rule.SecurityRuleType != SecurityRuleType.Default)
            {
                // Type and creation date are copied onto the input first so the map cannot
                // overwrite them with whatever the caller sent. For example, a caller that sends
                // SecurityRuleType.Default for a custom rule still leaves the rule custom.
                entity.SecurityRuleType = rule!.SecurityRuleType;
                entity.DateCreated = rule!.DateCreated;

                _mapper.Map(entity, rule);
                // The first filter in each list has its Join cleared because no filter comes
                // before it. Later joins are kept.
                ResetJoinForFirstFilter(rule.ResourceFilter);
                ResetJoinForFirstFilter(rule.UserFilter);
            }
            else
            {
                rule.Enable = entity.Enable;
            }

            // The modification time and user are stamped for both kinds of rule.
            rule.DateModified = DateTime.UtcNow;
            rule.ModifiedBy = _usersService.GetCurrentUserName();
            // Id is set again after the map, so whatever Id the input carried cannot move the
            // update onto another row.
            rule.Id = id;

            _dbContext.Update(rule);
            await _dbContext.SaveChangesAsync(cToken);

            // The result wraps the input entity, so its stamps and Id are the ones the caller
            // passed in. For custom rules it does carry the copied type and creation date.
            var result = OperationResult.Success(entity);

            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.SecurityRuleEdited, ImportanceLevel.Warn, nameof(SecurityRule), entity.Name, id.ToString(),
                changedParameters, "Success", "Security rule was edited");

            // The cache is cleared only after both the save and the audit record succeed. If the
            // audit call throws, the catch below returns an error even though the rule is already
            // saved.
            await _securityRuleCacheService.ClearCacheByTypeAsync(rule.SecurityRuleType);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through cToken, is logged and returned as an
            // error result instead of being rethrown.
            _logger.LogError(ex, "An error occurred while updating {Type}", typeof(SecurityRule));
            return OperationResult.Error<SecurityRule>(ex);
        }
    }

    /// <summary>
    /// Clears Join on the first filter only and leaves every later filter as it is. Null or empty
    /// input is ignored. The method is static, so it needs no service instance.
    /// </summary>
    public static void ResetJoinForFirstFilter(IEnumerable<SecurityFilter> securityFilters)
    {
        if(securityFilters != null && securityFilters.Any())
        {
            securityFilters.First().Join = null;
        }
    }

    /// <summary>Определяет измененные параметры правила</summary>
    private async Task<List<ChangedParameterRecord>> DetermineChangedParametersAsync(SecurityRule target, SecurityRule existing)
    {
        // Collects old and new value pairs for the audit log. Enable is compared for every rule.
        // The other fields are compared only for non-default rules, matching what UpdateAsync lets
        // each kind of rule change.
        var result = new List<ChangedParameterRecord>();

        // Проверяем активность
        if (existing.Enable != target.Enable)
            result.Add(new ChangedParameterRecord("IsEnabled", existing.Enable.ToString(), target.Enable.ToString()));

        // Для кастомных правил проверяем дополнительные параметры
        if (existing.SecurityRuleType == SecurityRuleType.Default)
            return result;

        // Проверяем описание
        if (existing.Description != target.Description)
            result.Add(new ChangedParameterRecord("Description", existing.Description, target.Description));

        // Проверяем разрешенные операции
        if (!existing.AllowOperations.SequenceEqual(target.AllowOperations))
        {
            // SequenceEqual compares the operations in order, so the same set listed in another
            // order still counts as a change. Each side is logged as enum descriptions or names
            // joined with '-', for example Read-Update when the members have no description.
            string existingOperations = string.Join('-', existing.AllowOperations.Select(x => x.GetEnumDescriptionOrName()));
            string newOperations = string.Join('-', target.AllowOperations.Select(x => x.GetEnumDescriptionOrName()));
            result.Add(new ChangedParameterRecord("AllowOperations", existingOperations, newOperations));
        }

        // Проверяем название
        if (existing.Name != target.Name)
            result.Add(new ChangedParameterRecord("RuleName", existing.Name, target.Name));

        // Проверяем фильтры ресурса
        var existingResourceFilters = SecurityFilterHelper.SecurityFiltersAsString(existing.ResourceFilter);
        // Both filter lists are compared through the string form SecurityFilterHelper produces.
        // Any difference in that text counts as a change.
        var newResourceFilters = SecurityFilterHelper.SecurityFiltersAsString(target.ResourceFilter);

        // Если есть изменения в фильтрах ресурса, получаем имена ресурсов для отслеживания изменений по числу
        if (existingResourceFilters != newResourceFilters)
        {
            result.Add(new ChangedParameterRecord("ResourceFilter", existingResourceFilters, newResourceFilters));

            // Получаем старые фильтры с именами ресурсов
            var oldList = await GetNamesResourceAsync(_dbContext, new RuleFiltersDTO(existing.ResourceType, existing.ResourceFilter), _logger);
            // The old and new filters each go through GetNamesResourceAsync, which may query the
            // database. A list that cannot be queried, or whose query fails, comes back unchanged.
            var newList = await GetNamesResourceAsync(_dbContext, new RuleFiltersDTO(target.ResourceType, target.ResourceFilter), _logger);

            // Добавляем данные изменений
            result.Add(new ChangedParameterRecord(
                "ResourcesAmount",
                string.Join(",", new object[] { oldList.FirstOrDefault()?.Values?.Count ?? 0 }),
                string.Join(",", new object[] { newList.FirstOrDefault()?.Values?.Count ?? 0 })
            ));
        }

        // Проверяем тип ресурса
        if (existing.ResourceType != target.ResourceType)
            result.Add(new ChangedParameterRecord("ResourceType", existing.ResourceType.GetEnumDescriptionOrName(), target.ResourceType.GetEnumDescriptionOrName()));

        // Проверяем фильтры пользователя
        var existingUserFilters = SecurityFilterHelper.SecurityFiltersAsString(existing.UserFilter);
        var newUserFilters = SecurityFilterHelper.SecurityFiltersAsString(target.UserFilter);

        // User filters are logged only as their text form, and no resource count is taken for
        // them.
        if (existingUserFilters != newUserFilters)
            result.Add(new ChangedParameterRecord("UserFilter", existingUserFilters, newUserFilters));

        // The list is empty when nothing differs, and UpdateAsync still saves and audits in that
        // case.
        return result;
    }

    /// <summary>
    /// Получение имен ресурсов для фильтров (для фильтра с IDs ресурсов)
    /// </summary>
    public async Task<List<SecurityFilter>> GetNamesResourceAsync(ZaldeTecDatabaseContext context, RuleFiltersDTO securityRule, ILogger logger)
    {
        // Replaces a resource filter list with a single clone of its first filter, whose Values
        // become the display names of the resources that all the filters select. The context and
        // logger come from the caller rather than from the fields. For DataSetField the names are
        // ColumnAlias values; every other type uses Name.
        try
        {
            if (!IsValidResourceFilterForQuery(securityRule))
                return securityRule.ResourceFilter;

            // Values is replaced on the clone, so the rule's own first filter keeps its value
            // list.
            var fClone = securityRule.ResourceFilter[0].Clone();
            // This only checks that the type is listed. An unlisted type throws
            // KeyNotFoundException, which is caught below, and the original filters are returned.
            _ = ResourceTypes[securityRule.ResourceType];

            var fieldForShow = securityRule.ResourceType == ResourceType.DataSetField
                               ? nameof(DataSetField.ColumnAlias)
                               : "Name";

            var queryBuilder = CreateQueryBuilder(securityRule.ResourceType);
            // The whole filter list, not just the first filter, is passed to the query.
            var namesTask = queryBuilder.RunQueryNames(context, securityRule.ResourceFilter, fieldForShow);
            await namesTask.ConfigureAwait(false);
            // The result is read through reflection on the runtime task type and cast to a list of
            // strings. If the result has another type, the cast throws and the original filters
            // are returned.
            var resultProperty = namesTask.GetType().GetProperty(nameof(namesTask.Result));
            fClone.Values = (List<string>)resultProperty.GetValue(namesTask);

            // The returned list always holds exactly one filter, so later filters and their joins
            // are not in it.
            return [fClone];
        }
        catch (Exception ex)
        {
            // Errors are logged through the logger passed in, not the service's own logger.
            logger.LogError(ex, "Ошибка вычисления фильтра {NamesResourceName}", nameof(GetNamesResourceAsync));
            return securityRule.ResourceFilter;
        }
    }


    /// <summary>Сокращение фильтров правила безопасности для некоторых типов фильтров</summary>
    public async Task<List<SecurityFilter>> GetShortResourceFiltersNameAsync(RuleFiltersDTO securityRule)
    {
        // Returns clones of every resource filter, with ids swapped for readable names under two
        // attributes. Unlike GetNamesResourceAsync, it keeps the list length and rewrites each
        // filter's own values instead of querying what the filters select.
        try
        {
            if (!IsValidResourceFilterForQuery(securityRule))
                return securityRule.ResourceFilter;

            var result = new List<SecurityFilter>();

            // Select runs lazily, so each clone is made when the loop reaches it.
            var resourcesFilters = securityRule.ResourceFilter.Select(filter => filter.Clone());

            foreach (var clone in resourcesFilters)
            {
                switch (clone.Attribute)
                {
                    case "Owner":
                        // Owner ids become user names only for in filters. Ids
                        // without a matching user are kept as they are.
                        if (clone.FilterType == FilterType.@in)
                        {
                            // All ids are looked up in one call, with the dictionary keyed by id
                            // text.
                            Dictionary<string, string>? resultUsers = await _usersService.GetUserNamesByIdsDictionary(clone.Values);
                            for (int i = 0; i < clone.Values.Count; i++)
                                if (resultUsers.TryGetValue(clone.Values[i], out var userName))
                                    clone.Values[i] = userName;
                            break;
                        }
                        break;
                    // The whole value list of "Resource.Id" filters is replaced by the names the
                    // resource service returns.
                    case "Resource.Id":
                        clone.Values = await _resourceService.GetResourceNamesByListIdsAsync(securityRule.ResourceType, clone.Values);
                        break;
                }

                // Filters with any other attribute, and Owner filters that do not use in, are
                // added as plain clones.
                result.Add(clone);
            }

            return result;
        }
        catch (Exception ex)
        {
            // A failure at any point discards the partial result and returns the original filters.
            _logger?.LogError(ex, "Ошибка в {NamesResourceName}", nameof(GetShortResourceFiltersNameAsync));
            return securityRule.ResourceFilter;
        }
    }

    /// <summary>
    /// Only the first filter decides: it must exist, have at least one value, and contain no "*"
    /// value. For example, first-filter values of 4 and 7 pass, while a lone "*", an empty list or
    /// null Values fail.
    /// </summary>
    private static bool IsValidResourceFilterForQuery(RuleFiltersDTO securityRule)
    {
        if (securityRule.ResourceFilter.Count > 0)
            if (securityRule.ResourceFilter[0].Values?.Count > 0)
                return !securityRule.ResourceFilter[0].Values.Contains("*");
        return false;
    }

    /// <summary>
    /// The constant text is what InitDefaultRules matches against stored rule names, so changing a
    /// value here changes which row a default rule updates.
    /// </summary>
    public static class DefaultRulesNamesValues
    {
        public const string CREATE_APP = "CreateApp";
        public const string CREATE_SET = "CreateSet";
        public const string CREATE_DASHBOARDS_IN_PUBLISHED_APP = "CreateDashboardsInPublishedApp";
        public const string READ_ALL_DASHBOARDS_IN_PUBLISHED_APP = "ReadAllDashboardsInPublishedApp";
        public const string ALL_RIGHTS_TO_APP_IN_PERSONAL_DIRECTORY = "AllRightsToAppInPersonalDirectory";
        public const string CREATE_SOURCES = "CreateSources";
        public const string EXPORT_DATA = "ExportData";
        public const string OWNER = "Owner";
        public const string USER_NAME = "UserName";
        public const string OWNER_PUBLISH_DUPLICATE = "OwnerPublishDuplicate";
        public const string DIRECTORY = "Directory";
        public const string ADMIN = "Admin";
        public const string VISUALIZATION = "Visualization";
        public const string READ_ALL_DATASETS_IN_PUBLISHED_APP = "ReadAllDatasetsInPublishedApp";
        public const string CREATE_THEME = "CreateTheme";
        public const string DUPLICATE_THEMES = "DublicateThemes";
        public const string READ_THEMES = "ReadAllThemes";
    }
}

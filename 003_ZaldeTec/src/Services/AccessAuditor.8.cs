/*
 * Answers access-audit questions for one resource type at a time. It lists the resources, pages
 * users or groups, and reports for each subject which operations it may perform on each resource.
 * It can also list the rules behind one subject's access to one resource, or behind a resource's
 * access as a whole. User access comes from stored access-relationship rows, where a null resource
 * id grants an operation on every resource of the type. Group access is worked out in memory by
 * compiling each enabled rule's group conditions and resource filter into predicates and keeping
 * the rules matched on both sides. Rule lookups also append rules named in the found rules'
 * TriggeredRuleIds, and each public method turns any exception into a logged error result.
 */
using ZaldeTec.Database.Models.Enums;
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Access.Filters;
using ZaldeTec.Services.Interfaces;

using Directory = ZaldeTec.Models.Directory;

namespace ZaldeTec.Services;

//Access Auditor: the class is designed to provide auditing capabilities for object access levels.
//Purpose:
//  - Determine what resources (Application, Model, Theme, Visualization, DataSource, DataSet, etc.) a user/group has access to and what operations
//  can be performed (Read, Update, Delete, Execute, etc.)
//  - Determine what users/groups have access to a resource (Application, Model, Theme, Visualization, DataSource, DataSet, etc.) and what operations
//  can be performed
//  - Determine what security rules are triggered by other security rules
//  and do not need to be explicitly assigned to the user/group
//  - Determine which rules affect the resources/users/groups
//
//Postgres JSON extension is used to work with user and resource filters (JSON B type):
//  More about Postgres JSON: https://www.postgresql.org/docs/current/functions-json.html
//  More about Entity Framework and JSON: https://www.npgsql.org/efcore/mapping/json.html?tabs=system-text-json%2Cdata-annotations#jsondocument-api

public sealed class AccessAuditor : IAccessAuditor
{
    /// <summary>
    /// Every query below goes through this context with AsNoTracking, except the group lookup by
    /// key in FindSecurityRulesForUserGroupAsync.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _dbContext;
    /// <summary>
    /// Kept as a query, not a list, so it runs again each time it is enumerated: once for the
    /// dashboard owner lookup and once for the paged user subjects.
    /// </summary>
    private readonly IQueryable<ZaldeTecUser> _users;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    private readonly IStringLocalizer<ResourceService> _resourceServiceLocalizer;
    private readonly ILogger<AccessAuditor> _logger;

    public AccessAuditor(ZaldeTecDatabaseContext dbContext,
        IUsersService usersService,
        IStringLocalizer<SharedResource> sharedLocalizer,
        IStringLocalizer<ResourceService> resourceServiceLocalizer,
        ILogger<AccessAuditor> logger)
    {
        _dbContext = dbContext;
        _users = usersService.GetAllUsers;
        _sharedLocalizer = sharedLocalizer;
        _resourceServiceLocalizer = resourceServiceLocalizer;
        _logger = logger;
    }

    /// <summary>
    /// Loads the resources of the requested type, then pages the chosen subjects and links each
    /// subject to every loaded resource. The resource filter value is applied to the resource Name
    /// binding, not the Id. The paging argument reaches only the subject query.
    /// </summary>
    public async Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataAsync(ParamsAuditDataCollection paramsAuditCollection, CancellationToken cToken = default)
    {
        try
        {
            // Positional deconstruction, so the order of names here must follow the parameter
            // object's Deconstruct order: resource type, subject type, resource filter, subject
            // filter, paging.
            var (resourceType, auditSubjectType, resourceIdFilter, subjectIdFilter, paging) = paramsAuditCollection;

            // Validated before any database work; the throw is caught below and returned as an
            // error result rather than escaping the method.
            if (!_supportedResourceTypes.Contains(resourceType))
            {
                throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()]);
            }

            //Retrieve resources
            PagedList<RulesAuditDto.ResourceValue> resources = await GetPagedResourceValuesAsync(resourceType,
                filter: new IdNameFilter { Name = resourceIdFilter }, cToken);

            //Retrieve subjects and link them with the retrieved resources
            PagedList<RulesAuditDto.SubjectValue> subjects = auditSubjectType switch
            {
                AuditSubjectType.User => await GetPagedUserSubjectValuesAsync(resourceType, resources.Data, new IdNameFilter { Name = subjectIdFilter }, paging, cToken),
                AuditSubjectType.UserGroup => await GetPagedUserGroupSubjectValuesAsync(resourceType, resources.Data, subjectIdFilter, paging, cToken),
                _ => throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditSubjectType", auditSubjectType.ToString()]),
            };

            // The DTO is built if either side has matches. For example, zero matching resources
            // and 12 matching users still give a success whose subjects carry empty access lists;
            // only zero and zero gives NotFound.
            var auditedResources = resources.TotalCount > 0 || subjects.TotalCount > 0
                ? new RulesAuditDto(resources, subjects)
                : null;

            return auditedResources is null
                 ? OperationResult.NotFound<RulesAuditDto>()
                 : OperationResult.Success(auditedResources);
        }
        catch (Exception ex)
        {
            // Catches every exception, including NotSupportedException from validation and
            // cancellation, so callers always get a result object and never a thrown exception.
            _logger.LogError(ex, ex.Message);
            return OperationResult.Error<RulesAuditDto>(ex);
        }
    }

    /// <summary>
    /// Builds one ResourceValue&lt;T&gt; per matching entity, holding the id as a string, the
    /// display name, the entity itself for later filter evaluation, and a localized parent label.
    /// Most branches stay as a query and are materialized together at the end. The dashboard branch
    /// builds its list in memory and returns early. FindResourceByIdAsync also reuses this method
    /// with an Id filter.
    /// </summary>
    private async Task<PagedList<RulesAuditDto.ResourceValue>> GetPagedResourceValuesAsync(ResourceType resourceType, IdNameFilter filter, CancellationToken cToken)
    {
        // Only a placeholder; each case either replaces it, returns on its own, or throws.
        IQueryable<RulesAuditDto.ResourceValue> resourcesQueriable = Enumerable.Empty<RulesAuditDto.ResourceValue>().AsQueryable();

        switch (resourceType)
        {
            //Application and Model have similiar properties + every Application belongs to a directory
            case ResourceType.Application or ResourceType.Model:

                // Directories of Personal type are left out here; because the join below is an
                // inner join, applications stored in those directories also drop out of the
                // result.
                var directoriesQuery = _dbContext.Directories
                    .AsNoTracking()
                    .Where(x => x.DirectoryType != DirectoryType.Personal); //not sure if we should show applications from personal directories

                var applicationsQuery = _dbContext.Applications
                    .AsNoTracking()
                    .ApplyFilter(filter);

                // Inner join from directory id to the application's DirectoryId, so each
                // application row carries its directory name for the parent label; applications
                // without a matching non-personal directory are omitted.
                var resources = directoriesQuery.Join(applicationsQuery,
                    left => left.Id,
                    right => right.DirectoryId,
                    (left, right) => new
                    {
                        Id = right.Id,
                        Name = right.Name,
                        ParentName = left.Name, //Directory name
                        Application = right
                    })
                    .Distinct()
                    .OrderBy(x => x.Name);

                // The application entity itself is kept as OriginalResource, so resource filters
                // for both Application and Model are later evaluated against Application.
                resourcesQueriable = resources.Select(x => new RulesAuditDto.ResourceValue<Application>(
                    x.Id.ToString(), // model and application have id of the same type
                    x.Name, //model and application have name property
                    x.Application, //model or application instance
                    _resourceServiceLocalizer["ParentDirectory", x.ParentName].ToString())
                );
                break;

            case ResourceType.Dashboard:

                //NOTE: we use users record (we need the username to generate Resource.Name),
                //because we cannot use EF Core to sql-translate calling the following function:
                //Directory.GetDirectoryDisplayName(Directory directory, string username, IStringLocalizer<SharedResource> localizer)
                var users = await _users.AsNoTracking().ToDictionaryAsync(k => k.Id, v => v, cToken);

                // Application and its Directory are included because CreateResourceValue reads
                // both navigation properties for every dashboard.
                var publicDashboards = _dbContext.Dashboards
                    .AsNoTracking()
                    .Where(x => x.IsPublic) //public only; not sure if we want to show other dashboards
                    .Include(x => x.Application) //include application in order to retrieve its name
                    .Include(x => x.Application.Directory) //include directory in order to retrieve its name
                    .ApplyFilter(filter)
                    .OrderBy(x => x.Name);

                // Materialized here because the naming helper and the localizer calls in
                // CreateResourceValue run in memory, not in SQL.
                var dashboards = await publicDashboards.ToListAsync(cToken);

                List<RulesAuditDto.ResourceValue> dashboardResources = dashboards
                    .Select(dashboard => this.CreateResourceValue(dashboard, users))
                    .ToList();

                // All matching dashboards are returned at once, with TotalCount equal to the list
                // size, bypassing the ToPagedListAsync call at the end.
                return new PagedList<RulesAuditDto.ResourceValue>
                {
                    Data = dashboardResources,
                    TotalCount = dashboardResources.Count
                };

            case ResourceType.Directory:

                // A directory is its own OriginalResource and gets an empty parent label; Personal
                // directories are excluded here just as in the Application branch.
                resourcesQueriable = _dbContext.Directories
                    .AsNoTracking()
                    .Where(x => x.DirectoryType != DirectoryType.Personal) //not sure if we should show personal directories
                    .ApplyFilter(filter)
                    .OrderBy(x => x.Name)
                    .Select(x => new RulesAuditDto.ResourceValue<Directory>(
                        x.Id.ToString(),//directory has Id
                        x.Name, // directory do not have ParentName
                        x, string.Empty) // no parent here
                );
                break;
            case ResourceType.DataSet:
                // DataSource is included so its name can go into the localized parent label; data
                // sets of Synchronized type are excluded from the result.
                resourcesQueriable = _dbContext.DataSets
                    .AsNoTracking()
                    .Include(x => x.DataSource) //include data source and obtain its name as Parent
                    .ApplyFilter(filter)
                    .Where(x => x.Type != DataSetType.Synchronized) //synchronized data sets are not audited
                    .OrderBy(x => x.Name) //order by table (for pagination; maybe by datasource would be better, but for now this is only for the xUnit tests)
                    .Select(x => new RulesAuditDto.ResourceValue<DataSet>(
                        x.Id.ToString(),
                        x.Name,
                        x, //etl table instance
                        _resourceServiceLocalizer["ParentDataSource", x.DataSource.Name].ToString())
                );
                break;
            case ResourceType.DataSource:
                // Data sources, themes and visualizations follow the same pattern: filter, order
                // by name, wrap the entity, and give an empty parent label.
                resourcesQueriable = _dbContext.DataSources
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .OrderBy(x => x.Name) //order by table (for pagination; maybe by datasource would be better, but for now this is only for the xUnit tests)
                    .Select(x => new RulesAuditDto.ResourceValue<DataSource>(
                        x.Id.ToString(),
                        x.Name,
                        x, //data source instance
                        string.Empty) //no parent here
                );
                break;
            case ResourceType.Theme:
                resourcesQueriable = _dbContext.Themes
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .OrderBy(x => x.Name)
                    .Select(x => new RulesAuditDto.ResourceValue<Theme>(
                        x.Id.ToString(), //theme has Id
                        x.Name, //theme has Name
                        x, //theme instance
                        string.Empty //theme has no Parent
                        )
                );
                break;
            case ResourceType.Visualization:
                resourcesQueriable = _dbContext.Visualizations
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .OrderBy(x => x.Name)
                    .Select(x => new RulesAuditDto.ResourceValue<Visualization>(
                        x.Id.ToString(),//visualization has Id
                        x.Name, //visualizetion has Name
                        x,  //visualizaion instance
                        string.Empty //visualizaion has no Parent
                        )
                );
                break;
            default:
                // Any type without a case here throws, which keeps this switch in step with the
                // types accepted by the public methods.
                throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()]);
        }

        // Every query-based branch is materialized here. No paging object is passed, so resource
        // paging never follows the caller's paging argument.
        return await resourcesQueriable.ToPagedListAsync(null, cToken);
    }

    /// <summary>
    /// Builds the dashboard entry in memory. Its parent label combines the directory's display name
    /// and the application name through the ParentDirectoryApplication resource string.
    /// </summary>
    private RulesAuditDto.ResourceValue CreateResourceValue(Dashboard dashboard, IReadOnlyDictionary<string, ZaldeTecUser> users)
    {
        Directory directory = dashboard.Application.Directory;

        // The null check comes first because Dictionary.TryGetValue throws on a null key. With
        // OwnerId "u1" found in users, the helper builds the name from that user's UserName; with
        // a null or unknown owner, the raw directory name is used.
        string resourceName = directory.OwnerId is not null && users.TryGetValue(dashboard.Application.Directory.OwnerId, out ZaldeTecUser? owner)
            ? NamingHelper.GetDirectoryDisplayName(directory, owner.UserName, _sharedLocalizer)
            : directory.Name;

        string resourceId = dashboard.Id.ToString();
        string resourceDisplayName = dashboard.Name;
        string parentName = _resourceServiceLocalizer["ParentDirectoryApplication", resourceName, dashboard.Application.Name].ToString();

        return new RulesAuditDto.ResourceValue<Dashboard>(resourceId,
                resourceDisplayName,
                dashboard,
                parentName
            );
    }

    /// <summary>
    /// Pages users ordered by normalized user name, then reads all their access-relationship rows
    /// for these resources in one query, instead of one query per user. Each user then gets one
    /// AccessValue per resource holding the union of the operations granted on that resource and
    /// those granted on all resources.
    /// </summary>
    private async Task<PagedList<RulesAuditDto.SubjectValue>> GetPagedUserSubjectValuesAsync(ResourceType resourceType,
        IEnumerable<RulesAuditDto.ResourceValue> resources,
        IdNameFilter filter,
        IQueryPaging paging,
        CancellationToken cToken)
    {
        // Paging is applied here, so TotalCount counts all users matching the filter, not just the
        // returned page.
        var usersPaged = await _users.AsNoTracking()
            .ApplyFilter(filter)
            .OrderBy(x => x.NormalizedUserName)
            .ToPagedListAsync(paging, cToken);

        var result = new List<RulesAuditDto.SubjectValue>(usersPaged.Data.Count);

        //If there are no users there is no matching with the resource
        if (!usersPaged.Data.Any() || !resources.Any())
        {
            // Data is empty but TotalCount is kept. For example, 12 matching users and no
            // resources return no rows with a TotalCount of 12.
            return new PagedList<RulesAuditDto.SubjectValue>
            {
                Data = result,
                TotalCount = usersPaged.TotalCount
            };
        }

        //Having a resource (Application) and a user get all rules that has an access to this resource for this user.
        //If we need to retrieve such information for your users we need to execute two queries to database:
        //1.Collect necessary access rules for all users using the following filter:
        //  filter.Resource.Equal = resourceType
        //  filter.ResourceId.ContainsIn = new [] {null, resource.Id}
        //  filter.UserId.ContainsIn = users.Id
        //  why not filter.UserId.Equal = user.Id ? for performance reasons
        //2.Verify rules for each user using filter converted to a C# lambda

        //Collect access relationships for to all users
        var accessRelationshipFilter = new AccessRelationshipFilter
        {
            Resource = new PropertyFilter<ResourceType>
            {
                Equal = resourceType
            },
            ResourceId = new StringFilter
            {
                ContainsIn = new List<string>(resources.Select(x => x.Id)) { null }.ToArray() //collect operations to a resource and all resources
            },
            UserId = new StringFilter
            {
                ContainsIn = usersPaged.Data.Select(x => x.Id).ToArray()
            }
        };

        // Duplicate rows, such as two rules granting the same operation, collapse under Distinct.
        // Rows are then grouped by (ResourceId, UserId); a null ResourceId key holds operations
        // granted on every resource of this type.
        var resourceUsers = await _dbContext.AccessRelationships
            .AsNoTracking()
            .ApplyFilter(accessRelationshipFilter)
            .Select(x => new
            {
                ResourceId = x.ResourceId,
                UserId = x.UserId,
                AllowOperation = x.AllowOperation
            })
            .Distinct()
            .GroupBy(g => new { g.ResourceId, g.UserId })
            .ToDictionaryAsync(k => (k.Key.ResourceId, k.Key.UserId), v => v.Select(o => o.AllowOperation)
                .Distinct()
                .ToList(),
            cToken);

        //verify each user
        foreach (ZaldeTecUser user in usersPaged.Data)
        {
            // A missing key leaves the variable null, which means the user has no all-resources
            // grant.
            resourceUsers.TryGetValue((null, user.Id), out List<AllowOperationType>? operationsToAllResources);

            // For example, Read on resource "5" plus Update on the null resource gives resource
            // "5" Read and Update, and resource "7" only Update; Union drops repeats such as Read
            // appearing in both.
            List<RulesAuditDto.AccessValue> rulesToResources = resources.Select(resource =>
            {
                resourceUsers.TryGetValue((resource.Id, user.Id), out List<AllowOperationType>? allowOperations);

                IEnumerable<AllowOperationType> operations = allowOperations ?? Enumerable.Empty<AllowOperationType>();

                if (operationsToAllResources is not null)
                {
                    operations = operations.Union(operationsToAllResources);
                }

                return new RulesAuditDto.AccessValue(resource, operations);
            })
            .ToList();

            // The user's Id and NormalizedUserName become the subject id and display name.
            var userAndRule = new RulesAuditDto.SubjectValue(user.Id,
                user.NormalizedUserName,
                rulesToResources);

            result.Add(userAndRule);
        }

        return new PagedList<RulesAuditDto.SubjectValue>
        {
            Data = result,
            TotalCount = usersPaged.TotalCount
        };
    }

    /// <summary>
    /// Pages groups by name and applies the subject filter to the group Name. It then evaluates the
    /// enabled rules whose user filter names a group. An operation other than Create is granted on
    /// a resource only by a rule that matches both the group and the resource. Create is granted on
    /// every resource as soon as any rule matching the group allows it.
    /// </summary>
    private async Task<PagedList<RulesAuditDto.SubjectValue>> GetPagedUserGroupSubjectValuesAsync(ResourceType resourceType,
        IEnumerable<RulesAuditDto.ResourceValue> resources,
        StringFilter nameStringFilter,
        IQueryPaging paging,
        CancellationToken cToken)
    {
        PagedList<Group> groupsPaged = await _dbContext.Groups.AsNoTracking()
            .ApplyFilter(new IdNameFilter { Name = nameStringFilter })
            .OrderBy(x => x.Name)
            .ToPagedListAsync(paging, cToken);

        //Having a resource (Application) and a group get all rules that has an access to this resource for this group.
        //1.Collect all rules where group name and/or id are present in the user filter

        var rulesWithGroupFilters = await GetEnabledSecurityRulesWithGroupFiltersAsync(resourceType, cToken);

        // Sized to the page so the loop below fills it without growing.
        var result = new List<RulesAuditDto.SubjectValue>(groupsPaged.Data.Count);

        //check if there is any group or/and resource
        if (!groupsPaged.Data.Any() || !resources.Any())
        {
            // As in the user variant, Data stays empty while TotalCount still reports all matching
            // groups.
            return new PagedList<RulesAuditDto.SubjectValue>()
            {
                Data = result,
                TotalCount = groupsPaged.TotalCount
            };
        }

        //2.1.Verify groups through rules
        IEnumerable<(Group group, IEnumerable<SecurityRule> rules)> groupsRules = MatchGroupsWithRules(groupsPaged.Data, rulesWithGroupFilters);

        //2.2.Verify resourseData through rules
        var allRulesFiltered = groupsRules.SelectMany(x => x.rules)
            .Distinct()
            .ToList();

        // One entry per resource, in the order of the resources list, holding the rules whose
        // non-empty ResourceFilter accepts that resource's entity.
        IEnumerable<(RulesAuditDto.ResourceValue, IEnumerable<SecurityRule>)> resourceRules = MatchResourcesWithRules(resourceType, resources, allRulesFiltered);

        //3.Generate Dto
        foreach ((Group group, IEnumerable<SecurityRule> groupRules) in groupsRules)
        {
            // Worked out once per group, since Create does not depend on any particular resource.
            bool canCreateInAllItems = groupRules.Any(x => x.AllowOperations.Contains(AllowOperationType.Create));

            ICollection<RulesAuditDto.AccessValue> accessValues = new List<RulesAuditDto.AccessValue>();

            foreach ((RulesAuditDto.ResourceValue resource, IEnumerable<SecurityRule> resourceRules1) in resourceRules)
            {
                ICollection<AllowOperationType> allowOperations = new List<AllowOperationType>();

                if (canCreateInAllItems)
                {
                    allowOperations.Add(AllowOperationType.Create);
                }

                // Both sides hold instances taken from the same materialized rule list, so the
                // default equality used by Intersect matches a rule found on both sides.
                IEnumerable<SecurityRule> matchedRules = groupRules.Intersect(resourceRules1);

                // For example, group rules R1 {Read, Create} matching resource A and R2 {Update}
                // matching resource B give A: Create and Read, and B: Create and Update, because
                // R1 grants Create to every resource.
                IEnumerable<AllowOperationType> allowOperationData = matchedRules.SelectMany(x => x.AllowOperations)
                    .Distinct()
                    .Where(x => x != AllowOperationType.Create); //all except Create

                foreach (AllowOperationType operation in allowOperationData)
                {
                    allowOperations.Add(operation);
                }

                var accessValue = new RulesAuditDto.AccessValue(resource, allowOperations);

                accessValues.Add(accessValue);
            }

            // The numeric group id is turned into a string to fill the same subject shape used for
            // users.
            var userRulesRecord = new RulesAuditDto.SubjectValue(group.Id.ToString(), group.Name, accessValues);

            result.Add(userRulesRecord);
        }

        return new PagedList<RulesAuditDto.SubjectValue>
        {
            Data = result,
            TotalCount = groupsPaged.TotalCount
        };
    }

    /// <summary>
    /// Returns the query task without awaiting it. JsonContains maps to PostgreSQL jsonb
    /// containment (@&gt;), so a rule qualifies when its UserFilter array holds at least one
    /// element whose Attribute equals UserGroup.Name or UserGroup.Id, whatever other keys that
    /// element has.
    /// </summary>
    private Task<List<SecurityRule>> GetEnabledSecurityRulesWithGroupFiltersAsync(ResourceType resourceType, CancellationToken cToken)
    {
        var rulesWithGroupFilters = _dbContext.SecurityRules.AsNoTracking()
            .Where(x => x.ResourceType == resourceType //security rule collects permissions for the requested resource
                        && x.Enable
                        && (EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Name\"}]") //user filter contains user group name filter
                            || EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Id\"}]"))) //user filter contains user group id filter
            .ToListAsync(cToken);

        return rulesWithGroupFilters;
    }

    /// <summary>
    /// Turns each rule's group conditions into a compiled predicate over Group once, then tests
    /// every group against every predicate. The result keeps the input group order and one entry
    /// per group.
    /// </summary>
    private IEnumerable<(Group group, IEnumerable<SecurityRule> rules)> MatchGroupsWithRules(IEnumerable<Group> groups, IEnumerable<SecurityRule> securityRules)
    {
        // One FilterBuilder serves all rules in this call.
        var filterBuilder = new FilterBuilder();
        //filters rules with group data
        var rulesExpressions = securityRules.Select(rule => (rule,
           filter: filterBuilder.GetExpression<Group>(CreateGroupFilterFromUserFilter(rule)).Compile())).ToList();

        //match and flatten rules with groups
        var result = groups.Select(group => (
                group,
                rules: (IEnumerable<SecurityRule>)rulesExpressions.Where(x => x.filter(group)).Select(x => x.rule).ToList() //get all rules triggered by the group
                ))
                .ToList();

        // Materialized with ToList, so the predicates are not re-run each time the result is
        // enumerated.
        return result;
    }

    /// <summary>
    /// Keeps only the UserGroup.Id and UserGroup.Name entries of the rule's user filter and strips
    /// their prefix. For example, UserGroup.Name becomes Name, so the condition can be read against
    /// a Group entity. Other user attributes in the same rule play no part in group matching.
    /// </summary>
    private static List<SecurityFilter> CreateGroupFilterFromUserFilter(SecurityRule securityRule)
    {
        return securityRule.UserFilter.Where(x => x.Attribute is "UserGroup.Id" or "UserGroup.Name")
            .Select(x =>
            {
                // The prefix is changed on the object returned by Clone, not on the element read
                // from the rule's UserFilter list.
                var filterGroup = (SecurityFilter)x.Clone();

                //Remove "UserGroup." prefix:
                //SecurityRuleComplexFilter bases its filter creation on the following property:
                //public static SecurityProperty SecurityProperty => SecurityProperty.UserFilter;
                //GetFilter returns an expression where the entity is User
                const string userGroupFilter = "UserGroup.";
                // Every entry kept by the Where above starts with this prefix, so this guard holds
                // for each of them.
                if (filterGroup.Attribute.StartsWith(userGroupFilter))
                {
                    // The range operator keeps everything after the prefix's length, for example
                    // "Id" from "UserGroup.Id".
                    filterGroup.Attribute = filterGroup.Attribute[userGroupFilter.Length..];
                }

                return filterGroup;
            }).ToList();
    }

    /// <summary>
    /// Chooses the entity type whose properties the resource filters are read against. Application
    /// and Model both use Application, matching how GetPagedResourceValuesAsync builds those
    /// entries.
    /// </summary>
    private IEnumerable<(RulesAuditDto.ResourceValue, IEnumerable<SecurityRule>)> MatchResourcesWithRules(ResourceType resourceType,
        IEnumerable<RulesAuditDto.ResourceValue> resources,
        IEnumerable<SecurityRule> securityRules)
    {
        IEnumerable<(RulesAuditDto.ResourceValue, IEnumerable<SecurityRule>)> result = resourceType switch
        {
            ResourceType.Application or ResourceType.Model => MatchResourcesWithRules<Application>(resources, securityRules),
            ResourceType.Dashboard => MatchResourcesWithRules<Dashboard>(resources, securityRules),
            ResourceType.Directory => MatchResourcesWithRules<Directory>(resources, securityRules),
            ResourceType.DataSet => MatchResourcesWithRules<DataSet>(resources, securityRules),
            ResourceType.DataSource => MatchResourcesWithRules<DataSource>(resources, securityRules),
            ResourceType.Theme => MatchResourcesWithRules<Theme>(resources, securityRules),
            ResourceType.Visualization => MatchResourcesWithRules<Visualization>(resources, securityRules),
            _ => throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()])
        };

        return result;
    }

    /// <summary>
    /// Rules with an empty ResourceFilter are skipped, so they never appear in any resource's list.
    /// </summary>
    private static IEnumerable<(RulesAuditDto.ResourceValue, IEnumerable<SecurityRule>)> MatchResourcesWithRules<T>(IEnumerable<RulesAuditDto.ResourceValue> resources,
        IEnumerable<SecurityRule> securityRules)
    {
        var filterBuilder = new FilterBuilder();
        var rulesExpressions = securityRules.Where(x => x.ResourceFilter.Any())
            .Select(rule => (rule, filter: filterBuilder.GetExpression<T>(rule.ResourceFilter).Compile()))
            .ToList();

        // The Cast throws InvalidCastException if an entry was built for a different entity type
        // than T, so T must match the branch of GetPagedResourceValuesAsync that produced the
        // entries. Each filter runs against OriginalResource, the entity loaded there.
        return resources.Cast<RulesAuditDto.ResourceValue<T>>().Select(resourceValue => (
                        (RulesAuditDto.ResourceValue)resourceValue,
                        rules: (IEnumerable<SecurityRule>)rulesExpressions.Where(x => x.filter(resourceValue.OriginalResource))
                                .Select(x => x.rule)
                                .ToList()
        ))
        .ToList();
    }

    /// <summary>
    /// Lists the rules that give one subject access to one resource, optionally narrowed to the
    /// given operations. Users are resolved through stored access relationships and groups through
    /// rule evaluation.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<RuleAssociatedDto>>> FindAssociatedRulesAsync(ParamsSearchingAssociatedRulesDto paramsSearching,
        CancellationToken cToken = default)
    {
        try
        {
            var (resourceType, resourceId, subjectType, subjectId, operations) = paramsSearching;

            // Empty or null ids are rejected before any query; the ArgumentException is caught
            // below like every other failure.
            ArgumentException.ThrowIfNullOrEmpty(resourceId);
            ArgumentException.ThrowIfNullOrEmpty(subjectId);

            if (!_supportedResourceTypes.Contains(resourceType))
            {
                throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()]);
            }

            // Checked before the switch, so the int.Parse call in the UserGroup branch cannot
            // fail. The exception message is only the literal "SubjectId".
            if (subjectType == AuditSubjectType.UserGroup && !int.TryParse(subjectId, out _))
            {
                throw new FormatException("SubjectId");
            }

            IEnumerable<SecurityRule> foundSecurityRules = subjectType switch
            {
                AuditSubjectType.User => await FindSecurityRulesForUserAsync(resourceType, resourceId, subjectId, operations, cToken),
                AuditSubjectType.UserGroup => await FindSecurityRulesForUserGroupAsync(resourceType, resourceId, int.Parse(subjectId), operations, cToken),
                _ => throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditSubjectType", subjectType.ToString()])
            };
            
            // An empty rule set gives NotFound; otherwise each rule becomes a DTO whose default
            // flag is true exactly when its SecurityRuleType is Default.
            IOperationResult<IEnumerable<RuleAssociatedDto>> result = !foundSecurityRules.Any()
                 ? OperationResult.NotFound<IEnumerable<RuleAssociatedDto>>()
                 : OperationResult.Success(foundSecurityRules.Select(x => new RuleAssociatedDto(x.Id,
                     x.Name,
                     x.Description,
                     x.Enable,
                     x.SecurityRuleType == SecurityRuleType.Default,
                     x.TriggeredRuleIds,
                     x.AllowOperations)).ToList());

            return result;

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return OperationResult.Error<IEnumerable<RuleAssociatedDto>>(ex);
        }
    }

    /// <summary>
    /// Lists the rules behind any access to one resource, whatever the subject, using
    /// access-relationship rows for that resource and for all resources of its type.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<RuleAssociatedDto>>> FindAssociatedRulesForResourceAsync(ParamsSearchingAssociatedRulesForResourceDto paramsSearching,
        CancellationToken cToken = default)
    {
        try
        {
            (ResourceType resourceType, string resourceId) = paramsSearching;

            ArgumentException.ThrowIfNullOrEmpty(resourceId);

            if (!_supportedResourceTypes.Contains(resourceType))
            {
                throw new NotSupportedException(_sharedLocalizer["NotSupportedAuditResourceType", resourceType.ToString()]);
            }

            // Triggered rules are already appended inside this call.
            var rulesForResource = await FindSecurityRulesForResourceAsync(resourceType, resourceId, cToken);

            rulesForResource = rulesForResource.ToList(); //materialize

            IOperationResult<IEnumerable<RuleAssociatedDto>> result = !rulesForResource.Any()
                 ? OperationResult.NotFound<IEnumerable<RuleAssociatedDto>>()
                 : OperationResult.Success(rulesForResource.Select(x => new RuleAssociatedDto(x.Id,
                     x.Name,
                     x.Description,
                     x.Enable,
                     x.SecurityRuleType == SecurityRuleType.Default,
                     x.TriggeredRuleIds,
                     x.AllowOperations)).ToList()
            );

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return OperationResult.Error<IEnumerable<RuleAssociatedDto>>(ex);
        }
    }

    /// <summary>
    /// Reads the user's access-relationship rows for this resource or for all resources of the
    /// type, joins them to their rules, then appends the rules named in those rules'
    /// TriggeredRuleIds. Triggered rules are looked up one level deep; their own TriggeredRuleIds
    /// are not followed.
    /// </summary>
    private async Task<IEnumerable<SecurityRule>> FindSecurityRulesForUserAsync(ResourceType resourceType, string resourceId,
      string userId, IEnumerable<AllowOperationType> allowOperations, CancellationToken cToken)
    {
        var triggeredSecurityRuleIds = new List<int>();
        // The null entry in ContainsIn also selects rows that grant access to every resource of
        // this type.
        var filter = new AccessRelationshipFilter
        {
            Resource = new PropertyFilter<ResourceType>
            {
                Equal = resourceType
            },
            ResourceId = new StringFilter
            {
                ContainsIn = new [] {
                    null,
                    resourceId
                }
            },
            UserId = new StringFilter
            {
                Equal = userId
            }
        };

        // A null or empty operation list adds no operation condition, so rows for any operation
        // are matched.
        if (allowOperations is not null && allowOperations.Any())
        {
            filter.AllowOperation = new PropertyFilter<AllowOperationType>
            {
                ContainsIn = allowOperations.ToArray()
            };
        }

        // The inner join keeps only rows whose SecurityRuleId names an existing rule, and Distinct
        // removes the repeats when one rule produced several rows.
        var foundRules = await _dbContext.AccessRelationships
            .AsNoTracking()
            .ApplyFilter(filter)
            .Join(_dbContext.SecurityRules.AsNoTracking(),
                left => left.SecurityRuleId, right => right.Id,
                (left, right) => new
                {
                    Rule = right
                }
            )
            .Distinct() //remove duplicates
            .Select(x => x.Rule)
            .ToListAsync(cToken);

        //get all security rules triggered by the resource/rights
        triggeredSecurityRuleIds.AddRange(foundRules
            .Where(x => x.TriggeredRuleIds is not null)
            .SelectMany(x => x.TriggeredRuleIds)
            .Distinct());

        // Triggered rules of a different resource type are ignored; an empty id list returns no
        // rules.
        var triggeredSecurityRules = await _dbContext.SecurityRules.AsNoTracking()
            .Where(x => triggeredSecurityRuleIds.Contains(x.Id) && x.ResourceType == resourceType)
            .ToListAsync(cToken);

        foundRules.AddRange(triggeredSecurityRules);

        return foundRules;
    }

    /// <summary>
    /// Returns the enabled group rules that match the group and either allow Create or match the
    /// resource, in line with the Create handling of the group audit. The result is empty if the
    /// group or the resource is not found, or if no rule remains.
    /// </summary>
    private async Task<IEnumerable<SecurityRule>> FindSecurityRulesForUserGroupAsync(ResourceType resourceType, string resourceId,
        int groupId, IEnumerable<AllowOperationType> allowOperations, CancellationToken cToken)
    {
        var foundSecurityRules = Enumerable.Empty<SecurityRule>();

        //Retrieve group from db
        Group? group = await _dbContext.Groups.FindAsync(new object[] { groupId }, cToken);
        if (group is not null)
        {
            //Retrieve security rules by a group
            var securityRulesWithGroupFilter = await GetEnabledSecurityRulesWithGroupFiltersAsync(resourceType, cToken);

            //Preliminarily filter security rules by checking their local operations
            if (allowOperations is not null && allowOperations.Any() && securityRulesWithGroupFilter.Any())
            {
                // Keeps rules that allow at least one of the requested operations; a rule allowing
                // only other operations is dropped before any filter is compiled.
                securityRulesWithGroupFilter = securityRulesWithGroupFilter.Where(x =>
                    x.AllowOperations.Exists(o => allowOperations.Contains(o))).ToList();
            }

            //Retrieve resource from db
            RulesAuditDto.ResourceValue? resource = await FindResourceByIdAsync(resourceType, resourceId, cToken);

            if (securityRulesWithGroupFilter.Any() && resource is not null)
            {
                //select triggered by resources rules
                IEnumerable<SecurityRule> resourceRules = MatchResourcesWithRules(resourceType, resource.ToArraySingleElement(), securityRulesWithGroupFilter)
                    .First().Item2;

                //select triggered by group rules
                IEnumerable<SecurityRule> groupRules = MatchGroupsWithRules(group.ToArraySingleElement(), securityRulesWithGroupFilter)
                    .First().Item2;

                ICollection<SecurityRule> securityRules = new List<SecurityRule>();

                //intersection of selected rules
                foreach (SecurityRule securityRule in securityRulesWithGroupFilter)
                {
                    // Create counts without a resource match because the group audit grants it on
                    // every resource; any other rule must also match the resource.
                    if (groupRules.Contains(securityRule)
                        && (securityRule.AllowOperations.Contains(AllowOperationType.Create) //create applies to metadata
                            || resourceRules.Contains(securityRule)))
                    {
                        securityRules.Add(securityRule);
                    }
                }

                foundSecurityRules = securityRules;
            }
        }

        return foundSecurityRules;
    }

    /// <summary>
    /// Same steps as FindSecurityRulesForUserAsync but with no user or operation condition, so rows
    /// for every subject are considered.
    /// </summary>
    private async Task<IEnumerable<SecurityRule>> FindSecurityRulesForResourceAsync(ResourceType resourceType, string resourceId, CancellationToken cToken)
    {
        var triggeredSecurityRuleIds = new List<int>();
        // The null entry in ContainsIn also selects rows that grant on every resource of this
        // type.
        var filter = new AccessRelationshipFilter
        {
            Resource = new PropertyFilter<ResourceType>
            {
                Equal = resourceType
            },
            ResourceId = new StringFilter
            {
                ContainsIn = new[]
                {
                    null,
                    resourceId
                }
            }
        };

        var foundRules = await _dbContext.AccessRelationships
            .AsNoTracking()
            .ApplyFilter(filter)
            .Join(_dbContext.SecurityRules.AsNoTracking(),
                left => left.SecurityRuleId, right => right.Id,
                (left, right) => new
                {
                    Rule = right
                }
            )
            .Distinct() //remove duplicates
            .Select(x => x.Rule)
            .ToListAsync(cToken);

        //get all security rules triggered by the resource/rights
        triggeredSecurityRuleIds.AddRange(foundRules
            .Where(x => x.TriggeredRuleIds is not null)
            .SelectMany(x => x.TriggeredRuleIds)
            .Distinct());

        // As in the user variant, only triggered rules of the same resource type are added, and
        // only one level deep.
        var triggeredSecurityRules = await _dbContext.SecurityRules.AsNoTracking()
            .Where(x => triggeredSecurityRuleIds.Contains(x.Id) && x.ResourceType == resourceType)
            .ToListAsync(cToken);

        foundRules.AddRange(triggeredSecurityRules);

        return foundRules;
    }

    /// <summary>
    /// Reuses the listing logic with an Id equality filter. It returns null when nothing matches,
    /// and SingleOrDefault throws if more than one entry matches.
    /// </summary>
    private async Task<RulesAuditDto.ResourceValue?> FindResourceByIdAsync(ResourceType resourceType, string resourceId, CancellationToken cToken)
    {
        //not sure about performance here, but there seems to be no other option as we are using an uniform attribute ID
        var resource = await GetPagedResourceValuesAsync(resourceType,
            new IdNameFilter
            {
                Id = new StringFilter
                {
                    Equal = resourceId
                }
            },
            cToken);

        return resource.Data.SingleOrDefault();
    }

    /// <summary>
    /// The eight resource types that all three public entry points accept.
    /// </summary>
    private static readonly ResourceType[] _supportedResourceTypes = [ResourceType.Model,
        ResourceType.Application,
        ResourceType.Directory,
        ResourceType.DataSet,
        ResourceType.Visualization,
        ResourceType.Theme,
        ResourceType.Dashboard,
        ResourceType.DataSource];

    /// <summary>
    /// One filter object that binds its Id and Name string filters to the matching properties of
    /// each audited entity type. Each explicit GetFilters implementation gives the property mapping
    /// for one entity, so ApplyFilter can be used on every query in this class.
    /// </summary>
    private sealed class IdNameFilter : IQueryFilter<ZaldeTecUser>, IQueryFilter<Group>, IQueryFilter<Models.Directory>,
        IQueryFilter<Models.Application>, IQueryFilter<Models.DataSet>,
        IQueryFilter<Models.Dashboard>, IQueryFilter<Models.DataSource>, IQueryFilter<Models.Theme>, IQueryFilter<Models.Visualization>
    {
        public StringFilter Id { get; set; }
        public StringFilter Name { get; set; }

        IEnumerable<Expression<Func<ZaldeTecUser, bool>>> IQueryFilter<ZaldeTecUser>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                // For users the Name filter is compared with NormalizedUserName, so a name filter
                // is matched against the normalized form of the user name.
                bindings.Add(Name, x => x.NormalizedUserName);
                bindings.Add(Id, x => x.Id);
            });
        }

        IEnumerable<Expression<Func<Group, bool>>> IQueryFilter<Group>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                // Non-string ids are turned into strings so that the same StringFilter can carry
                // an id from callers, as FindResourceByIdAsync does with Equal.
                bindings.Add(Id, x => x.Id.ToString());
            });
        }

        IEnumerable<Expression<Func<Models.Directory, bool>>> IQueryFilter<Directory>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Id, x => x.Id.ToString());
            });
        }

        IEnumerable<Expression<Func<Models.Application, bool>>> IQueryFilter<Models.Application>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Id, x => x.Id.ToString());
            });
        }

        IEnumerable<Expression<Func<DataSet, bool>>> IQueryFilter<DataSet>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Id, x => x.Id.ToString());
            });
        }

        IEnumerable<Expression<Func<Models.Dashboard, bool>>> IQueryFilter<Models.Dashboard>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Id, x => x.Id.ToString());
            });
        }

        IEnumerable<Expression<Func<Models.DataSource, bool>>> IQueryFilter<Models.DataSource>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Id, x => x.Id.ToString());
            });
        }

        IEnumerable<Expression<Func<Models.Theme, bool>>> IQueryFilter<Models.Theme>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Id, x => x.Id.ToString());
            });
        }

        IEnumerable<Expression<Func<Models.Visualization, bool>>> IQueryFilter<Models.Visualization>.GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Name, x => x.Name);
                bindings.Add(Id, x => x.Id.ToString());
            });
        }
    }
}

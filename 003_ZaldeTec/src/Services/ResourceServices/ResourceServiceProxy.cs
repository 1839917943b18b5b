/*
 * Checks resource access and reports allowed operations by wrapping another IResourceService and
 * adding a ticket-based path in front of it. When the ticket user provider yields a ticket, a few
 * members consult the ticket access checker: single-resource checks treat a ticket grant as
 * sufficient, list filtering relies only on the ticket, and operation-string methods keep only
 * operations the ticket allows. Without a ticket, those members hand the call to the wrapped
 * service unchanged. Most other members forward directly. The static ResourceTypeModifiers table
 * trims per-resource grants when the per-id operation dictionary is built.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Queries.ResourcesQueries;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using System.Security.Claims;

namespace ZaldeTec.Services.ResourceServices;

/// <summary>
/// Implements IResourceService and also holds another IResourceService, so any caller of the
/// interface can receive this wrapper in place of the wrapped instance.
/// </summary>
public class ResourceServiceProxy : IResourceService
{
    /// <summary>
    /// Read directly only by the two ClaimsPrincipal operation-string methods, to query
    /// AccessRelationships rows.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Maps the principal's identity name to the user id stored on AccessRelationships rows.
    /// </summary>
    private readonly IUsersService _usersService;
    /// <summary>
    /// The inner service that receives every call this class does not answer itself.
    /// </summary>
    private readonly IResourceService _resourceService;
    /// <summary>
    /// Its TryGetUserTicket result decides, per call, whether the ticket path or the inner service
    /// is used.
    /// </summary>
    private readonly ITicketUserProvider _ticketUserProvider;
    /// <summary>
    /// Answers per-resource ticket checks and supplies the set of operations the ticket allows.
    /// </summary>
    private readonly ITicketUserAccessChecker _ticketUserAccessChecker;

    /// <summary>
    /// For each resource type, the operations that can be granted on a single resource of that
    /// type. GetAccessOperationsDictionaryByIds reads it with the indexer, so a ResourceType
    /// missing from this table makes that method throw KeyNotFoundException once a ticket is
    /// present.
    /// </summary>
    public static readonly IReadOnlyDictionary<ResourceType, IReadOnlyList<AllowOperationType>> ResourceTypeModifiers =
        new Dictionary<ResourceType, IReadOnlyList<AllowOperationType>>
        {
            { ResourceType.Directory, new List<AllowOperationType> { AllowOperationType.Create,
                                                                     AllowOperationType.Read,
                                                                     AllowOperationType.Update,
                                                                     AllowOperationType.Delete,
                                                                     AllowOperationType.Publish,
                                                                     AllowOperationType.ChangeOwner
            } },
            { ResourceType.Application, new List<AllowOperationType> { AllowOperationType.Create,
                                                                       AllowOperationType.Read,
                                                                       AllowOperationType.Update,
                                                                       AllowOperationType.Delete,
                                                                       AllowOperationType.Publish,
                                                                       AllowOperationType.ChangeOwner,
                                                                       AllowOperationType.Duplicate,
                                                                       AllowOperationType.Export,
                                                                       AllowOperationType.ExportData
            } },
            { ResourceType.Dashboard, new List<AllowOperationType> { AllowOperationType.Create,
                                                                     AllowOperationType.Read,
                                                                     AllowOperationType.Update,
                                                                     AllowOperationType.Delete,
                                                                     AllowOperationType.Duplicate
            } },
            { ResourceType.DataSource, new List<AllowOperationType> { AllowOperationType.Create,
                                                                      AllowOperationType.Read,
                                                                      AllowOperationType.Update,
                                                                      AllowOperationType.Delete
            } },
            { ResourceType.DataSet, new List<AllowOperationType> { AllowOperationType.Create,
                                                                   AllowOperationType.Read,
                                                                   AllowOperationType.Update,
                                                                   AllowOperationType.Delete,
                                                                   AllowOperationType.Duplicate
            } },
            { ResourceType.User, new List<AllowOperationType> { AllowOperationType.Create,
                                                                AllowOperationType.Read,
                                                                AllowOperationType.Update,
                                                                AllowOperationType.Delete,
            } },
            { ResourceType.License, new List<AllowOperationType> { AllowOperationType.Create,
                                                                   AllowOperationType.Read,
                                                                   AllowOperationType.Update,
                                                                   AllowOperationType.Delete,
            } },
            { ResourceType.Model, new List<AllowOperationType> { AllowOperationType.Read,
                                                                 AllowOperationType.Update,
            } },
            { ResourceType.DataSetField, new List<AllowOperationType> { AllowOperationType.Read,
                                                                        AllowOperationType.Update
            } },
            { ResourceType.DashboardItem, new List<AllowOperationType> { AllowOperationType.Read,
                                                                         AllowOperationType.Update
            } },
            {
                ResourceType.Theme, new List<AllowOperationType>
                {
                    AllowOperationType.Create,
                }
            },
            {
                ResourceType.Visualization, new List<AllowOperationType>
                {
                    AllowOperationType.Create,
                    AllowOperationType.Update,
                    AllowOperationType.Delete,
                }
            }
        };

    /// <summary>
    /// Leaves every injected field unset; only the static table is usable from an instance built
    /// this way.
    /// </summary>
    public ResourceServiceProxy() { }

    /// <summary>
    /// All five dependencies are stored as given, with no null checks.
    /// </summary>
    public ResourceServiceProxy(IResourceService resourceService,
                                IUsersService usersService,
                                ZaldeTecDatabaseContext db,
                                ITicketUserProvider ticketUserProvider,
                                ITicketUserAccessChecker ticketUserAccessChecker)
    {
        _resourceService = resourceService;
        _usersService = usersService;
        _db = db;
        _ticketUserProvider = ticketUserProvider;
        _ticketUserAccessChecker = ticketUserAccessChecker;
    }

    /// <summary>
    /// Returns the inner service's table, not the static ResourceTypeModifiers declared on this
    /// class.
    /// </summary>
    public IReadOnlyDictionary<ResourceType, IReadOnlyList<AllowOperationType>> GetResourceTypeModifiers()
    {
        return _resourceService.GetResourceTypeModifiers();
    }

    /// <summary>
    /// A ticket can only widen access here: a ticket grant returns true at once, while a ticket
    /// denial falls through to the inner service's normal check.
    /// </summary>
    public virtual async Task<bool> IsResourceAccessible(ClaimsPrincipal user,
                                                         ResourceType resourceType,
                                                         string resourceId,
                                                         ZaldeTecOperationAuthorizationRequirement requirement,
                                                         bool checkAdminAccesses = false,
                                                         CancellationToken cToken = default)
    {
        // The ticket is checked first, so a granted ticket skips the inner service and its
        // database work entirely.
        if (_ticketUserProvider.TryGetUserTicket(out var ticket))
        {
            // int.Parse throws FormatException when resourceId is not an integer string; this only
            // happens when a ticket is present, since the other path passes the string through.
            var hasAccess = await _ticketUserAccessChecker.CheckByTicketAsync<int>(resourceType,
                int.Parse(resourceId),
                requirement.AllowOperationType,
                ticket,
                cToken);

            // A false result is not returned; control drops to the inner check below.
            if (hasAccess)
            {
                return true;
            }
        }

        // checkAdminAccesses is only used on this path; the ticket check ignores it.
        return await _resourceService.IsResourceAccessible(user: user,
                                                           resourceType: resourceType,
                                                           resourceId: resourceId,
                                                           requirement: requirement,
                                                           checkAdminAccesses: checkAdminAccesses,
                                                           cToken: cToken);
    }

    /// <summary>
    /// Pure pass-through; tickets do not affect which sections are reported.
    /// </summary>
    public Task<UserAccessibleSectionsDto> GetAccessibleSectionsAsync(string userId,
                                                                      CancellationToken cToken = default)
    {
        return _resourceService.GetAccessibleSectionsAsync(userId,
                                                           cToken: cToken);
    }

    /// <summary>
    /// Same ticket-first rule as the ClaimsPrincipal overload: a ticket grant wins, a ticket denial
    /// defers to the inner service keyed by userId.
    /// </summary>
    public async Task<bool> IsResourceAccessible(string userId,
                                           ResourceType resourceType,
                                           string resourceId,
                                           ZaldeTecOperationAuthorizationRequirement requirement,
                                           CancellationToken cToken = default)
    {
        // The ticket comes from the provider, not from userId, so the grant applies whatever user
        // id is passed.
        if (_ticketUserProvider.TryGetUserTicket(out var ticket))
        {
            var hasAccess = await _ticketUserAccessChecker.CheckByTicketAsync<int>(resourceType,
                int.Parse(resourceId),
                requirement.AllowOperationType,
                ticket,
                cToken);

            if (hasAccess)
            {
                return true;
            }
        }

        // Reached with no ticket, or with a ticket that did not grant the operation.
        return await _resourceService.IsResourceAccessible(userId: userId,
                                                            resourceType: resourceType,
                                                            resourceId: resourceId,
                                                            requirement: requirement,
                                                            cToken: cToken);

    }

    /// <summary>
    /// Creation rights are never granted by a ticket; both overloads forward directly.
    /// </summary>
    public Task<bool> IsResourceCreationAccessible(ClaimsPrincipal user,
                                                   ResourceType resource,
                                                   CancellationToken cToken = default)
    {
        return _resourceService.IsResourceCreationAccessible(user: user,
                                                            resource: resource,
                                                            cToken: cToken);
    }

    public Task<bool> IsResourceCreationAccessible(string userId,
                                                   ResourceType resource,
                                                   CancellationToken cToken = default)
    {
        return _resourceService.IsResourceCreationAccessible(userId: userId,
                                                             resource: resource,
                                                             cToken: cToken);
    }

    /// <summary>
    /// Bulk check goes straight to the inner service, so unlike the single-id overloads a ticket
    /// cannot grant access here.
    /// </summary>
    public Task<bool> IsAllResourcesAccessible(string userId,
                                               ResourceType resource,
                                               IEnumerable<string> resourceIds,
                                               ZaldeTecOperationAuthorizationRequirement requirement,
                                               CancellationToken cToken = default)
    {
        return _resourceService.IsAllResourcesAccessible(userId: userId,
                                                         resource: resource,
                                                         resourceIds: resourceIds,
                                                         requirement: requirement,
                                                         cToken: cToken);
    }

    /// <summary>
    /// Lookup forwards unchanged; no access check is applied in this wrapper.
    /// </summary>
    public Task<TResource> TryGetResourceAsync<TResource, TId>(TId id,
                                                               CancellationToken cToken = default)
        where TResource : class, IEntity<TId>
    {
        return _resourceService.TryGetResourceAsync<TResource, TId>(id: id,
                                                                    cToken: cToken);
    }

    /// <summary>
    /// Writes of access rows are left entirely to the inner service.
    /// </summary>
    public void AddAccessRelationships(string operationTypes,
                                       string userId,
                                       ResourceType resourceType,
                                       int? resourceId)
    {
        _resourceService.AddAccessRelationships(operationTypes: operationTypes,
                                                userId: userId,
                                                resourceType: resourceType,
                                                resourceId: resourceId);
    }

    /// <summary>
    /// The IQueryable overload forwards without the ticket path, unlike the IEnumerable overload
    /// below.
    /// </summary>
    public Task<IQueryable<T>> GetAccessibleResources<T>(ClaimsPrincipal user,
                                                         ResourceType resourceType,
                                                         IQueryable<T> resources,
                                                         ZaldeTecOperationAuthorizationRequirement requirement,
                                                         CancellationToken cToken = default)
                                                         where T : IResource<int>
    {
        return _resourceService.GetAccessibleResources(user: user,
                                                       resourceType: resourceType,
                                                       resources: resources,
                                                       requirement: requirement,
                                                       cToken: cToken);
    }

    /// <summary>
    /// With a ticket, filtering relies only on the ticket checker and never falls back to the inner
    /// service, so a resource the user could reach normally is still dropped if the ticket denies
    /// it.
    /// </summary>
    public async Task<List<T>> GetAccessibleResourcesAsync<T>(ClaimsPrincipal user,
                                                              ResourceType resourceType,
                                                              IEnumerable<T> resources,
                                                              ZaldeTecOperationAuthorizationRequirement requirement,
                                                              CancellationToken cToken = default) where T : IResource<int>
    {
        // The ticket check decides the whole call: either every resource goes through the checker,
        // or none do.
        if (_ticketUserProvider.TryGetUserTicket(out var ticket))
        {
            var accessibleResources = new List<T>();

            // Resources are checked one at a time in input order, awaiting each call, so the
            // result keeps the input order; an empty input yields an empty list.
            foreach (var resource in resources)
            {
                // resource.Id is already an int, so no parsing is needed here, unlike
                // IsResourceAccessible.
                var hasAccess = await _ticketUserAccessChecker.CheckByTicketAsync<int>(resourceType,
                    resource.Id,
                    requirement.AllowOperationType,
                    ticket,
                    cToken);

                if (hasAccess)
                {
                    accessibleResources.Add(resource);
                }
            }

            // Returned even when empty; an empty ticket result is not retried against the inner
            // service.
            return accessibleResources;
        }

        // No ticket: the inner service filters the same sequence.
        return await _resourceService.GetAccessibleResourcesAsync(user,
            resourceType,
            resources,
            requirement,
            cToken);
    }

    /// <summary>
    /// The id-list overload forwards directly, without the ticket path.
    /// </summary>
    public Task<IList<int>> GetAccessibleResourcesAsync(ClaimsPrincipal user,
                                                        ResourceType resourceType,
                                                        List<int> ids,
                                                        ZaldeTecOperationAuthorizationRequirement requirement,
                                                        CancellationToken cToken = default)
    {
        return _resourceService.GetAccessibleResourcesAsync(user,
            resourceType,
            ids,
            requirement,
            cToken);
    }

    /// <summary>
    /// Returns the operation names the principal holds on one resource, concatenated without
    /// separators. Rows with a null ResourceId count as type-wide grants and are included.
    /// </summary>
    public async Task<string> GetAccessOperationsResourceById(ClaimsPrincipal user,
                                                              ResourceType resource,
                                                              string resourceId,
                                                              CancellationToken cToken = default)
    {

        // The user id lookup and the query below are built before the ticket check; the query
        // itself does not run until ToListAsync, so the no-ticket path issues no
        // AccessRelationships read here.
        var userId = await _usersService.GetUserIdByName(user.Identity.Name);

        // The enum is compared through int casts on both sides; rows match either the exact
        // resourceId string or a null ResourceId.
        var access = _db.AccessRelationships
                        .Where(w => w.UserId == userId
                                    && (int)w.Resource == (int)resource
                                    && (w.ResourceId == resourceId
                                        || w.ResourceId == null));

        // Without a ticket, the result comes entirely from the inner service and the query built
        // above is discarded.
        if (!_ticketUserProvider.TryGetUserTicket(out _))
        {
            return await _resourceService.GetAccessOperationsResourceById(user,
                                                                          resource,
                                                                          resourceId,
                                                                          cToken);
        }

        // With a ticket, only rows whose operation is among the ticket's allowed operations
        // remain, so the answer is the intersection of stored grants and ticket grants.
        access = access.Where(x => _ticketUserAccessChecker.GetAllowedOperations()
                                                           .Contains((AllowOperationType?)x.AllowOperation));

        // Each operation becomes the text GetEnumDescriptionOrName produces for it.
        var operations = await access.Select(s => s.AllowOperation.GetEnumDescriptionOrName()).ToListAsync(cToken);

        // Duplicates are removed before joining, so a resource with an exact Read row and a
        // type-wide Read row contributes Read once; for rows Read, Update, Read the result is the
        // Read text followed by the Update text. No rows gives an empty string, which also keeps
        // Aggregate from running on an empty list.
        return operations.Count > 0
                                ? operations.Distinct().Aggregate((a, b) => a+b)
                                : string.Empty;
    }

    /// <summary>
    /// The userId overload forwards directly, without the ticket filter.
    /// </summary>
    public Task<string> GetAccessOperationsResourceById(string userId,
                                                        ResourceType resource,
                                                        string resourceId,
                                                        CancellationToken cToken = default)
    {
        return _resourceService.GetAccessOperationsResourceById(userId: userId,
                                                                resource: resource,
                                                                resourceId: resourceId,
                                                                cToken: cToken);
    }

    /// <summary>
    /// Builds, for each requested id, the concatenated operation names the principal holds,
    /// combining type-wide rows (null ResourceId) with rows for that id. With a ticket, all rows
    /// are first limited to the ticket's allowed operations.
    /// </summary>
    public async Task<Dictionary<string, string>> GetAccessOperationsDictionaryByIds(ClaimsPrincipal user,
                                                                                     ResourceType resource,
                                                                                     IEnumerable<string> resourceIds,
                                                                                     CancellationToken cToken = default)
    {
        // Same identity-name lookup as the single-id overload; it runs even when the inner service
        // will answer.
        var userId = await _usersService.GetUserIdByName(user.Identity.Name);

        Dictionary<string, string> sharedOperations = new();
        // resourceIds.Contains lets EF Core match any of the requested ids in one query; type-wide
        // rows are fetched alongside them.
        var resourceAccessQuery = _db.AccessRelationships
                           .Where(x => x.UserId == userId
                                       && (int)x.Resource == (int)resource
                                       && (resourceIds.Contains(x.ResourceId)
                                           || x.ResourceId == null));
        // No ticket: the inner service builds the whole dictionary and the query above never runs.
        if (!_ticketUserProvider.TryGetUserTicket(out _))
        {
            return await _resourceService.GetAccessOperationsDictionaryByIds(user,
                                                                              resource,
                                                                              resourceIds,
                                                                              cToken);
        }

        // Narrows both type-wide and per-id rows to the ticket's allowed operations before
        // anything is read.
        resourceAccessQuery = resourceAccessQuery.Where(x => _ticketUserAccessChecker.GetAllowedOperations()
                                                                .Contains((AllowOperationType?)x.AllowOperation));

        // Only the id and operation are loaded, then grouped in memory below.
        var result = await resourceAccessQuery
                                .Select(x => new { x.ResourceId, x.AllowOperation })
                                .ToListAsync(cToken);

        // Operations granted on the whole type, which every requested id receives.
        var commonOperations = new List<AllowOperationType>();

        // Rows with a null ResourceId are collected as-is, without trimming by
        // ResourceTypeModifiers.
        foreach (var accessRel in result)
        {
            if (accessRel.ResourceId == null)
            {
                commonOperations.Add(accessRel.AllowOperation);
            }
        }

        // Every requested id gets an entry, even one with no per-id rows, so ids without grants of
        // their own map to the common string, or to an empty string when there are no type-wide
        // rows.
        foreach (var id in resourceIds)
        {
            // Names are joined with no separator, matching the single-id overload's format.
            sharedOperations[id] = string.Join("", commonOperations.Select(x => x.GetEnumDescriptionOrName()));
        }

        // Groups the per-id rows by ResourceId. The dictionary key is the whole group object, so
        // the loop below reads the id through its Id property.
        var resourceIdAccessOperations = result.Where(x => x.ResourceId != null)
                                               .GroupBy(k => k.ResourceId, v => v.AllowOperation, (k, v) => new { Id = k, Operations = v })
                                               .ToDictionary(k => k, v => v.Operations);

        // A set, so the union below does not repeat an operation already granted per id.
        var commonOperationsSet = commonOperations.ToHashSet();
        // Looked up once for the requested type; this is where a type absent from
        // ResourceTypeModifiers throws.
        var resourceModifiersSet = ResourceTypeModifiers[resource].ToHashSet();

        // Overwrites the common-only entry written above for each id that has its own rows.
        foreach (var resourceId in resourceIdAccessOperations.Keys)
        {
            // Removes repeated operations on the same id before trimming.
            var grantedOperations = resourceIdAccessOperations[resourceId].ToHashSet();
            // Drops per-id operations the resource type cannot carry. For a Dashboard with per-id
            // rows Update and Publish, Publish is dropped because the Dashboard list lacks it,
            // leaving Update.
            grantedOperations = grantedOperations.Intersect(resourceModifiersSet).ToHashSet();

            // Adds the type-wide operations back. Continuing the Dashboard example with a
            // type-wide Read, id 5 ends with the Update and Read names, while an id with no rows
            // of its own keeps just Read.
            sharedOperations[resourceId.Id] = string.Join("", grantedOperations.Union(commonOperationsSet).Select(x => x.GetEnumDescriptionOrName()));
        }

        // Keys are the requested ids; the per-id loop only touches ids returned by the filtered
        // query, which are all among the requested ones.
        return sharedOperations;
    }

    /// <summary>
    /// With a ticket, every resource gets the same string made from the ticket's allowed
    /// operations; resourceType and stored AccessRelationships rows are not consulted on that path.
    /// </summary>
    public async Task<Dictionary<T, string>> GetAccessOperationsResourcesAsync<T>(ClaimsPrincipal user,
                                                                              ResourceType resourceType,
                                                                              IEnumerable<T> resources,
                                                                              CancellationToken cToken = default) where T : IResource<int>
    {
        // No ticket sends the whole call to the inner service.
        if (_ticketUserProvider.TryGetUserTicket(out var ticket))
        {
            // Called once, so every resource shares one computed list.
            var allowedOperations = _ticketUserAccessChecker.GetAllowedOperations();

            // Names come from GetEnumDescriptionOrName, the same conversion the other
            // operation-string methods use.
            var listEnum = allowedOperations.Select(s => s.GetEnumDescriptionOrName()).ToList();
            // Aggregate without a seed throws InvalidOperationException when the ticket allows no
            // operations, and ToDictionary throws if resources contains duplicates; the
            // concatenation is recomputed for each resource.
            return resources.ToDictionary(x => x, _ => listEnum.Aggregate((a, b) => a + b));
        }

        // Resources are passed through unchanged.
        return await _resourceService.GetAccessOperationsResourcesAsync(user,
            resourceType,
            resources,
            cToken);
    }

    /// <summary>
    /// The userId overload returns a list rather than a dictionary and always uses the inner
    /// service.
    /// </summary>
    public Task<List<T>> GetAccessOperationsResourcesAsync<T>(string userId,
                                                        ResourceType resource,
                                                        IEnumerable<T> resources,
                                                        ZaldeTecOperationAuthorizationRequirement requirement,
                                                        CancellationToken cToken = default) where T : IResource<int>
    {
        return _resourceService.GetAccessOperationsResourcesAsync(userId: userId,
                                                                  resource: resource,
                                                                  resources: resources,
                                                                  requirement: requirement,
                                                                  cToken: cToken);
    }

    /// <summary>
    /// Listing all resources of a type ignores tickets and forwards directly.
    /// </summary>
    public Task<Dictionary<string, (string Name, string Description)>> GetAllResourceAsync(ResourceType resourceType,
                                                                                           CancellationToken cToken = default)
    {
        return _resourceService.GetAllResourceAsync(resourceType: resourceType,
                                                    cToken: cToken);
    }

    /// <summary>
    /// Forwarded without reading the static ResourceTypeModifiers table.
    /// </summary>
    public IOperationResult<Dictionary<int, string>> GetModifiersForResources(int? resourseType)
    {
        return _resourceService.GetModifiersForResources(resourseType);
    }

    /// <summary>
    /// Attribute metadata comes only from the inner service.
    /// </summary>
    public Task<IOperationResult<IEnumerable<ResourceAttribute>>>
        GetResourceAttributesAsync(ResourceService.Option option, CancellationToken cToken = default)
    {
        return _resourceService.GetResourceAttributesAsync(option, cToken);
    }

    /// <summary>
    /// The type string is passed through unparsed.
    /// </summary>
    public IOperationResult<ResourceService.AttributeType[]> GetResourcesAttributes(string type)
    {
        return _resourceService.GetResourcesAttributes(type);
    }

    /// <summary>
    /// The inner service decides which ids are inaccessible; ticket grants are not applied, so this
    /// result can differ from per-id IsResourceAccessible calls made with a ticket present.
    /// </summary>
    public Task<List<string>> GetInaccessibleResourceIdsAsync(string userId,
                                                              ResourceType resourceType,
                                                              IEnumerable<string> resourceIds,
                                                              ZaldeTecOperationAuthorizationRequirement requirement,
                                                              CancellationToken cToken = default)
    {
        return _resourceService.GetInaccessibleResourceIdsAsync(userId: userId,
                                                                resourceType: resourceType,
                                                                resourceIds: resourceIds,
                                                                requirement: requirement,
                                                                cToken: cToken);
    }

    /// <summary>
    /// Data set associations are resolved only by the inner service.
    /// </summary>
    public Task<List<int>> GetAssociatedDataSetIdsAsync(int dataSetId, CancellationToken cToken = default)
    {
        return _resourceService.GetAssociatedDataSetIdsAsync(dataSetId, cToken: cToken);
    }

    /// <summary>
    /// Multi-id overload; the same forwarding as the single-id form.
    /// </summary>
    public Task<List<int>> GetAssociatedDataSetIdsAsync(IEnumerable<int> dataSetIds,
                                                        CancellationToken cToken = default)
    {
        return _resourceService.GetAssociatedDataSetIdsAsync(dataSetIds: dataSetIds,
            cToken: cToken);
    }

    /// <summary>
    /// The recursively flag is passed through; this wrapper adds no traversal of its own.
    /// </summary>
    public Task<List<int>> GetInaccessibleAssociatedDataSetIdsAsync(string userId,
                                                                    int dataSetId,
                                                                    ZaldeTecOperationAuthorizationRequirement requirement,
                                                                    bool recursively,
                                                                    CancellationToken cToken = default)
    {
        return _resourceService.GetInaccessibleAssociatedDataSetIdsAsync(userId: userId,
                                                                         dataSetId: dataSetId,
                                                                         requirement: requirement,
                                                                         recursively: recursively,
                                                                         cToken: cToken);

    }

    /// <summary>
    /// Multi-id form of the inaccessible-associations query, forwarded unchanged.
    /// </summary>
    public Task<List<int>> GetInaccessibleAssociatedDataSetIdsAsync(string userId,
                                                                    IEnumerable<int> dataSetIds,
                                                                    ZaldeTecOperationAuthorizationRequirement requirement,
                                                                    bool recursively,
                                                                    CancellationToken cToken = default)
    {
        return _resourceService.GetInaccessibleAssociatedDataSetIdsAsync(userId: userId,
                                                                         dataSetIds: dataSetIds,
                                                                         requirement: requirement,
                                                                         recursively: recursively,
                                                                         cToken: cToken);
    }

    /// <summary>
    /// Data set accessibility is checked without the ticket path, even when a ticket is present.
    /// </summary>
    public Task<ResourceAccessibilityCheckResult> CheckDataSetAccessibilityAsync(string userId,
                                                            int dataSetId,
                                                            ZaldeTecOperationAuthorizationRequirement requirement,
                                                            bool checkAssociatedDataSets,
                                                            CancellationToken cToken = default)
    {
        return _resourceService.CheckDataSetAccessibilityAsync(userId: userId,
                                dataSetId: dataSetId,
                                requirement: requirement,
                                checkAssociatedDataSets: checkAssociatedDataSets,
                                cToken: cToken);
    }

    /// <summary>
    /// Multi-id overload, forwarded with the same flags.
    /// </summary>
    public Task<ResourceAccessibilityCheckResult> CheckDataSetAccessibilityAsync(string userId,
                                                                                 IEnumerable<int> dataSetIds,
                                                                                 ZaldeTecOperationAuthorizationRequirement requirement,
                                                                                 bool checkAssociatedDataSets,
                                                                                 CancellationToken cToken = default)
    {
        return _resourceService.CheckDataSetAccessibilityAsync(userId: userId,
                dataSetIds: dataSetIds,
                requirement: requirement,
                checkAssociatedDataSets: checkAssociatedDataSets,
                cToken: cToken);
    }

    /// <summary>
    /// The userId overload of the IQueryable filter forwards directly, like the ClaimsPrincipal
    /// one.
    /// </summary>
    public Task<IQueryable<T>> GetAccessibleResources<T>(string userId,
                                                         ResourceType resourceType,
                                                         IQueryable<T> resources,
                                                         ZaldeTecOperationAuthorizationRequirement requirement,
                                                         CancellationToken cToken = default) where T : IResource<int>
    {
        return _resourceService.GetAccessibleResources(userId: userId,
                                      resourceType: resourceType,
                                      resources: resources,
                                      requirement: requirement,
                                      cToken: cToken);
    }

    /// <summary>
    /// Name lookup forwards directly; no CancellationToken is passed through here.
    /// </summary>
    public Task<List<string>> GetResourceNamesByListIdsAsync(ResourceType type, List<string> sourceIds)
    {
        return _resourceService.GetResourceNamesByListIdsAsync(type, sourceIds);
    }


}

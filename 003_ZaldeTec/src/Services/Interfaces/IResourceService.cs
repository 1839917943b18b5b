/*
 * Declares the access checks users have on resources. Most checks come in two forms, one taking a
 * ClaimsPrincipal and one taking a user id string. Accessible resources are filtered from a query
 * or a sequence against a ZaldeTecOperationAuthorizationRequirement, and allowed operations come
 * back as strings per resource. The contract also covers creation rights, resource attributes and
 * modifiers, accessible sections and the accessibility of associated datasets. Generic members
 * require IResource<int>, so those resources carry integer ids.
 */
using System.Security.Claims;

using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;

using static ZaldeTec.Services.ResourceService;

namespace ZaldeTec.Services.Interfaces;

public interface IResourceService
{
    /// <summary>
    /// Returns nothing and takes the operation types as a single string; resourceId may be null.
    /// </summary>
    void AddAccessRelationships(string operationTypes, string userId, ResourceType resourceType,
        int? resourceId);

    /// <summary>
    /// Queryable variant: it returns an IQueryable rather than a list, so the caller can keep
    /// composing the query.
    /// </summary>
    Task<IQueryable<T>> GetAccessibleResources<T>(ClaimsPrincipal user, ResourceType resourceType,
        IQueryable<T> resources, ZaldeTecOperationAuthorizationRequirement requirement,
        CancellationToken cToken = default)
        where T : Core.Interfaces.Models.IResource<int>;

    /// <summary>
    /// Sequence variant: it takes an in-memory IEnumerable and returns a materialized List of the
    /// resources.
    /// </summary>
    Task<List<T>> GetAccessibleResourcesAsync<T>(ClaimsPrincipal user, ResourceType resourceType,
        IEnumerable<T> resources, ZaldeTecOperationAuthorizationRequirement requirement,
        CancellationToken cToken = default)
        where T : Core.Interfaces.Models.IResource<int>;

    /// <summary>
    /// Makes a list of accessible for the user resources with replacing ids using access type priority
    /// Edit > SeeData > SeeObject > NoAccess     
    /// </summary>
    /// <returns>List of corresponding id</returns>
    Task<IList<int>> GetAccessibleResourcesAsync(ClaimsPrincipal user,
        ResourceType resourceType, List<int> ids,
        ZaldeTecOperationAuthorizationRequirement requirement, CancellationToken cToken = default);

    /// <summary>
    /// get user operations on resource by resource id
    /// </summary>
    Task<string> GetAccessOperationsResourceById(ClaimsPrincipal user, ResourceType resource, 
        string resourceId,
        CancellationToken cToken = default);

    /// <summary>
    /// Same lookup keyed by a user id string instead of a ClaimsPrincipal; resource ids are passed
    /// as strings even though IResource uses integer ids.
    /// </summary>
    Task<string> GetAccessOperationsResourceById(string userId, ResourceType resource, 
        string resourceId, CancellationToken cToken = default);

    /// <summary>
    /// Batch form that returns a dictionary from each resource id string to its operations string.
    /// </summary>
    Task<Dictionary<string, string>> GetAccessOperationsDictionaryByIds(ClaimsPrincipal user, 
        ResourceType resource,
        IEnumerable<string> resourceIds,
        CancellationToken cToken = default);

    /// <summary>
    /// Keys the result by the resource objects themselves rather than by their ids.
    /// </summary>
    Task<Dictionary<T, string>> GetAccessOperationsResourcesAsync<T>(ClaimsPrincipal user, ResourceType resource, 
        IEnumerable<T> resources,
        CancellationToken cToken = default)
        where T : Core.Interfaces.Models.IResource<int>;

    /// <summary>
    /// Shares its name with the dictionary overload above, but this user-id overload also takes a
    /// requirement and returns a list of resources.
    /// </summary>
    Task<List<T>> GetAccessOperationsResourcesAsync<T>(string userId, ResourceType resource, 
        IEnumerable<T> resources,
        ZaldeTecOperationAuthorizationRequirement requirement,
        CancellationToken cToken = default)
        where T : Core.Interfaces.Models.IResource<int>;

    /// <summary>
    /// Returns, for resources of one type, a dictionary from string keys to unnamed pairs of
    /// strings.
    /// </summary>
    Task<Dictionary<string, (string, string)>> GetAllResourceAsync(ResourceType resourceType, CancellationToken cToken = default);
	/// <summary>
	/// Synchronous, and takes the resource type as a nullable int rather than a ResourceType value;
	/// the result maps int keys to strings.
	/// </summary>
	IOperationResult<Dictionary<int, string>> GetModifiersForResources(int? resourseType);

	/// <summary>
	/// Returns the ResourceAttribute items selected by an Option argument, wrapped in an operation
	/// result.
	/// </summary>
	Task<IOperationResult<IEnumerable<ResourceAttribute>>> GetResourceAttributesAsync(
		Option option,
        
		CancellationToken cToken = default);
	/// <summary>
	/// Synchronous counterpart keyed by a type name string, returning an AttributeType array.
	/// </summary>
	IOperationResult<AttributeType[]> GetResourcesAttributes(string type);
	/// <summary>
	/// Looks up by user id the sections that user can reach and returns them as a
	/// UserAccessibleSectionsDto.
	/// </summary>
	Task<UserAccessibleSectionsDto> GetAccessibleSectionsAsync(string userId, CancellationToken cToken = default);

    /// <summary>
    /// checkAdminAccesses defaults to false and exists only on this ClaimsPrincipal overload; the
    /// user-id overload below has no such flag.
    /// </summary>
    Task<bool> IsResourceAccessible(
        ClaimsPrincipal user,
        ResourceType resource,
        string resourceId,
        ZaldeTecOperationAuthorizationRequirement requirement,
        bool checkAdminAccesses = false,
        CancellationToken cToken = default);

    Task<bool> IsResourceAccessible(
        string userId,
        ResourceType resource,
        string resourceId,
        ZaldeTecOperationAuthorizationRequirement requirement,
        CancellationToken cToken = default);

    /// <summary>
    /// Asks whether a new resource of the given type may be created, so no resource id is involved.
    /// </summary>
    Task<bool> IsResourceCreationAccessible(
        ClaimsPrincipal user,
        ResourceType resource,
        CancellationToken cToken = default);

    Task<bool> IsResourceCreationAccessible(
        string userId,
        ResourceType resource,
        CancellationToken cToken = default);

    /// <summary>
    /// Returns one boolean for the whole id set, whereas GetInaccessibleResourceIdsAsync takes the
    /// same arguments and returns a list of ids.
    /// </summary>
    Task<bool> IsAllResourcesAccessible(
        string userId,
        ResourceType resource,
        IEnumerable<string> resourceIds,
        ZaldeTecOperationAuthorizationRequirement requirement,
        CancellationToken cToken = default);

    /// <summary>
    /// Generic lookup limited to reference types that implement IEntity&lt;TId&gt;, so the id may
    /// be of any type.
    /// </summary>
    Task<TResource> TryGetResourceAsync<TResource, TId>(
        TId id,
        CancellationToken cToken = default)
        where TResource : class, Core.Interfaces.Models.IEntity<TId>;

    /// <summary>
    /// Synchronous map from each resource type to a read-only list of AllowOperationType values.
    /// </summary>
    IReadOnlyDictionary<ResourceType, IReadOnlyList<AllowOperationType>> GetResourceTypeModifiers();

    Task<List<string>> GetInaccessibleResourceIdsAsync(
        string userId,
        ResourceType resourceType,
        IEnumerable<string> resourceIds,
        ZaldeTecOperationAuthorizationRequirement requirement,
        CancellationToken cToken = default);

    /// <summary>
    /// The single-id and multi-id overloads both return a flat list of associated dataset ids.
    /// </summary>
    Task<List<int>> GetAssociatedDataSetIdsAsync(int dataSetId, CancellationToken cToken = default); 

    Task<List<int>> GetAssociatedDataSetIdsAsync(IEnumerable<int> dataSetIds, CancellationToken cToken = default); 

    /// <summary>
    /// recursively has no default, so every caller must choose it explicitly; the return value is a
    /// list of dataset ids.
    /// </summary>
    Task<List<int>> GetInaccessibleAssociatedDataSetIdsAsync(
        string userId,
        int dataSetId,
        ZaldeTecOperationAuthorizationRequirement requirement,
        bool recursively,
        CancellationToken cToken = default);

    Task<List<int>> GetInaccessibleAssociatedDataSetIdsAsync(
        string userId,
        IEnumerable<int> dataSetIds,
        ZaldeTecOperationAuthorizationRequirement requirement,
        bool recursively,
        CancellationToken cToken = default);

    /// <summary>
    /// Returns a ResourceAccessibilityCheckResult instead of a bool, and checkAssociatedDataSets
    /// must be passed explicitly.
    /// </summary>
    Task<ResourceAccessibilityCheckResult> CheckDataSetAccessibilityAsync(
        string userId,
        int dataSetId,
        ZaldeTecOperationAuthorizationRequirement requirement,
        bool checkAssociatedDataSets,
        CancellationToken cToken = default);

    Task<ResourceAccessibilityCheckResult> CheckDataSetAccessibilityAsync(
        string userId,
        IEnumerable<int> dataSetIds,
        ZaldeTecOperationAuthorizationRequirement requirement,
        bool checkAssociatedDataSets,
        CancellationToken cToken = default);

    /// <summary>
    /// User-id counterpart of the ClaimsPrincipal queryable overload, with the same
    /// IResource&lt;int&gt; constraint.
    /// </summary>
    Task<IQueryable<T>> GetAccessibleResources<T>(string userId, ResourceType resourceType,
        IQueryable<T> resources, ZaldeTecOperationAuthorizationRequirement requirement,
        CancellationToken cToken = default)
        where T : Core.Interfaces.Models.IResource<int>;

    /// <summary>
    /// Takes no cancellation token; the source ids arrive as strings and the result is a list of
    /// name strings.
    /// </summary>
    Task<List<string>> GetResourceNamesByListIdsAsync(ResourceType type, List<string> sourceIds);
}

using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

/// <summary>
/// WithUser and WithTrace return a facade, so checks can be chained for another user or with a
/// trace reason.
/// </summary>
public interface IAccessCheckerFacade
{
    /// <summary>
    /// This untyped overload takes the resource kind from resourceType instead of the generic T.
    /// </summary>
    public Task<bool> CheckAsync(int resourceId,
        ResourceType resourceType,
        AllowOperationType accessOperation,
        CancellationToken cToken = default);

    public Task<bool> CheckAsync<T, TId>(T resource,
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    /// <summary>
    /// Unlike the overload above, accessOperation comes first and resource is optional, defaulting
    /// to null.
    /// </summary>
    Task<bool> CheckAsync<T, TId>(AllowOperationType accessOperation, T resource = null,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    public Task<bool> CheckAsync<T, TId>(TId resourceId,
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// Takes no operation argument. Creation is checked against the given resource instance.
    /// </summary>
    public Task<bool> CheckCreateAsync<T, TId>(T resource, 
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    /// <summary>
    /// Returns one bool for the whole collection rather than a result per resource.
    /// </summary>
    public Task<bool> CheckAllAccessResourcesAsync<T, TId>( 
        IEnumerable<T> resources, 
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    public Task<bool> CheckAllAccessResourcesAsync<T, TId>( 
        IEnumerable<TId> resourcesIds, 
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    /// <summary>
    /// Returns a query rather than loaded data, so the filter can be composed further before
    /// execution.
    /// </summary>
    public Task<IQueryable<T>> AddAccessFilterAsync<T, TId>(
        IQueryable<T> resourcesQuery,
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    public Task<IQueryable<Modifiers<T>>> WithModifiers<T, TId>(
        IQueryable<T> resourcesQuery,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// In-memory counterpart of the query overload. It filters resources that are already loaded.
    /// </summary>
    public Task<IEnumerable<T>> AddAccessFilterAsync<T, TId>(
        IEnumerable<T> resources,
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    public Task<IQueryable<T>> GetAccessibleResourcesAsync<T, TId>(
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    public Task<IQueryable<T>> GetAccessibleResourcesAsync<T, TId>(
        IEnumerable<TId> resourcesIds,
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    /// <summary>
    /// Keys are the resources themselves, so equality on T decides how entries are looked up.
    /// </summary>
    public Task<IDictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(
        IQueryable<T> resources,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    public Task<IDictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(
        IEnumerable<TId> resourcesIds,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    public Task<string> GetAccessOperationsStringAsync<T, TId>(T resource,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    public Task<string> GetAccessOperationsStringAsync<T, TId>(TId resourceId,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    public Task<IDictionary<T, string>> GetAccessOperationsStringAsync<T, TId>(IQueryable<T> resources,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    public Task<IDictionary<T, string>> GetAccessOperationsStringAsync<T, TId>(IEnumerable<T> resources,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    /// <summary>
    /// Like the string overloads, but keyed by id instead of by entity instance.
    /// </summary>
    public Task<IDictionary<TId, string>> GetAccessOperationsStringWithIdAsync<T, TId>(IEnumerable<T> resources,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// Returns users IDs with permission for resource  which ResourceId = <paramref name="resourceId"/>
    /// </summary>
    /// <param name="usersIds">users IDs</param>
    /// <param name="resourceId">resource ID</param>
    /// <param name="accessOperation">Access operation for check</param>
    /// <param name="cToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TId"></typeparam>
    /// <returns>Users IDs for which <paramref name="accessOperation"/> is accessible</returns>
    public Task<IEnumerable<string>> FilterUsersIdsByResourceAcessAsync<T, TId>(
        IEnumerable<string> usersIds,
        TId resourceId,
        AllowOperationType accessOperation,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    public Task<bool> IsDirectoryAccessibleAsPersonal(Database.Entities.Directory directory);
    /// <summary>
    /// Synchronous. The user is passed explicitly rather than taken from the facade.
    /// </summary>
    bool IsDirectoryAccessibleAsPersonal(IDirectoryInfoForCheckPersonal directoryInfo, string userId);
    public Task<bool> IsDirectoryAccessibleAsPersonalAsync(IDirectoryInfoForCheckPersonal directoryInfo, CancellationToken cToken = default);
    
    /// <summary>
    /// Gets the resource IDs for which the user does not have access permissions.
    /// </summary>
    /// <typeparam name="T">The type of entity that implements <see cref="IEntity{TId}"/>.</typeparam>
    /// <typeparam name="TId">The type of the entity's ID.</typeparam>
    /// <param name="resourceIds">The collection of resource IDs to check.</param>
    /// <param name="accessOperation">The access operation to check (Read, Update, Delete).</param>
    /// <param name="userId">Optional user ID. If not specified, uses the current scope user.</param>
    /// <param name="cToken">Cancellation token for the asynchronous operation.</param>
    /// <returns>A list of resource IDs that the user does not have access to.</returns>
    public Task<List<TId>> GetInaccessibleResourceIdsAsync<T, TId>(
        IEnumerable<TId> resourceIds,
        AllowOperationType accessOperation,
        string? userId = null,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// Run the checks on the returned facade to apply them for userId.
    /// </summary>
    IAccessCheckerFacade WithUser(string userId);
    /// <summary>
    /// reason has a default, so calling with no argument uses the generic text.
    /// </summary>
    IAccessCheckerFacade WithTrace(string reason = "Check access permissions");
}

/*
 * Exposes access checks for entities, one generic method per check. Each call asks the factory for
 * a checker that matches the entity type and forwards the query, sequence or single resource to
 * it. Overloads that take in-memory sequences wrap them with AsQueryable and feed them into the
 * queryable overloads. The database context is used only to load a resource by id or to start from
 * the entity's full table. The string variants join the operation texts of each resource with no
 * separator.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using System.Collections;
using System.Linq;

namespace ZaldeTec.Services.Access;

public sealed class AccessCheckerFacade : IAccessCheckerFacade
{
    #region Ctor

    private readonly IAccessCheckerFactory _accessCheckerFactory;
    private readonly DbContext _dbContext;

    public AccessCheckerFacade(IAccessCheckerFactory accessCheckerFactory, 
        ZaldeTecDatabaseContext dbContext)
    {
        _accessCheckerFactory = accessCheckerFactory;
        _dbContext = dbContext;

    }

    #endregion


    public Task<IQueryable<T>> AddAccessFilterAsync<T, TId>(IQueryable<T> resourcesQuery, AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => _accessCheckerFactory.Create<T, TId>().AddAccessFilterAsync(resourcesQuery, accessOperation, userId, cToken);

    /// <summary>
    /// AsQueryable wraps the in-memory sequence so that the same filter used for database queries
    /// can be applied to it. The filtered result is then returned as a plain sequence.
    /// </summary>
    public async Task<IEnumerable<T>> AddAccessFilterAsync<T, TId>(IEnumerable<T> resources, AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => (await _accessCheckerFactory.Create<T, TId>().AddAccessFilterAsync(resources.AsQueryable(), accessOperation, userId, cToken))
            .AsEnumerable();

    /// <summary>
    /// The filtered sequence is cast straight to TEnumerable. The caller gets back the collection
    /// type it passed in.
    /// </summary>
    public async Task<TEnumerable> AddAccessFilterAsync<T, TId, TEnumerable>(TEnumerable resources, AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId> where TEnumerable : class, IEnumerable<T>
        => (TEnumerable)(await _accessCheckerFactory.Create<T, TId>().AddAccessFilterAsync(resources.AsQueryable(), accessOperation, userId, cToken))
            .AsEnumerable();

    public async Task<bool> CheckAllAccessResourcesAsync<T, TId>(IEnumerable<T> resources, AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
    {
        // The input is enumerated twice, once here and once by the filter. Duplicates are counted
        // each time they appear. For example, if 5 resources go in and the filter keeps 4, the
        // method returns false. An empty input gives 0 == 0, so it returns true.
        int originalCount = resources.Count();

        int allowedSelectedCount = (await _accessCheckerFactory.Create<T, TId>()
            .AddAccessFilterAsync(resources.AsQueryable(), accessOperation, userId, cToken))
            .AsEnumerable()
            .Count();

        return originalCount == allowedSelectedCount;
    }

    public async Task<bool> CheckAsync<T, TId>(T resource, AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => await _accessCheckerFactory.Create<T, TId>().CheckAsync(resource, accessOperation, userId, cToken);

    /// <summary>
    /// Lets a caller pass the operation first and leave out the resource. A missing resource
    /// reaches the checker as null.
    /// </summary>
    public async Task<bool> CheckAsync<T, TId>(AllowOperationType accessOperation, T? resource = null, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => await CheckAsync<T, TId>(resource!, accessOperation, userId, cToken);

    public async Task<bool> CheckAsync<T, TId>(TId resourceId, AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
    {
        // The entity is loaded without change tracking. SingleOrDefaultAsync yields null when no
        // row has the id and throws when more than one row does. A null result is still passed on
        // to the checker.
        var resource = await _dbContext.Set<T>()
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id.Equals(resourceId), cToken);

        return await CheckAsync<T, TId>(resource!, accessOperation, userId, cToken);
    }

    public async Task<IEnumerable<T>> GetAccessibleResourcesAsync<T, TId>(AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
    {
        // The filter is applied to the entity's whole table. ToListAsync then runs the resulting
        // query against the database.
        var accesibleResourcesQuery = await _accessCheckerFactory.Create<T, TId>()
            .AddAccessFilterAsync(_dbContext.Set<T>(), accessOperation, userId, cToken);

        return await accesibleResourcesQuery
            .ToListAsync(cToken);
    }

    public async Task<IEnumerable<AllowOperationType>> GetAccessOperationsAsync<T, TId>(T resource, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => await _accessCheckerFactory.Create<T, TId>().GetAccessOperationsAsync(resource, userId, cToken);

    public async Task<Dictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(IQueryable<T> resources, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => await _accessCheckerFactory.Create<T, TId>().GetAccessOperationsAsync(resources, userId, cToken);

    public async Task<string> GetAccessOperationsStringAsync<T, TId>(T resource, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
    {
        // Each operation is turned into text by GetEnumDescriptionOrName.
        var operations = (await GetAccessOperationsAsync<T, TId>(resource, userId, cToken))
            .Select(s => s.GetEnumDescriptionOrName())
            .ToList();

        // Aggregate without a seed throws on an empty sequence, so no operations gives an empty
        // string instead. The texts are concatenated with no separator between them.
        return operations.Any()
            ? operations.Aggregate((a, b) => a + b)
            : string.Empty;
    }

    /// <summary>
    /// Keys are the entity objects returned by the checker. Each value is the concatenated
    /// operation text, or an empty string when a resource has no operations.
    /// </summary>
    public async Task<Dictionary<T, string>> GetAccessOperationsStringAsync<T, TId>(IQueryable<T> resources, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => (await GetAccessOperationsAsync<T, TId>(resources, userId, cToken)).ToDictionary(x => x.Key,
            x =>
            {
                if (!x.Value.Any())
                {
                    return string.Empty;
                }

                return x.Value.Select(c => c.GetEnumDescriptionOrName()).Aggregate((a, b) => a + b);
            });

    public async Task<Dictionary<T, string>> GetAccessOperationsStringAsync<T, TId>(IEnumerable<T> resources, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => await GetAccessOperationsStringAsync<T, TId>(resources.AsQueryable(), userId, cToken);

    /// <summary>
    /// Same result, keyed by entity Id instead of the entity. ToDictionary throws if two entries
    /// share an Id.
    /// </summary>
    public async Task<Dictionary<TId, string>> GetAccessOperationsStringWithIdAsync<T, TId>(IQueryable<T> resources, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => (await GetAccessOperationsAsync<T, TId>(resources, userId, cToken))
            .ToDictionary(x => x.Key.Id,
                x =>
                {
                    if (!x.Value.Any())
                    {
                        return string.Empty;
                    }

                    return x.Value
                        .Select(c => c.GetEnumDescriptionOrName())
                        .Aggregate((a, b) => a + b);
                });

    public async Task<Dictionary<TId, string>> GetAccessOperationsStringWithIdAsync<T, TId>(IEnumerable<T> resources, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId>
        => await GetAccessOperationsStringWithIdAsync<T, TId>(resources.AsQueryable(), userId, cToken);
}

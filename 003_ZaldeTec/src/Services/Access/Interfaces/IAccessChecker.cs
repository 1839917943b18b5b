/*
 * Access checks per resource type. The factory makes a checker for one entity type and id type.
 * Each checker answers whether a user may perform an operation, narrows a query to allowed
 * resources, and lists allowed operations for one resource or a whole query. userId defaults to
 * null on every checker method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Services.Access.Interfaces;

public interface IAccessCheckerFactory
{
    IAccessChecker<T, TId> Create<T, TId>() where T : IEntity<TId>;
}

public interface IAccessChecker<T, TId> where T : IEntity<TId>
{
    Task<bool> CheckAsync(T resource, AllowOperationType accessOperation,
        string userId = null, CancellationToken cToken = default);

    /// <summary>
    /// Returns a query, not materialized results, so the access filter can be combined with further
    /// query steps.
    /// </summary>
    Task<IQueryable<T>> AddAccessFilterAsync(
        IQueryable<T> resourcesQuery, AllowOperationType accessOperation,
        string userId = null, CancellationToken cToken = default);

    Task<IEnumerable<AllowOperationType>> GetAccessOperationsAsync(T resource,
        string userId = null, CancellationToken cToken = default);

    /// <summary>
    /// Dictionary keys are the resources themselves, so lookups depend on how T defines equality.
    /// </summary>
    Task<Dictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync(
        IQueryable<T> resources, string userId = null, CancellationToken cToken = default);
}

/*
 * Wraps another access checker for the same entity type. It also holds the database context, a
 * ticket-user provider, and a selector that reads an entity id from a SharedResource. In the
 * methods shown, every filter, check and operation lookup is forwarded unchanged to the wrapped
 * checker along with the caller's user id and token. Its results are therefore the wrapped
 * checker's results.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Interfaces;

namespace ZaldeTec.Services.Access;

public sealed class AccessCheckerTicketDecorator<T, TId> : IAccessChecker<T, TId> where T : IEntity<TId>
{
    #region Ctor

    private readonly IAccessChecker<T, TId> _accessChecker;
    private readonly DbContext _dbContext;
    private readonly ITicketUserProvider _ticketUserProvider;
    /// <summary>
    /// Given by the factory: DashboardId or ApplicationId of a SharedResource.
    /// </summary>
    private readonly Func<SharedResource, TId> _funcGettingSharedResourceId;

    public AccessCheckerTicketDecorator(IAccessChecker<T, TId> accessChecker, 
        ZaldeTecDatabaseContext dbContext, 
        ITicketUserProvider ticketUserProvider,
        Func<SharedResource, TId> funcGettingSharedResourceId)
    {
        _accessChecker = accessChecker;
        _dbContext = dbContext;
        _ticketUserProvider = ticketUserProvider;
        _funcGettingSharedResourceId = funcGettingSharedResourceId;
    }

    #endregion


    /// <summary>
    /// A single static array shared by every instance of this closed generic type.
    /// </summary>
    private static readonly AllowOperationType[] TicketUserAllowedOperations = { AllowOperationType.Read, AllowOperationType.ExportData };

    /// <summary>
    /// Returns the wrapped checker's task directly without awaiting it, so its exceptions reach the
    /// caller unchanged.
    /// </summary>
    public Task<IQueryable<T>> AddAccessFilterAsync(IQueryable<T> resourcesQuery, 
        AllowOperationType accessOperation,
        string? userId = null,
        CancellationToken cToken = default)
        => _accessChecker.AddAccessFilterAsync(resourcesQuery, accessOperation, userId, cToken);

    public Task<bool> CheckAsync(T resource,
        AllowOperationType accessOperation,
        string? userId = null,
        CancellationToken cToken = default)
        => _accessChecker.CheckAsync(resource, accessOperation, userId, cToken);

    public Task<IEnumerable<AllowOperationType>> GetAccessOperationsAsync(T resource,
        string? userId = null,
        CancellationToken cToken = default)
    {
        return _accessChecker.GetAccessOperationsAsync(resource, userId, cToken);
    }

    public Task<Dictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync(IQueryable<T> resources,
        string? userId = null,
        CancellationToken cToken = default)
    {
        return _accessChecker.GetAccessOperationsAsync(resources, userId, cToken);
    }
}

/*
 * Access checks by ticket: one checks a single operation on a resource given its type and id, one
 * lists the shared resources a ticket allows reading, and one reports the allowed operations.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

public interface ITicketUserAccessChecker
{
    public Task<bool> CheckByTicketAsync<T>(ResourceType resourceType,
        T resourceId,
        AllowOperationType accessOperation,
        string ticket,
        CancellationToken cToken = default);

    public Task<ReadAllowedSharedResourcesInfo> GetAllowedSharedResourcesByTicketAsync(string ticket, CancellationToken cToken = default);

    /// <summary>
    /// The element type is nullable, so entries in the returned array may be null.
    /// </summary>
    AllowOperationType?[] GetAllowedOperations();
}

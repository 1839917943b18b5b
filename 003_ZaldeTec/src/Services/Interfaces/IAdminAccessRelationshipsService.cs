/*
 * Declares the contract for admin access checks and for keeping a user's admin security rules in
 * step. It offers add-or-remove by rule or by user id, removal, and management of one or many
 * users driven by a change type. It also lists the admin pages a user can reach and has several
 * overloads that ask whether an operation type is allowed on one or more admin page types, most
 * with an optional user id.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Admin;

namespace ZaldeTec.Services.Interfaces;

public interface IAdminAccessRelationshipsService
{
    Task<IOperationResult<AdminSecurityRule>> AddOrRemoveAsync(AdminSecurityRule rule, CancellationToken cancellationToken = default);
    Task AddOrRemoveAsync(string userId, CancellationToken cancellationToken = default);
    Task<AdminPages> GetAccessibleAdminPages(string? userId = null);
    Task<bool> IsMethodAccessible(AdminPageType adminPageType, AllowOperationType operationType, string? userId = null, CancellationToken cToken = default);
    Task<bool> IsMethodAccessible(List<AdminPageType> adminPageTypes, AllowOperationType operationType, string? userId = null);
    Task<bool> IsUserMethodAccessible(AdminPageType adminPageType, AllowOperationType operationType, string userId);
    Task<bool> IsMethodAccessible(AdminPageType adminPageType, IEnumerable<AllowOperationType> operationTypes);
    Task<bool> IsMethodAccessible(AllowOperationType operationType);
    Task RemoveAsync(string userId, CancellationToken cancellationToken = default);
    
    Task ManageAccessesAsync(string userId, Core.Enums.ChangeType changeType, CancellationToken cancellationToken = default);
    /// <summary>
    /// Manage multiple users with specific behavior.
    /// </summary>
    Task ManageAccessesAsync(IEnumerable<string> userIds, Core.Enums.ChangeType changeType, CancellationToken cancellationToken = default);
        
    /// <summary>
    /// Returns the same service type, so a check can be chained after it; the reason defaults to a
    /// fixed admin permission text.
    /// </summary>
    IAdminAccessRelationshipsService WithTrace(string reason = "Check admin permissions");
}

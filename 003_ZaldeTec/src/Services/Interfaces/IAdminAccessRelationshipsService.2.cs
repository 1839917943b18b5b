/*
 * Declares the contract for admin access: adding or removing security rules, listing the admin
 * pages a user can reach, checking whether an operation type is allowed on one or more pages, and
 * managing a user's accesses by change type.
 */
#nullable enable
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models.Admin;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Admin;

namespace ZaldeTec.Services.Interfaces
{
    public interface IAdminAccessRelationshipsService
    {
        /// <summary>
        /// Takes a rule and returns it inside an operation result. The overload below takes only a
        /// user id and returns no value.
        /// </summary>
        Task<IOperationResult<AdminSecurityRule>> AddOrRemoveAsync(AdminSecurityRule rule, CancellationToken cancellationToken = default);
        Task AddOrRemoveAsync(string userId, CancellationToken cancellationToken = default);
        Task<AdminPages> GetAccessibleAdminPages(string? userId = null);
        /// <summary>
        /// The IsMethodAccessible overloads that accept a userId make it optional with a default of
        /// null. The list and sequence overloads accept several page types or operation types in
        /// one call.
        /// </summary>
        Task<bool> IsMethodAccessible(AdminPageType adminPageType, AllowOperationType operationType, string? userId = null);
        Task<bool> IsMethodAccessible(List<AdminPageType> adminPageTypes, AllowOperationType operationType, string? userId = null);
        /// <summary>
        /// Unlike the IsMethodAccessible overloads, userId is required here and is not nullable.
        /// </summary>
        Task<bool> IsUserMethodAccessible(AdminPageType adminPageType, AllowOperationType operationType, string userId);
        Task<bool> IsMethodAccessible(AdminPageType adminPageType, IEnumerable<AllowOperationType> operationTypes);
        Task<bool> IsMethodAccessible(AllowOperationType operationType);
        Task RemoveAsync(string userId, CancellationToken cancellationToken = default);
        Task ManageAccessesAsync(string userId, ChangeType changeType, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes a sequence of user ids with one change type, instead of a single id.
        /// </summary>
        Task ManageAccessesAsync(IEnumerable<string> userIds, ChangeType changeType, CancellationToken cancellationToken = default);
    }
}

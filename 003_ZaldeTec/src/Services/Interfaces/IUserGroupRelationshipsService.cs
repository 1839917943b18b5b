/*
 * Manages which groups a user belongs to, for one user or for several user ids at once.
 */
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.Interfaces;

public interface IUserGroupRelationshipsService
{
    Task<IOperationResult> AddOrUpdateGroupToUserAsync(string userId, int[] groupIds);
    Task BulkDeleteGroupsForUsersAsync(string[] userIds, CancellationToken cancellationToken = default);
    Task<IList<string>> GetUserGroupNames(string userId);
    Task<List<int>> GetUserGroupsIdsAsync(string userId);
    /// <summary>
    /// Sets the groups and the inactive flag together for the listed users in one call.
    /// </summary>
    Task<IOperationResult> BulkChangeUsersGroupsAndInactiveFieldAsync(string[] usersIds, int[] groupsIds, bool inactive, CancellationToken cancellationToken = default);
}

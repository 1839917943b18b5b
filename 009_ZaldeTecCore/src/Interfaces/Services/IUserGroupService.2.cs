/*
 * Group lookup and maintenance for a group type T that implements IUserGroup. Queries cover all
 * groups, a filtered and paged list, and lookup by id, name or SID name, each in a single and a
 * batch form; create, update and delete each return the affected group. Every result is wrapped in
 * IOperationResult, and every call takes an optional cancellation token.
 */
using ZaldeTec.Core.Interfaces.DTOs;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Interfaces.Services
{
    public interface IUserGroupService<T> where T : IUserGroup
    {
        public Task<IOperationResult<IEnumerable<T>>> GetAllUserGroupsAsync(CancellationToken cToken = default);

        /// <summary>
        /// IFullRequest carries the paging, filter and ordering for the page that is returned as
        /// PagedList.
        /// </summary>
        public Task<IOperationResult<PagedList<T>>> GetUserGroupPageAsync(IFullRequest<T> request, CancellationToken cToken = default);

        public Task<IOperationResult<T>> GetUserGroupByIdAsync(int id, CancellationToken cToken = default);

        public Task<IOperationResult<IEnumerable<T>>> GetUserGroupByIdsAsync(IEnumerable<int> groupIds, CancellationToken cToken = default);

        /// <summary>
        /// Despite its plural name, this lookup returns a single T for one name.
        /// </summary>
        public Task<IOperationResult<T>> GetUserGroupsByNameAsync(string name, CancellationToken cToken = default);

        public Task<IOperationResult<IEnumerable<T>>> GetUserGroupsByNamesAsync(IEnumerable<string> groupsNames, CancellationToken cToken = default);

        public Task<IOperationResult<T>> GetUserGroupBySidNameAsync(string sidName, CancellationToken cToken = default);

        public Task<IOperationResult<IEnumerable<T>>> GetUserGroupsBySidNamesAsync(IEnumerable<string> sidNames, CancellationToken cToken = default);

        public Task<IOperationResult<T>> CreateUserGroupAsync(T group, CancellationToken cToken = default);

        /// <summary>
        /// The id and the group arrive separately, so the id to update does not come from group.Id.
        /// </summary>
        public Task<IOperationResult<T>> UpdateUserGroupAsync(int id, T group, CancellationToken cToken = default);

        public Task<IOperationResult<T>> DeleteUserGroupAsync(int id, CancellationToken cToken = default);
    }
}

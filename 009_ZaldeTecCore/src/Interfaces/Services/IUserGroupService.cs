/*
 * Create, read, update and delete contract for user groups of a type T that implements IUserGroup.
 * Lookups go by id, name or sid name, each in a single and a batch form, alongside a full list and
 * a paged query. Every call returns an operation result and takes an optional cancellation token.
 */
using ZaldeTec.Core.DTOs;
using ZaldeTec.Core.Interfaces.DTOs;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;

namespace ZaldeTec.Core.Interfaces.Services;

public interface IUserGroupService<T> where T : IUserGroup
{
    Task<IOperationResult<IEnumerable<T>>> GetAllUserGroupsAsync(
        CancellationToken cToken = default);

    /// <summary>
    /// Takes an IFullRequest over T and returns a PagedList of T.
    /// </summary>
    Task<IOperationResult<PagedList<T>>> GetUserGroupPageAsync(
        IFullRequest<T> request,
        CancellationToken cToken = default);

    Task<IOperationResult<T>> GetUserGroupByIdAsync(int id, CancellationToken cToken = default);

    Task<IOperationResult<IEnumerable<T>>> GetUserGroupByIdsAsync(
        IEnumerable<int> groupIds, 
        CancellationToken cToken = default);

    Task<IOperationResult<T>> GetUserGroupsByNameAsync(
        string name,
        CancellationToken cToken = default);

    Task<IOperationResult<IEnumerable<T>>> GetUserGroupsByNamesAsync(
        IEnumerable<string> groupsNames,
        CancellationToken cToken = default);

    Task<IOperationResult<T>> GetUserGroupBySidNameAsync(string sidName,
        CancellationToken cToken = default);

    Task<IOperationResult<IEnumerable<T>>> GetUserGroupsBySidNamesAsync(
        IEnumerable<string> sidNames,
        CancellationToken cToken = default);

    Task<IOperationResult<T>> CreateUserGroupAsync(T group, CancellationToken cToken = default);
    /// <summary>
    /// Takes the id separately from the group object that holds the new values.
    /// </summary>
    Task<IOperationResult<T>> UpdateUserGroupAsync(int id, T group, CancellationToken cToken = default);
    Task<IOperationResult<T>> DeleteUserGroupAsync(int id, CancellationToken cToken = default);
}

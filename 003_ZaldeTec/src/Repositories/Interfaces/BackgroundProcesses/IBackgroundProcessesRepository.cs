/*
 * Repository contract for background processes: the inherited interfaces give get, create, update
 * and delete by id, and this one adds queries by subscriber, by unfinished state or by a list of
 * ids, plus a bulk update, with every result wrapped in an operation result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.BackgroundProcesses;

namespace ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

/// <summary>
/// The inherited GetByIdAsync and DeleteByIdAsync both take an int id, matching the int key used
/// here.
/// </summary>
public interface IBackgroundProcessesRepository : IGetByIdRepository<int, OperationResult<BackgroundProcess>>, ICreateRepository<BackgroundProcess, int, OperationResult<BackgroundProcess>>, IUpdateRepository<BackgroundProcess, int, OperationResult<BackgroundProcess>>, IDeleteRepositoryById<OperationResult>
{
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedUnreadBySubscriberAsync(string userId, CancellationToken cToken = default);
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedBySubscriberAsync(string userId, CancellationToken cToken = default);
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetBySubscriberAsync(string userId, CancellationToken cToken = default);
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedAsync(CancellationToken cToken = default);
    /// <summary>
    /// The processes with the given ids, with their subscriptions; unknown ids are skipped.
    /// </summary>
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default);
    /// <summary>
    /// Bulk counterpart of the inherited single-entity UpdateAsync, returning the processes as an
    /// enumerable.
    /// </summary>
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> UpdateRangeAsync(IEnumerable<BackgroundProcess> entities, CancellationToken cToken = default);
}

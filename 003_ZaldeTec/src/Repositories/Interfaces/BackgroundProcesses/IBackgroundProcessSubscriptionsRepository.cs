using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.BackgroundProcesses;

namespace ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

public interface IBackgroundProcessSubscriptionsRepository : IUpdateRepository<BackgroundProcessSubscription,
    int, OperationResult<BackgroundProcessSubscription>>
{
    /// <summary>
    /// Returns an IQueryable inside the result, so callers can add filters before enumerating it.
    /// </summary>
    Task<IOperationResult<IQueryable<BackgroundProcessSubscription>>> GetFinishedUnreadAsync(string userId, CancellationToken cToken = default);

    /// <summary>
    /// All subscriptions of the user, as a query the caller narrows further.
    /// </summary>
    Task<IOperationResult<IQueryable<BackgroundProcessSubscription>>> GetBySubscriberAsync(string userId, CancellationToken cToken = default);

    /// <summary>
    /// Marks the user's subscriptions to the given background processes as notified of completion.
    /// </summary>
    Task<IOperationResult> UpdateByIdsByNotifiedAsync(IEnumerable<int> backgroundProcessIds, string userId, CancellationToken cToken = default);
}

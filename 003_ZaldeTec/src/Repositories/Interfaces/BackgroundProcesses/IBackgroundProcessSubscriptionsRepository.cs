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
}

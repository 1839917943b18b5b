using ZaldeTec.Database.Entities.BackgroundProcesses;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

/// <summary>
/// Only update comes from the base interface. Reads go through GetFinishedUnreadAsync, which
/// returns an IQueryable inside the result. The query is deferred, so the caller can still filter
/// or page it before it runs against storage.
/// </summary>
public interface IBackgroundProcessSubscriptionsRepository :
    IUpdateRepository<BackgroundProcessSubscription, int, OperationResult<BackgroundProcessSubscription>>
{
    /// <summary>
    ///     Возвращает завершённые подписки на фоновые процессы, для которых пользователь <paramref name="userId"/> не посмотрел результат
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>
    ///     Завершённые подписки на фоновые процессы, для которых пользователь <paramref name="userId"/> не посмотрел результат
    /// </returns>
    Task<IOperationResult<IQueryable<BackgroundProcessSubscription>>> GetFinishedUnreadAsync(string userId, CancellationToken cToken = default(CancellationToken));
}

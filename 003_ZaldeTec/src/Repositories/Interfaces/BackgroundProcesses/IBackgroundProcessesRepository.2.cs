using ZaldeTec.Database.Entities.BackgroundProcesses;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

/// <summary>
/// Full create, read, update and delete by int id, plus four read paths. GetUnfinishedAsync ignores
/// subscribers. GetBySubscriberAsync returns everything the user is subscribed to, finished or not.
/// GetUnfinishedBySubscriberAsync keeps only unfinished processes, even those whose result the user
/// already opened. GetUnfinishedUnreadBySubscriberAsync narrows further: only processes whose
/// result the user has not opened and whose link to the user still exists. These return plain
/// enumerables, unlike the subscription repository, which hands out a query.
/// </summary>
public interface IBackgroundProcessesRepository :
    IGetByIdRepository<int, OperationResult<BackgroundProcess>>,
    ICreateRepository<BackgroundProcess, int, OperationResult<BackgroundProcess>>,
    IUpdateRepository<BackgroundProcess, int, OperationResult<BackgroundProcess>>,
    IDeleteRepositoryById<OperationResult>
{
    /// <summary>
    ///     Возвращает фоновые процессы, к результату которых пользователь <paramref name="userId"/> не обращался, а связь пользователя с ними не удалялась
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>
    ///     Перечень фоновых процессов, к результату которых пользователь <paramref name="userId"/> не обращался, а связь пользователя с ними не удалялась
    /// </returns>
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedUnreadBySubscriberAsync(string userId, CancellationToken cToken = default(CancellationToken));

    /// <summary>
    ///     Возвращает незавершённые фоновые процессы, на которые подписан пользователь <paramref name="userId"/> (даже те, к результату которых он уже обращался)
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>
    ///     Перечень незавершённых фоновых процессов, на которые подписан пользователь <paramref name="userId"/>
    /// </returns>
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedBySubscriberAsync(string userId, CancellationToken cToken = default(CancellationToken));

    /// <summary>
    ///     Возвращает фоновые процессы, на которые подписан пользователь <paramref name="userId"/>
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>
    ///     Перечень фоновых процессов, на которые подписан пользователь <paramref name="userId"/>
    /// </returns>
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetBySubscriberAsync(string userId, CancellationToken cToken = default(CancellationToken));

    /// <summary>
    ///     Возвращает незавершённые фоновые процессы
    /// </summary>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>
    ///     Перечень незавершённых фоновых процессов
    /// </returns>
    Task<IOperationResult<IEnumerable<BackgroundProcess>>> GetUnfinishedAsync(CancellationToken cToken = default(CancellationToken));
}

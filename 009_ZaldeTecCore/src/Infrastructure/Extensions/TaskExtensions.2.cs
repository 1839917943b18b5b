/*
 * Blocks on a Task, Task<T> or AsyncLazy<T> until it completes, through its awaiter, so a failure
 * rethrows the original exception rather than an AggregateException.
 */
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// The token is checked once before blocking; cancelling it later does not interrupt the wait.
    /// </summary>
    public static T GetSynchronousResult<T>(this Task<T> task, CancellationToken cToken = default)
    {
        cToken.ThrowIfCancellationRequested();
        return task.GetAwaiter().GetResult();
    }

    public static void GetSynchronousResult(this Task task, CancellationToken cToken = default)
    {
        cToken.ThrowIfCancellationRequested();
        task.GetAwaiter().GetResult();
    }

    public static T GetSynchronousResult<T>(this AsyncLazy<T> task, CancellationToken cToken = default)
    {
        cToken.ThrowIfCancellationRequested();
        return task.GetAwaiter().GetResult();
    }
}

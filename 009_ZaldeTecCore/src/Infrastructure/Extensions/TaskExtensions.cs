using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// The token is checked only before blocking; cancelling later does not unblock the call.
    /// GetResult rethrows the task's own exception, not an AggregateException.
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
    /// <summary>
    /// Stops waiting on cancellation but does not stop the task, which keeps running. If both have
    /// finished, cancellation wins and throws.
    /// </summary>
    public static async Task<T> WithCancellationAsync<T>(this Task<T> task, CancellationToken cToken)
    {
        // The task we'll use to complete early if the original doesn't complete
        var cancellationTask = Task.Delay(-1, cToken);

        // Run both tasks, using Task.WhenAny to return when the first completes
        await Task.WhenAny(task, cancellationTask).ConfigureAwait(false);

        // Throw an exception if cancellation triggered first
        cToken.ThrowIfCancellationRequested();

        // Return the result of the original task
        return await task.ConfigureAwait(false);
    }
    /// <summary>
    /// Same rules as the generic overload. With CancellationToken.None the delay never ends, so
    /// this simply awaits the task.
    /// </summary>
    public static async Task WithCancellationAsync(this Task task, CancellationToken cToken)
    {
        var cancellationTask = Task.Delay(-1, cToken);

        await Task.WhenAny(task, cancellationTask).ConfigureAwait(false);
        cToken.ThrowIfCancellationRequested();
        await task.ConfigureAwait(false);
    }
}

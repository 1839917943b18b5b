/*
 * Runs two asynchronous queries in order, passing the first result and a session-reopen callback
 * to the second, and returns both results as a tuple.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.Implementation
{
    internal static class ClickhouseSessionLockWorkaround
    {
        internal static async Task<(TFirst First, TSecond Second)> ExecuteWithSessionRefreshAsync<TFirst, TSecond>(
            Func<CancellationToken, Task<TFirst>> firstQueryAsync,
            Func<CancellationToken, Task> reopenSessionAsync,
            Func<TFirst, Func<CancellationToken, Task>, CancellationToken, Task<TSecond>> secondQueryAsync,
            CancellationToken cToken = default)
        {
            // All three delegates are checked before any query starts, so a null argument throws
            // before anything runs.
            ArgumentNullException.ThrowIfNull(firstQueryAsync);
            ArgumentNullException.ThrowIfNull(reopenSessionAsync);
            ArgumentNullException.ThrowIfNull(secondQueryAsync);

            var firstResult = await firstQueryAsync(cToken);
            // The reopen callback is not invoked here; the second query receives it with the same
            // token and decides whether to call it.
            var secondResult = await secondQueryAsync(firstResult, reopenSessionAsync, cToken);
            return (firstResult, secondResult);
        }
    }
}

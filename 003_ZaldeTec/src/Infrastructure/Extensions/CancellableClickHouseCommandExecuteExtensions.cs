/*
 * Wraps ClickHouse non-query, reader and scalar execution so that a timeout, which surfaces as a
 * TaskCanceledException wrapping a TimeoutException, also cancels the caller's token source before
 * the exception is rethrown. Every method checks both arguments, runs the command with
 * tokenSource.Token and rethrows the original exception unchanged.
 */
using ClickHouse.Client.ADO;

using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class CancellableClickHouseCommandExecuteExtensions
    {
        public static async Task<int> ExecuteCancellableNonQueryAsync(this ClickHouseCommand command, CancellationTokenSource tokenSource)
        {
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(tokenSource);

            // The exception filter matches only timeout-caused cancellations, so a cancellation
            // that came from the token itself propagates without cancelling the source again.
            try
            {
                return await command.ExecuteNonQueryAsync(tokenSource.Token);
            }
            catch (TaskCanceledException e) when (e.InnerException is TimeoutException)
            {
                // Cancelling the source signals every other operation observing this token, and
                // the bare throw keeps the original stack trace.
                await tokenSource.CancelAsync();
                throw;
            }
        }

        public static async Task<System.Data.Common.DbDataReader> ExecuteCancellableReaderAsync(this ClickHouseCommand command, CancellationTokenSource tokenSource, CommandBehavior behavior = CommandBehavior.Default)
        {
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(tokenSource);

            try
            {
                // The behavior argument is passed straight through and defaults to
                // CommandBehavior.Default.
                return await command.ExecuteReaderAsync(behavior, tokenSource.Token);
            }
            catch (TaskCanceledException e) when (e.InnerException is TimeoutException)
            {
                tokenSource.Cancel();
                throw;
            }
        }

        public static async Task<object> ExecuteCancellableScalarAsync(this ClickHouseCommand command, CancellationTokenSource tokenSource)
        {
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(tokenSource);

            try
            {
                return await command.ExecuteScalarAsync(tokenSource.Token);
            }
            catch (TaskCanceledException e) when (e.InnerException is TimeoutException)
            {
                tokenSource.Cancel();
                throw;
            }
        }
    }
}

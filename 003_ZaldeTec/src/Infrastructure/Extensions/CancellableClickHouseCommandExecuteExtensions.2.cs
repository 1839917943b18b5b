/*
 * Wraps the three ClickHouse command execution calls so that a timeout also cancels the caller's
 * token source. Each method checks its arguments, runs the command with the source's token, and on
 * a TaskCanceledException whose inner exception is a TimeoutException calls Cancel on the source
 * before rethrowing. Other work that shares the same source is therefore stopped as well.
 */
using System.Data;
using System.Data.Common;
using ClickHouse.Client.ADO;

namespace ZaldeTec.Infrastructure.Extensions;

public static class CancellableClickHouseCommandExecuteExtensions {
    public static async Task<int> ExecuteCancellableNonQueryAsync(
        this ClickHouseCommand command, CancellationTokenSource tokenSource) {
        
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(tokenSource);

        try {
            int result = await command.ExecuteNonQueryAsync(tokenSource.Token);
            return result;
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException) {
            // Only a cancellation caused by a timeout reaches here; a cancellation from the token
            // itself propagates untouched. The bare throw keeps the original exception and stack
            // trace.
            tokenSource.Cancel();
            throw;
        }
    }

    public static async Task<DbDataReader> ExecuteCancellableReaderAsync(
        this ClickHouseCommand command, CancellationTokenSource tokenSource,
        CommandBehavior behavior = CommandBehavior.Default) {
        
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(tokenSource);

        try {
            DbDataReader result =
                await command.ExecuteReaderAsync(behavior, tokenSource.Token);
                
            return result;
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException) {
            tokenSource.Cancel();
            throw;
        }
    }

    public static async Task<object?> ExecuteCancellableScalarAsync(
        this ClickHouseCommand command, CancellationTokenSource tokenSource) {
        
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(tokenSource);

        try {
            object? result = await command.ExecuteScalarAsync(
                tokenSource.Token);
                
            return result;
        }
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException) {
            tokenSource.Cancel();
            throw;
        }
    }
}

/*
 * Prefixes the SQL of every reader command with a block comment carrying this record's Id.
 * Asterisks are stripped first, so the Id can never contain the closing marker of the comment. A
 * null Id produces an empty tag. The async hook reuses the sync one.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Data.Common;

namespace ZaldeTec.Database.DbContext.Interceptors;

public sealed record SessionTagInterceptor (string Id) : IDbCommandInterceptor
{
    public InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    {
        var safeId = Id?.Replace("*", string.Empty);

        command.CommandText = $"/* Request ID: {safeId} */\n" +
                              $"{command.CommandText}";

        return result;
    }

    public ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult(ReaderExecuting(command, eventData, result));
    }
}

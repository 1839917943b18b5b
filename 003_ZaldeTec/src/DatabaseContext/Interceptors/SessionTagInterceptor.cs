/*
 * Prefixes each reader command EF Core runs with a SQL comment holding the request Id; non-query
 * and scalar commands are left unchanged.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace ZaldeTec.DatabaseContext.Interceptors;

public sealed record SessionTagInterceptor(string Id) : IDbCommandInterceptor
{
    public InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData,
        InterceptionResult<DbDataReader> result)
    {
        command.CommandText = $"/* Request ID: {Id?.Replace("*/", string.Empty)} */\n" + command.CommandText;
        return result;
    }

    public ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
        DbCommand command,
        CommandEventData eventData,
        InterceptionResult<DbDataReader> result,
        CancellationToken cancellationToken = new CancellationToken())
        => new(ReaderExecuting(command, eventData, result));
}

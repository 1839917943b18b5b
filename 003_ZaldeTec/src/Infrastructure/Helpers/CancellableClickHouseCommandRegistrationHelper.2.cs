/*
 * Links a ClickHouse command to a CancellationToken. The command gets a unique query id, and
 * cancelling the token runs KILL QUERY for that id over a second connection opened from the same
 * connection string. CreateCancellableCommand builds a new command and passes it on,
 * MakeCancellable adapts an existing one, and GetKillQuerySql builds the statement the callback
 * sends.
 */
using ClickHouse.Client;
using ClickHouse.Client.ADO;
using ZaldeTec.Clickhouse.Extensions;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Clickhouse.Interfaces;
using ZaldeTec.Core.Infrastructure.Extensions;

namespace ZaldeTec.Infrastructure.Helpers;

public static class CancellableClickHouseCommandRegistrationHelper
{
    public static ClickHouseCommand MakeCancellable(this ClickHouseCommand command, IClickhouseConnectionFactory connectionFactory, CancellationToken cancellationToken)
    {
        // A default token cannot be cancelled, and a command with no connection has nothing to
        // reconnect with, so either one is returned unchanged, with no query id and no callback.
        if (cancellationToken == default(CancellationToken) || command.Connection == null)
        {
            return command;
        }

        // This is read once, at registration, so the kill connection uses the string as it is now.
        // The raw string is preferred when the connection exposes one.
        string? connString = (command.Connection as IClickhouseAdditionalInfos)?.RawConnectionString ?? command.Connection.ConnectionString;

        command.QueryId = Guid.NewGuid().ToString();

        // The callback runs on the thread that calls Cancel, or at once inside Register if the
        // token is already cancelled. It blocks there while it connects and sends the kill
        // statement.
        cancellationToken.Register(() =>
        {
            var connectionArgs = ((ClickHouseConnection)command.Connection).GetConnectionArguments(connString, null);

            using var killConnection = connectionFactory.GetConnectionAsync(connectionArgs).GetSynchronousResult();

            killConnection.Open();

            var killCommand = killConnection.CreateCommand();
            killCommand.CommandText = command.GetKillQuerySql();

            killCommand.ExecuteNonQuery();
            killConnection.Close();
        });

        return command;
    }

    public static ClickHouseCommand CreateCancellableCommand(this IClickHouseConnection connection, IClickhouseConnectionFactory connectionFactory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(connectionFactory);

        ClickHouseCommand command = connection.CreateCommand();

        return command.MakeCancellable(connectionFactory, cancellationToken);
    }

    public static string GetKillQuerySql(this ClickHouseCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Backslashes are doubled before quotes are escaped, so the backslash placed in front of a
        // quote is not doubled again: a'b becomes a\'b. A null id gives query_id=''.
        string? queryId = command.QueryId?.Replace("\\", "\\\\").Replace("'", "\\'");

        return $"KILL QUERY WHERE query_id='{queryId}'";
    }
}

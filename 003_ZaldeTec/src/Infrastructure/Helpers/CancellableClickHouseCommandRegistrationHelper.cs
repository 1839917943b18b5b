/*
 * Makes a ClickHouse command cancellable by tagging it with a fresh query id and registering a
 * callback on the token that opens a second connection and sends KILL QUERY for that id.
 * CreateCancellableCommand creates a command on a connection and passes it through
 * MakeCancellable, and GetKillQuerySql builds the kill statement from the command's id. The id has
 * to be in place before the command executes, so MakeCancellable must run before execution.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Clickhouse.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using System;
using System.Threading;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class CancellableClickHouseCommandRegistrationHelper
    {
        public static ClickHouseCommand MakeCancellable(this ClickHouseCommand command, IClickhouseConnectionFactory connectionFactory, CancellationToken cancellationToken)
        {
            // A default token, such as CancellationToken.None, can never fire, and a command
            // without a connection has nothing to build a kill connection from, so in both cases
            // the command is returned unchanged and gets no query id.
            if (cancellationToken == default(CancellationToken) || command.Connection == null)
            {
                return command;
            }


            string connectionString;
            if (command.Connection is IClickhouseAdditionalInfos clickhouseConnection)
            {
                connectionString = clickhouseConnection.RawConnectionString;
            }
            else
            {
                connectionString = command.Connection.ConnectionString;
            }

            // The kill statement matches the running query by this id, so it is assigned here,
            // ahead of execution.
            command.QueryId = Guid.NewGuid().ToString();

            // Runs when the token is cancelled; any exception from opening the connection or
            // sending the kill is swallowed, so the callback never throws back into the code that
            // cancels.
            cancellationToken.Register(() =>
            {
                try
                {
                    // Create a separate connection using the same connection string, instead of the _connection, bcs while this connection is still executing Command (while canellationToken not triggered), the killing query is sent with an exception "Cannot process parallel queries using single ClickHouseConnection instance". 
                    using var killQueryConnection = new ClickHouseConnection(command.Connection.ConnectionString);
                    killQueryConnection.Open();

                    using var killQueryCommand = killQueryConnection.CreateCommand();
                    killQueryCommand.QueryId = Guid.NewGuid().ToString();
                    killQueryCommand.CommandText = command.GetKillQuerySql();

                    killQueryCommand.ExecuteNonQuery();

                    killQueryConnection.Close();
                }
                catch
                {
                }
            });

            return command;
        }


        public static ClickHouseCommand CreateCancellableCommand(this IClickHouseConnection connection,
            IClickhouseConnectionFactory connectionFactory,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(connectionFactory);

            var command = connection.CreateCommand();

            return command.MakeCancellable(connectionFactory, cancellationToken);
        }

        public static string GetKillQuerySql(this ClickHouseCommand command)
        {
            ArgumentNullException.ThrowIfNull(command);

            // Backslashes are doubled before quotes are escaped, so the backslash inserted in
            // front of a quote is not doubled again; for example a'b becomes a\'b.
            var queryId = command.QueryId?.Replace("\\", "\\\\").Replace("'", "\\'");

            return $"KILL QUERY WHERE query_id='{queryId}'";
        }
    }
}

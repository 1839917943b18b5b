/*
 * Closes the connection, rebuilds its connection string from the given one with a fresh random
 * SessionId, and reopens it, so later commands run in a new server session.
 */
using ClickHouse.Client.ADO;

namespace ZaldeTec.Infrastructure.Extensions;

public static class ClickHouseConnectionExtensions {
    public static async Task ReopenWithNewSessionAsync(
        this ClickHouseConnection connection, string connectionString,
        CancellationToken cToken = default) {
        await connection.CloseAsync();
        
        connection.ConnectionString =
            new ClickHouseConnectionStringBuilder(connectionString) {
                SessionId = Guid.NewGuid().ToString()
            }.ToString();
        
        await connection.OpenAsync(cToken);
    }
}

/*
 * Closes a ClickHouse connection and reopens it with a fresh random SessionId, replacing any
 * SessionId already in connectionString, so the reopened connection does not reuse the earlier
 * session.
 */
using ClickHouse.Client.ADO;

namespace ZaldeTec.Infrastructure.Extensions;

public static class ClickHouseConnectionExtensions
{
    public static async Task ReopenWithNewSessionAsync(this ClickHouseConnection connection, string connectionString, CancellationToken cToken = default)
    {
        await connection.CloseAsync();
        ClickHouseConnectionStringBuilder builder = new(connectionString)
        {
            SessionId = Guid.NewGuid().ToString()
        };
        connection.ConnectionString = builder.ToString();
        await connection.OpenAsync(cToken);
    }
}

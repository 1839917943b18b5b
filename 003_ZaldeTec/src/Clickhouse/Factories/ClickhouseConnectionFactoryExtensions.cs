using ClickHouse.Client.ADO;

namespace ZaldeTec.Clickhouse.Factories;

/// <summary>
/// The call shapes of IClickhouseConnectionFactory.GetConnectionAsync its callers use besides the
/// interface's own: named connectionMod/token arguments, and a command timeout for the connection.
/// </summary>
public static class ClickhouseConnectionFactoryExtensions
{
    public static Task<ClickHouseConnection> GetConnectionAsync(
        this IClickhouseConnectionFactory factory,
        string connectionString,
        ClickhouseConnectionMod connectionMod = ClickhouseConnectionMod.Default,
        CancellationToken token = default)
    {
        return factory.GetConnectionAsync(connectionString, connectionMod, token);
    }

    /// <summary>
    /// A timeout, when given, becomes the connection string's Timeout (the command timeout of the
    /// connection); null keeps the one the string carries.
    /// </summary>
    public static Task<ClickHouseConnection> GetConnectionAsync(
        this IClickhouseConnectionFactory factory,
        string connectionString,
        ClickhouseConnectionMod connectionMod,
        TimeSpan? timeout,
        CancellationToken cToken = default)
    {
        if (timeout.HasValue)
        {
            connectionString = new ClickHouseConnectionStringBuilder(connectionString) { Timeout = timeout.Value }.ToString();
        }

        return factory.GetConnectionAsync(connectionString, connectionMod, cToken);
    }
}

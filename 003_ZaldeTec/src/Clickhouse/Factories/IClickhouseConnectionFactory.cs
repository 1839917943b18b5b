using ClickHouse.Client.ADO;

namespace ZaldeTec.Clickhouse.Factories;

public interface IClickhouseConnectionFactory
{
    /// <summary>
    /// A new, not yet opened connection for the connection string. The caller opens and disposes
    /// it.
    /// </summary>
    Task<ClickHouseConnection> GetConnectionAsync(
        string connectionString,
        ClickhouseConnectionMod mode = ClickhouseConnectionMod.Default,
        CancellationToken cToken = default);
}

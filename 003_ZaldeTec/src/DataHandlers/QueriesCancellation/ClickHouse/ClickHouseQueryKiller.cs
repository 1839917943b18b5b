/*
 * Cancels running ClickHouse queries by query id. It sends one KILL QUERY statement that matches
 * every given id and returns the count that the driver reports. The connection is either built
 * from a connection string or supplied by the caller. It is opened on each KillQueries call and
 * closed only in Dispose.
 */
using ClickHouse.Client;
using ClickHouse.Client.ADO;
using ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;
using ZaldeTec.DataHandlers.QueriesCancellation.QueriesKillersCommon;

namespace ZaldeTec.DataHandlers.QueriesCancellation.ClickHouse;

/// <summary>
/// Initianted by some connection, must be disposed.
/// </summary>
[Obsolete("Use CancellableClickHouseCommandRegistrationHelper")]
public sealed class ClickHouseQueryKiller : IQueryKiller
{
    private readonly IClickHouseConnection _connection;

    private readonly ILogger<ClickHouseQueryKiller> _logger;
    
    public ClickHouseQueryKiller(string connectionString, ILogger<ClickHouseQueryKiller> logger)
    {
        if (connectionString is null)
        {
            throw new ArgumentNullException(nameof(connectionString));
        }

        _connection = new ClickHouseConnection(connectionString);
        _logger = logger;
    }

    public ClickHouseQueryKiller(IClickHouseConnection clickHouseConnection, ILogger<ClickHouseQueryKiller> logger)
    {
        if (clickHouseConnection is null)
        {
            throw new ArgumentNullException(nameof(clickHouseConnection));
        }

        _connection = clickHouseConnection;
        _logger = logger;
    }

    /// <summary>
    /// This closes the connection even when the caller supplied it, so that connection is closed
    /// for the caller as well.
    /// </summary>
    public void Dispose()
    {
        _connection.Close();
    }

    public int KillQueries(params Guid[] queries)
    {
        // Each Guid is quoted and joined, so ids a and b become ('a', 'b'). An empty array becomes
        // ('').
        var sqlArray = $"('{String.Join("', '", queries)}')";
        
        _logger.LogInformation(
            "Preparing to kill queries {QueriesArray} on host: database: {DataBase}",
            sqlArray, _connection.Database);
        
        // Open is called on every KillQueries call.
        _connection.Open();

        var command = _connection.CreateCommand();

        command.CommandText = $"KILL QUERY WHERE query_id in {sqlArray}";

        // The driver's affected-row count is returned as is, and the log labels it a checksum.
        var killed = command.ExecuteNonQuery();
        
        _logger.LogInformation("Total killed queries {QueriesArray} on host: database: {DataBase} checksum: {KilledCountCheckSum}",
            sqlArray, _connection.Database, killed);

        return killed;
    }
}

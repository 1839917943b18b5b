/*
 * Logs the ClickHouse warehouse's server version when CheckAndLogVersionAsync is called. It reads
 * the database settings and returns early when no ClickHouse connection is configured. Otherwise
 * it builds a default-mode connection through the factory, opens it and logs the version reported
 * once the connection is open. Failures and cancellation end in a log entry, not an exception, so
 * callers need no error handling.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Clickhouse.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Clickhouse;

/// <summary>
/// Logs the version of the ClickHouse warehouse at start. The warehouse may as well be PostgreSQL,
/// or unreachable: the check then only logs, it never throws, so it cannot stop the start.
/// </summary>
public sealed class ClickhouseVersionChecker : IClickhouseVersionChecker
{
    private readonly IOptions<DatabaseSettings> _databaseSettings;
    private readonly IClickhouseConnectionFactory _connectionFactory;
    private readonly ILogger<ClickhouseVersionChecker> _logger;

    public ClickhouseVersionChecker(
        IOptions<DatabaseSettings> databaseSettings,
        IClickhouseConnectionFactory connectionFactory,
        ILogger<ClickhouseVersionChecker> logger)
    {
        _databaseSettings = databaseSettings;
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public async Task CheckAndLogVersionAsync(CancellationToken cToken = default)
    {
        try
        {
            var databaseSettings = _databaseSettings.Value;

            // A null DataWarehouse section and an empty ClickHouse connection both count as no
            // ClickHouse warehouse, and the method returns before any connection is built.
            if (string.IsNullOrEmpty(databaseSettings.DataWarehouse?.ClickhouseConnection))
            {
                _logger.LogInformation("The data warehouse is not ClickHouse, its version is not checked.");
                return;
            }

            var connectionString = databaseSettings.GetDataWarehouseConnectionString(DataSourceType.Clickhouse);

            // Default mode authenticates with the connection string's own user and password, so
            // the check needs no signed-in user or Kerberos ticket.
            await using var connection = await _connectionFactory.GetConnectionAsync(connectionString, ClickhouseConnectionMod.Default, cToken);
            // Opening the connection asks the server for its version.
            await connection.OpenAsync(cToken);

            _logger.LogInformation("ClickHouse data warehouse version: {Version}", connection.ServerVersion);

            await connection.CloseAsync();
        }
        catch (OperationCanceledException) when (cToken.IsCancellationRequested)
        {
            // Only cancellation of this call's own token is logged as a cancellation; an
            // OperationCanceledException raised for any other reason falls through to the general
            // handler below.
            _logger.LogInformation("The ClickHouse version check was cancelled.");
        }
        catch (Exception e)
        {
            // Logged as a warning with the exception attached, not rethrown.
            _logger.LogWarning(e, "Could not check the ClickHouse data warehouse version: {Message}", e.Message);
        }
    }
}

/*
 * Startup check that the application's PostgreSQL server is at least version 15.0. It logs the
 * detected version and stops startup by throwing when the connection fails or the version is
 * older.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZaldeTec.Infrastructure.Helpers;
using Npgsql;

namespace ZaldeTec.Infrastructure.Extensions;

public static class HostExtensions
{
    /// <summary>
    ///     The oldest supported version of PostgreSQL.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    private static readonly Version MinPostgresVersion = new(15, 0);

    /// <summary>
    ///     Check application database version.
    /// </summary>
    public static void EnsurePostgresVersion(this IHost host)
    {
        // The scope is disposed when the method returns, so the resolved services live only for
        // this check.
        using var scope = host.Services.CreateScope();
        var services = scope.ServiceProvider;

        var logger = services.GetRequiredService<ILoggerFactory>()
            .CreateLogger("ZaldeTec.PostgresVersionChecker");

        var versionProvider = services.GetRequiredService<IPostgresVersionProvider>();

        Version? postgresVersion;
        try
        {
            postgresVersion = versionProvider.GetVersion();

            logger.LogInformation("Detected PostgreSQL version: {Version}", postgresVersion);
        }
        catch (NpgsqlException ex)
        {
            logger.LogCritical(ex, "Failed to connect to PostgreSQL to check the version");
            // Connection errors are logged and rethrown unchanged; other exception types from the
            // provider pass through without this log entry.
            throw;
        }

        // Version compares component by component, so 14.9 fails while 15.0 and 16.2 pass.
        if (postgresVersion < MinPostgresVersion)
        {
            string msg = $"Requires PostgreSQL >= {MinPostgresVersion}.0, " +
                         $"but found {postgresVersion}";
            logger.LogCritical(msg);

            throw new InvalidOperationException(msg);
        }
    }
}

/*
 * Startup check that reads the PostgreSQL server version through a scoped provider and logs it. It
 * throws when the server can't be reached or its version is below the minimum.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Infrastructure.Extensions;

public static class HostExtensions
{
    public static void EnsurePostgresVersion(this IHost host)
    {
        // Derives scoped services
        using var scope = host.Services.CreateScope();

        var serviceProvider = scope.ServiceProvider;

        var logger = serviceProvider
            .GetRequiredService<ILoggerFactory>()
            .CreateLogger("ZaldeTec.PostgresVersionChecker");

        var dbInfoProvider = serviceProvider.GetRequiredService<IPostgresVersionProvider>();

        Version postgresVersion;
        try
        {
            postgresVersion = dbInfoProvider.GetVersion();

            logger.LogInformation("Detected PostgreSQL version: {Version}", postgresVersion);
        }
        catch (NpgsqlException ex)
        {
            // Npgsql failures are logged as critical and rethrown unchanged; other exception types
            // pass through without this log entry.
            logger.LogCritical(ex, "Failed to connect to PostgreSQL to check the version");
            throw;
        }

        if (postgresVersion < MinPostgresVersion)
        {
            var message =
                $"Requires PostgreSQL >= {MinPostgresVersion}.0, " +
                $"but found {postgresVersion}";

            logger.LogCritical(message);
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Version compares Major, then Minor, then any further parts, so 14.9 fails, while 15.0 and
    /// 16.2 pass.
    /// </summary>
    private static readonly Version MinPostgresVersion = new(15, 0);
}

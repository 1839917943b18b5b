/*
 * Runs once at host startup and asks ShadowTablesSchemaNameActualizer, resolved from a fresh
 * scope, to actualize the shadow tables' schema name. The actualizer holds the database context
 * and the configured database settings. Certain PostgreSQL errors are swallowed so that a missing
 * database or a missing ShadowTablesInfo table does not stop startup. Stopping does nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Npgsql;
using ZaldeTec.Core.Configuration;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Services.Etl.ShadowTables
{
    public sealed class ShadowTablesSchemaNameActualizer
    {
        #region Private Fields

        private readonly ZaldeTecDatabaseContext _db;
        private readonly DatabaseSettings _databaseSettings;

        #endregion

        #region Ctor

        public ShadowTablesSchemaNameActualizer(ZaldeTecDatabaseContext db, IOptions<DatabaseSettings> databaseSettings)
        {
            _db = db;
            _databaseSettings = databaseSettings.Value;
        }

        #endregion
    }

    public sealed class ShadowTablesSchemaNameHostedService : IHostedService
    {
        #region Private Fields

        private readonly IServiceProvider _serviceProvider;

        #endregion

        public ShadowTablesSchemaNameHostedService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        #region IHostedService implementation

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A new async scope lets scoped services such as the database context be resolved
                // and disposed within this one call.
                await using var scope = _serviceProvider.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<ShadowTablesSchemaNameActualizer>()
                    .ActualizeSchemaNameAsync(cancellationToken);
            }
            catch (PostgresException ex) when (CheckIgnoreEx(ex))
            {
            }
        }

        private static bool CheckIgnoreEx(PostgresException ex)
        {
            // Because && binds tighter than ||, SQLSTATE 3D000 (database does not exist) is always
            // ignored. 42P01 (undefined table) is ignored only when the message mentions
            // ShadowTablesInfo. Any other error propagates and fails startup.
            return string.Equals(ex.SqlState, "3D000", StringComparison.Ordinal) ||
                   string.Equals(ex.SqlState, "42P01", StringComparison.Ordinal)
                   && ex.Message.Contains("ShadowTablesInfo", StringComparison.Ordinal);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // There is no background loop to stop, since all work finished in StartAsync.
            return Task.CompletedTask;
        }

        #endregion
    }
}

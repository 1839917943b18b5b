/*
 * Runs the shadow table schema name actualizer once at host startup, tolerating a database or
 * ShadowTablesInfo table that does not exist yet.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;

namespace ZaldeTec.Services.Etl.ShadowTables
{
    public sealed class ShadowTablesSchemaNameHostedService : IHostedService
    {
        private readonly IServiceProvider _serviceProvider;

        public ShadowTablesSchemaNameHostedService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // An async scope is created per start, so the actualizer and its dependencies are
                // resolved and disposed within this call.
                await using var scope = _serviceProvider.CreateAsyncScope();
                var schemaNameActualizer = scope.ServiceProvider.GetRequiredService<ShadowTablesSchemaNameActualizer>();

                await schemaNameActualizer.ActualizeSchemaNameAsync(cancellationToken);
            }
            catch (PostgresException ex) when (CheckIgnoreEx(ex))
            {
            }
        }

        private static bool CheckIgnoreEx(PostgresException ex)
        {
            // Because && binds tighter than ||, SQLSTATE 3D000 (database does not exist) is
            // ignored regardless of the message. 42P01 (undefined table) is ignored only when the
            // message names ShadowTablesInfo, and any other error propagates.
            return string.Equals(ex.SqlState, "3D000", StringComparison.Ordinal)
                   || string.Equals(ex.SqlState, "42P01", StringComparison.Ordinal) && ex.Message.Contains(
                       "ShadowTablesInfo",
                       StringComparison.Ordinal);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}

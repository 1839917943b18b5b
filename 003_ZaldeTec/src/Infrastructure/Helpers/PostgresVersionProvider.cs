/*
 * Reports the PostgreSQL server version. Each GetVersion call opens a fresh connection to the
 * postgres database, using the configured server and credentials.
 */
using Microsoft.Extensions.Options;
using Npgsql;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Infrastructure.Helpers;

public class PostgresVersionProvider : IPostgresVersionProvider
{
    private readonly string _cs;

    public PostgresVersionProvider(IOptions<DatabaseSettings> options)
    {
        var builder = new NpgsqlConnectionStringBuilder(options.Value.GetPostgreSqlConnectionString())
        {
            Database = "postgres",
        };
        _cs = builder.ConnectionString;
    }

    public Version GetVersion()
    {
        using var conn = new NpgsqlConnection(_cs);
        conn.Open();
        return conn.PostgreSqlVersion;
    }
}

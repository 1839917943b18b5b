/*
 * Maps a database kind to an ADO.NET connection built from a connection string, so callers can
 * work against DbConnection whatever the provider; every branch except ClickHouse constructs the
 * provider's connection directly.
 */
using System.Data.Common;
using System.Data.Odbc;
using ClickHouse.Client.ADO;
using Npgsql;
using MsSqlConnection = Microsoft.Data.SqlClient.SqlConnection;
using OracleManagedConnection = Oracle.ManagedDataAccess.Client.OracleConnection;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;


namespace ZaldeTec.Infrastructure.Helpers
{
    public sealed class DBConnectionsFactory : IDbConnectionsFactory
    {
        private readonly IClickhouseConnectionFactory _clickhouseConnectionFactory;

        public DBConnectionsFactory(IClickhouseConnectionFactory clickhouseConnectionFactory)
        {
            _clickhouseConnectionFactory = clickhouseConnectionFactory;
        }

        public DbConnection CreateDbConnection(DMSType dMSType, string connectionString)
        {
            // Null or empty strings are rejected before the provider is chosen, so even an
            // unsupported kind with an empty string fails here.
            ArgumentException.ThrowIfNullOrEmpty(connectionString);

            return dMSType switch
            {
                DMSType.PostgreSQL => new NpgsqlConnection(connectionString),
                DMSType.MSSQL => new MsSqlConnection(connectionString),
                DMSType.ODBC => new OdbcConnection(connectionString),
                DMSType.ClickHouse => _clickhouseConnectionFactory.GetConnectionAsync(connectionString, ClickhouseConnectionMod.Default).GetSynchronousResult(),
                DMSType.OracleManaged => new OracleManagedConnection(connectionString),
                _ => throw new ArgumentOutOfRangeException(nameof(dMSType))
            };
        }
    }
}

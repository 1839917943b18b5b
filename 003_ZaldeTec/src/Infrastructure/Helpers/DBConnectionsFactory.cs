/*
 * Turns a DMSType and a connection string into a DbConnection for that provider. Four providers
 * are constructed directly, while ClickHouse connections come from the injected factory, whose
 * asynchronous result is waited on synchronously.
 */
using System.Data.Common;
using System.Data.Odbc;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using Microsoft.Data.SqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace ZaldeTec.Infrastructure.Helpers;

public sealed class DBConnectionsFactory : IDbConnectionsFactory
{
    private readonly IClickhouseConnectionFactory _clickhouseConnectionFactory;

    public DBConnectionsFactory(IClickhouseConnectionFactory clickhouseConnectionFactory)
    {
        _clickhouseConnectionFactory = clickhouseConnectionFactory;
    }

    public DbConnection CreateDbConnection(DMSType dMSType, string connectionString)
    {
        // Null or empty strings are rejected before any provider is chosen, so an unknown DMSType
        // with an empty string fails here rather than in the switch.
        ArgumentException.ThrowIfNullOrEmpty(connectionString);
        
        return dMSType switch
        {
            DMSType.PGSQL => new NpgsqlConnection(connectionString),
            DMSType.MSSQL => new SqlConnection(connectionString),
            DMSType.ODBC => new OdbcConnection(connectionString),
            DMSType.ClickHouse =>_clickhouseConnectionFactory.GetConnectionAsync(connectionString).GetSynchronousResult(),
            DMSType.Oracle => new OracleConnection(connectionString),
            _ => throw new ArgumentOutOfRangeException(nameof(dMSType))
        };
    }
}

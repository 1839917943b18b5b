/*
 * Maps each supported DMS type to its ADO.NET provider connection class and returns the new,
 * unopened connection as a common DbConnection. Blank connection strings and unlisted types are
 * rejected with exceptions before any connection object is created.
 */
#pragma warning disable CS0618

using ClickHouse.Client.ADO;
using Npgsql;
using ZaldeTec.Core.Enums;
using System.Data.Odbc;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;

namespace ZaldeTec.Helpers;

public class DBConnectionsFactory
    : AbstractDBConnectionsFactory
{
    public override System.Data.Common.DbConnection CreateDbConnection(DMSType dMSType, string connectionString)
    {
        // Whitespace-only input fails too, so a string of spaces raises ArgumentException instead
        // of reaching a provider constructor.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException($"'{nameof(connectionString)}' cannot be null or whitespace.", nameof(connectionString));
        }

        System.Data.Common.DbConnection dbConnection;

        switch (dMSType)
        {
            case DMSType.PostgreSql:
                dbConnection = new NpgsqlConnection(connectionString);
                break;
            case DMSType.MSSQL:
                dbConnection = new SqlConnection(connectionString);
                break;
            case DMSType.ODBC:
                dbConnection = new OdbcConnection(connectionString);
                break;
            case DMSType.ClickHouse:
                dbConnection = new ClickHouseConnection(connectionString);
                break;
            case DMSType.Oracle:
                dbConnection = new OracleConnection(connectionString);
                break;
            default:
                // Any enum value without a case above, including integers cast to DMSType, ends
                // here.
                throw new ArgumentOutOfRangeException(nameof(dMSType));
        }


        // The caller owns the returned connection and is responsible for opening and disposing it.
        return dbConnection;
    }
}

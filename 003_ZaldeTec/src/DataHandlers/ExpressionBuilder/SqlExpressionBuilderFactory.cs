/*
 * Picks the SQL builder for a data source, either from the runtime type of its data handler or
 * from its configured source type. A native driver and its ODBC counterpart share one builder.
 * Anything unmatched gets the generic SqlExpressionBuilder, whose CastToString and several other
 * members throw NotImplementedException.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.Implementation;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public static class SqlExpressionBuilderFactory
{
    public static SqlExpressionBuilder GetSqlExpressionBuilder(IDatabaseSource databaseSource)
    {
        // Type patterns are tried top to bottom, and a subclass of a listed handler type also
        // matches that type's arm.
        return databaseSource switch
        {
            ClickhouseDataHandler => new ClickHouseExpressionBuilder(),
            MSSQLDataHandler => new MsSqlExpressionBuilder(),
            PostgreSQLDataHandler => new PostgresExpressionBuilder(),
            ApacheHiveDataHandler => new ApacheExpressionBuilder(),
            OracleDataHandler => new OracleExpressionBuilder(),
            _ => new SqlExpressionBuilder()
        };
    }

    public static SqlExpressionBuilder GetSqlExpressionBuilder(DataSourceType dataSourceType)
    {
        return dataSourceType switch
        {
            DataSourceType.Clickhouse or DataSourceType.OdbcClickHouse => new ClickHouseExpressionBuilder(),
            DataSourceType.MSSQL or DataSourceType.OdbcMsSqlServer => new MsSqlExpressionBuilder(),
            DataSourceType.PostgreSQL or DataSourceType.OdbcPostgres => new PostgresExpressionBuilder(),
            DataSourceType.ApacheHive or DataSourceType.OdbcHive => new ApacheExpressionBuilder(),
            DataSourceType.Oracle or DataSourceType.OdbcOracle => new OracleExpressionBuilder(),
            _ => new SqlExpressionBuilder(),
        };
    }
}

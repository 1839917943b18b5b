/*
 * Part of the PostgreSQL data warehouse handler. It streams query results, choosing a connection
 * string by data source category, and reads primary key column names from information_schema. It
 * also makes sure a schema exists, creating it or throwing depending on the auto-create setting,
 * and hands ETL schema lookups to DwhSchemasProvider. The nested ODBC handler forwards
 * PostgreSQL-specific SQL generation to its own PostgreSQLDataHandler instance.
 */
using System.Collections.Immutable;
using Npgsql;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.Implementation.ODBC;
using ZaldeTec.Database.Entities;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        public PostgreSQLDataHandler()
        {}
        /// <summary>
        /// Each OdbcHandler owns a private PostgreSQLDataHandler, so split-column and limit/offset
        /// SQL for ODBC Postgres sources come out the same as for the native handler.
        /// </summary>
        public sealed class OdbcHandler : OdbcDataHandler
        {
            private PostgreSQLDataHandler DbHandler { get; } = new();

            public override DataSourceType Type => DataSourceType.OdbcPostgres;

            /// <summary>
            /// The ODBC DBMS name is derived from the native handler's name through GetOdbcDbmsName
            /// rather than stated separately.
            /// </summary>
            public override string DbmsName => GetOdbcDbmsName(DbHandler.DbmsName);

            public override int MaxNumberOfColumns => DbHandler.MaxNumberOfColumns;

            public override string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias, int position) =>
                DbHandler.SplitNewColumn(delimiter, splitFieldAlias, newFieldAlias, position);

            public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query) =>
                DbHandler.ConstructLimitOffsetPart(limit, offset, query);
        }

        /// <summary>
        /// One expression builder per handler instance, returned by every ExpressionBuilder access.
        /// </summary>
        private readonly PostgresExpressionBuilder nav = new PostgresExpressionBuilder();

        public override PostgresExpressionBuilder ExpressionBuilder => nav;

        #region Query execution

        public override Task<QueryResultStreaming> GetDataSourceQueryResultStreamedAsync(DataSource dataSource, string readingQuery,
            TimeSpan? timeOut = null, string userName = null, CancellationToken cToken = default)
        {
            // Warehouse (DWH) and database (DB) data sources connect with their own parameters. Every other
            // category reads from the warehouse.
            var cnnString = dataSource.Category is 
                DataSourceCategory.DWH or 
                DataSourceCategory.DB
                ? GetConnectionStringFromParameters(dataSource.Parameters)
                : GetDataWarehouseConnectionString();

            return GetQueryResultStreamedInternalAsync(cnnString, readingQuery, cToken);
        }

        #endregion

        /// <summary>
        /// Creates the schema when automatic storage creation is enabled, otherwise throws exception if the schema does not exist.
        /// </summary>
        private async Task CheckExistSchemaAndHandleByStrategyAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, string schemaName, CancellationToken cToken)
        {
            // All three checks run before any SQL is sent, so a null connection, null transaction
            // or empty name fails without touching the database.
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentException.ThrowIfNullOrEmpty(schemaName);

            if (Settings.DatabaseSettings.DataWarehouse.AutoCreateDwhStorage)
            {
                // Checks and creates schema.
                schemaName = QuoteIdentifier(schemaName);
                // IF NOT EXISTS lets this run repeatedly without error, and binding it to the
                // caller's transaction means the schema creation commits or rolls back with that
                // transaction.
                await new NpgsqlCommand($"CREATE SCHEMA IF NOT EXISTS {schemaName}", connection, transaction).ExecuteNonQueryAsync(cToken);
            }
            else
            {
                // This branch receives the name unquoted, unlike the CREATE SCHEMA branch.
                await ThrowIfNotExistSchemaAsync(connection, schemaName, cToken);
            }
        }

    #region abstract methods
        public override async Task<IImmutableList<string>> GetListNamePrimaryKeysOfTableAsync(string schemaName, string tableName, CancellationToken cToken = default)
        {
            var cnnString = GetDataWarehouseConnectionString();

            // A null or empty schema drops the filter, so the table name is matched in every
            // schema. Single quotes are doubled, so O'Brien becomes O''Brien inside the literal.
            var schemaCondition = string.IsNullOrEmpty(schemaName) ? string.Empty : $"AND tc.table_schema = '{schemaName.Replace("'", "''")}' ";
            // Joining on table name, schema and constraint name ties each key column to its own
            // PRIMARY KEY constraint. DISTINCT collapses repeated names, for example when
            // unfiltered tables with the same name in two schemas share a key column name.
            var query = $"SELECT DISTINCT kc.column_name FROM information_schema.table_constraints tc JOIN information_schema.key_column_usage kc ON kc.table_name = tc.table_name AND kc.table_schema = tc.table_schema AND kc.constraint_name = tc.constraint_name " +
                        $"WHERE tc.constraint_type = 'PRIMARY KEY' {schemaCondition}AND tc.table_name = '{tableName?.Replace("'", "''")}' AND kc.ordinal_position is not null ";

            var queryResult = await GetQueryResultStreamedInternalAsync(cnnString, query, cToken);

            // Only the first value of each row is used. Null or empty names are skipped and the
            // rest are quoted for reuse in generated SQL.
            var resultColumnNames =
                queryResult.RowsDataStreaming
                    .Select(x => x.FirstOrDefault()?.ToString())
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Select(QuoteIdentifier)
                    .ToList();

            // A table with no primary key yields the shared empty list instead of null.
            var result = resultColumnNames.Any() ? resultColumnNames.ToImmutableList() : ImmutableList<string>.Empty;
            return result;
        }
        #endregion

        /// <summary>
        /// Gets the storage schema name of the ETL table.
        /// </summary>
        /// <param name="etlTableId">ETL table identificator, that table it's schema will be retrieved</param>
        /// <returns>ETL table destiantion schema</returns>
        public Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default) => DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTableId, cToken);
    }
}

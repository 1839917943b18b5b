/*
 * Supplies the PostgreSQL dialect for the warehouse connection handler, where warehouse tables
 * live in schemas of one database. Each operation opens its own NpgsqlConnection from the
 * warehouse connection string. The copy operation and the empty-schema check create or drop
 * schemas and tables directly through that connection. Errors are wrapped in SqlLoadException or
 * QueryHandleException.
 */
using Npgsql;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataConnectionHandlers;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.QueryBuilders;
using static ZaldeTec.QueryBuilders.DwhKeyword;

namespace ZaldeTec.DataWarehouseConnectionHandlers.Implementation
{
    public class PostgreSQLDataWarehouseConnectionHandler : AbstractDataWarehouseConnectionHandler, IDataWarehouseConnectionHandler
    {
        public PostgreSQLDataWarehouseConnectionHandler(
            DataConnectionHandlerConfig values,
            IDatabaseConnectionHandler databaseConnectionHandler,
            ZaldeTec.DatabaseQueryHandlers.IDatabaseQueryHandler databaseQueryHandler)
            : base(values, databaseConnectionHandler, databaseQueryHandler)
        {
        }

        public override DataSourceType Type => DataSourceType.PostgreSQL;

        /// <summary>
        /// A new builder is created on every access, unlike the single cached instance in the
        /// ClickHouse handler.
        /// </summary>
        protected override SqlExpressionBuilder ExpressionBuilder => new PostgresExpressionBuilder();

        /// <summary>
        /// The engine argument is ignored here. AS TABLE source with the no-data keyword copies the
        /// columns but none of the rows.
        /// </summary>
        protected override string GetDuplicateTableWithoutDataQuery(string source, string target, bool checkExistence, string engine)
        {
            return $"{Create} {Table}{(checkExistence ? " IF NOT EXISTS" : string.Empty)} {QuoteIdentifier(target)} {As} {Table} {QuoteIdentifier(source)} {WithNoData}";
        }

        /// <summary>
        /// The base copy creates the target with ClickHouse's CREATE DATABASE; PostgreSQL keeps the
        /// warehouse tables in schemas of one database, so the target schema is created instead and
        /// the table copied with CREATE TABLE ... AS TABLE, with or without its rows.
        /// </summary>
        public override async Task DuplicateTableAsync(string sourceSchemaName, string targetSchemaName, string originalTableName,
            string duplicateTableName, bool isDataCopyNeeded = false, CancellationToken cToken = default)
        {
            var source = QuoteIdentifier(sourceSchemaName) + "." + QuoteIdentifier(originalTableName);
            var target = QuoteIdentifier(targetSchemaName) + "." + QuoteIdentifier(duplicateTableName);

            try
            {
                await using var dwhConnection = new NpgsqlConnection(GetDataWarehouseConnectionString());
                await dwhConnection.OpenAsync(cToken);

                // The schema is created first so the CREATE TABLE below does not fail when the
                // target schema is new.
                await ExecuteNonQueryAsync(dwhConnection, $"{Create} {Schema} {If} NOT {Exists} {QuoteIdentifier(targetSchemaName)}", cToken);
                // Dropping any existing target lets a repeated copy replace it instead of failing
                // on the name.
                await ExecuteNonQueryAsync(dwhConnection, $"{Drop} {Table} {If} {Exists} {target}", cToken);
                await ExecuteNonQueryAsync(dwhConnection,
                    $"{Create} {Table} {target} {As} {Table} {source} {(isDataCopyNeeded ? "WITH DATA" : WithNoData)}", cToken);
            }
            catch (Exception ex)
            {
                // Any failure, including one during connecting, is rethrown as SqlLoadException
                // with the original message and inner exception.
                throw new SqlLoadException(ex.Message, ex);
            }
        }

        protected override async Task<bool> CheckAndDeleteEmptyStorageSchemaAsync(string databaseSchema, CancellationToken cToken = default)
        {
            await using var dwhConnection = new NpgsqlConnection(GetDataWarehouseConnectionString());
            // The open happens before the try, so a connection failure is not wrapped in
            // QueryHandleException.
            await dwhConnection.OpenAsync(cToken);

            await using var command = dwhConnection.CreateCommand();

            string? dropQuery = null;

            try
            {
                // The comparison is inverted relative to the ClickHouse check, so true already
                // means no tables are listed for the schema.
                command.CommandText = $"{Select} count(*) = 0 {From} pg_catalog.pg_tables {Where} schemaname = @schemaName";
                command.Parameters.AddWithValue("schemaName", ExpressionBuilder.UnquoteIdentifier(databaseSchema));

                var result = await command.ExecuteScalarAsync(cToken);

                // count(*) = 0 comes back as a PostgreSQL boolean, so it is cast directly without
                // a numeric step.
                var isEmptyDatasetLocationSchema = (bool)result!;

                if (isEmptyDatasetLocationSchema)
                {
                    // Without CASCADE, PostgreSQL refuses to drop a schema that still holds other
                    // objects, such as views, and the error is wrapped below.
                    dropQuery = $"{Drop} {Schema} {If} {Exists} " + QuoteIdentifier(databaseSchema);

                    // The same command object is reused, so the schemaName parameter is cleared
                    // because the drop statement takes none.
                    command.Parameters.Clear();
                    command.CommandText = dropQuery;
                    await command.ExecuteNonQueryAsync(cToken);
                }

                return isEmptyDatasetLocationSchema;
            }
            catch (Exception ex)
            {
                // dropQuery is still null when the count query itself failed.
                throw new QueryHandleException($"Error when dropping empty schema", query: dropQuery!, ex);
            }
            finally
            {
                await dwhConnection.CloseAsync();
            }
        }
    }
}

/*
 * Supplies the ClickHouse dialect for the warehouse connection handler by overriding members
 * declared on AbstractDataWarehouseConnectionHandler. It provides the expression builder and the
 * SQL for a structure-only table copy. It drops a database once it holds no tables, and builds the
 * select over a data source's or data set's temp table. Only the empty-database check opens a
 * connection of its own, a read-write one from ClickhouseConnectionFactory. GetTempTableQuery
 * needs DwhSchemasProvider to be set before it is called.
 */
using ClickHouse.Client.ADO;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataConnectionHandlers;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ETL.Helpers;
using System.Data.Common;
using static ZaldeTec.QueryBuilders.DwhKeyword;

namespace ZaldeTec.DataWarehouseConnectionHandlers.Implementation
{
    public class ClickhouseDataWarehouseConnectionHandler : AbstractDataWarehouseConnectionHandler, IDataWarehouseConnectionHandler
    {
        /// <summary>
        /// One builder instance is created with the handler and returned on every access to
        /// ExpressionBuilder.
        /// </summary>
        private ClickHouseExpressionBuilder ClickhouseExpressionBuilder = new ClickHouseExpressionBuilder();

        public ClickhouseDataWarehouseConnectionHandler(
            DataConnectionHandlerConfig values,
            IDatabaseConnectionHandler databaseConnectionHandler,
            ZaldeTec.DatabaseQueryHandlers.IDatabaseQueryHandler databaseQueryHandler)
            : base(values, databaseConnectionHandler, databaseQueryHandler)
        {
        }

        public override DataSourceType Type => DataSourceType.Clickhouse;

        protected override SqlExpressionBuilder ExpressionBuilder => ClickhouseExpressionBuilder;

        /// <summary>
        /// Copies only the structure, because ClickHouse's CREATE TABLE target AS source takes the
        /// source's columns and engine without rows. A non-empty engine adds an ENGINE clause that
        /// replaces the copied engine; an empty or null engine leaves it out.
        /// </summary>
        protected override string GetDuplicateTableWithoutDataQuery(string source, string target, bool checkExistence, string engine)
        {
            string checkExistencePart = checkExistence ? " IF NOT EXISTS" : string.Empty;
            string enginePart = string.IsNullOrEmpty(engine) ? string.Empty : $" {Engine} = {engine}";

            return $"{Create} {Table}{checkExistencePart} {QuoteIdentifier(target)} {As} {QuoteIdentifier(source)}{enginePart}";
        }

        protected override async Task<bool> CheckAndDeleteEmptyStorageSchemaAsync(string databaseSchema, CancellationToken cToken = default)
        {
            // Both commands share this linked source, so cancelling the caller's token cancels
            // whichever of them is running.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
            await using var dwhConnection = await ClickhouseConnectionFactory.GetConnectionAsync(GetDataWarehouseConnectionString(), ClickhouseConnectionMod.ReadWrite, cToken: cToken);

            try
            {
                // The open sits outside the inner try, so a failure to connect reaches the caller
                // unwrapped, while the finally still closes the connection.
                await dwhConnection.OpenAsync();
                string? dropQuery = default;

                try
                {
                    using (ClickHouseCommand command = dwhConnection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token))
                    {
                        // {databaseName:String} is a typed ClickHouse query parameter; the doubled
                        // braces keep the literal braces inside the interpolated string.
                        command.CommandText = $"{Select} count(*) > 0 {From} system.tables {Where} database = {{databaseName:String}}";

                        var databaseParameter = command.CreateParameter();
                        databaseParameter.ParameterName = "databaseName";
                        // system.tables stores bare names, so a quoted schema name must be
                        // unquoted before it can match.
                        databaseParameter.Value = ExpressionBuilder.UnquoteIdentifier(databaseSchema);
                        command.Parameters.Add(databaseParameter);

                        var result = await command.ExecuteCancellableScalarAsync(linkedCts);

                        // ClickHouse returns the comparison as UInt8, read here as a byte: 0
                        // tables gives 0 > 0 = 0, so the database counts as empty, while 3 tables
                        // gives 1.
                        var isEmptyDatasetLocationSchema = (byte)result == 0;

                        if (isEmptyDatasetLocationSchema)
                        {
                            dropQuery = $"{Drop} DATABASE {If} {Exists} " + QuoteIdentifier(databaseSchema);

                            using (var dropCommand = dwhConnection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token))
                            {
                                await InitAndExecuteCancellableCommandAsync(linkedCts, dropCommand, dropQuery);
                            }
                        }

                        return isEmptyDatasetLocationSchema;
                    }
                }
                catch (Exception ex)
                {
                    // The query passed along is null when the failure comes before the drop
                    // statement is built, for example during the count.
                    throw new QueryHandleException($"Error when dropping empty database", query: dropQuery!, ex);
                }
            }
            finally
            {
                await dwhConnection.CloseAsync();
            }
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteCancellableNonQueryAsync; the caller here
        /// ignores it.
        /// </summary>
        private static Task<int> InitAndExecuteCancellableCommandAsync(CancellationTokenSource tokenSource, ClickHouseCommand command, string commandText)
        {
            command.CommandText = commandText;
            return command.ExecuteCancellableNonQueryAsync(tokenSource);
        }

        public override async Task<QueryBuilder> GetTempTableQuery(int dataSourceId, int? dataSetId, bool orderBy = false, bool isPreliminary = false, CancellationToken cToken = default)
        {
            string tempTableSchemaName;
            string tableName;

            // Without a data set, the temp table belongs to the data source alone; with one, both
            // the schema and the table name come from the data set's folder.
            if (dataSetId == null)
            {
                tempTableSchemaName = await DwhSchemasProvider!.GetTempTableSchemaNameByAsync(dataSourceId, cToken);
                tableName = DwhTableNameHelper.GetDwhTableName(dataSourceId, isPreliminary);
            }
            else
            {
                tempTableSchemaName = await DwhSchemasProvider!.GetFolderTempTableSchemaNameAsync(dataSetId.Value, cToken);
                tableName = DwhTableNameHelper.GetDwhTableName(dataSourceId, dataSetId.Value, isPreliminary);
            }

            var queryBuilder = new QueryBuilder(DatabaseQueryHandler)
            {
                SelectPart = orderBy ? "* EXCEPT(RowIndex)" : "*",
                FromPart = $"{QuoteIdentifier(tempTableSchemaName)}.{QuoteIdentifier(tableName)}",
                OrderByPart = orderBy ? "RowIndex" : null
            };

            return queryBuilder;
        }
    }
}

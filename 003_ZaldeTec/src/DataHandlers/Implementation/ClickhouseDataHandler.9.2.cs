/*
 * Loads the result of a data source query into a ClickHouse warehouse table through a temporary
 * table that replaces the permanent one only after the load succeeds. Column metadata comes from a
 * first run of the query through QueryDataService, and a row index column is appended to it. A
 * Log-engine temp table is rebuilt from that metadata in the temp schema. Rows then stream in by
 * bulk copy, in batches sized by the load window setting. The permanent table is then dropped and
 * the temp table renamed to it; any exception is logged and rethrown.
 */
using ClickHouse.Client.Copy;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Factories.DataSet;
using ZaldeTec.SerializationTypes;
using ClickHouse.Client.ADO;
using ZaldeTec.Clickhouse;
using System.Diagnostics;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    public async Task SaveDataFromDataSourceAsync(EtlTable etlTable, QueryBuilder query, string userName, bool isPreliminaryLoad, CancellationToken cToken)
    {
        // Both the table and its data source are required, because the source drives the handler
        // lookup and both table names.
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        var ds = etlTable.DataSource;

        try
        {
            IDatabaseSource db = DataHandlersService.GetEtlDatabaseSourceHandler(ds);
            string tableName = DwhTableNameHelper.GetTempTableName(ds.Id, isPreliminaryLoad);
            string schemaName = await DwhSchemasProvider.GetTempTableSchemaName(cToken);
            // Every command below is bound to this linked token, so cancelling the caller's token
            // also cancels the running ClickHouse commands.
            CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

            string connectionString = GetDataWarehouseConnectionString();
            List<QueryFieldData>? fieldsData = null;

            string etlQuery = query.ToString();

            QueryData queryData = (await QueryDataService
                .GetEtlQueryResultAsync(etlTable, etlQuery, 100, true, cToken)).QueryData;
            // The new list holds a copy of the field metadata, so adding the row index column does
            // not change queryData.FieldData.
            fieldsData = new(queryData.FieldData);

            fieldsData?.Add(CreateRowIndexFieldData());

            // A one-hour (3600 s) timeout is set because a full load can run far longer than a
            // default command timeout.
            connectionString = new ClickHouseConnectionStringBuilder(connectionString)
            {
                Timeout = TimeSpan.FromSeconds(3600)
            }.ConnectionString;

            await using (ClickHouseConnection connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString,
            ClickhouseConnectionMod.Default,
            null,
            cToken))
            {
                ClickHouseCommand cCommand;
                // The database check runs while the connection string still names no database,
                // before the connection is pointed at the temp schema.
                await CheckExistDataBaseAndHandleByStrategyAsync(connection, cts);

                string connectionStringWithDB = new ClickHouseConnectionStringBuilder(connectionString)
                {
                    Database = schemaName,
                    Timeout = TimeSpan.FromSeconds(3600)

                }.ConnectionString;

                connection.ConnectionString = connectionStringWithDB;
                await connection.OpenAsync(cToken);

                // The temp table is dropped first so that the later CREATE TABLE IF NOT EXISTS
                // cannot reuse a leftover table with an older column set.
                string dropTableQuery = $"DROP TABLE IF EXISTS \"{tableName}\"";

                cCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(
                    connection,
                    ClickhouseConnectionFactory,
                    cts.Token);

                await InitAndExecuteCancellableCommandAsync(cts, cCommand, dropTableQuery);

                string createTableQuery = $"CREATE TABLE IF NOT EXISTS \"{tableName}\" ";

                // The column definitions and the bulk copy column list are both built from
                // newFieldData, so the table's column order and the insert order match.
                List<QueryFieldData> newFieldData = fieldsData!.Select(s => new QueryFieldData(s)).ToList();
                List<string> typeDescription = GetTableColumnDescriptions(newFieldData);
                createTableQuery += $"({string.Join(", ", typeDescription)}) ENGINE = Log";

                cCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(
                    connection,
                    ClickhouseConnectionFactory,
                    cts.Token);

                await InitAndExecuteCancellableCommandAsync(cts, cCommand, createTableQuery);

                LoadWindowSizeSettings _setting = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

                // One setting value serves both as the bulk copy batch size and as the bulk size
                // for a preliminary load.
                int rowsPerBulk = _setting.LoadWindowSize.GetValue<int>();

                // The source handler rewrites the original query text, not the earlier etlQuery
                // value, before rows are streamed.
                etlQuery = await db.ModifyQueryForeStorableDotnetTypesAsync(ds, query.ToString(), cToken);

                QueryResultStreaming queryResultStreamed;

                // A preliminary load reads the source in bulks of rowsPerBulk rows, while a full
                // load streams the whole result.
                if (isPreliminaryLoad)
                    queryResultStreamed = await db.GetDataBulkStreamedAsync(ds, etlQuery, rowsPerBulk, null, userName, cToken);
                else
                    queryResultStreamed = await db.GetQueryResultStreamedAsync(ds, etlQuery, userName, cToken);

                using (QueryResultStreaming orderedQueryData = GetOrderedQueryData(queryResultStreamed))
                {
                    using ClickHouseBulkCopy bulkCopyInterface = new(connection)
                    {
                        DestinationTableName = $"{schemaName}.{tableName}",
                        ColumnNames = newFieldData.Select(t => $"`{t.ColumnAlias}`").ToList(),
                        BatchSize = rowsPerBulk
                    };

                    var logger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();

                    try
                    {
                        var sw = Stopwatch.StartNew();
                        // InitAsync has to finish before WriteToServerAsync, which then inserts
                        // rows in batches of BatchSize.
                        await bulkCopyInterface.InitAsync();
                        await bulkCopyInterface.WriteToServerAsync(orderedQueryData.RowsDataStreaming, cToken);
                        sw.Stop();
                        logger.LogInformation("Loading information from datasource with id {DataSource} to DWH : {ms} ms.", ds.Id, sw.ElapsedMilliseconds);
                    }
                    catch (ClickHouseBulkCopySerializationException ex)
                    {
                        ExternalExceptionsHelper.LogError(logger, ex);

                        // The inner message is appended when present, so "A: B" reaches the caller
                        // instead of only the outer text "A".
                        throw new SqlLoadException($"{ex.Message}{(ex.InnerException == null ? string.Empty : $": {ex.InnerException.Message}")}", ex);
                    }

                    string permamentTableName = DwhTableNameHelper.GetDwhTableName(ds.Id, isPreliminaryLoad);

                    // The permanent table is dropped only after all rows are in the temp table, so
                    // a failed load leaves the previous permanent table untouched.
                    var dropPermanentTableQuery = $"DROP TABLE IF EXISTS \"{permamentTableName}\"";
                    cCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(
                        connection,
                        ClickhouseConnectionFactory,
                        cts.Token);

                    await InitAndExecuteCancellableCommandAsync(cts, cCommand, dropPermanentTableQuery);

                    // From the drop above until this rename completes, no permanent table exists.
                    var createPermanentTableQuery = $"RENAME TABLE \"{tableName}\" TO \"{permamentTableName}\"";
                    cCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(
                        connection,
                        ClickhouseConnectionFactory,
                        cts.Token);

                    await InitAndExecuteCancellableCommandAsync(cts, cCommand, createPermanentTableQuery);

                    await connection.CloseAsync();
                }
            }
        }
        catch (Exception e)
        {
            // The exception is logged here and rethrown with its original stack, so callers still
            // see the first failure.
            Logger.LogError(e, "An error occured while loading database data into temp table");
            throw;
        }
    }
}

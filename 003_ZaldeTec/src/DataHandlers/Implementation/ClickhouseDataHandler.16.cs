/*
 * Loads a REST API data source into ClickHouse. It pages the source's records into a fresh temp
 * table, then swaps that table in as datasource_<id>. The first page is fetched up front so that
 * its field list, plus an added Int64 RowIndex column, defines the temp table; later pages are
 * fetched inside the loop by skip and window size. Every SQL statement goes through a cancellable
 * command tied to one linked token source. When transfer logging is requested, progress entries
 * are queued on DatabaseContext at each stage and saved once at the end.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Cronos;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.ExpressionBuilder;
using ZaldeTec.Core.ExternalModels.ExternalDataSources;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Factories.DataSet;
using ZaldeTec.Models.ETL.Factories.Entity;
using ZaldeTec.Models.ETL.Factories.File;
using ZaldeTec.Models.ETL.Factories.File.Excel;
using ZaldeTec.SerializationTypes;
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Threading;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        /// <summary>
        /// When needTransfersLogs is true, etlTable is required, and so is a non-empty userId
        /// unless startFromCrone is set; when logging is off, both are ignored. transferId only
        /// labels the log entries.
        /// </summary>
        private async Task ApiLoadAsync(
            DataSource dataSource,
            bool needTransfersLogs = false,
            Guid transferId = default,
            string? userId = null,
            EtlTable? etlTable = null,
            bool startFromCrone = false,
            CancellationToken cToken = default)
        {
            // Cron runs log under the fixed name ZALDETEC. User runs need userId, but it is
            // checked only when logging is on.
            string uploader = startFromCrone ? "ZALDETEC" : userId!;
            string userOrCrone = startFromCrone ? "cron" : "user";
            string transferIdToString = transferId.ToString();
            // Stays null when logging is off; every later use sits behind a needTransfersLogs
            // check, which is what keeps the null-forgiving dereferences valid.
            DataTransferLogFactory? transferLogFactory = null!;
            if (needTransfersLogs)
            {
                // For a cron run, uploader is the fixed name, so this throws only for a user run
                // with a null or empty userId.
                if (string.IsNullOrEmpty(uploader))
                {
                    throw new ArgumentNullException(nameof(userId));
                }

                ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
                transferLogFactory = new DataTransferLogFactory(
                            etlTable,
                            transferIdToString!,
                            uploader);
            }
            try
            {
                if (needTransfersLogs)
                {
                    DataTransferLog transferLog = transferLogFactory!.Create(
                        startFromCrone ? ActionTypeDataTransfer.UploadToDWHStarted : ActionTypeDataTransfer.UploadToDWHStartedByUser,
                        $"Started uploading to Clickhouse temp table by {userOrCrone}"
                        );
                    DatabaseContext.DataTransferLogs.Add(transferLog);
                }

                // Data is staged under a separate temp name in the temp-table schema, and the live
                // table is replaced only at the final drop and rename.
                string tempTableName = DwhTableNameHelper.GetTempTableName(dataSource.Id);
                string databaseName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                string connectionString = GetDataWarehouseConnectionString();
                if (needTransfersLogs)
                {
                    DataTransferLog transferLog = transferLogFactory!.Create(
                        ActionTypeDataTransfer.DownloadFromFile,
                        "Uploading to Clickhouse temp table from file"
                        );
                    DatabaseContext.DataTransferLogs.Add(transferLog);
                }

                // Set 1 hour timeout for creating connection
                var connectionStringBuilder = new ClickHouseConnectionStringBuilder(connectionString)
                {
                    Timeout = TimeSpan.FromSeconds(3600)
                };
                // Rebuilding through the builder applies the timeout, and the result is the base
                // for both the database-less string and the database-specific string below.
                connectionString = connectionStringBuilder.ConnectionString;

                IRestAPIDataSource restApiHandler = DataHandlersService
                    .GetRestAPIDataSourceHandler(dataSource.DataSourceType);
                LoadWindowSizeSettings settings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                // The window size is both the page size requested from the API and the stop test
                // of the loop below.
                int takenRecordsCount = settings.LoadWindowSize.GetValue<int>();
                // Fetched before the loop so its FieldData can shape the table; the loop's first
                // pass reuses this result instead of fetching skip 0 again.
                QueryData? queryResult = await restApiHandler.ExtractDataBulk(dataSource, skip: 0, takenRecordsCount);

                // Min and Max are cleared on the copied field descriptors; queryFields stays null
                // if the API returned no result.
                List<QueryFieldData>? queryFields = queryResult?.FieldData
                    .Select(s => new QueryFieldData(s)
                    {
                        Min = null,
                        Max = null
                    })
                    .ToList();
                // RowIndex is an extra Int64 column not present in the API fields, appended as the
                // last column of the temp table.
                queryFields?.Add(new QueryFieldData
                {
                    Min = null,
                    Max = null,
                    ColumnName = "RowIndex",
                    ColumnAlias = "RowIndex",
                    FieldType = DataSetFieldType.Number,
                    DataType = DataSetFieldDataType.Int64
                });

                // To make connection that will be used to operate metadata
                // which do not require specified schema
                await using ClickHouse.Client.ADO.ClickHouseConnection connection
                    = await ClickhouseConnectionFactory.GetConnectionAsync(
                        connectionString,
                        cToken: cToken);

                // Check whether the database exists and handle it by strategy.
                CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
                // Runs while the connection string still names no database, so the target database
                // need not exist for this step.
                await CheckExistDataBaseAndHandleByStrategyAsync(connection, linkedCts);

                // Set specific database connection
                var connectionStringBuilderWithDb = new ClickHouseConnectionStringBuilder(connectionString)
                {
                    Database = databaseName,
                    Timeout = TimeSpan.FromSeconds(3600)
                };
                string databaseConnectionString = connectionStringBuilderWithDb.ConnectionString;

                // To make connection that will be used to operate data
                // So with specified database
                connection.ConnectionString = databaseConnectionString;
                // The same connection object is reused, now pointed at databaseName, for every
                // table statement that follows.
                await connection.OpenAsync(cToken);
                if (needTransfersLogs)
                {
                    // Username and password are blanked on a copy of the builder, so the logged
                    // connection string carries no credentials.
                    DataTransferLog transferLog = transferLogFactory!.Create(
                        ActionTypeDataTransfer.DataSourceConnectionEstablished,
                        $"Connection to Clickhouse. Connection string : {new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}"
                        );
                    DatabaseContext.DataTransferLogs.Add(transferLog);
                }

                var sb = new StringBuilder();
                // Dropping first clears rows left in the temp table by an earlier interrupted run,
                // so the CREATE IF NOT EXISTS below builds a fresh, empty table with the current
                // columns.
                sb.Append($"DROP TABLE IF EXISTS \"{tempTableName}\"");
                ClickHouseCommand command = CancellableClickHouseCommandRegistrationHelper.
                        CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                await InitAndExecuteCancellableCommandAsync(linkedCts, command, sb.ToString());

                sb.Clear();
                sb.Append($"CREATE TABLE IF NOT EXISTS \"{tempTableName}\" ");
                List<string> tableColumns = GetTableColumnDescriptions(queryFields);
                sb.Append($"({string.Join(", ", tableColumns)}) ");
                // Log is a simple append-only engine, enough for a staging table that is filled in
                // batches and then renamed.
                sb.Append($"ENGINE = Log");
                command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                await InitAndExecuteCancellableCommandAsync(linkedCts, command, sb.ToString());
                var insertQueryBeginning = $"INSERT INTO \"{tempTableName}\" VALUES ";

                if (needTransfersLogs)
                {
                    DataTransferLog transferLog = transferLogFactory!.Create(
                        ActionTypeDataTransfer.StartUploadingToDWH,
                        $"Started uploading to Clickhouse. Connection string : {new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}"
                        );
                    DatabaseContext.DataTransferLogs.Add(transferLog);
                }

                // bulkRecordsCount holds the size of the last processed page, iterationNumber
                // counts pages, and rowIndex counts rows written so far.
                int bulkRecordsCount = 0;
                int iterationNumber = 0;
                long rowIndex = 0;

                // Stops after the first page shorter than the window, counted after processing.
                // With a window of 1000 and 2500 records, the pages are 1000, 1000 and 500. With
                // exactly 2000 records, a third, empty page ends the loop.
                do
                {
                    // Page offset: with a window of 1000, iterations 0, 1 and 2 use skip 0, 1000
                    // and 2000.
                    int skip = iterationNumber * takenRecordsCount;
                    // Null on every pass after the first, because the end of each pass resets it;
                    // the first pass uses the page fetched above.
                    if (queryResult == null)
                    {
                        queryResult = await restApiHandler.ExtractDataBulk(dataSource, skip, takenRecordsCount);
                    }

                    // rowIndex is passed as the number of rows already written: 0 on the first
                    // page, 1000 on the second with a window of 1000. The processed result
                    // replaces the raw page, so its count and field data drive the insert.
                    queryResult = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResult, rowIndex));
                    bulkRecordsCount = queryResult.QueryResult.Count;

                    // An empty page sends no INSERT, which happens when the record total is an
                    // exact multiple of the window.
                    if (bulkRecordsCount > 0)
                    {
                        // Each record becomes one parenthesised tuple of prepared values, and the
                        // whole page goes out as a single multi-row INSERT statement.
                        var preparedValuesStrings = queryResult.QueryResult.Values
                            .Select(s => "(" + string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s)) + ")");
                        var insertBulkQuery = insertQueryBeginning + string.Join(", ", preparedValuesStrings);

                        command = CancellableClickHouseCommandRegistrationHelper.
                            CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                        await InitAndExecuteCancellableCommandAsync(linkedCts, command, insertBulkQuery);
                    }
                    rowIndex += bulkRecordsCount;
                    iterationNumber++;

                    // Forces the next pass to fetch its own page at the next offset.
                    queryResult = null;
                } while (bulkRecordsCount == takenRecordsCount);

                // Replace the data source table with the temp table
                string tableName = $"datasource_{dataSource.Id}";
                sb.Clear();
                // Between this DROP and the RENAME below, no table named datasource_<id> exists;
                // the rename then moves the staged temp table into that name.
                sb.Append($"DROP TABLE IF EXISTS \"{tableName}\"");
                command = CancellableClickHouseCommandRegistrationHelper.
                        CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                await InitAndExecuteCancellableCommandAsync(linkedCts, command, sb.ToString());

                sb.Clear();
                sb.Append($"RENAME TABLE \"{tempTableName}\" TO \"{tableName}\"");
                command = CancellableClickHouseCommandRegistrationHelper.
                        CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                await InitAndExecuteCancellableCommandAsync(linkedCts, command, sb.ToString());

                await connection.CloseAsync();
                // The success entry is queued only after the rename has completed.
                if (needTransfersLogs)
                {
                    DataTransferLog transferLog = transferLogFactory!.Create(
                        ActionTypeDataTransfer.UploadToDWHSuccess,
                        $"Uploading ended success to Clickhouse. Connection string : {new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}"
                        );
                    DatabaseContext.DataTransferLogs.Add(transferLog);
                }
                await connection.CloseAsync();
            }
            catch (Exception ex)
            {
                // The failure entry records the full exception text; the exception is then
                // rethrown unchanged to the caller.
                if (needTransfersLogs)
                {
                    DataTransferLog transferLog = transferLogFactory!.Create(
                        ActionTypeDataTransfer.UploadToDWHFailed,
                        $"Uploading ended with error to Clickhouse. Error {ex}"
                        );
                    DatabaseContext.DataTransferLogs.Add(transferLog);
                }
                throw;
            }
            // Writes all queued log entries in one save. It is reached only when the try block
            // finishes, because the catch always rethrows.
            await DatabaseContext.SaveChangesAsync(cToken);
        }
    }
}

/*
 * Loads one file-based data source into ClickHouse through a temporary table that is then swapped
 * into place. It builds the column list from the source's field metadata plus a row index column
 * and creates a MergeTree table in the temp schema. For CSV, QVD, JSON and XML it fills the table
 * by streaming bulk copy, and for Excel by paged INSERT statements. It then drops the permanent
 * table and renames the temp table to that name. Progress goes to the optional transfer logger,
 * and any exception is logged as an error and rethrown.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Etl;
using ZaldeTec.Models.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.Implementation
{
    #region API-методы
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        #region Public Methods
        private async Task SingleLoadFileAsync(DataSource dataSource, IEtlReloadingLogger? transferLogger, bool startFromCrone, CancellationToken cToken)
        {
            // Only used in log text; the flag also picks the automatic or manual start action type
            // below.
            var actionStarter = startFromCrone ? "cron" : "user";
            try
            {
                transferLogger?.AddLog(startFromCrone ? ActionTypeDataTransfer.StartAutomaticTemp :
                                                        ActionTypeDataTransfer.StartManualTemp,
                                                        $"Started uploading to Clickhouse temp table by {actionStarter}");
                // The temp table name comes from the data source id and lives in the schema
                // returned on the next line, which later becomes the connection's database.
                var tableName = DwhTableNameHelper.GetTempTableName(dataSource.Id, false);
                var tableSchema = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                var connectionString = GetDataWarehouseConnectionString();
                // Stays null when the query result has no QueryData, in which case the row index
                // column below is not added either.
                var queryFieldDatas = default(List<QueryFieldData>);

                #region Информация о датасорсе и его данных

                transferLogger?
                    .AddLog(ActionTypeDataTransfer.DownloadFromFile, "Uploading to Clickhouse temp table from file");
                var eqip = DataHandlersService.GetEtlDatasourceHandler(dataSource);
                var queryResult = await eqip.GetDataSourceQueryResult(dataSource, false, null, null, false, false, null, cToken);
                var queryData = queryResult.QueryData;

                if (queryData != null)
                {
                    // Each field is copied with Min and Max cleared, so only the column shape is
                    // carried into the table description.
                    queryFieldDatas = queryData.FieldData.Select(s =>
                    {
                        return new QueryFieldData(s) { Min = null, Max = null };
                    }).ToList();
                }
                // The appended row index column is the MergeTree ORDER BY key named in the CREATE
                // statement.
                queryFieldDatas?.Add(CreateRowIndexFieldData());
                // Sets a one-hour timeout (3600 seconds) for the long loads below.
                var connectoinStringBuilder = new ClickHouseConnectionStringBuilder(connectionString) { Timeout = TimeSpan.FromSeconds(3600) };
                #endregion

                // The linked source is cancelled whenever cToken is, and it is passed to every DDL
                // and INSERT command run through InitAndExecuteCancellableCommandAsync.
                var cancelationToken = CancellationTokenSource.CreateLinkedTokenSource(cToken);
                connectionString = connectoinStringBuilder.ConnectionString;
                await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, ClickhouseConnectionMod.Default, default, cToken);

                // Runs on the connection before its connection string is switched to the temp
                // schema.
                await CheckExistDataBaseAndHandleByStrategyAsync(connection, cancelationToken);

                var dataBaseConnectionStringBuilder = new ClickHouseConnectionStringBuilder(connectionString)
                {
                    Database = tableSchema,
                    Timeout = TimeSpan.FromSeconds(3600)
                };
                var clicjhouseConnectionString = dataBaseConnectionStringBuilder.ConnectionString;
                // Re-points the connection at the temp schema with the same timeout, and must
                // happen before OpenAsync on the next line.
                connection.ConnectionString = clicjhouseConnectionString;

                await connection.OpenAsync(cToken);
                // Username and password are blanked in a fresh builder, so the logged connection
                // string carries no credentials.
                transferLogger?.AddLog(ActionTypeDataTransfer.ConnectionToSourceTemp, $"Connection to Clickhouse. " +
                    $"Connection string : {new ClickHouseConnectionStringBuilder(clicjhouseConnectionString) { Password = string.Empty, Username = string.Empty }}");
                // Dropping first means the following CREATE IF NOT EXISTS always makes a fresh
                // table with the current columns.
                var dropQueryText = $"DROP TABLE IF EXISTS \"{tableName}\"";
                await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, dropQueryText);
                var createTableQueryText = $"CREATE TABLE IF NOT EXISTS \"{tableName}\" ";
                var tableDescr = GetTableColumnDescriptions(queryFieldDatas);
                // Produces, for example, CREATE TABLE IF NOT EXISTS "t" (col1 ..., RowIndex ...)
                // ENGINE = MergeTree ORDER BY RowIndex.
                createTableQueryText += $"({string.Join(", ", tableDescr)}) {"ENGINE"} = {"MergeTree"} {"ORDER BY"} {"RowIndex"}";
                await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, createTableQueryText);
                var queryBase = $"INSERT INTO \"{tableName}\" VALUES ";
                var fileDataSource = DataHandlersService.GetFileDataSourceHandler(dataSource);
                var fileDataSources = new string[] { fileDataSource.GetFilePath(dataSource.Parameters) };
                transferLogger?
                    .AddLog(ActionTypeDataTransfer.StartUploadToTempDWH, $"Started uploading to Clickhouse. " +
                    $"Connection string : {new ClickHouseConnectionStringBuilder(clicjhouseConnectionString) { Username = string.Empty, Password = string.Empty }}");
                // Running count of rows already written across Excel pages, passed to
                // GetOrderedQueryData so numbering continues from page to page.
                long globalPackageNumber = 0;
                var windowLoadSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                var blankFileDataSource = fileDataSource as AbstractFileHandler;
                var blankFileDataSourceType = blankFileDataSource.Type;

                // Streamed formats go through bulk copy, Excel goes through paged INSERTs, and any
                // other type throws.
                if (blankFileDataSourceType is DataSourceType.CSV or DataSourceType.QVD or DataSourceType.JSON or DataSourceType.XML)
                {
                    using var queryResultStreaming = await fileDataSource
                        .GetPackageQueryDataStreamedAsync(dataSource.Parameters, cToken);
                    // Checks the column count of the stream, not the number of rows.
                    if (queryResultStreaming.FieldsData.Length == 0)
                    {
                        throw new FileHasNoRecordsException();
                    }
                    // Each wrapper takes the previous one, so rows are ordered, then zero-byte
                    // handled, then date-formatted, and all three are disposed at scope end.
                    using var fixFileZeroByteIssue = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResultStreaming));
                    using var dateFixFile = GetDateFormatingQueryData(fixFileZeroByteIssue);
                    var loggerFactory = LoggerFactory.CreateLogger<ClickhouseDataHandler>();
                    try
                    {
                        var sWatch = Stopwatch.StartNew();
                        // Batch size comes from the load window setting, writes are
                        // single-threaded, and column names are backtick-quoted to match the
                        // streamed field order.
                        using var bc = new ClickHouseBulkCopy(connection)
                        {
                            DestinationTableName = $"{tableSchema}.{tableName}",
                            BatchSize = windowLoadSizeSettings.LoadWindowSize.GetValue<int>(),
                            MaxDegreeOfParallelism = 1,
                            ColumnNames = dateFixFile.FieldsData.Select(fd => $"`{fd.ColumnName}`").ToArray()
                        };
                        // Prepares the bulk copy against the destination table before any rows are
                        // written.
                        await bc.InitAsync();
                        await bc.WriteToServerAsync(dateFixFile.RowsDataStreaming, cToken);
                        sWatch.Stop();
                        loggerFactory.LogInformation("Loading information from datasource with id {DataSource} to DWH : {ms} ms.",
                            dataSource.Id, sWatch.ElapsedMilliseconds);
                    }
                    catch (ClickHouseBulkCopySerializationException cEx)
                    {
                        ExternalExceptionsHelper.LogError(loggerFactory, cEx);
                        // Serialization failures become SqlLoadException, with the inner exception
                        // message appended when one exists.
                        throw new SqlLoadException(cEx.Message + (cEx.InnerException == null ? string.Empty : $": {cEx.InnerException.Message}"), cEx);
                    }
                }
                else if (blankFileDataSourceType == DataSourceType.Excel)
                {
                    // Stays true only if every page of every file came back empty.
                    var hasNoRecords = true;
                    var filePaths = fileDataSources;
                    foreach (var filePath in filePaths)
                    {
                        var load_window_size = windowLoadSizeSettings.LoadWindowSize.GetValue<int>();
                        int pack_data_rows_count = 0;
                        int currentPackNumb = 0;
                        do
                        {
                            // Pages by offset: with a window of 1000, page 2 starts at row 2000.
                            var queryResult2 = await fileDataSource.ExtractDataBulk(dataSource.Parameters, currentPackNumb * load_window_size, load_window_size, filePath);
                            // Emptiness is judged on the raw extract, before ordering and
                            // filtering.
                            if (queryResult2.QueryResult.Any())
                                hasNoRecords = false;
                            queryResult2 = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResult2, globalPackageNumber));
                            pack_data_rows_count = queryResult2.QueryResult.Count;
                            if (pack_data_rows_count > 0)
                            {
                                // One INSERT per page, each row joined as a tuple; row values are
                                // placed into the text as they are, with no quoting added here.
                                var insert_execute_string = queryBase +
                                    string.Join(", ", queryResult2.QueryResult.Values.Select(x => "(" + string.Join(", ", x) + ")"));
                                await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, insert_execute_string);
                            }
                            // Advances by the post-filter row count, which is also what the loop
                            // condition tests.
                            globalPackageNumber += pack_data_rows_count;
                            currentPackNumb++;
                        } while (pack_data_rows_count == load_window_size);
                    }
                    if (hasNoRecords)
                    {
                        throw new FileHasNoRecordsException();
                    }
                }
                else
                {
                    throw new NotImplementedException($"Загрузка во временную таблицу для типа {blankFileDataSourceType} не реализовано.");
                }
                // The permanent table name, for example datasource_42 for id 42, unqualified and
                // so in the connection's temp-schema database.
                var rightFNameWitoutScheme = $"datasource_{dataSource.Id}";
                dropQueryText = $"DROP TABLE IF EXISTS \"{rightFNameWitoutScheme}\"";
                // Drops the previous permanent table so the rename below does not collide with it.
                await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, dropQueryText);
                var renameText = $"RENAME TABLE \"{tableName}\" TO \"{rightFNameWitoutScheme}\"";
                await InitAndExecuteCancellableCommandAsync(cancelationToken, connection, renameText);

                await connection.CloseAsync();
                transferLogger?
                    .AddLog(ActionTypeDataTransfer.EndSuccessTemp,
                    $"Uploading ended success to Clickhouse. " +
                    $"Connection string : {new ClickHouseConnectionStringBuilder(clicjhouseConnectionString) { Username = string.Empty, Password = string.Empty }}");
                await connection.CloseAsync();
            }
            catch (Exception dr)
            {
                // Logs the full exception text, then rethrows with the original stack trace.
                transferLogger?.AddLog(ActionTypeDataTransfer.EndError,
                    $"Uploading ended with error to Clickhouse. Error {dr}");
                throw;
            }
            // Reached only on success, because the catch block always rethrows.
            await DatabaseContext.SaveChangesAsync(cToken);
        }
        #endregion
    }
    #endregion
}

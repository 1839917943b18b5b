/*
 * Loads a file-backed data source into a ClickHouse warehouse table. It builds a column list from
 * the source's query result plus a RowIndex column, recreates a temp table in the source's temp
 * schema, and fills it with rows. It then drops the existing datasource_{id} table and renames the
 * temp table into its place. JSON and XML sources are streamed through ClickHouseBulkCopy, while
 * CSV, S3 and Google Cloud Storage sources are read in fixed-size windows and sent as literal
 * INSERT statements. When transfer logging is requested, each stage adds an entry to
 * DatabaseContext.DataTransferLogs, and these entries are saved only after the whole load
 * succeeds.
 */
using System.Data.Common;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ClickHouse.Client.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DataHandlers.FileDs.Handlers.Interfaces;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ETL.Models.Enums.Interfaces;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Factories.DataSet;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Settings.Services;
using System.Diagnostics;
using ZaldeTec.Clickhouse;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    protected override async Task LoadDataToTempTable(
        EtlDatasource dataSource,
        Guid transferId,
        string userId,
        bool startFromCrone,
        bool needTransfersLogs,
        EtlTable? etlTable,
        CancellationToken cToken)
    {
        // Cron-started runs are logged under a fixed system user name and user-started runs under
        // userId; initiator only feeds the text of the start log.
        var userName = startFromCrone ? "ZALDETEC" : userId;
        var initiator = startFromCrone ? "cron" : "user";
        DataTransferLogFactory? dataTransferLogFactory = null;

        // Logging preconditions are checked before any work starts: an empty user name or a null
        // etlTable throws ArgumentNullException, and both are needed to build the log factory.
        if (needTransfersLogs)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentNullException(nameof(userId));

            ArgumentNullException.ThrowIfNull(etlTable);
            dataTransferLogFactory = new DataTransferLogFactory(etlTable, transferId.ToString(), userName);
        }

        try
        {
            if (needTransfersLogs)
            {
                var startLog = dataTransferLogFactory!.Create(
                    startFromCrone
                        ? ActionTypeDataTransfer.StartUploadingByCron
                        : ActionTypeDataTransfer.StartUploadingByUser,
                    $"Started uploading to Clickhouse temp table by {initiator}");
                DatabaseContext.DataTransferLogs.Add(startLog);
            }

            var tempTable = DwhTableNameHelper.GetTempTableName(dataSource.Id, false);
            var dbName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);

            var connectionString = GetDataWarehouseConnectionString();
            List<QueryFieldData>? fieldsData = null;

            if (needTransfersLogs)
            {
                var downloadLog = dataTransferLogFactory!.Create(
                    ActionTypeDataTransfer.DownloadFromFile,
                    "Uploading to Clickhouse temp table from file");
                DatabaseContext.DataTransferLogs.Add(downloadLog);
            }

            // The source's own query result supplies the column definitions with Min and Max
            // cleared; if QueryData is null, fieldsData stays null and no RowIndex column is added
            // either.
            var res = await DataHandlersService.GetEtlDatasourceHandler(dataSource)
                .GetDataSourceQueryResult(dataSource, cToken: cToken);
            var queryData = res.QueryData;

            if (queryData != null)
                fieldsData = queryData.FieldData.Select(s => new QueryFieldData(s) { Min = null, Max = null }).ToList();

            // An extra signed-integer dimension column named RowIndex is appended last, so the
            // created table has one more column than the source reports.
            fieldsData?.Add(new QueryFieldData
            {
                Min = null,
                Max = null,
                ColumnName = "RowIndex",
                ColumnAlias = "RowIndex",
                FieldType = DataSetFieldType.Dimension,
                DataType = DataSetFieldDataType.IntegerSigned
            });

            // Every command on this connection gets a one-hour timeout, which suits long bulk
            // loads.
            var cSb = new ClickHouseConnectionStringBuilder(connectionString)
            {
                Timeout = TimeSpan.FromHours(1),
            };

            // The linked source lets cancellable commands be cancelled through cSource as well as
            // through the caller's token.
            var cSource = CancellationTokenSource.CreateLinkedTokenSource(cToken);
            connectionString = cSb.ConnectionString;

            // The connection is first obtained without a database set, so the database existence
            // check can run before the connection is pointed at dbName.
            ClickHouseConnection connection = await ClickhouseConnectionFactory.GetConnectionAsync(
                connectionString, ClickhouseConnectionMod.UseSingleton, cancellationToken: cToken);

            try
            {
                await CheckExistDataBaseAndHandleByStrategyAsync(connection, cSource);

                // The connection string is rebuilt with Database = dbName and assigned back to the
                // same connection before it is opened, so later unqualified table names resolve in
                // the temp schema.
                var sb = new ClickHouseConnectionStringBuilder(connectionString)
                {
                    Database = dbName,
                    Timeout = TimeSpan.FromHours(1),
                };

                connectionString = sb.ConnectionString;
                connection.ConnectionString = connectionString;
                await connection.OpenAsync(cToken);

                if (needTransfersLogs)
                {
                    // Username and password are blanked in the logged connection string, so
                    // credentials do not reach the transfer log.
                    var connectDataTransferLog = dataTransferLogFactory!.Create(
                        ActionTypeDataTransfer.ConnectToDataWarehouse,
                        $"Connection to {DataSourceType.Clickhouse}. " +
                        $"Connection string : {new ClickHouseConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");
                    DatabaseContext.DataTransferLogs.Add(connectDataTransferLog);
                }

                // Any leftover temp table from an earlier run is dropped first, so CREATE TABLE IF
                // NOT EXISTS always builds it fresh with the current columns.
                string commandText = $@"DROP TABLE IF EXISTS ""{tempTable}""";
                var command = connection.CreateCancellableCommand(ClickhouseConnectionFactory, cSource.Token);
                await InitAndExecuteCancellableCommandAsync(cSource, command, commandText);

                commandText = $@"CREATE TABLE IF NOT EXISTS ""{tempTable}"" ";
                var descriptions = GetTableColumnDescriptions(fieldsData);
                commandText += $"({string.Join(", ", descriptions)}) ENGINE = Log";

                command = connection.CreateCancellableCommand(ClickhouseConnectionFactory, cSource.Token);
                await InitAndExecuteCancellableCommandAsync(cSource, command, commandText);

                var copyCommand = $@"INSERT INTO ""{tempTable}"" VALUES ";

                var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                var files = new[] { fileDataSourceHandler.GetFilePath(dataSource.Parameters) };

                if (needTransfersLogs)
                {
                    var dataLoadingLog = dataTransferLogFactory!.Create(
                        ActionTypeDataTransfer.StartUploadingToDataWarehouse,
                        $"Started uploading to {DataSourceType.Clickhouse}. " +
                        $"Connection string : {new ClickHouseConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");

                    DatabaseContext.DataTransferLogs.Add(dataLoadingLog);
                }

                var totalCount = 0L;
                // The configured load window size serves as the bulk-copy batch size on the
                // streaming path and as the page size on the paged path.
                var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                var fileHandler = fileDataSourceHandler as AbstractFileHandler;

                // The branch is chosen by the concrete file handler's type; any type other than
                // those listed throws NotImplementedException before the table swap happens.
                if (fileHandler.Type is
                    DataSourceType.JsonFile or
                    DataSourceType.XmlFile)
                {
                    using var asyncQueryStreaming = await fileDataSourceHandler
                        .GetPackageQueryDataStreamedAsync(dataSource.Parameters, cToken);

                    // A streamed source that reports no fields is treated as a file without
                    // records.
                    if (asyncQueryStreaming.FieldsData.Length == 0)
                        throw new FileHasNoRecordsException();

                    // The ordering, zero-byte-removal and date-formatting wrappers are chained,
                    // and each is disposed by its using declaration when the branch ends.
                    using var deletedZeroByteQueryData = GetDeletedZeroByteQueryData(GetOrderedQueryData(asyncQueryStreaming));
                    using var zbQueryData = GetDateFormatingQueryData(deletedZeroByteQueryData);

                    var logger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();

                    try
                    {
                        var sw = Stopwatch.StartNew();
                        using var bulkCopy = new ClickHouseBulkCopy(connection)
                        {
                            DestinationTableName = $"{dbName}.{tempTable}",
                            BatchSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>()
                        };

                        // Column names are back-quoted so names with special characters or
                        // reserved words are accepted by ClickHouse.
                        bulkCopy.ColumnNames = zbQueryData.FieldsData.Select(fd => $"`{fd.ColumnName}`").ToArray();

                        await bulkCopy.InitAsync();
                        await bulkCopy.WriteToServerAsync(zbQueryData.RowsDataStreaming, cToken);

                        sw.Stop();

                        logger.LogInformation("Loading information from datasource with id {DataSource} to DWH : {ms} ms.",
                            dataSource.Id, sw.ElapsedMilliseconds);
                    }
                    catch (ClickHouseBulkCopySerializationException ex)
                    {
                        logger.LogError(ex);
                        // Serialization failures become SqlLoadException, with the inner message
                        // appended after a colon when one exists, for example "outer: inner".
                        throw new SqlLoadException($"{ex.Message}{(ex.InnerException == null ? string.Empty : $": {ex.InnerException.Message}")}", ex);
                    }
                }
                else if (fileHandler.Type is DataSourceType.CsvFile or
                         DataSourceType.AmazonS3 or DataSourceType.GoogleCloudStorage)
                {
                    // isEmpty stays true only if no page of any file returned a row; it is checked
                    // after all files are read.
                    var isEmpty = true;

                    foreach (var file in files)
                    {
                        var maximumRows = loadWindowSizeSettings.LoadWindowSize.GetValue<int>();

                        // Paging fetches maximumRows rows at offset counter * maximumRows. With a
                        // window of 1000 and 2350 rows, pages return 1000, 1000 and 350 rows,
                        // three INSERTs run, and the 350 ends the loop with totalCount 2350. With
                        // exactly 2000 rows, a third empty page is fetched, nothing is inserted,
                        // and the count of 0 breaks the loop.
                        for (int counter = 0; counter < int.MaxValue; counter++)
                        {
                            var queryResult =
                                await fileHandler.ExtractDataBulk(dataSource.Parameters, counter * maximumRows, maximumRows, file);

                            if (queryResult.QueryResult.Any())
                                isEmpty = false;

                            // Passing the running totalCount lets row ordering continue across
                            // pages instead of restarting at each window.
                            queryResult = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResult, totalCount));

                            int count = queryResult.QueryResult.Count;
                            totalCount += count;

                            if (count > 0)
                            {
                                // Every value is sent as a quoted string literal: backslashes are
                                // doubled first, then single quotes are escaped, so the added
                                // escapes are not doubled again; a null value becomes ''.
                                await InitAndExecuteCancellableCommandAsync(cSource, connection.CreateCancellableCommand(ClickhouseConnectionFactory, cSource.Token), copyCommand + string.Join(", ", queryResult.QueryResult.Values.Select(s => $"({string.Join(", ", s.Select(_ => $"'{_?.Replace("\\", "\\\\").Replace("'", "\\'")}'"))})")));
                            }

                            if (count != maximumRows)
                                break;
                        }
                    }
                    if (isEmpty)
                        throw new FileHasNoRecordsException();
                }
                else
                {
                    throw new NotImplementedException(
                        $@"Загрузка во временную таблицу для типа {fileHandler.Type} не реализовано.");
                }

                // The new data replaces the live table by dropping datasource_{id} and renaming
                // the filled temp table to that name.
                string deleteTable = $@"datasource_{dataSource.Id}";
                commandText = $@"DROP TABLE IF EXISTS ""{deleteTable}""";

                command = connection.CreateCancellableCommand(ClickhouseConnectionFactory, cSource.Token);
                await InitAndExecuteCancellableCommandAsync(cSource, command, commandText);

                commandText = $@"RENAME TABLE ""{tempTable}"" TO ""{deleteTable}""";
                command = connection.CreateCancellableCommand(ClickhouseConnectionFactory, cSource.Token);
                await InitAndExecuteCancellableCommandAsync(cSource, command, commandText);

                await connection.CloseAsync();

                // The success entry is added only after the rename, so a logged success means the
                // swap has completed.
                if (needTransfersLogs)
                {
                    var connectDataTransferLogEndConnection = dataTransferLogFactory!.Create(
                        ActionTypeDataTransfer.SuccessUploadingToDataWarehouse,
                        $"Uploading ended success to {DataSourceType.Clickhouse}. " +
                        $"Connection string : {new ClickHouseConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");

                    DatabaseContext.DataTransferLogs.Add(connectDataTransferLogEndConnection);
                }

                await connection.CloseAsync();
            }
            finally
            {
                // The connection is disposed whether loading succeeded or threw.
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }
        catch (Exception e)
        {
            // On any failure an error entry with the full exception text is added, and the
            // exception is rethrown, so SaveChangesAsync below is not reached.
            if (needTransfersLogs)
            {
                var connectDataTransferLogError = dataTransferLogFactory!.Create(
                    ActionTypeDataTransfer.ErrorUploadingToDataWarehouse,
                    $"Uploading ended with error to {DataSourceType.Clickhouse}. Error {e}");
                DatabaseContext.DataTransferLogs.Add(connectDataTransferLogError);
            }

            throw;
        }

        // All log entries accumulated during the run are written in this single save, which runs
        // only when the load completes without an exception.
        await DatabaseContext.SaveChangesAsync(cToken);
    }
}

/*
 * Loads one file-based ETL table into a ClickHouse warehouse by filling a newly created temp table
 * and then renaming it over the result table. SingleLoadFileAsync reads the table's parameters,
 * builds the temp table's columns from the source handler's field metadata plus a numeric RowIndex
 * column, then fills it either through ClickHouseBulkCopy (CSV, QVD, JSON, XML) or through
 * windowed INSERT ... VALUES statements (Excel). The connection is pointed at the temp-table
 * database before any table command runs, so the drop, create, insert and rename statements all
 * resolve there. ShowColumnsQueryTitles groups column titles as string constants.
 */
using System.Diagnostics;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ETL.Helpers;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <summary>
    /// Throws FileHasNoRecordsException when the streamed source has no fields or an Excel file
    /// yields no rows, and NotImplementedException for any other source type; the result table is
    /// only replaced after loading finishes.
    /// </summary>
    private async Task SingleLoadFileAsync(EtlTable etlTable, DataSourceType dataSourceType, CancellationToken cToken)
    {
        var tempTableName = DwhTableNameHelper.GetTempTableName(etlTable, false);

        var tempTablesDatabase = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

        var dwhConnectionString = GetDataWarehouseConnectionString();
        var etlTableParameters = 
            await DatabaseContext.EtlTableParameters
                .Where(x => x.EtlTableId == etlTable.Id)
                .ToListAsync(cToken);

        var sourceQueryResult = await DataHandlersService.GetFileDataSourceHandler(dataSourceType)
            .GetQueryResult(etlTableParameters, null, null, cToken: cToken);
        var queryData = sourceQueryResult.QueryData;
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        // Stays null when the source returns no query data; the null-conditional Add below then
        // skips RowIndex, and null reaches GetTableColumnDescriptions.
        List<QueryFieldData>? newFields = null;
        if(queryData is not null)
        {
            // Each field is copied with Min and Max cleared, so source statistics do not carry
            // into the column descriptions.
            newFields = queryData.FieldData
                .Select(s => new QueryFieldData(s) 
                { 
                    Min = null,
                    Max = null 
                })
                .ToList();
        }
        // RowIndex is appended after every source field, making it the last column of the temp
        // table.
        newFields?.Add(new QueryFieldData
                    {
                        Min = null,
                        Max = null,
                        ColumnName = "RowIndex",
                        ColumnAlias = "RowIndex",
                        FieldType = DataSetFieldType.Function,
                        DataType = DataSetFieldDataType.Numeric
                    });
        
        var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        // A one-hour timeout lets long loads and renames finish; the same builder value is reused
        // for the bulk copy connection below.
        var builder = new ClickHouseConnectionStringBuilder(dwhConnectionString)
        {
            Timeout = TimeSpan.FromSeconds(3600),
        };
        dwhConnectionString = builder.ConnectionString;

        await using (var connection = await ClickhouseConnectionFactory.GetConnectionAsync(dwhConnectionString, ClickhouseConnectionMod.Default, cToken: cToken))
        {
            // Runs while the connection still targets the database named in the original
            // connection string, before it is redirected to tempTablesDatabase.
            await CheckExistDataBaseAndHandleByStrategyAsync(connection, linkedCTS);

            var connectionString = new ClickHouseConnectionStringBuilder(dwhConnectionString)
            {
                Database = tempTablesDatabase,
                Timeout = TimeSpan.FromSeconds(3600),
            }.ConnectionString;
            // Changing ConnectionString before OpenAsync means every command on this connection
            // runs against tempTablesDatabase, so the unqualified table names below resolve there.
            connection.ConnectionString = connectionString;

            await connection.OpenAsync(cToken);
            // Dropping first removes a temp table left by an earlier run, so the CREATE IF NOT
            // EXISTS that follows always builds a table with the current columns.
            string dropTempTableQuery = $"DROP TABLE IF EXISTS \"{tempTableName}\"";
            await InitAndExecuteCancellableCommandAsync(linkedCTS, connection, dropTempTableQuery);
            string createTempTableQuery = $"CREATE TABLE IF NOT EXISTS \"{tempTableName}\" ";
            var trowObjectParams = GetTableColumnDescriptions(newFields);
            createTempTableQuery += $"({string.Join(", ", trowObjectParams)}) ENGINE = Log";
            await InitAndExecuteCancellableCommandAsync(linkedCTS, connection, createTempTableQuery);

            // Used only by the Excel branch, where each window becomes one INSERT statement.
            string valuesStart = $"INSERT INTO \"{tempTableName}\" VALUES ";

            var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);
            // Holds a single path, so the Excel loop below runs exactly once.
            var paths = new[] { fileDataSourceHandler.GetFilePath(etlTableParameters) };
            var linesCount = 0;

            var handlerFile = fileDataSourceHandler as AbstractFileHandler;

            var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<Core.SerializationTypes.LoadWindowSizeSettings>();


            switch (handlerFile.Type)
            {
                case DataSourceType.CSV:
                case DataSourceType.QVD:
                case DataSourceType.JSON:
                case DataSourceType.XML:
                    {
                        // Each stage gets its own try/finally, so the streamed result, the
                        // prepared data and the formatted data are all disposed in reverse order
                        // even when a later stage throws.
                        var queryResultStreamed = await fileDataSourceHandler.GetPackageQueryDataStreamedAsync(etlTableParameters, cToken);
                        try
                        {
                            // Only a result without fields is rejected here; a file with fields
                            // but no rows passes and loads nothing.
                            if (queryResultStreamed.FieldsData.Length == 0)
                            {
                                throw new FileHasNoRecordsException();
                            }
                            var queryDataPrepared = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResultStreamed));
                            try
                            {
                                var queryDataForTransaction = GetDateFormatingQueryData(queryDataPrepared);
                                try
                                {
                                    var _logger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();
                                    var sw = Stopwatch.StartNew();
                                    try
                                    {
                                        // The bulk copy opens its own connection from
                                        // dwhConnectionString, which names no temp database, so
                                        // the destination is qualified with tempTablesDatabase.
                                        // MaxDegreeOfParallelism of 1 sends batches one after
                                        // another, and column names are backtick-quoted.
                                        using var bulkCopy = new ClickHouseBulkCopy(dwhConnectionString)
                                        {
                                            DestinationTableName = $"{tempTablesDatabase}.{tempTableName}",
                                            BatchSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>(),
                                            MaxDegreeOfParallelism = 1,
                                            ColumnNames = queryDataForTransaction.FieldsData.Select(fd => $"`{fd.ColumnName}`").ToArray()
                                        };

                                        await bulkCopy.InitAsync();
                                        // Rows are consumed from RowsDataStreaming batch by batch;
                                        // the elapsed time is logged only when the copy succeeds.
                                        await bulkCopy.WriteToServerAsync(queryDataForTransaction.RowsDataStreaming, cToken);
                                        sw.Stop();
                                        _logger.LogInformation("Loading information from dataset with id {DataSet} to DWH : {ms} ms.",
                                            etlTable.Id, sw.ElapsedMilliseconds);
                                    }
                                    catch (ClickHouseBulkCopySerializationException exc)
                                    {
                                        ExternalExceptionsHelper.LogError(_logger, exc);
                                        // The inner message is appended after a colon, e.g. "msg"
                                        // with inner "detail" becomes "msg: detail"; the original
                                        // exception is kept as the inner exception.
                                        throw new SqlLoadException(exc.Message + (exc.InnerException is null ? string.Empty : ": " + exc.InnerException.Message), exc);
                                    }
                                }
                                finally
                                {
                                    queryDataForTransaction?.Dispose();
                                }
                            }
                            finally
                            {
                                queryDataPrepared?.Dispose();
                            }                                
                        }
                        finally
                        {
                            queryResultStreamed?.Dispose();
                        }

                        break;
                    }
                case DataSourceType.Excel:
                    {
                        // Set from the raw extraction before rows are reordered or filtered, so an
                        // Excel file counts as non-empty if any window returned rows.
                        var isAllrowsEmpty = true;

                        foreach (var path in paths)
                        {
                            var windowSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>();
                            int currentRowCount = 0;
                            var packageIterator = 0;

                            // The loop stops once a window returns fewer rows than windowSize:
                            // with a window of 1000 and 2500 rows it reads 1000, 1000 and 500;
                            // with exactly 2000 rows a third read returns 0 and ends it.
                            do
                            {
                                // For windowSize 1000 and packageIterator 2 the offset is 2000,
                                // the first row of the third window.
                                var bulkOffset = packageIterator * windowSize;
                                var queryResult = await fileDataSourceHandler.ExtractDataBulk(etlTableParameters, bulkOffset, windowSize, path);
                                if (queryResult.QueryResult.Any())
                                {
                                    isAllrowsEmpty = false;
                                }

                                // linesCount is passed so ordering continues across windows
                                // instead of restarting at each one.
                                queryResult = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResult, linesCount));

                                currentRowCount = queryResult.QueryResult.Count;
                                if (currentRowCount > 0)
                                {
                                    // Each row's values are joined as they are into "(a, b, c)";
                                    // no quoting or escaping is added here.
                                    var valueRows = queryResult.QueryResult.Values.Select(x => $"({string.Join(", ", x)})");
                                    var insertQuery = valuesStart + string.Join(", ", valueRows);

                                    await InitAndExecuteCancellableCommandAsync(linkedCTS, connection, insertQuery);
                                }

                                // Accumulated across windows and passed to the next
                                // GetOrderedQueryData call.
                                linesCount += currentRowCount;

                                packageIterator++;
                            } while (currentRowCount == windowSize);
                        }

                        if (isAllrowsEmpty)
                        {
                            throw new FileHasNoRecordsException();
                        }
                    }
                    break;
                default:
                    throw new NotImplementedException($"Загрузка во временную таблицу для типа {handlerFile.Type} не реализовано.");
            }

            // For dataSourceId 5 and etlTable.Id 12 the name is datasource_5_dataset_12.
            var resultTableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";
            
            // Between this drop and the rename below, no result table exists under that name.
            var dropOldTableQuery = $"DROP TABLE IF EXISTS \"{resultTableName}\"";
            await InitAndExecuteCancellableCommandAsync(linkedCTS, connection, dropOldTableQuery);

            var renameTableQuery = $"RENAME TABLE \"{tempTableName}\" TO \"{resultTableName}\"";
            await InitAndExecuteCancellableCommandAsync(linkedCTS, connection, renameTableQuery);

            // The connection is closed explicitly before saving the context; the await using still
            // disposes it.
            await connection.CloseAsync();

            // Runs only after the warehouse swap, so pending context changes are saved only when
            // the load succeeded.
            await DatabaseContext.SaveChangesAsync(cToken);
        }
    }

    /// <summary>
    /// Each constant holds one column title: database, table, name, type and is_nullable.
    /// </summary>
    private static class ShowColumnsQueryTitles
    {
        public const string DATABASE_TITLE = "database";
        public const string TABLE_TITLE = "table";
        public const string NAME_TITLE = "name";
        public const string TYPE_TITLE = "type";
        public const string IS_NULLABLE_TITLE = "is_nullable";
    }

}

/*
 * Loads the rows of a set of data files into a ClickHouse table named
 * datasource_{dataSourceId}_dataset_{etlTable.Id}, then keeps that table in step with deleted,
 * added and modified files. The method runs up to four phases in a fixed order: first load,
 * delete, add, then modify. First load builds a MergeTree temp table, inserts file rows window by
 * window, and swaps the result in with a drop followed by a rename. Delete removes rows by
 * FileName. Add appends rows and continues RowIndex from the current row count. Modify deletes and
 * then reloads. All phases share the loaded ETL parameters, the data source id, the raw connection
 * string and one linked cancellation source.
 */
using ClickHouse.Client.ADO;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.SqlCompilation;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Helpers.TableModifier;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Attributes;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Identity;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using Clickhouse;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <inheritdoc />
    public async Task ExtractFilesAndLoadGroupByTempTableAsync(
        EtlTable etlTable,
        DataSourceType dataSourceType,
        FilesToModify modifyFilesList,
        CancellationToken cToken)
    {
        // Every SQL command goes through InitAndExecuteCancellableCommandAsync with this linked
        // source, so cancelling cToken also stops running commands.
        var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        var rawConnectionString = GetDataWarehouseConnectionString();

        //Получение параметров EtlTable
        var parameters = await DatabaseContext.EtlTableParameters.Where(x => x.EtlTableId == etlTable.Id).ToListAsync(cToken);

        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        // A first load rebuilds the whole table. The phases below still run afterwards, one for
        // each non-empty file list.
        if (modifyFilesList.FirstLoad)
        {
            var tempTableName = DwhTableNameHelper.GetTempTableName(etlTable, false);
            var tenantGroupTempSchemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            // This check fails before any DDL runs, so an empty temp name never reaches the DROP
            // or CREATE statements.
            ArgumentException.ThrowIfNullOrEmpty(tempTableName, nameof(tempTableName));

            Dictionary<string, QueryFieldData>? queryFieldDataDict = null;
            List<QueryFieldData>? queryFieldDataLst = null;

            var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);
            // Column metadata comes from the file handler's package parameters. The copies clear
            // Min and Max so the temp table is built from names and types only.
            queryFieldDataDict = await fileDataSourceHandler.GetPackageQueryFieldData(parameters);
            queryFieldDataLst = queryFieldDataDict.Values
                .Select(s => new QueryFieldData(s) { Min = null, Max = null }).ToList();
            _ = fileDataSourceHandler.GetFilesInfoInPath(parameters.FirstOrDefault(x => x.Name == "file_name")?.Value).Keys.Count;

            // RowIndex is appended after the file columns and becomes the MergeTree sort key, so
            // inserted rows keep their load order.
            queryFieldDataLst?.Add(new QueryFieldData
            {
                Min = null,
                Max = null,
                ColumnName = "RowIndex",
                ColumnAlias = "RowIndex",
                FieldType = DataSetFieldType.Dataset,
                DataType = DataSetFieldDataType.Long
            });

            // The one-hour timeout is written back into rawConnectionString, so the later phases
            // start from this longer-timeout string too.
            var connectionStringBuilder = new ClickHouseConnectionStringBuilder(rawConnectionString) { Timeout = TimeSpan.FromSeconds(3600) };
            rawConnectionString = connectionStringBuilder.ConnectionString;

            // Создание БД, при необходимости.
            await using (var connection = await ClickhouseConnectionFactory.GetConnectionAsync(
                rawConnectionString,
                cancellationToken: cToken))
            {
                // This check runs before the connection switches to the temp schema database,
                // because that database has to exist before it can be selected.
                await CheckExistDataBaseAndHandleByStrategyAsync(connection, linkedCancellationTokenSource);

                connection.ConnectionString = new ClickHouseConnectionStringBuilder(rawConnectionString) { Database = tenantGroupTempSchemaName, Timeout = TimeSpan.FromSeconds(3600) }.ConnectionString;

                await connection.OpenAsync(cToken);

                // CREATE OR REPLACE TABLE ... => не работает: мы активная сессия, mutable-блокировка будет держаться до конца сессии.
                var commandText = $"DROP TABLE IF EXISTS \"{tempTableName}\"";
                // Dropping first means the CREATE ... IF NOT EXISTS below always builds the table
                // with the current column set.
                await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, commandText);

                commandText = $"CREATE TABLE IF NOT EXISTS \"{tempTableName}\" ";
                var tableColumnDescriptions = GetTableColumnDescriptions(queryFieldDataLst);
                commandText += $"({string.Join(", ", tableColumnDescriptions)}) ENGINE = MergeTree() ORDER BY RowIndex";

                await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, commandText);

                var insertCommandText = $"INSERT INTO \"{tempTableName}\" VALUES ";

                // Загрузка в TempSchema
                var filesForLoad = fileDataSourceHandler.GetFilesInfoInPath(parameters.First(f => f.Name == "file_name").Value).Keys.ToArray();
                // This flag is true only for the first window of the first file. After that it is
                // false for every later call.
                var firstPackageFileLoading = true;
                long totalLoadedRowsCount = 0;

                var fileHandler = fileDataSourceHandler as AbstractFileHandler;
                // Only fixed-width, Excel, ExcelReader and AVRO sources are loaded here. Any other
                // handler type ends in NotImplementedException.
                var useTotal = fileHandler!.Type is DataSourceType.FixedWidthFile or DataSourceType.FixedWidthFileNoSeparator or DataSourceType.Excel or DataSourceType.ExcelReader or DataSourceType.AVRO;

                if (useTotal)
                {
                    var hasNoRecords = true;
                    var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

                    foreach (var packageFile in filesForLoad)
                    {
                        List<string>? fileQueryFieldList = null;
                        // The window size is read again for each file, from the
                        // LoadWindowSizeSettings group.
                        var windowSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>();
                        var count = 0;
                        var counter = 0;
                        fileQueryFieldList = await fileDataSourceHandler.GetNameColumnFromFile(parameters, packageFile);

                        var firstWindow = true;
                        while (true)
                        {
                            // Offsets advance in whole windows. For example, with windowSize 1000
                            // the third window (counter 2) starts at row 2000.
                            var start = counter * windowSize;

                            var queryResult = await fileDataSourceHandler.ExtractDataBulk(parameters, start, windowSize, packageFile);

                            // Emptiness is judged on the raw extract, before any processing
                            // removes rows.
                            if (queryResult.QueryResult.Count() > 0)
                                hasNoRecords = false;

                            queryResult = fileDataSourceHandler.GetPackageQueryData(queryResult, queryFieldDataDict!, fileQueryFieldList!, packageFile, firstPackageFileLoading, firstWindow);

                            // Rows are first ordered using totalLoadedRowsCount as the running
                            // offset, then passed through the zero-byte filter. The count below is
                            // taken after this filtering.
                            queryResult = GetDeletedZeroByteQueryData(
                                GetOrderedQueryData(queryResult, totalLoadedRowsCount)
                            );

                            count = queryResult.QueryResult.Count;
                            firstPackageFileLoading = false;

                            if (count > 0)
                            {
                                // Each row's cells are joined verbatim into a "(a, b, c)" tuple.
                                // Cell values must therefore already be valid ClickHouse literals,
                                // since nothing is quoted here.
                                var values = queryResult.QueryResult.Values.Select(i => $"({string.Join(", ", i)})");
                                var subCommandText = $"{insertCommandText}{string.Join(", ", values)}";
                                await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, subCommandText);
                            }

                            // на моменте первой упаковки отнимаем RowIndex - для правильного порядка строк.
                            totalLoadedRowsCount += count;
                            counter++;

                            // The first window ends the file when it returns fewer than windowSize
                            // - 1 rows, and later windows when they return fewer than windowSize.
                            // With 1000, a first window of 999 continues and one of 998 stops. The
                            // count is taken after filtering, so dropped rows also count toward
                            // ending the loop.
                            if (count < (firstWindow ? windowSize - 1 : windowSize))
                                break;

                            firstWindow = false;
                        }
                    }

                    // This is raised only when no window from any file returned a row.
                    if (hasNoRecords)
                        throw new FileHasNoRecordsException();
                }
                else
                    throw new NotImplementedException($"Загрузка во временную таблицу для типа {fileHandler.Type} не реализовано.");


                // The name is built from both ids. For example, dataSourceId 5 and etlTable.Id 12
                // give datasource_5_dataset_12, the same name the later phases use.
                var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";
                var commandText2 = $"DROP TABLE IF EXISTS \"{tableName}\"";
                // Between this DROP and the RENAME below, the target table does not exist.
                await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, commandText2);

                // Переименование таблицы защищено блокировками операций модификации, будем максимальноы быстры.
                commandText2 = $"RENAME TABLE \"{tempTableName}\" TO \"{tableName}\"";
                await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, commandText2);

                await connection.CloseAsync();

                // Pending Entity Framework changes are saved only after the ClickHouse swap has
                // succeeded.
                await DatabaseContext.SaveChangesAsync(cToken);
            }
        }

        // Rows are deleted for each removed file. Each row's FileName holds only the file name,
        // with no directory part.
        if (modifyFilesList.DeleteFiles.Count > 0)
        {
            var tenantGroupTempSchemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";

            _ = DataHandlersService.GetFileDataSourceHandler(dataSourceType);
            var connectionStringBuilder = new ClickHouseConnectionStringBuilder(rawConnectionString) { Database = tenantGroupTempSchemaName, Timeout = TimeSpan.FromSeconds(3600) };

            await using (var connection = await ClickhouseConnectionFactory.GetConnectionAsync(
                connectionStringBuilder.ConnectionString,
                cancellationToken: cToken))
            {
                await connection.OpenAsync(cToken);

                foreach (var file in modifyFilesList.DeleteFiles)
                {
                    // The name is the text after the last backslash, so "C:\data\a.csv" becomes
                    // "a.csv". A path with no backslash is used whole, because LastIndexOf returns
                    // -1. The table name is left unquoted here, unlike in the INSERT statements.
                    await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, $"ALTER TABLE {tableName} DELETE WHERE FileName = '{EscapeClickhouseStringLiteral(file[(file.LastIndexOf('\\') + 1)..])}'");
                }

                await connection.CloseAsync();
            }
        }

        if (modifyFilesList.AddFiles.Count > 0)
        {
            var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);
            var tenantGroupTempSchemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            var connectionStringBuilder = new ClickHouseConnectionStringBuilder(rawConnectionString) { Database = tenantGroupTempSchemaName, Timeout = TimeSpan.FromSeconds(3600) };

            await using (var connection = await ClickhouseConnectionFactory.GetConnectionAsync(
                connectionStringBuilder.ConnectionString,
                cancellationToken: cToken))
            {
                await connection.OpenAsync(cToken);

                // This fetches the field description of the existing table, which is used to map
                // the new files' columns onto it.
                var query = await GetTempTableQuery(dataSourceId, etlTable.Id, true, false, cToken);

                // The query runs through the session workaround, which is given a way to reopen
                // the connection on a new session. Item2 holds the query result.
                var _qResult = await ClickhouseSessionLockWorkaround.ExecuteWithSessionRefreshAsync(
                    async ctk => await GetQueryData(connection, query.ToString(), 1, ctk),
                    async ctk => await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, ctk),
                    ExecuteMethodAsync,
                    cToken
                );

                var queryResult = _qResult.Item2;
                var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";
                Dictionary<string, QueryFieldData> queryFieldDataDict = [];
                // Keys come from the cells of the first result row, paired by position with
                // FieldData. Dictionary.Add throws if two of those cells are equal.
                for (var i = 0; i < queryResult.FieldData.Count; i++)
                {
                    queryFieldDataDict.Add(queryResult.QueryResult[0][i], queryResult.FieldData[i]);
                }

                //CountRows
                query = new QueryBuilder(this)
                {
                    SelectPart = "COUNT(*)",
                    FromPart = tableName
                };

                // A fresh session is opened before the count query, and again before inserting.
                await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, cToken);

                var queryResult_ = await GetQueryData(connection, query.ToString(), 1, cToken);
                // The current row count becomes the RowIndex offset. For example, if the table
                // holds 500 rows, the first added row continues from offset 500.
                long totalLoadedRowsCount = Convert.ToInt64(queryResult_.QueryResult[0][0]);

                // Prepare insert
                await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, cToken);
                var insertCommandText = $"INSERT INTO \"{tableName}\" VALUES ";

                var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

                // Each added file goes through the same windowed loop as the first load, inserting
                // directly into the final table.
                foreach (var packageFile in modifyFilesList.AddFiles)
                {
                    List<string>? fileQueryFieldList = null;
                    var windowSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>();
                    var count = 0;
                    var counter = 0;
                    fileQueryFieldList = await fileDataSourceHandler.GetNameColumnFromFile(parameters, packageFile);

                    var firstWindow = true;
                    while (true)
                    {
                        var start = counter * windowSize;

                        var queryResult1 = await fileDataSourceHandler.ExtractDataBulk(parameters, start, windowSize, packageFile);

                        // The first-package flag is always false here, because the table and its
                        // columns already exist.
                        queryResult1 = fileDataSourceHandler.GetPackageQueryData(queryResult1, queryFieldDataDict, fileQueryFieldList!, packageFile, false, firstWindow);

                        queryResult1 = GetDeletedZeroByteQueryData(
                            GetOrderedQueryData(queryResult1, totalLoadedRowsCount)
                        );

                        count = queryResult1.QueryResult.Count;

                        if (count > 0)
                        {
                            var values = queryResult1.QueryResult.Values.Select(i => $"({string.Join(", ", i)})");
                            var subCommandText = $"{insertCommandText}{string.Join(", ", values)}";
                            await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, subCommandText);
                        }

                        // на моменте первой упаковки отнимаем RowIndex - для правильного порядка строк.
                        totalLoadedRowsCount += count;
                        counter++;

                        if (count < (firstWindow ? windowSize - 1 : windowSize))
                        {
                            break;
                        }

                        firstWindow = false;
                    }
                }

                await connection.CloseAsync();
            }
        }

        // A modified file is handled as a delete followed by an add. Its old rows are removed by
        // FileName, then it is reloaded after the existing rows.
        if (modifyFilesList.ModifyFiles.Count > 0)
        {
            var tenantGroupTempSchemaName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";

            var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);
            var connectionStringBuilder = new ClickHouseConnectionStringBuilder(rawConnectionString) { Database = tenantGroupTempSchemaName, Timeout = TimeSpan.FromSeconds(3600) };

            await using (var connection = await ClickhouseConnectionFactory.GetConnectionAsync(
                connectionStringBuilder.ConnectionString,
                cancellationToken: cToken))
            {
                await connection.OpenAsync(cToken);

                // The same name stripping and escaping as the delete phase applies, so the
                // FileName values match what was stored.
                foreach (var file in modifyFilesList.ModifyFiles)
                {
                    await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, $"ALTER TABLE {tableName} DELETE WHERE FileName = '{EscapeClickhouseStringLiteral(file[(file.LastIndexOf('\\') + 1)..])}'");
                }

                // Получение полей выборки
                await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, cToken);

                var query = await GetTempTableQuery(dataSourceId, etlTable.Id, true, false, cToken);

                // Column mapping is read from the table after the deletes, the same way as in the
                // add phase.
                var queryResult = await GetQueryData(connection, query.ToString(), 1, cToken);

                Dictionary<string, QueryFieldData> queryFieldDataDict = [];
                for (var i = 0; i < queryResult.FieldData.Count; i++)
                {
                    queryFieldDataDict.Add(queryResult.QueryResult[0][i], queryResult.FieldData[i]);
                }

                await connection.OpenAsync(cToken);

                // Считаем кол-во строк
                await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, cToken);
                var queryCount = new QueryBuilder(this)
                {
                    SelectPart = "COUNT(*)",
                    FromPart = $"{tableName}"
                };
                var queryResultCount = await GetQueryData(connection, queryCount.ToString(), 1, cToken);
                // The row count is taken after the deletes, so the reloaded rows' RowIndex
                // continues from what remains.
                long totalLoadedRowsCount = Convert.ToInt64(queryResultCount.QueryResult[0][0]);

                // Prepare insert
                await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, cToken);
                var insertCommandText = $"INSERT INTO \"{tableName}\" VALUES ";

                var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

                // The same ModifyFiles list drives both the deletes above and this reload, so
                // every file removed here is read back in.
                foreach (var packageFile in modifyFilesList.ModifyFiles)
                {
                    List<string>? fileQueryFieldList = null;
                    var windowSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>();
                    var count = 0;
                    var counter = 0;
                    fileQueryFieldList = await fileDataSourceHandler.GetNameColumnFromFile(parameters, packageFile);

                    var firstWindow = true;
                    while (true)
                    {
                        var start = counter * windowSize;

                        var queryResult1 = await fileDataSourceHandler.ExtractDataBulk(parameters, start, windowSize, packageFile);

                        queryResult1 = fileDataSourceHandler.GetPackageQueryData(queryResult1, queryFieldDataDict, fileQueryFieldList!, packageFile, false, firstWindow);

                        queryResult1 = GetDeletedZeroByteQueryData(
                            GetOrderedQueryData(queryResult1, totalLoadedRowsCount)
                        );

                        count = queryResult1.QueryResult.Count;

                        if (count > 0)
                        {
                            var values = queryResult1.QueryResult.Values.Select(i => $"({string.Join(", ", i)})");
                            var subCommandText = $"{insertCommandText}{string.Join(", ", values)}";
                            await InitAndExecuteCancellableCommandAsync(linkedCancellationTokenSource, connection, subCommandText);
                        }

                        // на моменте первой упаковки отнимаем RowIndex - для правильного порядка строк.
                        totalLoadedRowsCount += count;
                        counter++;

                        if (count < (firstWindow ? windowSize - 1 : windowSize))
                        {
                            break;
                        }

                        firstWindow = false;
                    }
                }

                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. Reversing the order would double the
    /// backslash just added for each quote. For example, O'Brien\x becomes O\'Brien\\x.
    /// </summary>
    private static string EscapeClickhouseStringLiteral(string value) =>
        value.Replace("\\", "\\\\").Replace("'", "\\'");
}

/*
 * Applies a set of file changes from a file-based data source to the dataset's ClickHouse table.
 * The work runs in four independent blocks, in this order: a full first load, deletion of rows for
 * removed files, appending rows for added files, and re-loading modified files by deleting and
 * then re-inserting. Each block opens its own connection, bound to the database from
 * DwhSchemasProvider with a one-hour timeout, and disposes it in a finally block. Files are read
 * in windows of LoadWindowSize records through the file data source handler. Each window is shaped
 * to the known fields, given RowIndex values continuing a running counter, stripped of zero bytes,
 * and inserted as one multi-row VALUES statement. Every statement runs through a cancellable
 * command tied to a token linked to the caller's token.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Readers;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NLog;
using Npgsql;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Exceptions.Concrete.Field;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.Files;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <summary>
    /// Each non-empty part of modifyFilesList runs in turn, so one call can do a first load and
    /// still process DeleteFiles, AddFiles and ModifyFiles afterwards. An exception in any step
    /// propagates after that block's connection is disposed, and later blocks don't run.
    /// </summary>
    private async Task PackageLoadFilesAsync(
        ModifyFilesList modifyFilesList,
        EtlTable etlTable,
        DataSourceType dataSourceType,
        CancellationToken cToken = default)
    {
        // Commands created with linkedCts.Token can be cancelled by the caller's token and also
        // through linkedCts, which is handed to InitAndExecuteCancellableCommandAsync.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        // This is the base connection string with no database set; each block adds the database
        // name and timeout through its own builder.
        var connectionString = GetDataWarehouseConnectionString();

        // The ETL table's parameters are loaded once and shared by all blocks; the "file_name"
        // entry holds the path whose files are enumerated below.
        var parameters = await this.DatabaseContext.EtlTableParameters
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken);

        // Feeds the target table name datasource_{dataSourceId}_dataset_{etlTable.Id}; for
        // example, data source 7 and ETL table 12 give datasource_7_dataset_12.
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        // ------------- Первоначальная загрузка -------------
        if (modifyFilesList.FirstLoad)
        {
            // The first load fills this temp table and only replaces the target once every file
            // has been inserted, so a failure midway leaves the target table untouched.
            var tempTableName = DwhTableNameHelper.GetTempTableName(etlTable);
            var databaseName = await DwhSchemasProvider
                .GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            // Fails with ArgumentException when the temp name is null or empty, before any
            // connection is created.
            ArgumentException.ThrowIfNullOrEmpty(tempTableName);
            var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);

            // Берём поля
            var queryFieldDataDict = await fileDataSourceHandler.GetPackageQueryFieldData(parameters);

            // Copies each field with Min and Max cleared, so only the column definitions are used
            // for the CREATE statement.
            var queryFields = queryFieldDataDict.Values
                .Select(s => new QueryFieldData(s)
                {
                    Min = null,
                    Max = null
                })
                .ToList();

            var countFilesInFolder = fileDataSourceHandler
                .GetFilesInfoInPath(parameters.FirstOrDefault(x => x.Name == "file_name")?.Value)
                .Keys
                .Count;

            // Добавляем служебное поле RowIndex
            queryFields?.Add(new QueryFieldData
            {
                ColumnName = EtlTableFieldConstants.RowIndexFieldName,
                ColumnAlias = EtlTableFieldConstants.RowIndexFieldName,
                FieldType = DataSetFieldType.Column,
                DataType = DataSetFieldDataType.Numeric
            });

            // Sets a one-hour timeout and writes the result back into connectionString, so the
            // delete, add and modify blocks below start from this string when a first load ran.
            var builder = new ClickHouseConnectionStringBuilder(connectionString)
            {
                Timeout = TimeSpan.FromSeconds(3600),
            };
            connectionString = builder.ConnectionString;

            // Adds the temp-table database, so the unqualified table names in the statements below
            // resolve inside it.
            var cBuilder = new ClickHouseConnectionStringBuilder(connectionString)
            {
                Database = databaseName,
                Timeout = TimeSpan.FromSeconds(3600)
            };
            var connString = cBuilder.ConnectionString;
            // The connection is created here but opened only after the database check on the next
            // lines.
            var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connString, connectionMod: ClickhouseConnectionMod.Default, token: cToken);

            try
            {
                // Handles the database named in connString before OpenAsync opens a connection
                // bound to it.
                await CheckExistDataBaseAndHandleByStrategyAsync(connection, linkedCts);
                await connection.OpenAsync(cToken);

                // 1) DROP TABLE
                var dropQuery = $"DROP TABLE IF EXISTS \"{tempTableName}\"";

                // Each statement gets its own cancellable command, registered with the connection
                // factory and the linked token.
                var dropCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                    (connection, ClickhouseConnectionFactory, linkedCts.Token);
                // Dropping first removes anything left by an earlier interrupted load, so the
                // CREATE ... IF NOT EXISTS below always builds the table with the current columns.
                await InitAndExecuteCancellableCommandAsync(linkedCts, dropCommand, dropQuery);

                // 2) CREATE TABLE
                var queryCreateTableExpression = $"CREATE TABLE IF NOT EXISTS \"{tempTableName}\" ";
                // Column definitions include the added RowIndex column, which also serves as the
                // MergeTree ORDER BY key.
                var createTableColumns = GetTableColumnDescriptions(queryFields);
                queryCreateTableExpression += $"({string.Join(", ", createTableColumns)}) ENGINE = MergeTree() ORDER BY {EtlTableFieldConstants.RowIndexFieldName}";

                var createCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                    (connection, ClickhouseConnectionFactory, linkedCts.Token);
                await InitAndExecuteCancellableCommandAsync(linkedCts, createCommand, queryCreateTableExpression);

                // INSERT
                var insertQueryBeginning = $"INSERT INTO \"{tempTableName}\" VALUES ";

                // The file list is read again here; First throws InvalidOperationException when no
                // "file_name" parameter exists.
                var filesInfoInPath = fileDataSourceHandler.GetFilesInfoInPath
                    (parameters.First(f => f.Name == "file_name").Value);
                var filesPathes = filesInfoInPath.Keys.ToArray();

                // firstFileFlag is true only for the first window of the first file. rowIndex runs
                // across all files, so RowIndex values in the table keep increasing from file to
                // file.
                var firstFileFlag = true;
                var rowIndex = 0L;

                // Проверяем, что это реально ELT-load
                var fileHandler = fileDataSourceHandler as AbstractFileHandler;
                // Only these five types are loaded; for any other type, NotImplementedException is
                // thrown after the temp table was already created.
                if (fileHandler.Type is DataSourceType.CSV
                                      or DataSourceType.Excel
                                      or DataSourceType.JSON
                                      or DataSourceType.XML
                                      or DataSourceType.QVD)
                {
                    // Becomes false as soon as any raw window has a row. If every file is empty,
                    // FileHasNoRecordsException is thrown and no rename happens.
                    bool areAllFilesEmpty = true;
                    // The window size comes from settings once per load and applies to every file.
                    var dwhLoadSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

                    foreach (var filePath in filesPathes)
                    {
                        // Берём колонки
                        var fileColumnName = await fileDataSourceHandler.GetNameColumnFromFile(parameters, filePath);

                        // With window size N, startRecord = iterationNumber × N; for N = 1000, the
                        // windows start at records 0, 1000, 2000 and so on.
                        var takenRecordsCount = dwhLoadSettings.LoadWindowSize.GetValue<int>();
                        var recordsCount = 0;
                        var iterationNumber = 0;

                        // Marks each file's first window, which holds the header row and so is
                        // expected to yield one data row fewer.
                        var isFirstBulkWithHeader = true;

                        while (true)
                        {
                            var startRecord = iterationNumber * takenRecordsCount;

                            // Reads up to takenRecordsCount records of this file, starting at
                            // startRecord.
                            var queryData = await fileDataSourceHandler.ExtractDataBulk
                                (parameters, startRecord, takenRecordsCount, filePath);

                            // This check runs before GetPackageQueryData, so a window whose rows
                            // are dropped later still counts as data.
                            if (queryData.QueryResult.Count > 0)
                            {
                                areAllFilesEmpty = false;
                            }

                            // ---- 1) Дополняем парсинг колонками и фильтруем
                            queryData = fileDataSourceHandler.GetPackageQueryData
                                (queryData, queryFieldDataDict, fileColumnName, filePath, firstFileFlag, isFirstBulkWithHeader);
                           
                            // ---- 2) Добавляем RowIndex и убираем нулевые байты
                            queryData = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryData, rowIndex));

                            // The count is taken after shaping and RowIndex numbering, so it is
                            // the number of rows actually inserted and drives both rowIndex and
                            // the exit test.
                            recordsCount = queryData.QueryResult.Count;
                            // After the very first window, all later windows and files are shaped
                            // with the file flag set to false.
                            firstFileFlag = false;

                            // ---- 3) Вставляем строки
                            if (recordsCount > 0)
                            {
                                // Each row becomes "(v1, v2, ...)" with values prepared by
                                // ExpressionBuilder from the window's FieldData, and the whole
                                // window is sent as one INSERT.
                                var values = queryData.QueryResult.Values.Select
                                    (s => "(" + string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryData.FieldData, s)) + ")");
                                var query = insertQueryBeginning + string.Join(", ", values);

                                var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                                    (connection, ClickhouseConnectionFactory, linkedCts.Token);
                                await InitAndExecuteCancellableCommandAsync(linkedCts, command, query);
                            }

                            // Advancing by the inserted count lets the next window's RowIndex
                            // values continue directly after this one's.
                            rowIndex += recordsCount;
                            iterationNumber++;

                            // Определяем, когда выходить из цикла.
                            // Выходим, когда в последней вставке recordsCount
                            // меньше, чем наш последний бакет.
                            var lastChunkSize = isFirstBulkWithHeader
                                ? (takenRecordsCount - 1)
                                : takenRecordsCount;

                            // A short window ends the file. For N = 1000, the first window expects
                            // 999 rows: 999 rows continue the loop, while 500 rows stop it. Later
                            // windows expect the full 1000.
                            if (recordsCount < lastChunkSize)
                            {
                                break;
                            }

                            // Если шёл "первый блок" (без хедера), то следующий блок
                            // уже возьмёт полный takenRecordsCount
                            if (isFirstBulkWithHeader)
                            {
                                isFirstBulkWithHeader = false;
                            }
                        }

                        fileColumnName = null;
                    } // ==============  конец foreach по файлам

                    if (areAllFilesEmpty)
                    {
                        // Thrown after every file was read; the rename never runs, so the target
                        // table keeps its previous contents.
                        throw new FileHasNoRecordsException();
                    }

                    dwhLoadSettings = null;
                }
                else
                {
                    throw new NotImplementedException($"Загрузка во временную таблицу для типа {fileHandler.Type} не реализовано.");
                }

                // --- Переименование таблицы
                var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";
                // The old target is dropped and the temp table renamed into its place; between
                // these two statements, no table by the target name exists.
                var dropQuery2 = $"DROP TABLE IF EXISTS \"{tableName}\"";

                var dropCommand2 = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                    (connection, ClickhouseConnectionFactory, linkedCts.Token);
                await InitAndExecuteCancellableCommandAsync(linkedCts, dropCommand2, dropQuery2);

                var renameQuery = $"RENAME TABLE \"{tempTableName}\" TO \"{tableName}\"";

                var renameCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                    (connection, ClickhouseConnectionFactory, linkedCts.Token);
                // Both names are unqualified, so the rename happens inside the database the
                // connection is bound to.
                await InitAndExecuteCancellableCommandAsync(linkedCts, renameCommand, renameQuery);

                await connection.CloseAsync();
                // Tracked changes on the shared DatabaseContext are saved only after the rename
                // has succeeded.
                await DatabaseContext.SaveChangesAsync(cToken);
            }
            finally
            {
                // Disposal runs whether the load succeeded or threw.
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        // ------------- Удаление файлов -------------
        if (modifyFilesList.DeleteFiles.Count > 0)
        {
            // Uses the same database as the first load, which is where the renamed dataset table
            // lives.
            var databaseName = await DwhSchemasProvider
                .GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";

            var _ = DataHandlersService.GetFileDataSourceHandler(dataSourceType);

            var builder = new ClickHouseConnectionStringBuilder(connectionString)
            {
                Database = databaseName,
                Timeout = TimeSpan.FromSeconds(3600),
            };

            var connection = await ClickhouseConnectionFactory.GetConnectionAsync(builder.ConnectionString, connectionMod: ClickhouseConnectionMod.Default, token: cToken);

            try
            {
                await connection.OpenAsync(cToken);

                var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                    (connection, ClickhouseConnectionFactory, linkedCts.Token);

                foreach (var file in modifyFilesList.DeleteFiles)
                {
                    // Keeps only the text after the last backslash, so C:\data\a.csv becomes
                    // a.csv. A name without a backslash stays whole, because LastIndexOf returns
                    // -1 and the slice then starts at 0.
                    var onlyNameFile = file[(file.LastIndexOf('\\') + 1)..];
                    // Escapes backslashes and single quotes for the ClickHouse string literal; for
                    // example, O'Neil.csv becomes O\'Neil.csv.
                    var escapedNameFile = onlyNameFile.Replace("\\", "\\\\").Replace("'", "\\'");
                    // Rows are matched on the FileName column, so only rows stored with the bare
                    // file name are removed.
                    var deleteQuery = $"ALTER TABLE {tableName} DELETE WHERE FileName = '{escapedNameFile}'";
                    // The same command object is reused for every file's delete statement.
                    await InitAndExecuteCancellableCommandAsync(linkedCts, command, deleteQuery);
                }

                await connection.CloseAsync();
            }
            finally
            {
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        // ------------- Добавление файлов -------------
        if (modifyFilesList.AddFiles.Count > 0)
        {
            var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);
            var databaseName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            var builder = new ClickHouseConnectionStringBuilder(connectionString)
            {
                Database = databaseName,
                Timeout = TimeSpan.FromSeconds(3600),
            };

            var connection = await ClickhouseConnectionFactory.GetConnectionAsync(builder.ConnectionString, connectionMod: ClickhouseConnectionMod.Default, token: cToken);
            try
            {
                await connection.OpenAsync(cToken);

                // Reads one row through GetTempTableQuery; the values in that first row are
                // treated as the existing table's column names.
                var query = await GetTempTableQuery(dataSourceId, etlTable.Id, true, false, cToken);
                var result = await GetQueryData(connection, query.ToString(), 1, cToken);
                var fieldsData = result.QueryResult[0].ToList();

                // Gets the field info of the added files, passing the current column count.
                var fieldInfo = await fileDataSourceHandler.GetPackageQueryFieldData(parameters, modifyFilesList.AddFiles, fieldsData.Count);

                // Collects every field of the new files whose name isn't among the existing column
                // names, keyed by name with Item1 as the value.
                var fieldWithError = fieldInfo
                    .Where(w => !fieldsData.Contains(w.Key))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Item1);

                if (fieldWithError.Any())
                {
                    // An unknown field stops the add before any row is inserted.
                    throw new AddFieldException(fieldWithError);
                }

                var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";

                // Runs the same query again to pair each first-row name with its FieldData entry
                // by position.
                query = await GetTempTableQuery(dataSourceId, etlTable.Id, true, false, cToken);
                result = await GetQueryData(connection, query.ToString(), 1, cToken);

                var queryFieldDataDict = new Dictionary<string, QueryFieldData>();
                for (var i = 0; i < result.FieldData.Count; i++)
                {
                    // Dictionary.Add throws ArgumentException if the first row repeats a name.
                    queryFieldDataDict.Add(result.QueryResult[0][i], result.FieldData[i]);
                }

                // Для вычисления rowIndex
                query = new QueryBuilder(this)
                {
                    SelectPart = $"COUNT(*)",
                    FromPart = tableName,
                };
                // The COUNT runs on a fresh session, and the next reopen gives the inserts another
                // fresh session.
                await connection.ReopenWithNewSessionAsync(builder.ConnectionString, cToken);
                result = await GetQueryData(connection, query.ToString(), 1, cToken);

                // The current row count becomes the starting RowIndex for appended rows; for
                // example, 5000 existing rows means new rows are numbered from 5000.
                var rowIndex = Convert.ToInt64(result.QueryResult[0][0]);
                await connection.ReopenWithNewSessionAsync(builder.ConnectionString, cToken);

                var insertQueryBeginning = $"INSERT INTO \"{tableName}\" VALUES ";
                var dwhLoadSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                // This loop mirrors the first-load loop, but here recordsCount counts windows and
                // iterationNumber holds the number of rows in the current window.
                foreach (var file in modifyFilesList.AddFiles)
                {
                    var takenRecordsCount = dwhLoadSettings.LoadWindowSize.GetValue<int>();
                    var iterationNumber = 0;
                    var recordsCount = 0;

                    var fileColumnName = await fileDataSourceHandler.GetNameColumnFromFile(parameters, file);

                    var firstFileFlag = true;

                    while (true)
                    {
                        // The window start is the window number × window size, so for a size of
                        // 1000 the third window starts at record 2000.
                        var startRecord = recordsCount * takenRecordsCount;

                        var queryData = await fileDataSourceHandler.ExtractDataBulk
                            (parameters, startRecord, takenRecordsCount, file);

                        // The file flag is always false here, and firstFileFlag is passed in the
                        // header position, marking each added file's first window.
                        queryData = fileDataSourceHandler.GetPackageQueryData
                            (queryData, queryFieldDataDict, fileColumnName, file, false, firstFileFlag);

                        queryData = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryData, rowIndex));


                        // Counted after shaping, so this is the number of rows inserted from this
                        // window.
                        iterationNumber = queryData.QueryResult.Count;

                        if (iterationNumber > 0)
                        {
                            var values = queryData.QueryResult.Values.Select
                                (s => "(" + string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryData.FieldData, s)) + ")");
                            var query2 = insertQueryBeginning + string.Join(", ", values);

                            var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                                (connection, ClickhouseConnectionFactory, linkedCts.Token);
                            await InitAndExecuteCancellableCommandAsync(linkedCts, command, query2);
                        }

                        rowIndex += iterationNumber;
                        recordsCount++;

                        // Аналогичная логика: если вставили < последнего бакета ⇒ выходим.
                        var lastChunkSize = firstFileFlag
                            ? (takenRecordsCount - 1)
                            : takenRecordsCount;

                        // Same exit rule as the first load: the first window needs size − 1 rows
                        // to continue, and later windows need the full size.
                        if (iterationNumber < lastChunkSize)
                        {
                            break;
                        }

                        // Если это был первый блок, дальше берём «полные» блоки
                        // в размере takenRecordsCount
                        if (firstFileFlag)
                        {
                            firstFileFlag = false;
                        }
                    }
                }

                await connection.CloseAsync();
            }
            finally
            {
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        // Modified files are handled by removing all their rows first and then reading every file
        // again and appending it.
        if (modifyFilesList.ModifyFiles.Count > 0)
        {
            var databaseName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);

            var tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";
            var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);

            var builder = new ClickHouseConnectionStringBuilder(connectionString)
            {
                Database = databaseName,
                Timeout = TimeSpan.FromSeconds(3600),
            };

            var connection = await ClickhouseConnectionFactory.GetConnectionAsync(builder.ConnectionString, connectionMod: ClickhouseConnectionMod.Default, token: cToken);

            try
            {
                await connection.OpenAsync(cToken);

                var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                    (connection, ClickhouseConnectionFactory, linkedCts.Token);
                // All deletes are issued before any insert, using one shared command.
                foreach (var file in modifyFilesList.ModifyFiles)
                {
                    var onlyNameFile = file[(file.LastIndexOf('\\') + 1)..];
                    var escapedNameFile = onlyNameFile.Replace("\\", "\\\\").Replace("'", "\\'");
                    var deleteQuery = $"ALTER TABLE {tableName} DELETE WHERE FileName = '{escapedNameFile}'";
                    await InitAndExecuteCancellableCommandAsync(linkedCts, command, deleteQuery);
                }

                // Reopens with a new session after the delete statements.
                await connection.ReopenWithNewSessionAsync(builder.ConnectionString, cToken);

                // The field dictionary is rebuilt from the table as in the add block; no check for
                // unknown fields is done here.
                var query = await GetTempTableQuery(dataSourceId, etlTable.Id, true, false, cToken);
                var result = await GetQueryData(connection, query.ToString(), 1, cToken);

                var queryFieldDataDict = new Dictionary<string, QueryFieldData>();
                for (var i = 0; i < result.FieldData.Count; i++)
                {
                    queryFieldDataDict.Add(result.QueryResult[0][i], result.FieldData[i]);
                }

                await connection.OpenAsync(cToken);
                query = new QueryBuilder(this)
                {
                    SelectPart = $"COUNT(*)",
                    FromPart = tableName,
                };
             
                await connection.ReopenWithNewSessionAsync(builder.ConnectionString, cToken);
                result = await GetQueryData(connection, query.ToString(), 1, cToken);

                // The row count read after the deletes becomes the starting RowIndex for the
                // re-inserted rows.
                var rowIndex = Convert.ToInt64(result.QueryResult[0][0]);
                await connection.ReopenWithNewSessionAsync(builder.ConnectionString, cToken);

                var insertQueryBeginning = $"INSERT INTO \"{tableName}\" VALUES ";

                var dwhLoadSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                foreach (var file in modifyFilesList.ModifyFiles)
                {
                    var takenRecordsCount = dwhLoadSettings.LoadWindowSize.GetValue<int>();
                    var recordsCount = 0;
                    var iterationNumber = 0;

                    var fileColumnName = await fileDataSourceHandler.GetNameColumnFromFile(parameters, file);

                    var firstFileFlag = true;

                    while (true)
                    {
                        var startRecord = recordsCount * takenRecordsCount;
                        var queryData = await fileDataSourceHandler.ExtractDataBulk
                            (parameters, startRecord, takenRecordsCount, file);

                        queryData = fileDataSourceHandler.GetPackageQueryData
                            (queryData, queryFieldDataDict, fileColumnName, file, false, firstFileFlag);
                        queryData = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryData, rowIndex));

                        iterationNumber = queryData.QueryResult.Count;
                        if (iterationNumber > 0)
                        {
                            var values = queryData.QueryResult.Values.Select
                                (s => "(" + string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryData.FieldData, s)) + ")");
                            var insertQuery = insertQueryBeginning + string.Join(", ", values);

                            // A new command is created for each window's insert, replacing the
                            // command used for the deletes.
                            command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand
                                (connection, ClickhouseConnectionFactory, linkedCts.Token);
                            await InitAndExecuteCancellableCommandAsync(linkedCts, command, insertQuery);
                        }

                        rowIndex += iterationNumber;
                        recordsCount++;

                        var lastChunkSize = firstFileFlag
                            ? (takenRecordsCount - 1)
                            : takenRecordsCount;

                        if (iterationNumber < lastChunkSize)
                        {
                            break;
                        }

                        if (firstFileFlag)
                        {
                            firstFileFlag = false;
                        }
                    }
                }

                // Closed before the finally block disposes the connection.
                await connection.CloseAsync();
            }
            finally
            {
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }
    }
}

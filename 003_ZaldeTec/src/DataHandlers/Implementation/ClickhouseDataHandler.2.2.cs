/*
 * Loads file-based data sources into a ClickHouse table named datasource_{id}, either by
 * rebuilding it in full or by applying per-file changes. PackageLoadFilesAsync works through the
 * change sets of ModifyFilesList in a fixed order. First comes a full load into a temp table that
 * is then renamed over the final table, then row deletion for removed files, then appending for
 * added files, then deleting and reloading for modified files. Every load reads a file in windows
 * of LoadWindowSize rows through the file handler, turns each window into one multi-row INSERT,
 * and numbers rows with a running RowIndex. When logging is requested, progress and errors are
 * queued on DatabaseContext.DataTransferLogs through a single DataTransferLogFactory.
 */
using System.Data;
using System.Data.Common;

using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;

using HttpUtility = ZaldeTec.Common.Helpers.HttpUtility;

using LinqToDB.Common;

using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

using Newtonsoft.Json;

using NLog;

using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Common.Interfaces.Services.SettingsService;
using ZaldeTec.Core.DataSets.Extensions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.Source;
using ZaldeTec.Exceptions.Concrete.Field;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.Files;
using ZaldeTec.Infrastructure.Interfaces.Connections;
using ZaldeTec.Infrastructure.Services.Authentication;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Enums;
using ZaldeTec.Models.ETL.Factories.DataSet;
using ZaldeTec.Models.ETL.Helpers;
using ZaldeTec.ETL;
using ZaldeTec.ETL.Handlers.Interfaces;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces.AccessLevel;
using ZaldeTec.Services.Interfaces.DataHandlers.Source;
using ZaldeTec.Services.Interfaces.ETL.StatisticsServices;

using HttpMethod = ZaldeTec.Models.Enums.HttpMethod;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        /// <summary>
        /// Each branch runs only when its flag is set or its list is non-empty, and each opens and
        /// disposes its own connection. An all-empty ModifyFilesList does nothing beyond building
        /// the connection string and the linked token source. An exception from any branch
        /// propagates out of the method, so the branches after it do not run. The logging arguments
        /// userId and etlTable are read only when needTransfersLogs is true.
        /// </summary>
        private async Task PackageLoadFilesAsync(ModifyFilesList modifyFilesList,
            DataSource dataSource,
            bool needTransfersLogs = false,
            Guid transferId = new(),
            string? userId = null,
            EtlTable? etlTable = null,
            bool startFromCrone = false,
            CancellationToken cToken = default)
        {
            // A scheduled run is recorded under the fixed account name, with the word "cron" in
            // messages. Otherwise the caller's userId and the word "user" are used.
            var user = startFromCrone ? "ZALDETEC" : userId;
            var description = startFromCrone ? "cron" : "user";
            var id = transferId.ToString();
            var connectionString = GetDataWarehouseConnectionString();

            // Stays null when logging is off. Every later use sits inside a needTransfersLogs
            // check, which is why those uses carry the null-forgiving operator.
            DataTransferLogFactory? transferLogFactory = null;
            if (needTransfersLogs)
            {
                // Logging needs a user and a table to attribute entries to. A cron run always
                // passes the user check because its user is the fixed account name. A user run
                // with an empty userId throws here, before any work is done.
                if (string.IsNullOrEmpty(user))
                {
                    throw new ArgumentNullException(nameof(userId));
                }
                ArgumentNullException.ThrowIfNull(etlTable);
                transferLogFactory = new(etlTable, id, user);
            }

            // The linked source trips when cToken is cancelled. It and its token are handed to
            // every command helper below, giving the helpers a cancellation source separate from
            // the caller's token.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

            // Создание пакетных инсертов
            if (modifyFilesList.FirstLoad)
            {
                try
                {
                    if (needTransfersLogs)
                    {
                        var message = $"Started uploading to Clickhouse temp table by {description}";
                        // The action type records whether the upload came from a scheduled task or
                        // from a user, matching the description word chosen above.
                        var scheduledLog = transferLogFactory.Create(startFromCrone
                            ? ActionTypeDataTransfer.UploadingToClickhouseTempTableFromScheduledTask
                            : ActionTypeDataTransfer.UploadingToClickhouseTempTableFromUser, message);
                        DatabaseContext.DataTransferLogs.Add(scheduledLog);
                    }
                    // The full load writes into a temp table named from the data source id, so the
                    // existing final table stays in place until the drop-and-rename at the end of
                    // this branch.
                    var tempTableName = DwhTableNameHelper.GetTempTableName(dataSource.Id);
                    var databaseName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                    var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                    // Получаем FieldData для создания таблицы
                    var queryFieldDataDict = await fileDataSourceHandler.GetPackageQueryFieldData(dataSource.Parameters);
                    // Copies each field description with Min and Max cleared to build the CREATE
                    // TABLE column list. queryFieldDataDict itself is left as it is and later
                    // drives row conversion.
                    var queryFields = queryFieldDataDict.Values.Select(s => new QueryFieldData(s)
                    {
                        Min = null,
                        Max = null,
                    }).ToList();

                    // Counted only for the log message. FirstOrDefault tolerates a missing
                    // file_name parameter here, whereas the listing further down uses First and
                    // throws InvalidOperationException if the parameter is missing.
                    var filesCount = fileDataSourceHandler.GetFilesInfoInPath(dataSource.Parameters.FirstOrDefault(x => x.Name == "file_name")?.Value).Values.Count;
                    if (needTransfersLogs)
                    {
                        var tableCreationMessage =
                            $"Uploading to Clickhouse temp table by mask. Files count: {filesCount}";

                        var tableCreationLog = transferLogFactory!.Create(
                            ActionTypeDataTransfer.StartedTemporaryTableCreationToClickhouse, tableCreationMessage);
                        DatabaseContext.DataTransferLogs.Add(tableCreationLog);
                    }

                    // Если это параметры для пакетной загрузки - добавляем поле RowIndex
                    queryFields?.Add(new QueryFieldData
                    {
                        Min = null,
                        Max = null,
                        ColumnName = "RowIndex",
                        ColumnAlias = "RowIndex",
                        FieldType = DataSetFieldType.Attribute,
                        DataType = DataSetFieldDataType.Int64,
                    });

                    // The one-hour timeout is written back into connectionString. When this branch
                    // runs, the deletion, addition and modification branches start from that
                    // string, and they set the same timeout themselves in any case.
                    var connectionStringBuilder = new ClickHouseConnectionStringBuilder(connectionString)
                    {
                        Timeout = TimeSpan.FromHours(1)
                    };
                    connectionString = connectionStringBuilder.ConnectionString;
                    // This builder targets the temp-table schema database, where both the temp
                    // table and the final datasource_ table are created and renamed.
                    var clickCreateTableConnectionStringBuilder = new ClickHouseConnectionStringBuilder(connectionString)
                    {
                        Database = databaseName,
                        Timeout = TimeSpan.FromHours(1)
                    };
                    var databaseConnectionString = clickCreateTableConnectionStringBuilder.ConnectionString;
                    var connection = await ClickhouseConnectionFactory.GetConnectionAsync(databaseConnectionString, cToken: cToken);

                    try
                    {
                        // Called with the connection before OpenAsync, so this check and its
                        // strategy run ahead of every statement in this branch.
                        await CheckExistDataBaseAndHandleByStrategyAsync(connection, linkedCts);
                        await connection.OpenAsync(cToken);

                        if (needTransfersLogs)
                        {
                            // Username and Password are blanked on a copy of the builder before it
                            // is formatted into the message, so the logged connection string
                            // carries neither.
                            var connectionSuccessMessage =
                                "Connection to Clickhouse. " +
                                "Connection string : " +
                                $"{new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}";
                            var connectionSuccessLog =
                                transferLogFactory!.Create(ActionTypeDataTransfer.ConnectionIsSuccess, connectionSuccessMessage);
                            DatabaseContext.DataTransferLogs.Add(connectionSuccessLog);
                        }

                        // Удаляем таблицу
                        var dropQuery = $"DROP TABLE IF EXISTS \"{tempTableName}\"";
                        // Dropping the temp table first means CREATE always builds a fresh one, so
                        // rows left from an earlier load of the same source are not mixed into
                        // this one.
                        var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                        await InitAndExecuteCancellableCommandAsync(linkedCts, command, dropQuery);

                        // Создаём таблицу
                        var createQuery = $"CREATE TABLE IF NOT EXISTS \"{tempTableName}\" ";

                        // RowIndex, appended to queryFields above, is the MergeTree sort key. The
                        // CREATE statement therefore depends on that extra column being in the
                        // list.
                        var tableColumnDescriptions = GetTableColumnDescriptions(queryFields);
                        createQuery += $"({string.Join(", ", tableColumnDescriptions)}) ENGINE = MergeTree() ORDER BY RowIndex";
                        command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                        await InitAndExecuteCancellableCommandAsync(linkedCts, command, createQuery);

                        // Вставка
                        var insertQueryBeginning = $"INSERT INTO \"{tempTableName}\" VALUES ";

                        // Only the keys of the file listing are used; each key is passed to the
                        // handler as the file to read and as the FileName for its rows.
                        var filesList = fileDataSourceHandler.GetFilesInfoInPath(dataSource.Parameters
                            .First(f => f.Name == "file_name").Value).Keys.ToArray();

                        if (needTransfersLogs)
                        {
                            var arrangement =
                                "Started uploading to Clickhouse. " +
                                "Connection string : " +
                                $"{new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}";
                            var arrangementLog = transferLogFactory!.Create(
                                ActionTypeDataTransfer.StartUploadingDataToTemporaryTableInClickhouse, arrangement);
                            DatabaseContext.DataTransferLogs.Add(arrangementLog);
                        }

                        // firstFile is true only for the very first window of the first file and
                        // is passed through to GetPackageQueryData. rowIndex runs across all
                        // files, so row numbers keep rising from one file to the next.
                        var firstFile = true;
                        var rowIndex = (long)0;
                        // Only Excel, Csv, Txt, Xml and Json handlers are loaded. Any other type
                        // throws NotImplementedException before the final table is touched.
                        switch ((fileDataSourceHandler as AbstractFileHandler)!.Type)
                        {
                            case var type when type is DataSourceType.Excel or DataSourceType.Csv or DataSourceType.Txt or DataSourceType.Xml or DataSourceType.Json:
                                {
                                    var areAllFilesEmpty = true;
                                    var dwhLoadSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                                    // Files are loaded one after another on the same connection,
                                    // each with its own window counter and its own header list.
                                    foreach (var file in filesList)
                                    {
                                        List<string>? fileColumnName = null;
                                        // The window size is read from LoadWindowSize for each
                                        // file and bounds every ExtractDataBulk call below.
                                        int takenRecordsCount = dwhLoadSettings.LoadWindowSize.GetValue<int>();
                                        var bulkRecordsCount = 0;
                                        var iterationNumber = 0;
                                        //Получать название полей файла (заголовков) один раз
                                        fileColumnName = await fileDataSourceHandler.GetNameColumnFromFile(dataSource.Parameters, file);
                                        // новый файл — новый экземпляр
                                        var isFirstBulkWithHeader = true;
                                        // Reads one window per pass until a short window marks the
                                        // end of the file.
                                        while (true)
                                        {
                                            // Offsets advance by whole windows: with a window of
                                            // 1000, passes read from 0, then 1000, then 2000, and
                                            // so on.
                                            var skipRecordsCount = iterationNumber * takenRecordsCount;
                                            //Извлекать данные порциями
                                            var queryResult = await fileDataSourceHandler.ExtractDataBulk(dataSource.Parameters, skipRecordsCount, takenRecordsCount, file);

                                            // Emptiness is judged on the rows extracted, before
                                            // GetPackageQueryData processes them. A file counts as
                                            // non-empty if extraction returned any row, whatever
                                            // processing leaves.
                                            if (queryResult.QueryResult.Count() > 0)
                                            {
                                                areAllFilesEmpty = false;
                                            }

                                            // Обрабатываем файл (линии с ошибками сохраняем)
                                            queryResult = fileDataSourceHandler.GetPackageQueryData(queryResult, queryFieldDataDict, fileColumnName, file,
                                                firstFile, isFirstBulkWithHeader);
                                            //Сортируем данные по ключу для создания верного порядка Id (по порядку)
                                            queryResult = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResult, rowIndex));

                                            // This is the row count after processing. That count,
                                            // not the extracted count, decides whether an INSERT
                                            // is sent, advances rowIndex and feeds the end-of-file
                                            // test below.
                                            bulkRecordsCount = queryResult.QueryResult.Count;
                                            firstFile = false;
                                            if (bulkRecordsCount > 0)
                                            {
                                                // Each row becomes a parenthesised, comma-separated
                                                // tuple, and the whole window goes out as one INSERT
                                                // ... VALUES statement, so statement length grows
                                                // with the window size.
                                                var prepInsertQueryValues = queryResult.QueryResult.Values.Select(s => $"({string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s))})");
                                                var query = insertQueryBeginning + string.Join(", ", prepInsertQueryValues);
                                                command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                                                await InitAndExecuteCancellableCommandAsync(linkedCts, command, query);
                                            }
                                            // Cчитаем строки
                                            rowIndex += bulkRecordsCount;
                                            iterationNumber++;
                                            // Проверка на последний пакет
                                            if (bulkRecordsCount < (isFirstBulkWithHeader ? takenRecordsCount - 1 : takenRecordsCount))
                                            {
                                                // A file's first window, flagged as carrying the
                                                // header, counts as full at one row below the window
                                                // size; later windows need the full size. With a
                                                // window of 1000, a first window of 999 rows
                                                // continues and one of 998 ends the file, while a
                                                // later window of 999 ends it.
                                                break;
                                            }
                                            isFirstBulkWithHeader = false;
                                        }
                                        fileColumnName = null;
                                    }

                                    // This check runs after every file is read but before the
                                    // final table is dropped. If every extraction returned
                                    // nothing, or there were no files at all,
                                    // FileHasNoRecordsException is thrown and datasource_ is left
                                    // as it was.
                                    if (areAllFilesEmpty)
                                    {
                                        throw new FileHasNoRecordsException();
                                    }
                                    break;
                                }
                            default:
                                throw new NotImplementedException(
                                    $"Загрузка во временную таблицу для типа {(fileDataSourceHandler as AbstractFileHandler).Type} не реализовано.");
                        }

                        // Удаляем финальную и делаем временную финальной
                        var tableName = $"datasource_{dataSource.Id}";
                        // The final table is dropped and the temp table renamed in its place, so
                        // between these two statements no datasource_ table exists. ClickHouse
                        // RENAME TABLE fails when the target already exists, which is why the drop
                        // has to come first.
                        var dropTableBeforeRenameQuery = $"DROP TABLE IF EXISTS \"{tableName}\"";
                        command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                        await InitAndExecuteCancellableCommandAsync(linkedCts, command, dropTableBeforeRenameQuery);
                        var renameQuery = $"RENAME TABLE \"{tempTableName}\" TO \"{tableName}\"";
                        command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                        await InitAndExecuteCancellableCommandAsync(linkedCts, command, renameQuery);

                        // The connection is closed here on success; the finally block disposes it
                        // on both success and failure.
                        await connection.CloseAsync();

                        if (needTransfersLogs)
                        {
                            var successMessage =
                                "Uploading ended success to Clickhouse. " +
                                "Connection string : " +
                                $"{new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}";
                            var successEventResult = transferLogFactory!.Create(
                                ActionTypeDataTransfer.UploadingToTemporaryTableInClickhouseEndedSuccess, successMessage);
                            DatabaseContext.DataTransferLogs.Add(successEventResult);
                        }
                    }
                    finally
                    {
                        await connection.DisposeAsync();
                    }
                }
                catch (Exception e)
                {
                    // The error entry is only queued on DatabaseContext, and the original
                    // exception is rethrown unchanged.
                    if (needTransfersLogs)
                    {
                        var errorMessage = $"Uploading ended with error to Clickhouse. Error {e}";
                        var errorEventResult = transferLogFactory!.Create(
                            ActionTypeDataTransfer.UploadingToTemporaryTableInClickhouseEndedError, errorMessage);
                        DatabaseContext.DataTransferLogs.Add(errorEventResult);
                    }
                    throw;
                }
                // Persists the log entries queued during the first load; this line is reached only
                // when that load succeeds.
                await DatabaseContext.SaveChangesAsync(cToken);
            }
            //Удаленные файлы
            if (modifyFilesList.DeleteFiles.Count > 0)
            {
                // Removed files are handled by deleting their rows from the final table, matched
                // on the FileName column.
                var databaseName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                var tableName = $"datasource_{dataSource.Id}";
                var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                var connectionStringBuilder = new ClickHouseConnectionStringBuilder(connectionString)
                {
                    Database = databaseName,
                    Timeout = TimeSpan.FromHours(1)
                };
                var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionStringBuilder.ConnectionString, cToken: cToken);
                try
                {
                    await connection.OpenAsync(cToken);
                    // One command object is created and reused for every DELETE in the loop.
                    var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);

                    foreach (var deletedFile in modifyFilesList.DeleteFiles)
                    {
                        await InitAndExecuteCancellableCommandAsync(linkedCts, command,
                            $"ALTER TABLE {tableName} DELETE WHERE FileName = '{EscapeFileNameForQuery(deletedFile[(deletedFile.LastIndexOf(@"\", StringComparison.Ordinal) + 1)..])}'");
                    }
                    await connection.CloseAsync();
                }
                finally
                {
                    await connection.DisposeAsync();
                }
            }
            //Добавленные файлы
            if (modifyFilesList.AddFiles.Count > 0)
            {
                try
                {
                    // Added files are appended to the existing final table after their columns are
                    // checked against it; no temp table or rename is involved.
                    var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                    //Проверить совпадают ли поля новых файлов с полями уже существующих
                    var databaseName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                    var sb = new ClickHouseConnectionStringBuilder(connectionString)
                    {
                        Database = databaseName,
                        Timeout = TimeSpan.FromHours(1)
                    };

                    // Unlike the other branches, this connection is created directly rather than
                    // through ClickhouseConnectionFactory.
                    var connection = new ClickHouseConnection(sb.ConnectionString);
                    try
                    {
                        await connection.OpenAsync(cToken);

                        // The first row returned by the temp-table query, limited to one row, is
                        // taken as the list of existing column names.
                        var fieldsData = (await GetQueryData(connection, (await GetTempTableQuery(dataSource.Id, cToken: cToken)).ToString(), 1, cToken)).QueryResult[0].ToList();

                        // Field data for the new files is built with the current column count
                        // passed in. Any column whose name is not in the existing list raises
                        // AddFieldException with those names and their first tuple items, before
                        // any row is written.
                        var queryFieldData = await fileDataSourceHandler.GetPackageQueryFieldData(dataSource.Parameters, modifyFilesList.AddFiles, fieldsData.Count);
                        var updatedColumns = queryFieldData.Where(w => !fieldsData.Contains(w.Key)).ToDictionary(kvp => kvp.Key,
                            kvp => kvp.Value.Item1);
                        if (updatedColumns.Any())
                        {
                            throw new AddFieldException(updatedColumns);
                        }

                        var tableName = $"datasource_{dataSource.Id}";

                        var query = await GetTempTableQuery(dataSource.Id, cToken: cToken);
                        var queryData = await GetQueryData(connection, query.ToString(), 1, cToken);

                        var queryFieldDataDict = new Dictionary<string, QueryFieldData>();
                        // Pairs the names in the first result row with FieldData by position.
                        // Dictionary.Add throws if the same name appears twice.
                        for (var i1 = 0; i1 < queryData.FieldData.Count; i1++)
                        {
                            queryFieldDataDict.Add(queryData.QueryResult[0][i1], queryData.FieldData[i1]);
                        }

                        // The query object is reused as SELECT COUNT(*) over the final table, and
                        // the count becomes the starting RowIndex for appended rows. For example,
                        // with 500 existing rows and one new file of 120 rows, rowIndex starts at
                        // 500 and ends at 620.
                        query = new(this)
                        {
                            SelectPart = "COUNT(*)",
                            FromPart = tableName
                        };
                        // In this branch each query runs on a newly reopened session of the same
                        // connection string.
                        await connection.ReopenWithNewSessionAsync(sb.ConnectionString, cToken);
                        queryData = await GetQueryData(connection, query.ToString(), 1, cToken);
                        var rowIndex = Convert.ToInt64(queryData.QueryResult[0][0]);

                        await connection.ReopenWithNewSessionAsync(sb.ConnectionString, cToken);

                        var insertQueryBeginning = $"INSERT INTO \"{tableName}\" VALUES ";

                        var dwhLoadSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                        foreach (var file in modifyFilesList.AddFiles)
                        {
                            List<string>? fileColumnName = null;
                            int takenRecordsCount = dwhLoadSettings.LoadWindowSize.GetValue<int>();
                            var bulkRecordsCount = 0;
                            var iterationNumber = 0;
                            //Получать название полей файла (заголовков) один раз
                            fileColumnName = await fileDataSourceHandler.GetNameColumnFromFile(dataSource.Parameters, file);
                            // новый файл — новый экземпляр
                            var firstFile = true;
                            while (true)
                            {
                                // In this loop bulkRecordsCount counts finished windows and
                                // iterationNumber holds the row count of the current window, the
                                // reverse of the first-load loop. Offsets are still finished
                                // windows times the window size.
                                var skipRecordsCount = bulkRecordsCount * takenRecordsCount;
                                //Извлекать данные порциями
                                var queryResult = await fileDataSourceHandler.ExtractDataBulk(dataSource.Parameters, skipRecordsCount, takenRecordsCount, file);
                                // Обрабатываем файл (линии с ошибками сохраняем)
                                queryResult = fileDataSourceHandler.GetPackageQueryData(queryResult, queryFieldDataDict, fileColumnName, file,
                                    false, firstFile);
                                //Сортируем данные по ключу для создания верного порядка Id (по порядку)
                                queryResult = GetOrderedQueryData(queryResult, rowIndex);
                                iterationNumber = queryResult.QueryResult.Count;

                                if (iterationNumber > 0)
                                {
                                    var prepInsertQueryValues = queryResult.QueryResult.Values.Select(s => $"({string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s))})");
                                    var insertQuery = insertQueryBeginning + string.Join(", ", prepInsertQueryValues);
                                    var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                                    await InitAndExecuteCancellableCommandAsync(linkedCts, command, insertQuery);
                                }
                                // Cчитаем строки
                                rowIndex += iterationNumber;
                                bulkRecordsCount++;
                                // Проверка на последний пакет
                                if (iterationNumber < (firstFile ? takenRecordsCount - 1 : takenRecordsCount))
                                {
                                    // Same end-of-file rule as the first load: window size minus
                                    // one for a file's first window, the full window size
                                    // afterwards.
                                    break;
                                }
                                firstFile = false;
                            }

                            fileColumnName = null;
                        }
                        await connection.CloseAsync();
                    }
                    finally
                    {
                        await connection.DisposeAsync();
                    }
                }
                catch (Exception e)
                {
                    // Queues the same error entry as the first load, then rethrows the original
                    // exception.
                    if (needTransfersLogs)
                    {
                        var errorMessage = $"Uploading ended with error to Clickhouse. Error {e}";
                        var errorEventResult = transferLogFactory!.Create(
                            ActionTypeDataTransfer.UploadingToTemporaryTableInClickhouseEndedError, errorMessage);
                        DatabaseContext.DataTransferLogs.Add(errorEventResult);
                    }

                    throw;
                }
            }
            //Измененные файлы
            if (modifyFilesList.ModifyFiles.Count > 0)
            {
                // Modified files are replaced: their rows are deleted from the final table by file
                // name, then the files are read again and appended. No column comparison like the
                // one in the added-files branch is made.
                var databaseName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                var tableName = $"datasource_{dataSource.Id}";

                var fileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                var connectionStringBuilder = new ClickHouseConnectionStringBuilder(connectionString)
                {
                    Database = databaseName,
                    Timeout = TimeSpan.FromHours(1)
                };

                var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionStringBuilder.ConnectionString, cToken: cToken);
                try
                {
                    await connection.OpenAsync(cToken);
                    var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);

                    // The same reused command runs one DELETE per modified file, with the same
                    // last-backslash name extraction as the deletion branch.
                    foreach (var deletedFile in modifyFilesList.ModifyFiles)
                    {
                        await InitAndExecuteCancellableCommandAsync(linkedCts, command,
                            $"ALTER TABLE {tableName} DELETE WHERE FileName = '{EscapeFileNameForQuery(deletedFile[(deletedFile.LastIndexOf(@"\", StringComparison.Ordinal) + 1)..])}'");
                    }

                    // Для проверки поля
                    await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, cToken);
                    var query = await GetTempTableQuery(dataSource.Id, cToken: cToken);
                    var queryData = await GetQueryData(connection, query.ToString(), 1, cToken);

                    var queryFieldDataDict = new Dictionary<string, QueryFieldData>();
                    // Builds the name-to-field map by position from the first result row, just as
                    // the added-files branch does.
                    for (var i1 = 0; i1 < queryData.FieldData.Count; i1++)
                    {
                        queryFieldDataDict.Add(queryData.QueryResult[0][i1], queryData.FieldData[i1]);
                    }

                    // The starting RowIndex for reloaded rows is the COUNT(*) read after the
                    // DELETE statements were issued.
                    query = new(this)
                    {
                        SelectPart = "COUNT(*)",
                        FromPart = tableName
                    };
                    await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, cToken);
                    queryData = await GetQueryData(connection, query.ToString(), 1, cToken);
                    var rowIndex = Convert.ToInt64(queryData.QueryResult[0][0]);

                    var insertQueryBeginning = $"INSERT INTO \"{tableName}\" VALUES ";

                    await connection.ReopenWithNewSessionAsync(connectionStringBuilder.ConnectionString, cToken);

                    var dwhLoadSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                    foreach (var file in modifyFilesList.ModifyFiles)
                    {
                        List<string>? fileColumnName = null;
                        int takenRecordsCount = dwhLoadSettings.LoadWindowSize.GetValue<int>();
                        var bulkRecordsCount = 0;
                        var iterationNumber = 0;
                        //Получать название полей файла (заголовков) один раз
                        fileColumnName = await fileDataSourceHandler.GetNameColumnFromFile(dataSource.Parameters, file);
                        // новый файл — новый экземпляр
                        var firstFile = true;
                        while (true)
                        {
                            // Offsets follow the added-files loop: finished windows times the
                            // window size, with the row count of each window held in
                            // iterationNumber.
                            var skipRecordsCount = bulkRecordsCount * takenRecordsCount;
                            //Извлекать данные порциями
                            var queryResult = await fileDataSourceHandler.ExtractDataBulk(dataSource.Parameters, skipRecordsCount, takenRecordsCount, file);
                            // Обрабатываем файл (линии с ошибками сохраняем)
                            queryResult = fileDataSourceHandler.GetPackageQueryData(queryResult, queryFieldDataDict, fileColumnName, file,
                                 false, firstFile);
                            //Сортируем данные по ключу для создания верного порядка Id (по порядку)
                            queryResult = GetOrderedQueryData(queryResult, rowIndex);
                            iterationNumber = queryResult.QueryResult.Count;

                            if (iterationNumber > 0)
                            {
                                var prepInsertQueryValues = queryResult.QueryResult.Values.Select(s => $"({string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s))})");
                                var insertQuery = insertQueryBeginning + string.Join(", ", prepInsertQueryValues);
                                command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
                                await InitAndExecuteCancellableCommandAsync(linkedCts, command, insertQuery);
                            }
                            // Cчитаем строки
                            rowIndex += iterationNumber;
                            bulkRecordsCount++;
                            // Проверка на последний пакет
                            if (iterationNumber < (firstFile ? takenRecordsCount - 1 : takenRecordsCount))
                            {
                                // Ends the file when a window comes back short, using the same
                                // one-row allowance for the first window.
                                break;
                            }
                            firstFile = false;
                        }
                    }
                    await connection.CloseAsync();
                }
                finally
                {
                    // Disposal in finally runs even when a DELETE, the COUNT query or an INSERT
                    // throws.
                    await connection.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Escapes a value for a single-quoted ClickHouse string literal. Backslashes are doubled
        /// first, then each single quote gets a backslash, so O'Neil\a.csv becomes O\'Neil\\a.csv.
        /// The order matters: doubling backslashes after quoting would also double the ones added
        /// for quotes.
        /// </summary>
        private static string EscapeFileNameForQuery(string value) =>
            value.Replace("\\", "\\\\").Replace("'", "\\'");
    }
}

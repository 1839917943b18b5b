/*
 * Loads the files of a file-based data source into a ClickHouse table named datasource_{id} in the
 * temp-table schema, and keeps that table in step with file changes. ModifyFilesList switches on
 * up to four phases, run in this order: a full rebuild from every file matching the file_name
 * mask, deletion of rows by FileName, appending rows from added files, and deleting then
 * reinserting rows of modified files. Each phase reads files in packages sized by the load window
 * setting and sends each package as one INSERT ... VALUES statement. All commands share one linked
 * cancellation source and a connection string that the rebuild may extend.
 */
namespace ZaldeTec.DataHandlers.Implementation;

using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Clickhouse;
using ClickHouse.Client.ADO;
using Core.Enums;
using Core.Interfaces.Common;
using Core.SerializationTypes;
using Database.Models;
using Database.Models.Enums;
using ETL.Helpers;
using Exceptions.Concrete.Etl;
using Exceptions.Concrete.Files;
using Infrastructure.Extensions;
using QueryBuilders;
using Services.Etl;
using SerializationTypes;
using Database.Entities;
using Models.Enums;
using Infrastructure.Helpers;
using Infrastructure.Helpers.Files;

/// <summary>
/// Обработчик Clickhouse.
/// </summary>
public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <summary>
    /// Загружает данные во временную таблицу по маске к имени файла.
    /// </summary>
    /// <param name="dataSource">Источник данных.</param>
    /// <param name="modifyFilesList">Информация о файлах, подлежащих модификации в контексте справочника.</param>
    /// <param name="startFromCrone">Если <see langword="true" />, то данные загружаются по CRON времени.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <exception cref="NotImplementedException">Загрузка во временную таблицу для типа не реализовано.</exception>
    private async Task PackageLoadFilesAsync(
        ModifyFilesList modifyFilesList,
        DataSource dataSource,
        IEtlReloadingLogger? transferLogger,
        bool startFromCrone,
        CancellationToken cToken)
    {
        // Copies the connection string with Username and Password set to empty strings; it is used
        // only to build log messages, so the logged text carries no credentials.
        static string GetSafeConnectionString(string connectionString) =>
            new ClickHouseConnectionStringBuilder(connectionString)
            {
                Password = string.Empty,
                Username = string.Empty
            }.ConnectionString;

        // Only feeds the log text, e.g. "Started uploading to Clickhouse temp table by cron" when
        // started on schedule.
        var userType = startFromCrone ? "cron" : "user";
        // Every phase below builds its connection strings from this value; the first-load phase
        // reassigns it with a one-hour timeout, which later phases in the same call then inherit.
        var databaseConnectionString = this.GetDataWarehouseConnectionString();
        // Linked to cToken, so cancelling the caller's token also cancels every command started
        // through InitAndExecuteCancellableCommandAsync, which all receive this source.
        var cTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        // Full rebuild: data is written to a separate temp table and only renamed over
        // datasource_{id} after every file has loaded, so a failure part-way leaves the previous
        // target table in place.
        if (modifyFilesList.FirstLoad)
        {
            try
            {
                transferLogger?.AddLog(
                    startFromCrone
                        ? ActionTypeDataTransfer.StartAutomaticTemp
                        : ActionTypeDataTransfer.StartManualTemp,
                    $"Started uploading to Clickhouse temp table by {userType}");

                // The staging table name comes from the data source id, and the schema that will
                // hold both it and the final table comes from DwhSchemasProvider.
                var table = DwhTableNameHelper.GetTempTableName(dataSource.Id);
                var database = await this.DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);

                // список колонок для итоговой (созданной во временной базе) таблицы
                List<QueryFieldData>? columns = null;

                // The returned collection's values are the per-file column descriptions; the same
                // collection is passed unchanged to GetPackageQueryData for every package below.
                var fileDataSourceHandler = this.DataHandlersService.GetFileDataSourceHandler(dataSource);
                var queryFieldPackages =
                    await fileDataSourceHandler.GetPackageQueryFieldData(dataSource.Parameters);

                // объединяем список колонок из всех файлов для создания итоговой таблицы, после создания
                // сбрасываем списочник Min/Max данных, т.к. они рассчитывались по одному из файлов
                var queryFields = queryFieldPackages.Values.Select(
                    s => new QueryFieldData(s)
                    {
                        Min = null,
                        Max = null
                    }).ToList();

                // Used only for the log message; a missing file_name parameter passes null to
                // GetFilesInfoInPath here.
                var filesCount = fileDataSourceHandler.GetFilesInfoInPath(
                    dataSource.Parameters.FirstOrDefault(x => x.Name == "file_name")?.Value)!.Keys.Count;
                transferLogger?.AddLog(
                    ActionTypeDataTransfer.AmountOfFiles,
                    $"Uploading to Clickhouse temp table by mask. Files count: {filesCount}");

                columns = queryFields;
                // The CREATE statement below sorts the MergeTree table by RowIndex, so the list
                // must include the field from CreateRowIndexFieldData before descriptions are
                // built.
                columns?.Add(CreateRowIndexFieldData());

                // строка подключения для создания таблицы
                var builder = new ClickHouseConnectionStringBuilder(databaseConnectionString)
                {
                    Timeout = TimeSpan.FromSeconds(3600)
                };
                // Reassigned, not kept local: the DeleteFiles, AddFiles and ModifyFiles phases
                // start from this string too.
                databaseConnectionString = builder.ConnectionString;

                // The connection is first made without the temp schema so the database check can
                // run before the schema is selected.
                await using var connection = await this.ClickhouseConnectionFactory.GetConnectionAsync(
                    databaseConnectionString, ClickhouseConnectionMod.Default, cToken: cToken);

                // проверка на наличие базы и возможных ошибок при его создании
                await this.CheckExistDataBaseAndHandleByStrategyAsync(connection, cTokenSource);

                // строка подключения с указанием схемы временных таблиц
                var modernBuilder = new ClickHouseConnectionStringBuilder(databaseConnectionString)
                {
                    Database = database,
                    Timeout = TimeSpan.FromSeconds(3600)
                };
                var tempConnectionString = modernBuilder.ConnectionString;
                // Switching to the temp schema after the check means the DROP, CREATE, INSERT and
                // RENAME below resolve unqualified table names in that schema.
                connection.ConnectionString = tempConnectionString;

                await connection.OpenAsync(cToken);
                transferLogger?.AddLog(
                    ActionTypeDataTransfer.ConnectionToSourceTemp,
                    $"Connection to Clickhouse. Connection string : {GetSafeConnectionString(tempConnectionString)}");

                // удаление таблицы, если она существует
                var dropCommand = $"DROP TABLE IF EXISTS \"{table}\"";
                // Dropping first matters because the CREATE below uses IF NOT EXISTS and would
                // otherwise keep a leftover table with old columns.
                await this.InitAndExecuteCancellableCommandAsync(cTokenSource, connection, dropCommand);

                // создание таблицы во временной базе
                var sqlCommand = $"CREATE TABLE IF NOT EXISTS \"{table}\" ";
                var columnsDescription = this.GetTableColumnDescriptions(columns);
                // Produces CREATE TABLE IF NOT EXISTS "<table>" (<desc1>, <desc2>, ...) ENGINE =
                // MergeTree() ORDER BY RowIndex, with one description per entry in columns.
                sqlCommand += $"({string.Join(", ", columnsDescription)}) ENGINE = MergeTree() ORDER BY RowIndex";
                await this.InitAndExecuteCancellableCommandAsync(cTokenSource, connection, sqlCommand);

                var queryInsertMask = $"INSERT INTO \"{table}\" VALUES ";

                // Unlike the count above, First throws InvalidOperationException when no file_name
                // parameter exists; the catch below logs it and rethrows.
                var filesNames =
                    fileDataSourceHandler
                        .GetFilesInfoInPath(dataSource.Parameters.First(f => f.Name == "file_name").Value)
                        .Keys.ToArray();
                transferLogger?.AddLog(
                    ActionTypeDataTransfer.StartUploadToTempDWH,
                    $"Started uploading to Clickhouse. Connection string : {GetSafeConnectionString(tempConnectionString)}");
                // isFirstRow is true only for the very first package of the first file across the
                // whole load; rowsCounter numbers rows continuously across all files, not per
                // file.
                var isFirstRow = true;
                long rowsCounter = 0;

                var fileHandler = fileDataSourceHandler as AbstractFileHandler;
                // Only these five handler types are loaded; any other type throws
                // NotImplementedException, which the catch logs as EndError and rethrows.
                if (fileHandler.Type is DataSourceType.Excel
                    or DataSourceType.CSV
                    or DataSourceType.JSON
                    or DataSourceType.XML
                    or DataSourceType.QVD)
                {
                    // Set to false as soon as any raw extraction in any file returns a row; if it
                    // is still true after all files, FileHasNoRecordsException is thrown.
                    var hasNoRecords = true;

                    // загрузка новых данных во временную таблицу
                    var settingsLoadWindow = this.SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

                    foreach (var filePath in filesNames)
                    {
                        // Read per file from settings, so every file in one load uses the same
                        // window size unless the setting changes mid-load.
                        var packageSize = settingsLoadWindow.LoadWindowSize.GetValue<int>();
                        var rowsProccessedCount = 0;
                        var packageCounter = 0;
                        var columnNames = await fileDataSourceHandler.GetNameColumnFromFile(
                            dataSource.Parameters, filePath);
                        var isFirstPackageInFile = true;
                        bool hasNextPackage;

                        // Загрузка файла пакетами фиксированного размера
                        do
                        {
                            // Packages are addressed by row offset: with packageSize 1000,
                            // packages start at 0, 1000, 2000 and so on.
                            var offset = packageCounter * packageSize;
                            var queryResult = await fileDataSourceHandler.ExtractDataBulk(
                                dataSource.Parameters,
                                offset,
                                packageSize,
                                filePath);

                            // Checks the raw extraction before GetPackageQueryData reshapes it, so
                            // a file counts as having records even if later processing leaves no
                            // rows.
                            if (queryResult.QueryResult.Count() > 0)
                            {
                                hasNoRecords = false;
                            }

                            queryResult = fileDataSourceHandler.GetPackageQueryData(
                                queryResult,
                                queryFieldPackages,
                                columnNames,
                                filePath,
                                isFirstRow,
                                isFirstPackageInFile);
                            // Rows are numbered starting from rowsCounter, then passed through
                            // GetDeletedZeroByteQueryData before insertion.
                            queryResult = GetDeletedZeroByteQueryData(this.GetOrderedQueryData(queryResult, rowsCounter));

                            // The count after processing drives the INSERT, the running row number
                            // and the decision to read another package.
                            rowsProccessedCount = queryResult.QueryResult.Count;
                            isFirstRow = false;

                            if (rowsProccessedCount > 0)
                            {
                                var values = queryResult.QueryResult.Values.Select(
                                    value => $"({string.Join(", ", value)})");
                                // Each row's values are joined as text, e.g. two rows [1, 'a'] and
                                // [2, 'b'] give INSERT INTO "<table>" VALUES (1, 'a'), (2, 'b');
                                // values go into the SQL exactly as GetPackageQueryData formatted
                                // them.
                                var insertCommand = $"{queryInsertMask}{string.Join(", ", values)}";
                                await this.InitAndExecuteCancellableCommandAsync(
                                    cTokenSource,
                                    connection,
                                    insertCommand);
                            }

                            rowsCounter += rowsProccessedCount;
                            packageCounter++;

                            // A file's first package continues the loop with packageSize - 1 rows,
                            // later packages need a full packageSize. With size 1000: first
                            // package 999 rows, read on; 998, stop. Later 1000, read on; 999,
                            // stop. A file ending exactly on a package boundary costs one more
                            // extraction, which returns nothing and ends the loop.
                            hasNextPackage = rowsProccessedCount >= (isFirstPackageInFile ? packageSize - 1 : packageSize);
                            if (hasNextPackage)
                            {
                                isFirstPackageInFile = false;
                            }
                        }
                        while (hasNextPackage);
                    }

                    if (hasNoRecords)
                    {
                        throw new FileHasNoRecordsException();
                    }
                }
                else
                {
                    throw new NotImplementedException(
                        $"Загрузка во временную таблицу для типа {fileHandler.Type} не реализовано.");
                }

                // присоединение временной таблицы к занимаемой основной базе
                var attachedDatabase = $"datasource_{dataSource.Id}";
                // The target is dropped before the rename, so between these two commands no
                // datasource_{id} table exists.
                var dropMainTableCommand = $"DROP TABLE IF EXISTS \"{attachedDatabase}\"";
                await this.InitAndExecuteCancellableCommandAsync(cTokenSource, connection, dropMainTableCommand);

                var modifyTableCommand = $"RENAME TABLE \"{table}\" TO \"{attachedDatabase}\"";
                // After the rename the freshly loaded staging table becomes datasource_{id}, and
                // the staging name is free for the next rebuild.
                await this.InitAndExecuteCancellableCommandAsync(cTokenSource, connection, modifyTableCommand);
                await connection.CloseAsync();
                transferLogger?.AddLog(
                    ActionTypeDataTransfer.EndSuccessTemp,
                    $"Uploading ended success to Clickhouse. Connection string : {GetSafeConnectionString(tempConnectionString)}");
            }
            catch (Exception exc)
            {
                // Logs the full exception as EndError and rethrows with the original stack, so
                // SaveChangesAsync below runs only after a successful rebuild.
                transferLogger?.AddLog(
                    ActionTypeDataTransfer.EndError,
                    $"Uploading ended with error to Clickhouse. Error {exc}");
                throw;
            }

            // Persists whatever the DatabaseContext is tracking, and only when the first-load
            // phase finished without an exception.
            await this.DatabaseContext.SaveChangesAsync(cToken);
        }

        // обработка удалений для картеж файлов
        if (modifyFilesList.DeleteFiles.Count > 0)
        {
            // Deletions work directly on datasource_{id} in the temp schema; no staging table is
            // involved.
            var database0 =
                await this.DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
            var attachedDatabase = $"datasource_{dataSource.Id}";

            // переключение на базу, в которую будет таблица записана по окончанию загрузки
            var fileDataSourceHandler = this.DataHandlersService.GetFileDataSourceHandler(dataSource);
            var sb = new ClickHouseConnectionStringBuilder(databaseConnectionString)
            {
                Database = database0,
                Timeout = TimeSpan.FromSeconds(3600)
            };

            await using var connection = await this.ClickhouseConnectionFactory.GetConnectionAsync(
                sb.ConnectionString, ClickhouseConnectionMod.Default, cToken: cToken);

            await connection.OpenAsync(cToken);

            // Обработка удалений
            foreach (var db in modifyFilesList.DeleteFiles)
            {
                // Keeps only the part after the last backslash and doubles single quotes for the
                // SQL literal, e.g. C:\in\o'k.csv becomes o''k.csv, matched against the FileName
                // column.
                var fileName = db.Substring(db.LastIndexOf('\\') + 1).Replace("'", "''");
                await this.InitAndExecuteCancellableCommandAsync(
                    cTokenSource,
                    connection,
                    $"ALTER TABLE {attachedDatabase} DELETE WHERE FileName = '{fileName}'");
            }

            await connection.CloseAsync();
        }

        // выполняем обработку картеж файлов по добавлению в таблицу новых данных
        if (modifyFilesList.AddFiles.Count > 0)
        {
            // Appending keeps the existing rows and adds new ones after them; column types are
            // taken from the existing table rather than from the added files.
            try
            {
                var fileDataSourceHandler = this.DataHandlersService.GetFileDataSourceHandler(dataSource);

                // выполняем проверку свойств таблиц - данных и записываем во временные таблицы
                var databaseTempTable = await this.DwhSchemasProvider.GetTempTableSchemaNameAsync(
                    dataSource, cToken);

                // строка подключения для определения типов данных у колонок таблицы-источника
                var sb = new ClickHouseConnectionStringBuilder(databaseConnectionString)
                {
                    Database = databaseTempTable,
                    Timeout = TimeSpan.FromSeconds(3600)
                };

                // This phase opens a ClickHouseConnection directly instead of using
                // ClickhouseConnectionFactory as the other phases do.
                await using var connection = new ClickHouseConnection(sb.ConnectionString);
                await connection.OpenAsync(cToken);

                var query = await this.GetTempTableQuery(
                    dataSource.Id, null, orderBy: true, cToken: cToken);
                // Three delegates go to the workaround: a full read of the temp-table query, a
                // reopen of the connection with a new session, and a one-row retry of the same
                // query. Only Item2 of its result is used below.
                var queryData = await ClickhouseSessionLockWorkaround.ExecuteWithSessionRefreshAsync(
                    async ct => await this.GetQueryData(connection, query.ToString(), null, ct),
                    async ct => await connection.ReopenWithNewSessionAsync(sb.ConnectionString, ct),
                    async (_, reopenSession, ct) => await this.GetQueryData(
                        connection,
                        query.ToString(),
                        maxRows: 1,
                        cToken: ct),
                    cToken);

                var mainQueryData = queryData.Item2;

                var attachedDatabase = $"datasource_{dataSource.Id}";
                var queryFieldsDict = new Dictionary<string, QueryFieldData>();
                // Entry 0 of QueryResult supplies the column names, each paired with the FieldData
                // at the same index; Dictionary.Add throws on a repeated column name.
                for (var i = 0; i < mainQueryData.FieldData.Count; i++)
                {
                    queryFieldsDict.Add(mainQueryData.QueryResult[0][i], mainQueryData.FieldData[i]);
                }

                // COUNT(*) on the target gives the number of existing rows, which becomes the
                // starting value passed to GetOrderedQueryData.
                query = new QueryBuilder(this)
                {
                    SelectPart = "COUNT(*)",
                    FromPart = attachedDatabase
                };
                // A fresh session is started before each further query and before the inserts in
                // this phase.
                await connection.ReopenWithNewSessionAsync(sb.ConnectionString, cToken);

                var rowIdsQueryData = await this.GetQueryData(
                    connection,
                    query.ToString(),
                    maxRows: 1,
                    cToken: cToken);
                // Example: if datasource_{id} holds 5000 rows, the first package of the first
                // added file is numbered from 5000, and rowIndex keeps growing across all added
                // files.
                long rowIndex =
                    Convert.ToInt64(rowIdsQueryData.QueryResult[0][0]);
                await connection.ReopenWithNewSessionAsync(sb.ConnectionString, cToken);
                var queryInsertMask = $"INSERT INTO \"{attachedDatabase}\" VALUES ";

                // Загрузка новых данных во временную таблицу
                var settingsLoadWindow = this.SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                foreach (var filePath in modifyFilesList.AddFiles)
                {
                    var packageSize = settingsLoadWindow.LoadWindowSize.GetValue<int>();
                    var rowsProccessedCount = 0;
                    var packageCounter = 0;
                    var columnNames = await fileDataSourceHandler.GetNameColumnFromFile(
                        dataSource.Parameters, filePath);
                    var isFirstPackageInFile = true;
                    bool hasNextPackage;
                    do
                    {
                        var offset = packageCounter * packageSize;
                        var queryResult = await fileDataSourceHandler.ExtractDataBulk(
                            dataSource.Parameters, offset, packageSize, filePath);

                        // isFirstRow is always false here since the table already exists;
                        // queryFieldsDict, built from the table, drives type handling instead of
                        // the file's own column data.
                        queryResult = fileDataSourceHandler.GetPackageQueryData(
                            queryResult, queryFieldsDict, columnNames, filePath, false,
                            isFirstPackageInFile);
                        queryResult = this.GetOrderedQueryData(queryResult, rowIndex);

                        rowsProccessedCount = queryResult.QueryResult.Count;

                        if (rowsProccessedCount > 0)
                        {
                            var values = queryResult.QueryResult.Values.Select(
                                value => $"({string.Join(", ", value)})");
                            var insertCommand = $"{queryInsertMask}{string.Join(", ", values)}";
                            await this.InitAndExecuteCancellableCommandAsync(
                                cTokenSource,
                                connection,
                                insertCommand);
                        }

                        rowIndex += rowsProccessedCount;
                        packageCounter++;
                        // Same continuation rule as the full load: packageSize - 1 rows keep the
                        // first package going, packageSize rows keep later ones going.
                        hasNextPackage = rowsProccessedCount >= (isFirstPackageInFile ? packageSize - 1 : packageSize);
                        if (hasNextPackage)
                        {
                            isFirstPackageInFile = false;
                        }
                    }
                    while (hasNextPackage);
                }

                await connection.CloseAsync();
            }
            catch (Exception exc)
            {
                // Errors in the append phase are logged as EndError and rethrown unchanged.
                transferLogger?.AddLog(
                    ActionTypeDataTransfer.EndError,
                    $"Uploading ended with error to Clickhouse. Error {exc}");
                throw;
            }
        }

        // выполняем обработку картеж файлов по модификации в таблицу данных
        if (modifyFilesList.ModifyFiles.Count > 0)
        {
            // выполняем проверку свойств таблиц - данных и записываем во временные таблицы
            var databaseTempTable = await this.DwhSchemasProvider.GetTempTableSchemaNameAsync(
                dataSource, cToken);
            // Modification is done as delete-then-reinsert on datasource_{id}: all rows of each
            // modified file are removed, then the whole file is loaded again.
            var entityName = $"datasource_{dataSource.Id}";
            var fileDataSourceHandler = this.DataHandlersService.GetFileDataSourceHandler(dataSource);

            // строка подключения для определения типов данных у колонок таблицы-источника
            var sb = new ClickHouseConnectionStringBuilder(databaseConnectionString)
            {
                Database = databaseTempTable,
                Timeout = TimeSpan.FromSeconds(3600)
            };
            await using var connection = await this.ClickhouseConnectionFactory.GetConnectionAsync(
                sb.ConnectionString, ClickhouseConnectionMod.Default, cToken: cToken);

            await connection.OpenAsync(cToken);

            foreach (var dataSourceParameter in modifyFilesList.ModifyFiles)
            {
                // Same name extraction and quote doubling as the deletion phase, so rows are
                // matched only by file name, not by full path.
                var lastFilePart = dataSourceParameter.Substring(dataSourceParameter.LastIndexOf('\\') + 1)
                    .Replace("'", "''");

                // Удаление данных файлов модификации из таблицы данных
                await this.InitAndExecuteCancellableCommandAsync(
                    cTokenSource,
                    connection,
                    $"ALTER TABLE {entityName} DELETE WHERE FileName = '{lastFilePart}'");
            }

            // The session is renewed before the schema query so it does not run in the session
            // that issued the deletes.
            await connection.ReopenWithNewSessionAsync(sb.ConnectionString, cToken);

            // выполняем проверку свойств таблиц - данных и записываем во временные таблицы
            var query = await this.GetTempTableQuery(
                dataSource.Id, null, orderBy: true, cToken: cToken);
            // Unlike the append phase, the schema query runs once with maxRows 1 and no
            // session-refresh retry.
            var mainQueryData = await this.GetQueryData(connection, query.ToString(), maxRows: 1, cToken: cToken);

            var queryFieldsDict = new Dictionary<string, QueryFieldData>();
            for (var i = 0; i < mainQueryData.FieldData.Count; i++)
            {
                queryFieldsDict.Add(mainQueryData.QueryResult[0][i], mainQueryData.FieldData[i]);
            }

            query = new QueryBuilder(this)
            {
                SelectPart = "COUNT(*)",
                FromPart = entityName
            };
            await connection.ReopenWithNewSessionAsync(sb.ConnectionString, cToken);

            var queryRowId = await this.GetQueryData(
                connection,
                query.ToString(),
                maxRows: 1,
                cToken: cToken);
            // Reinserted rows are numbered from the row count after the deletes, so they come
            // after the remaining rows rather than getting back their earlier row numbers.
            long rowIndex =
                Convert.ToInt64(queryRowId.QueryResult[0][0]);

            // формируем команду для выполнения запроса
            var queryInsertMask = $"INSERT INTO \"{entityName}\" VALUES ";

            await connection.ReopenWithNewSessionAsync(sb.ConnectionString, cToken);

            // Загрузка новых данных во временную таблицу
            var settingsLoadWindow = this.SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
            // Each modified file is read from offset 0 again with the same package rule as the
            // other phases, so the whole file is inserted anew.
            foreach (var filePath in modifyFilesList.ModifyFiles)
            {
                var packageSize = settingsLoadWindow.LoadWindowSize.GetValue<int>();
                var rowsProccessedCount = 0;
                var packageCounter = 0;
                var columnNames = await fileDataSourceHandler.GetNameColumnFromFile(
                    dataSource.Parameters, filePath);
                var isFirstPackageInFile = true;
                bool hasNextPackage;
                do
                {
                    var offset = packageCounter * packageSize;
                    var queryResult = await fileDataSourceHandler.ExtractDataBulk(
                        dataSource.Parameters, offset, packageSize, filePath);

                    queryResult = fileDataSourceHandler.GetPackageQueryData(
                        queryResult, queryFieldsDict, columnNames, filePath, false,
                        isFirstPackageInFile);
                    queryResult = this.GetOrderedQueryData(queryResult, rowIndex);

                    rowsProccessedCount = queryResult.QueryResult.Count;

                    if (rowsProccessedCount > 0)
                    {
                        var values = queryResult.QueryResult.Values.Select(
                            value => $"({string.Join(", ", value)})");
                        var insertCommand = $"{queryInsertMask}{string.Join(", ", values)}";
                        await this.InitAndExecuteCancellableCommandAsync(
                            cTokenSource,
                            connection,
                            insertCommand);
                    }

                    rowIndex += rowsProccessedCount;
                    packageCounter++;
                    // With packageSize 500, a first package of 499 rows or a later one of 500 rows
                    // means another read; anything fewer ends this file.
                    hasNextPackage = rowsProccessedCount >= (isFirstPackageInFile ? packageSize - 1 : packageSize);
                    if (hasNextPackage)
                    {
                        isFirstPackageInFile = false;
                    }
                }
                while (hasNextPackage);
            }

            // The connection is closed explicitly here, and the await using declaration also
            // disposes it when the method returns.
            await connection.CloseAsync();
        }
    }
}

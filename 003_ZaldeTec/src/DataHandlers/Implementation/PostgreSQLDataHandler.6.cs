/*
 * Loads one data source into a PostgreSQL data warehouse by filling a freshly built temp table and
 * then swapping it in under the final table name. Folder sources are handed to a separate routine.
 * Other sources first get their column metadata, from the file handler for masked file names or
 * from a first extraction otherwise. Rows are then read in packages of the configured load window
 * size and written with multi-row INSERT statements. All table work on the warehouse runs in a
 * single transaction, and progress and failures go to the optional transfer logger.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Services.Etl;

using Npgsql.Internal;
using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        /// <summary>
        /// Returns only after the warehouse table has been replaced and the context changes have
        /// been saved. Any exception is logged as EndError and rethrown, so callers see the
        /// original error.
        /// </summary>
        public async Task LoadDataIntoTempTableAsync(DataSource dataSource, IEtlReloadingLogger? transferLogger = null, EtlTable etlTable = null, bool startFromCrone = false, CancellationToken cToken = default)
        {
            try
            {
                // This value is used only in the start log message.
                var startTypeFrom = startFromCrone ? "cron" : "user";
                
                if (dataSource.DataSourceType == DataSourceType.Folder)
                {
                    // Folder sources return through this call alone: no transfer log entries are
                    // written and no connection is opened here.
                    await LoadFolderDataIntoTempTableAsync(etlTable : etlTable, cToken : cToken);
                }
                else
                {
                    transferLogger?.AddLog(startFromCrone ? ActionTypeDataTransfer.StartAutomatic : ActionTypeDataTransfer.StartManual, $"Started uploading to Postgres temp table by {startTypeFrom}");
                    var connectionString = GetDataWarehouseConnectionString();
                    await CheckExistDataBaseAndHandleByStrategyAsync(connectionString, cToken);
                    bool isMaskedCsv = false;
                    if (dataSource.Category == DataSourceCategory.File)
                    {
                        // First throws if the source has no "file_name" parameter.
                        var nameCsv = dataSource.Parameters.First(f => f.Name=="file_name").Value;
                        // A file name containing '*' or '#' is treated as a mask over several
                        // files, e.g. "sales_*.csv", while "sales.csv" is a single file.
                        isMaskedCsv = nameCsv.Contains('*') || nameCsv.Contains('#');
                    }

                    Dictionary<string, QueryFieldData>? fieldData = null;
                    List<QueryFieldData>? queryFields=null;
                    QueryData queryData = null;
                    

                    var loadWindowSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();

                    // Every extraction below reads this many rows per package, and the stop tests
                    // compare against it.
                    var etlPackageSizeConfig = loadWindowSettings.LoadWindowSize.GetValue<int>();

                    if (isMaskedCsv)
                    {
                        var fileHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                        
                        // For masked files the column metadata comes from the handler rather than
                        // from a sample extraction, and the dictionary is kept to shape each
                        // package later.
                        fieldData = await fileHandler.GetPackageQueryFieldData(dataSource.Parameters);
                        queryFields = fieldData.Values.ToList();
                        
                        // The file count is used only for the log message.
                        int countFiles=  fileHandler.GetFilesInfoInPath(dataSource.Parameters.FirstOrDefault(x => x.Name == "file_name")?.Value)
                            .Keys.Count;
                        transferLogger?.AddLog(ActionTypeDataTransfer.DownloadByMask, $"Uploading to {DbmsName} temp table by mask. Files Count : {countFiles} ");
                    }
                    else
                    {
                        transferLogger?.AddLog(ActionTypeDataTransfer.DownloadFromFile, $"Uploading to {DbmsName} temp table from file");

                        // For RestAPI sources this first page, at offset 0, stays in queryData and
                        // is reused by the API loop below instead of being fetched again.
                        if (dataSource.DataSourceType == DataSourceType.RestAPI)
                            queryData = await DataHandlersService.GetRestAPIDataSourceHandler(dataSource.DataSourceType)
                                .ExtractDataBulk(dataSource, 0, etlPackageSizeConfig);
                        else
                        {
                            var queryResult = await DataHandlersService
                                .GetEtlDatasourceHandler(dataSource)
                                .GetDataSourceQueryResult(dataSource, false, null, null, false, false, null, cToken);

                            queryData = queryResult.QueryData;
                        }
                        // queryFields stays null when no query data came back.
                        if (queryData != null)
                            queryFields = queryData.FieldData;
                    }

                    // Runs the database check again, after extraction and just before the
                    // connection is built.
                    await CheckExistDataBaseAndHandleByStrategyAsync(connectionString, cToken);
                    // The one-hour command timeout applies to every command on this connection,
                    // including the large INSERTs and the final rename.
                    var npgsqlConnectionString = new NpgsqlConnectionStringBuilder(connectionString)
                    {
                        CommandTimeout = 3600
                    };
                    connectionString = npgsqlConnectionString.ConnectionString;
                    // The temp table name is derived from the source id and quoted so it can be
                    // placed straight into SQL text.
                    var tableName = QuoteIdentifier(DwhTableNameHelper.GetTempTableName(dataSource.Id));

                    await using var conn = new NpgsqlConnection(connectionString);

                    try
                    {
                        await conn.OpenAsync(cToken);
                        // The logged connection string has its username and password set to empty
                        // strings, so credentials are not written to the transfer log.
                        transferLogger?.AddLog(ActionTypeDataTransfer.ConnectionToSource, $"Connection to {DbmsName}. Connection string : {new NpgsqlConnectionStringBuilder(connectionString)
                        {
                            Password = string.Empty,
                            Username = string.Empty
                        }}");
                        // Drop, create, inserts, and swap all share this transaction. If any step
                        // throws, the transaction is disposed without a commit, and the existing
                        // warehouse table is left as it was.
                        var pgTransaction = await conn.BeginTransactionAsync(cToken);
                        try
                        {
                            var tempTableSchemaName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                            // The schema is checked under its raw name and only then quoted for
                            // use in SQL text.
                            await CheckExistSchemaAndHandleByStrategyAsync(conn, pgTransaction, tempTableSchemaName, cToken);
                            tempTableSchemaName = QuoteIdentifier(tempTableSchemaName);
                            // Removes a temp table left over from an earlier run of the same
                            // source.
                            var dropSql = $"DROP TABLE IF EXISTS {tempTableSchemaName}.{tableName}";
                            await using (var dropCommand = new NpgsqlCommand(dropSql, conn, pgTransaction))
                            {
                                await dropCommand.ExecuteNonQueryAsync(cToken);
                            }
                            
                            var columnsStr = GetTableColumnDescriptions(queryFields!);
                            // The column list built from queryFields fixes the column order that
                            // every later VALUES tuple must follow, because the INSERT names no
                            // columns.
                            var createTableSql = $"CREATE TABLE IF NOT EXISTS {tempTableSchemaName}.{tableName} ({string.Join(", ", columnsStr)})";
                            await using (var createTableCommand = new NpgsqlCommand(createTableSql, conn, pgTransaction))
                            {
                                await createTableCommand.ExecuteNonQueryAsync(cToken);
                            }
                            
                            string commandWithColumn = $"INSERT INTO {tempTableSchemaName}.{tableName} VALUES ";
                            int packageSize = 0;
                            // A one-slot array lets a single file share the loop written for
                            // masked sets. The slot is filled with the file path, or the array is
                            // replaced by every path that matches the mask.
                            string[] files = [null];
                            if (dataSource.Category == DataSourceCategory.File)
                            {
                                var fileHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);

                                if (isMaskedCsv)
                                {
                                    
                                    files = fileHandler.GetFilesInfoInPath(
                                            dataSource.Parameters.First(f => f.Name == "file_name").Value).Keys
                                        .ToArray();
                                }
                                else
                                    files[0] = fileHandler.GetFilePath(dataSource.Parameters);
                                


                            }
                            transferLogger?.AddLog(ActionTypeDataTransfer.DownloadFromFile, $"Started uploading to {DbmsName}.  Connection string : {new NpgsqlConnectionStringBuilder(connectionString)
                            {
                                Password = string.Empty,
                                Username = string.Empty
                            }}");
                            if (dataSource.Category == DataSourceCategory.File)
                            {
                                // True only for the first package of the first file across all
                                // files, and passed to GetPackageQueryData.
                                var isFirstBulk = true;

                                foreach (var file in files)
                                {
                                    List<string>? fileNames = null;
                                    var fileHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                                    if (isMaskedCsv)
                                    {
                                        // Each masked file supplies its own column names, so
                                        // packages can be aligned to the shared field metadata.
                                        fileNames = await fileHandler
                                            .GetNameColumnFromFile(dataSource.Parameters,file);
                                    }

                                    bool isEmptyFile = true;
                                    // True while the current file's first package is processed and
                                    // set false after it, which changes the stop threshold below.
                                    var isNotFirstBulk = true;
                                    var packageKey = 0;
                                    
                                    do
                                    {
                                        // Example: with a window of 1000, packageKey 2 reads from
                                        // offset 2000.
                                        var offset = packageKey * etlPackageSizeConfig;

                                        queryData = await fileHandler.ExtractDataBulk(dataSource.Parameters,
                                            offset,
                                            etlPackageSizeConfig, file);
                                        
                                        if (isMaskedCsv)
                                        {

                                            queryData = fileHandler.GetPackageQueryData(queryData,
                                                fieldData, fileNames, file, isFirstBulk, isNotFirstBulk);
                                        }
                                        // The row count is taken before
                                        // GetDeletedZeroByteQueryData runs, so the stop test uses
                                        // the extracted count.
                                        packageSize = queryData.QueryResult.Count;

                                        isFirstBulk = false;

                                        // The result of GetDeletedZeroByteQueryData replaces
                                        // queryData and is what gets inserted.
                                        queryData = GetDeletedZeroByteQueryData(queryData);

                                        if (packageSize > 0)
                                        {
                                            isEmptyFile = false;

                                            // One statement per package, shaped like "INSERT INTO
                                            // s.t VALUES (a,b), (c,d)", with each tuple's values
                                            // prepared by ExpressionBuilder from the field data.
                                            var sqlFile = commandWithColumn + string.Join(", ",
                                                queryData.QueryResult.Values.Select(v => $"({string.Join(",", ExpressionBuilder.GetPreparedInsertExpressionValues(queryData.FieldData, v))})"));

                                            await using var insertCommand = new NpgsqlCommand(sqlFile, conn, pgTransaction);
                                            await insertCommand.ExecuteNonQueryAsync(cToken);
                                        }

                                        packageKey++;

                                        // The threshold is the window minus one on the file's
                                        // first package and the full window afterwards. With a
                                        // window of 1000, a first package of 999 rows continues
                                        // and one of 998 stops, while a later package of 999
                                        // stops.
                                        if (packageSize < (isNotFirstBulk ? etlPackageSizeConfig - 1 : etlPackageSizeConfig))
                                            break;

                                        isNotFirstBulk = false;
                                        
                                    } while (true);

                                    // One file with no rows in any package aborts the whole load,
                                    // including rows already inserted from other files, because
                                    // the transaction is not committed.
                                    if (isEmptyFile)
                                    {
                                        throw new FileHasNoRecordsException();
                                    }
                                }
                            }
                            else if (dataSource.Category == DataSourceCategory.API)
                            {
                                var pageNumber = 0;

                                do
                                {
                                    var offset = pageNumber * etlPackageSizeConfig;
                                    var restHandler = DataHandlersService.GetRestAPIDataSourceHandler(dataSource.DataSourceType);
                                    // The first pass uses whatever queryData still holds. Later
                                    // passes find it null and fetch the next page.
                                    if (queryData == null)
                                    {
                                        queryData= await
                                            restHandler.ExtractDataBulk(dataSource, 
                                                offset,
                                            etlPackageSizeConfig);
                                    }
                                    // As in the file loop, the count comes before zero-byte
                                    // removal.
                                    packageSize = queryData.QueryResult.Count;

                                    queryData = GetDeletedZeroByteQueryData(queryData);

                                    if (packageSize > 0)
                                    {
                                        var sqlFile = commandWithColumn + string.Join(", ",
                                            queryData.QueryResult.Values.Select(v => $"({string.Join(",", ExpressionBuilder.GetPreparedInsertExpressionValues(queryData.FieldData, v))})"));

                                        await using var insertCommand = new NpgsqlCommand(sqlFile, conn, pgTransaction);
                                        await insertCommand.ExecuteNonQueryAsync(cToken);
                                    }

                                    pageNumber++;
                                    // Clearing queryData forces the next iteration to fetch a new
                                    // page.
                                    queryData = null;
                                    // Paging stops on any page whose count differs from the
                                    // window. With a window of 500, pages of 500, 500, and 120
                                    // rows are all inserted, and the loop ends after the third.
                                    if(packageSize != etlPackageSizeConfig)
                                        break;
                                } while (packageSize == etlPackageSizeConfig);
                            }

                            // The final table is placed in the same temp-table schema as the temp
                            // table, not in a separate schema.
                            var dwhTableName = QuoteIdentifier(DwhTableNameHelper.GetDwhTableName(dataSource.Id));
                            
                            
                            // The old final table is dropped inside the transaction, so until
                            // commit it remains visible to other sessions.
                            var transactionDropSql = $"DROP TABLE IF EXISTS {tempTableSchemaName}.{dwhTableName}";
                            await using (var transactionDropCommand = new NpgsqlCommand(transactionDropSql, conn, pgTransaction))
                            {
                                await transactionDropCommand.ExecuteNonQueryAsync(cToken);
                            }
                            // Renaming the loaded table is what publishes the new data. Drop and
                            // rename take effect together at commit.
                            var transactionRenameSql = $"ALTER TABLE {tempTableSchemaName}.{tableName} RENAME TO {dwhTableName}";
                            await using (var transactionRenameCommand = new NpgsqlCommand(transactionRenameSql, conn, pgTransaction))
                            {
                                await transactionRenameCommand.ExecuteNonQueryAsync(cToken);
                            }

                            // PostgreSQL applies DDL transactionally, so other sessions see either
                            // the old table or the new one, never a half-loaded table.
                            await pgTransaction.CommitAsync(cToken);
                        }
                        finally
                        {
                            // Disposing an uncommitted transaction rolls it back, which undoes the
                            // drop, create, and inserts after any failure above.
                            await pgTransaction.DisposeAsync();
                        }
                    }
                    finally
                    {
                        // The connection is closed even when the transaction work throws.
                        await conn.CloseAsync();
                    }
                    transferLogger?.AddLog(ActionTypeDataTransfer.EndSuccess, $"Uploading ended success to {DbmsName}. Connection string : {new NpgsqlConnectionStringBuilder(connectionString)
                    {
                        Password = string.Empty,
                        Username = string.Empty
                    }}");
                }
            }
            catch (Exception er)
            {
                // The full exception text goes to the log, and the bare throw keeps the original
                // stack trace.
                transferLogger?.AddLog(ActionTypeDataTransfer.EndError, $"Uploading ended with error to {DbmsName}. Error {er}");
                throw;
            }

            // Reached only when nothing threw, for folder sources as well, and saves pending
            // DatabaseContext changes.
            await DatabaseContext.SaveChangesAsync(cToken);
        }
    }
}

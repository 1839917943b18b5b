/*
 * Loads a data source's rows into ClickHouse temp tables. LoadDataIntoTempTableAsync picks the
 * path by source: Folder sources go to LoadFolderDataIntoTempTableAsync, file sources are loaded
 * by mask or as a single file, and every other category goes to ApiLoadAsync. For masked files,
 * the files now in the path are compared with a "FilesInfo" snapshot kept as a data source
 * parameter; the files are reloaded only when something changed, and the snapshot is then
 * rewritten. HashAndAddColumnNamesToFirstRowAsync writes the column aliases into the dataset table
 * as a data row and renames its columns to MD5 hashes. Parameter changes are saved through
 * DatabaseContext.SaveChangesAsync, which runs only when the non-folder paths finish without an
 * exception.
 */
using ClickHouse.Client.ADO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete.Field;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using System.Data.Common;
using System.Text.Json;
using ZaldeTec.Clickhouse;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.Files;
using ZaldeTec.Services.Etl;
using ZaldeTec.Models.Enums;
using DataSetTransformationType = ZaldeTec.SerializationTypes.Enums.DataSetTransformationType;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <summary>
    /// Pages rows from the REST handler into a fresh Log-engine temp table, then swaps that table
    /// in as datasource_{id}. The first page is fetched before the loop so that its FieldData can
    /// define the columns, and iteration 0 reuses it. Later pages are fetched with skip = iteration
    /// * size. Example: a window of 1000 and 2500 rows gives pages of 1000, 1000 and 500, and the
    /// page of 500 ends the loop. With exactly 2000 rows, one more fetch is made and returns no
    /// rows.
    /// </summary>
    private async Task ApiLoadAsync(DataSource dataSource, IEtlReloadingLogger? transferLogger = null, bool startFromCrone = false, CancellationToken cToken = default)
    {
        // Used only in the start log message.
        string user = startFromCrone ? "cron" : "user";

        try
        {
            transferLogger?.AddLog(
                startFromCrone ? ActionTypeDataTransfer.StartAutomatic : ActionTypeDataTransfer.StartManual,
                $"Started uploading to Clickhouse temp table by {user}"
            );

            string tableName = DwhTableNameHelper.GetTempTableName(dataSource.Id, false);
            string dbName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);

            string connectionString = GetDataWarehouseConnectionString();

            transferLogger?.AddLog(ActionTypeDataTransfer.DownloadFromFile, $"Uploading to Clickhouse temp table from file");

            var restApiHandler = DataHandlersService.GetRestAPIDataSourceHandler(dataSource.DataSourceType);

            var loadWindowsSizeSetting = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
            var takenRecordsCount = loadWindowsSizeSetting.LoadWindowSize.GetValue<int>();
            var queryResult = await restApiHandler.ExtractDataBulk(dataSource, 0, takenRecordsCount);
            // When the first page is null, queryFields stays null, and the ?. below also skips
            // adding RowIndex.
            List<QueryFieldData>? queryFields = null;
            if (queryResult != null)
                queryFields = queryResult.FieldData
                    .Select(s => new QueryFieldData(s)
                    {
                        Min = null,
                        Max = null,
                    })
                    .ToList();

            // RowIndex is filled from the running rowIndex offset that the loop passes to
            // GetOrderedQueryData, so numbering continues across pages.
            queryFields?.Add(new QueryFieldData()
            {
                Min = null,
                Max = null,
                ColumnName = "RowIndex",
                ColumnAlias = "RowIndex",
                FieldType = DataSetFieldType.Column,
                DataType = DataSetFieldDataType.Numeric,
            });


            // The one-hour timeout is set here and again after Database is changed below, so both
            // connection strings carry it.
            var builder = new ClickHouseConnectionStringBuilder(connectionString)
            {
                Timeout = TimeSpan.FromSeconds(3600)
            };
            connectionString = builder.ConnectionString;

            // The connection starts on the warehouse string before Database is set to dbName,
            // which lets the database check run first. The connection string is then switched to
            // the temp schema and opened.
            await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, cToken: cToken);

            var linkedCst = CancellationTokenSource.CreateLinkedTokenSource(cToken);

            await CheckExistDataBaseAndHandleByStrategyAsync(connection, linkedCst);

            builder.Database = dbName;
            builder.Timeout = TimeSpan.FromSeconds(3600);
            string databaseConnectionString = builder.ConnectionString;
            connection.ConnectionString = databaseConnectionString;
            await connection.OpenAsync(cToken);

            // The logged connection string has Username and Password blanked.
            transferLogger?.AddLog(ActionTypeDataTransfer.ConnectionToSource,
                $"Connection to {DbmsName}. " +
                $"Connection string : {new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");

            // The temp table is dropped and recreated on every run, so its columns always match
            // this run's first page.
            var dropTableQuery = $"DROP TABLE IF EXISTS \"{tableName}\"";
            await InitAndExecuteCancellableCommandAsync(linkedCst, connection, dropTableQuery);

            var createTableQuery = $"CREATE TABLE IF NOT EXISTS \"{tableName}\" ";

            var columns = GetTableColumnDescriptions(queryFields);
            createTableQuery += $"({string.Join(", ", columns)}) ENGINE = Log";

            await InitAndExecuteCancellableCommandAsync(linkedCst, connection, createTableQuery);

            // Each page becomes one INSERT with literal VALUES tuples built by ExpressionBuilder.
            string insertQueryBeginning = $"INSERT INTO \"{tableName}\" VALUES ";

            transferLogger?.AddLog(ActionTypeDataTransfer.StartUploadToTempDWH,
                $"Started uploading to {DbmsName}. " +
                $"Connection string : {new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");

            int bulkRecordsCount = 0;
            var iterationNumber = 0;
            long rowIndex = 0;
            do
            {
                var skipRecordsCount = iterationNumber * takenRecordsCount;
                if (queryResult == null)
                {
                    queryResult = await restApiHandler.ExtractDataBulk(dataSource, skipRecordsCount, takenRecordsCount);
                }

                // Rows are ordered with the rowIndex offset and passed through
                // GetDeletedZeroByteQueryData before counting. bulkRecordsCount is the result
                // count, and the loop condition compares it with the window size.
                queryResult = GetDeletedZeroByteQueryData(GetOrderedQueryData(queryResult, rowIndex));

                bulkRecordsCount = queryResult.QueryResult.Count;

                if (bulkRecordsCount > 0)
                {
                    var insertExpressions = queryResult.QueryResult.Values.Select(s =>
                        $"({string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s))})");
                    var insertQuery = insertQueryBeginning + string.Join(", ", insertExpressions);

                    await InitAndExecuteCancellableCommandAsync(linkedCst, connection, insertQuery);
                }

                rowIndex += bulkRecordsCount;
                iterationNumber++;
                // Setting the page to null makes the next iteration fetch with the new skip.
                queryResult = null;
            } while (bulkRecordsCount == takenRecordsCount);

            //rename table
            var destinationTableName = $"datasource_{dataSource.Id}";
            //delete old table
            var deleteOldTable = $"DROP TABLE IF EXISTS \"{destinationTableName}\"";
            // The old datasource table is dropped first because RENAME TABLE needs a free target
            // name.
            await InitAndExecuteCancellableCommandAsync(linkedCst, connection, deleteOldTable);

            var renameTempTableQuery = $"RENAME TABLE \"{tableName}\" TO \"{destinationTableName}\"";
            await InitAndExecuteCancellableCommandAsync(linkedCst, connection, renameTempTableQuery);

            await connection.CloseAsync();

            transferLogger?.AddLog(ActionTypeDataTransfer.EndSuccessTemp,
                $"Uploading ended success to {DbmsName}. " +
                $"Connection string : {new ClickHouseConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");

            await connection.CloseAsync();
        }
        catch (Exception ex)
        {
            // The full exception text is logged, then rethrown, so SaveChangesAsync is not
            // reached.
            transferLogger?.AddLog(ActionTypeDataTransfer.EndError,
                $"Uploading ended with error to {DbmsName}. " +
                $"Error {ex}"
            );
            throw;
        }

        // Persists tracked entity changes only after a successful load.
        await DatabaseContext.SaveChangesAsync(cToken);
    }

    // add columns from EtlTable MsSql or Google Analytics etc
    private async Task HashAndAddColumnNamesToFirstRowAsync(EtlTable etlTable, CancellationToken cToken = default)
    {
        // Works on the table datasource_{sourceId}_dataset_{tableId} in the folder temp schema.
        // The column aliases are inserted as one row, then the columns are renamed to MD5 hashes.
        // The FieldData objects are updated to match.
        ArgumentNullException.ThrowIfNull(etlTable);

        string connectionString = GetDataWarehouseConnectionString();
        // Uses the folder temp schema, not the per-source temp schema that ApiLoadAsync uses.
        string dbName = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);
        var builder = new ClickHouseConnectionStringBuilder(connectionString)
        {
            Database = dbName,
            Timeout = TimeSpan.FromSeconds(3600)
        };

        await using var connection =
            await ClickhouseConnectionFactory.GetConnectionAsync(builder.ConnectionString, cToken: cToken);

        await connection.OpenAsync(cToken);

        //add column names to first row to folder
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);
        //generate query for folder(add new column like first row with column name)

        var queryForAddFirstRow = await GetTempTableQuery(dataSourceId, etlTable.Id, orderBy: true, cToken: cToken);

        // A one-row sample supplies FieldData and the row slot at key 0 that is overwritten below.
        var sampleQueryResult = await GetQueryData(connection, queryForAddFirstRow.ToString(), 1, cToken);

        string tableName = $"datasource_{dataSourceId}_dataset_{etlTable.Id}";
        string insertQueryBeginning = $"INSERT INTO \"{tableName}\" VALUES ";

        // The sampled values are replaced by the column aliases, so the inserted row holds the
        // header names.
        sampleQueryResult.QueryResult[0] = sampleQueryResult.FieldData.Select(s => s.ColumnAlias).ToArray();

        // The offset is 0 because this is a single row, not a page in a sequence.
        var queryResult = GetDeletedZeroByteQueryData(GetOrderedQueryData(sampleQueryResult, 0));

        var insertExpressions = queryResult.QueryResult.Values.Select(s =>
            $"({string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s))})");
        var insertQuery = insertQueryBeginning + string.Join(", ", insertExpressions);

        // Runs through a plain command with cToken, not the cancellable helper used by
        // ApiLoadAsync.
        var insertNewRowCommand = connection.CreateCommand();
        insertNewRowCommand.CommandText = insertQuery;
        await insertNewRowCommand.ExecuteNonQueryAsync(cToken);

        //hash column name
        foreach (var field in sampleQueryResult.FieldData.Where(k => !k.ColumnName.Contains('.')))
        {
            var hashedColumnName = ColumnNameHasher.HashColumnNameToMd5(field.ColumnName);
            var updateColumnNameCommand = connection.CreateCommand();
            updateColumnNameCommand.CommandText = $"ALTER TABLE {tableName} RENAME COLUMN {QuoteIdentifier(field.ColumnName)} TO {hashedColumnName}";
            await updateColumnNameCommand.ExecuteNonQueryAsync(cToken);
            field.ColumnName = hashedColumnName;
            field.ColumnAlias = hashedColumnName;
        }

        HashSet<string> columnsForDelete = [];
        // Dotted columns are not renamed. A hashed column is added after each one, filled with
        // ALTER UPDATE ... WHERE 1 so that every row is copied, and the source is dropped later.
        foreach (var field in sampleQueryResult.FieldData.Where(l => l.ColumnName.Contains('.')))
        {
            var hashedColumnName = ColumnNameHasher.HashColumnNameToMd5(field.ColumnName);
            //add new column
            var addColumn = connection.CreateCommand();
            addColumn.CommandText =
                $"ALTER TABLE {tableName} ADD COLUMN  {hashedColumnName} {
                    GetSqlDataType(field.DataType, field.Nullable, field.Min, field.Max)
                } AFTER {QuoteIdentifier(field.ColumnName)}";
            await addColumn.ExecuteNonQueryAsync(cToken);
            //update data
            var updateColumn = connection.CreateCommand();
            updateColumn.CommandText = $"ALTER TABLE {tableName} Update {hashedColumnName}  = {QuoteIdentifier(field.ColumnName)} WHERE 1";
            await updateColumn.ExecuteNonQueryAsync(cToken);
            // Only the prefix before the first dot is queued. Example: "address.city" and
            // "address.zip" both queue "address", and the HashSet keeps it once.
            columnsForDelete.Add(field.ColumnName.Split('.').First());
            field.ColumnName = hashedColumnName;
            field.ColumnAlias = hashedColumnName;
        }

        // The drops run only after every dotted column has been copied, because one dropped prefix
        // can cover several of those columns.
        foreach (var q in columnsForDelete)
        {
            var dropColumnCommand = connection.CreateCommand();
            dropColumnCommand.CommandText = $"ALTER TABLE {tableName} DROP COLUMN {QuoteIdentifier(q)}";
            await dropColumnCommand.ExecuteNonQueryAsync(cToken);
        }
    }

    // first load by table
    public async Task LoadDataIntoTempTableAsync(
        DataSource dataSource,
        IEtlReloadingLogger? transferLogger = null,
        EtlTable? etlTable = null,
        bool startFromCrone = false,
        CancellationToken cToken = default
        )
    {
        // Used only in the start log message.
        string user = startFromCrone ? "cron" : "user";

        try
        {
            // Folder sources return early, before the start log and before SaveChangesAsync.
            if (dataSource.DataSourceType == DataSourceType.Folder)
            {
                await LoadFolderDataIntoTempTableAsync(etlTable, cToken);
                return;
            }

            transferLogger?.AddLog(
                startFromCrone ? ActionTypeDataTransfer.StartAutomatic : ActionTypeDataTransfer.StartManual,
                $"Started uploading to Clickhouse temp table by {user}"
            );

            // Only the File category goes here; every other category falls to the API branch.
            if (dataSource.Category == DataSourceCategory.File)
            {
                bool containsMask = FileDataSourceHelper.ContainsMask(dataSource.Parameters);
                var fileHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                if (containsMask)
                {
                    string dbName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                    // When the temp table is missing, the saved "FilesInfo" snapshot is removed
                    // from both the context and the collection. The change check below then starts
                    // with no saved snapshot.
                    var containsTableName = await CheckFileTempTableExistsAsync(dbName, dataSource.Id, cToken);
                    if (!containsTableName)
                    {
                        var daataSource = dataSource.Parameters.FirstOrDefault(f => f.Name == "FilesInfo");
                        if (daataSource is not null)
                        {
                            DatabaseContext.DataSourceParameters.Remove(daataSource);
                            dataSource.Parameters.Remove(daataSource);
                        }
                    }

                    // Hashing applies only to a DataSet from a CSV source that has neither a
                    // header transformation nor an is_hashed_titles parameter.
                    // TryAddHashedTitlesParameter records it, and the final SaveChangesAsync
                    // persists it, so later runs skip this step. It runs before the files are
                    // reloaded.
                    if (etlTable is DataSet dataSet)
                    {
                        var isHashedTitlesParameter = await DatabaseContext.DataSetParameters.FirstOrDefaultAsync(
                            f => f.EtlTableId == etlTable.Id && string.Equals(f.Name, "is_hashed_titles"), cToken);

                        var containsHashHeadersTransformation = await DatabaseContext.DataSetTransformations.AnyAsync(
                            trans => trans.EtlTableId == etlTable.Id &&
                                     trans.TransformType == DataSetTransformationType.header.ToString(), cToken);

                        var hasHashedParameter = isHashedTitlesParameter is not null;

                        if (dataSource.DataSourceType == DataSourceType.CSV && !containsHashHeadersTransformation && !hasHashedParameter)
                        {
                            await HashAndAddColumnNamesToFirstRowAsync(etlTable, cToken);
                            DataSetHelper.TryAddHashedTitlesParameter(dataSet.Parameters);
                        }
                    }

                    // Snapshot of the files currently found under the file_name parameter's value.
                    var pathFilesInfo = fileHandler.GetFilesInfoInPath(
                            dataSource.Parameters.FirstOrDefault(x => x.Name == "file_name")?.Value);
                    ModifyFilesList modifyFilesList = FileDataSourceHelper.GetModifyFilesInPath(dataSource.Parameters, pathFilesInfo);

                    // A reload happens when any files were modified, added or deleted, or on a
                    // first load.
                    if ((modifyFilesList.ModifyFiles is not null && modifyFilesList.ModifyFiles.Count > 0) ||
                        (modifyFilesList!.AddFiles != null && modifyFilesList.AddFiles.Count > 0) ||
                        (modifyFilesList.DeleteFiles is not null && modifyFilesList.DeleteFiles.Count > 0) ||
                        modifyFilesList.FirstLoad)
                    {
                        transferLogger?.AddLog(
                            ActionTypeDataTransfer.DownloadByMask,
                            $"Uploading to {DbmsName} temp table by mask. " +
                            $"Files count: {pathFilesInfo.Keys.Count}"
                        );

                        // Load data add and modify files
                        await PackageLoadFilesAsync(modifyFilesList, dataSource, transferLogger, startFromCrone, cToken);

                        // After loading, the current snapshot is stored as JSON in "FilesInfo",
                        // created or overwritten, so the next run compares against it.
                        var filesSavedInfo =
                            dataSource.Parameters.FirstOrDefault(
                                f => f.Name == "FilesInfo");
                        if (filesSavedInfo is null)
                        {
                            dataSource.Parameters.Add(new DataSourceParameter
                            {
                                DataSourceId = dataSource.Id,
                                DataSource = dataSource,
                                Name = "FilesInfo",
                                Value = JsonSerializer.Serialize(pathFilesInfo),
                            });
                        }
                        else
                        {
                            dataSource.Parameters.First(f => f.Name == "FilesInfo").Value = JsonSerializer.Serialize(pathFilesInfo);
                        }
                    }
                    else
                    {
                        // No files are loaded, and the saved snapshot is left as it was.
                        transferLogger?.AddLog(
                            ActionTypeDataTransfer.DownloadByMask,
                            "Uploading to Clickhouse temp table by mask not need. Files not modify."
                        );
                    }
                }
                else
                {
                    transferLogger?.AddLog(ActionTypeDataTransfer.DownloadFromFile, "Uploading to Clickhouse temp table from file");
                    // Without a mask, the single file is loaded directly.
                    await SingleLoadFileAsync(dataSource, transferLogger, startFromCrone, cToken);
                }
            }
            else // API
            {
                await ApiLoadAsync(dataSource, transferLogger, startFromCrone, cToken);
            }
        }
        catch (Exception ex) when (etlTable is null)
        {
            Logger.LogError(ex, "Error while loading datasource '{DatasourceName}' table", dataSource.Name);
            throw;
        }
        catch (AddFieldException ex)
        {
            // When an etlTable is present, a new-column error is reported to the transfer log with
            // the offending files and fields from FileNameFields.
            Logger.LogError(ex, ex.Message, []);
            transferLogger?.AddLog(
                ActionTypeDataTransfer.EndError,
                string.Format(
                    "New columns with names not present in other files have been detected in uploaded server files, leading to the creation of new dataset fields.\n{0}\nThe current implementation does not allow adding columns that create new fields in the dataset.\nPlease edit the files or create a separate dataset for files with new fields.",
                    ex.FileNameFields)
                );
            throw;
        }
        catch (Exception ex)
        {
            if (etlTable is not null)
            {
                Logger.LogError(ex, "Error while loading {Type} with id {Id} into temp table",
                     etlTable.GetType().Name, etlTable.Id);
            }
            else
            {
                Logger.LogError(ex, "Error while loading temp table to Clickhouse from file");
            }

            // The full exception text goes into the transfer log before it is rethrown.
            transferLogger?.AddLog(
                ActionTypeDataTransfer.EndError,
                $"Uploading ended with error to {DbmsName}. " +
                $"Error {ex}"
            );
            throw;
        }

        // Saves parameter changes such as "FilesInfo" and is_hashed_titles, reached only when
        // loading succeeded.
        await DatabaseContext.SaveChangesAsync(cToken);
    }
}

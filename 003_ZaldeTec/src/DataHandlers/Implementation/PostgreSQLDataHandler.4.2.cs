/*
 * Loads a file-based data source into a PostgreSQL data warehouse table. The method reads the
 * table's stored parameters and checks whether "file_name" is a package pattern, meaning it
 * contains '*' or '#'. It then derives column metadata and, inside one transaction, recreates a
 * temp table in the folder's schema and fills it window by window from each file. Finally it
 * replaces any previous final table by renaming the temp table. Each command, the transaction and
 * the connection follow the same pattern: capture the failure, dispose the resource, then rethrow.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Handlers.Interface;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Providers;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.QueryBuilders.StringBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Security;
using DataSourceType = ZaldeTec.Core.Enums.DataSourceType;
using ZaldeTec.ETL.QueryBuildHelpers;
using ZaldeTec.Threads;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class PostgreSQLDataHandler: AbstractDataWarehouseHandler, IStorable
{
    #region Methods

    public async Task SendToDataWarehouse(EtlTable etlTable, CancellationToken cToken)
    {
	    // Runs before the table's parameters are loaded from DatabaseContext.
	    await SyncFolderEtlTableFileNameParameterAsync(etlTable, cToken);
        var dw_connection_string = GetDataWarehouseConnectionString();
        await CheckExistDataBaseAndHandleByStrategyAsync(dw_connection_string, cToken);
        var hasPackage = false;
        IFileDataSource? dataSourceHandler = null;
        var parameters = await DatabaseContext.EtlTableParameters.Where(x => x.EtlTableId == etlTable.Id).ToListAsync(cToken);
        // First throws if no "file_name" parameter exists. For example, a value like "sales_*.csv"
        // makes hasPackage true, so every matching file is loaded into the same table.
        hasPackage = parameters.First(f => f.Name == "file_name").Value.Contains('*') ||
                     parameters.First(f => f.Name == "file_name").Value.Contains('#');
        Dictionary<string, QueryFieldData>? packageFieldsData = null;
        List<QueryFieldData>? fieldsData = null;
        var dataSourceType = parameters.GetValue<DataSourceType>("file_type");
        if (hasPackage)
        {
            // For a package, column metadata comes as a dictionary; its values serve as the column
            // list, and the dictionary itself is passed later to map each file's rows.
            packageFieldsData = await DataHandlersService.GetFileDataSourceHandler(dataSourceType)
                .GetPackageQueryFieldData(parameters);
            fieldsData = packageFieldsData.Values.ToList();
        }
        else
        {
            // For a single file, fields come from a query result; if QueryData is null, fieldsData
            // stays null when the column descriptions are built.
            var fieldsQueryResult = await ((IFileDataSource)DataHandlersService.GetDataSourceHandler(dataSourceType))
                .GetQueryResult(parameters, null, null, false, false, cToken);
            if (fieldsQueryResult.QueryData != null)
                fieldsData = fieldsQueryResult.QueryData.FieldData;
        }

        await CheckExistDataBaseAndHandleByStrategyAsync(dw_connection_string, cToken);
        // The timeout is in seconds, so each command may run up to one hour.
        NpgsqlConnectionStringBuilder? npgConBuilder =
            new NpgsqlConnectionStringBuilder(dw_connection_string) { CommandTimeout = 3600 };
        dw_connection_string = npgConBuilder.ConnectionString;
        var tempTableName = QuoteIdentifier(DwhTableNameHelper.GetTempTableName(etlTable, false));
        string destinationSchema;
        var connection = new NpgsqlConnection(dw_connection_string);
        // Collects a failure from the outer block so the connection can be disposed first;
        // ExceptionDispatchInfo then rethrows it with its original stack trace.
        Exception? exception = null;

        try
        {
            try
            {
                await connection.OpenAsync(cToken);
                var transaction = await connection.BeginTransactionAsync(cToken);
                Exception? schemaException = null;

                try
                {
                    // The raw schema name is checked and handled by strategy first, and only
                    // afterwards quoted for use in SQL text.
                    var destination_schema = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(etlTable, cToken);
                    // Checking the existence of the destination schema
                    destinationSchema = destination_schema;
                    await CheckExistSchemaAndHandleByStrategyAsync(connection, transaction, destinationSchema, cToken);
                    destinationSchema = QuoteIdentifier(destinationSchema);
                    // Dropping first means the following CREATE TABLE IF NOT EXISTS always builds
                    // the table from the current column list.
                    var drop_command = $"DROP TABLE IF EXISTS {destinationSchema}.{tempTableName}";
                    var drop_sel_copy_command = new NpgsqlCommand(drop_command, connection, transaction);
                    Exception? dropSelCopyException = null;

                    try
                    {
                        await drop_sel_copy_command.ExecuteNonQueryAsync(cToken);
                    }
                    catch (Exception ex)
                    {
                        dropSelCopyException = ex;
                    }

                    if (drop_sel_copy_command != null)
                        await drop_sel_copy_command.DisposeAsync();

                    if (dropSelCopyException != null) ExceptionDispatchInfo.Capture(dropSelCopyException).Throw();

                    // Column definitions come from fieldsData, which was chosen above for either
                    // the package or the single-file case.
                    List<string> table_columns = GetTableColumnDescriptions(fieldsData);
                    string create_command =
                        $"CREATE TABLE IF NOT EXISTS {destinationSchema}.{tempTableName} ({string.Join(", ", table_columns)})";
                    var create_sel_copy_command = new NpgsqlCommand(create_command, connection, transaction);
                    Exception? createSelCopyException = null;

                    try
                    {
                        await create_sel_copy_command.ExecuteNonQueryAsync(cToken);
                    }
                    catch (Exception ex)
                    {
                        createSelCopyException = ex;
                    }

                    if (create_sel_copy_command != null)
                        await create_sel_copy_command.DisposeAsync();

                    if (createSelCopyException != null) ExceptionDispatchInfo.Capture(createSelCopyException).Throw();
                    // Each window becomes one multi-row INSERT: this prefix followed by the
                    // formatted rows joined by commas.
                    var insertCommand = $"INSERT INTO {destinationSchema}.{tempTableName} VALUES ";
                    int rowpos = 0;
                    // A one-element array holds the single file path when the source is not a
                    // package.
                    var filesDirectory = new string[1];
                    dataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSourceType);
                    // For a package, the keys of the files found for the pattern are the file
                    // names loaded in turn.
                    if (hasPackage)
                        filesDirectory =
                            dataSourceHandler.GetFilesInfoInPath(
                                    parameters.First(f => f.Name == "file_name").Value)
                                .Keys.ToArray();
                    else filesDirectory[0] = dataSourceHandler.GetFilePath(parameters);
                    var firstPackage = true;
                    var settingsLoadWindowSize = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                    foreach (var fileName in filesDirectory)
                    {
                        List<string>? nameColumnFromFile = null;
                        // The window size is re-read for each file, and currentLimit restarts at
                        // zero. The offset is currentLimit * limit, so with a limit of 1000 the
                        // third window starts at row 2000.
                        var limit = settingsLoadWindowSize.LoadWindowSize.GetValue<int>();
                        var currentLimit = 0;
                        if (hasPackage)
                        {
                            // Each package file supplies its own column names, which are used to
                            // map its rows onto the package fields.
                            var nameColumnFromFiles = await dataSourceHandler.GetNameColumnFromFile(
				                parameters, fileName);
                            nameColumnFromFile = nameColumnFromFiles;
                        }
                        var hasRecords = true;
                        var firstWindow = true;
                        bool isNotExecutable;

                        do
                        {
	                        var queryDataTask = dataSourceHandler.ExtractDataBulk(parameters, currentLimit * limit, limit, fileName);
	                        var queryResult = await queryDataTask;

                            // firstPackage is true only for the first window of the first file,
                            // while firstWindow is true for the first window of each file.
                            if (hasPackage)
                                queryResult = dataSourceHandler.GetPackageQueryData(queryResult, packageFieldsData!,
                                    nameColumnFromFile!, fileName, firstPackage, firstWindow);

                            // The row count is taken before zero-byte data is removed, so the
                            // end-of-file test below uses the raw extracted count.
                            rowpos = queryResult.QueryResult.Count;
                            firstPackage = false;
                            queryResult = GetDeletedZeroByteQueryData(queryResult);
                            if (rowpos > 0)
                            {
                                // Once any window of this file returns rows, the no-records check
                                // after the loop passes.
                                hasRecords = false;
                                // Values are formatted with LaySingleQuote and written straight
                                // into the SQL text rather than as parameters.
                                var rows = queryResult.QueryResult.Values.Select(r => Formatter.FormatTableValue(r, PrepareStatementSqlExtension.LaySingleQuote));
                                string insert_command = insertCommand + string.Join(", ", rows);
                                var sel_copy_command = new NpgsqlCommand(insert_command, connection, transaction);
                                Exception? selCopyException = null;

                                try
                                {
                                    await sel_copy_command.ExecuteNonQueryAsync(cToken);
                                }
                                catch (Exception ex)
                                {
                                    selCopyException = ex;
                                }

                                if (sel_copy_command != null)
                                    await sel_copy_command.DisposeAsync();

                                if (selCopyException != null) ExceptionDispatchInfo.Capture(selCopyException).Throw();
							}

                            currentLimit++;

                            // A short window ends the file. The first window must return at least
                            // limit - 1 rows to continue, later ones the full limit. With a limit
                            // of 1000, a first window of 999 rows or a later window of 1000
                            // continues; anything less stops.
                            if (rowpos < (firstWindow ? limit - 1 : limit))
                            {
                                break;
                            }

                            // Always set true here, so the loop ends only through the break above
                            // or an exception.
                            isNotExecutable = true;
                            firstWindow = false;
                        } while (isNotExecutable);

                        // Checked per file, so any package file that yields no rows fails the
                        // whole load.
                        if (hasRecords)
                            throw new FileHasNoRecordsException();
                    }

                    // The final table name is built from the data source id and the table id.
                    var finalPartitionId = EtlHelper.GetDataSourceId(etlTable, true);
                    var tempTableRenameName = QuoteIdentifier(
	                    DwhTableNameHelper.GetDwhTableName(finalPartitionId, etlTable.Id, false));
					// Removes the existing final table so the rename below does not collide with
					// it.
					var drop_rename_command = $"DROP TABLE IF EXISTS {destinationSchema}.{tempTableRenameName}";
                    var drop_rename_copy_command =
                        new NpgsqlCommand(drop_rename_command, connection, transaction);
                    Exception? dropRenameCopyException = null;

                    try
                    {
                        await drop_rename_copy_command.ExecuteNonQueryAsync(cToken);
                    }
                    catch (Exception ex)
                    {
                        dropRenameCopyException = ex;
                    }

                    if (drop_rename_copy_command != null)
                        await drop_rename_copy_command.DisposeAsync();

                    if (dropRenameCopyException != null) ExceptionDispatchInfo.Capture(dropRenameCopyException).Throw();

                    // The rename stays within the same schema.
                    var rename_command = $"ALTER TABLE {destinationSchema}.{tempTableName} RENAME TO {tempTableRenameName}";
                    var rename_copy_command = new NpgsqlCommand(rename_command, connection, transaction);
                    Exception? renameCopyException = null;

                    try
                    {
                        await rename_copy_command.ExecuteNonQueryAsync(cToken);
                    }
                    catch (Exception ex)
                    {
                        renameCopyException = ex;
                    }

                    if (rename_copy_command != null)
                        await rename_copy_command.DisposeAsync();

                    if (renameCopyException != null) ExceptionDispatchInfo.Capture(renameCopyException).Throw();

                    // The commit comes only after the drop, create, all inserts and the rename
                    // have succeeded.
                    await transaction.CommitAsync(cToken);
                }
                catch (Exception ex)
                {
                    // A failure at any step, including schema handling, is held until the
                    // uncommitted transaction is disposed, then rethrown.
                    schemaException = ex;
                }

                if (transaction != null)
                    await transaction.DisposeAsync();

                if (schemaException != null) ExceptionDispatchInfo.Capture(schemaException).Throw();
            }
            finally
            {
                // The connection is closed whether the transaction succeeded or failed.
                await connection.CloseAsync();
            }

            // Pending DatabaseContext changes are saved only when the warehouse work completed
            // without an exception.
            await DatabaseContext.SaveChangesAsync(cToken);
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        // The connection is disposed on every path before any captured exception is rethrown.
        if (connection != null)
			await connection.DisposeAsync();

        if (exception != null) ExceptionDispatchInfo.Capture(exception).Throw();
    }

    #endregion
}

/*
 * Loads one ETL table's data into a PostgreSQL warehouse table. It first sets a command timeout
 * from the source's size, then builds the source query with its transformations applied and takes
 * a one-row sample to learn the output columns. A temp table with those columns is created and
 * filled, then renamed to the final table name, all inside one transaction. Database sources are
 * copied page by page with literal INSERT ... VALUES statements, while file, API and DWH sources
 * are copied by a single INSERT ... SELECT inside the warehouse. After commit, the storage-schema
 * parameters are updated and the database context changes are saved.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services;
using ZaldeTec.Services.Etl;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Models.Enums;
using DataSetTransformationType = ZaldeTec.SerializationTypes.Enums.DataSetTransformationType;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
{

    /// <summary>
    /// startFromCrone only picks the log action and wording. When eventsPublisher is null, no
    /// loading messages are sent.
    /// </summary>
    public async Task LoadDataAsync(EtlTable etlTable, string? userId, IEtlReloadingLogger transferLogger, bool startFromCrone = false, IPublisher? eventsPublisher = null, CancellationToken cToken = default)
    {
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable);
        // Uses the loaded navigation property if present, otherwise reads the data source by id.
        // SingleAsync throws when no row or more than one row matches.
        var dataSource = etlTable.DataSource ?? await this.DatabaseContext.DataSources.SingleAsync(s => s.Id == dataSourceId, cToken);
        transferLogger.AddLog(startFromCrone ? ActionTypeDataTransfer.StartAutomatic : ActionTypeDataTransfer.StartManual, $"Started uploading to Postgres {$"by {(startFromCrone ? "cron" : "user")}"}");

        var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
        // Page size for database sources: each batch pulls at most this many rows, and the paging
        // loop stops once a batch returns fewer.
        int takenRecordsCount = loadWindowSizeSettings.LoadWindowSize.GetValue<int>();
        int iterationNumber = 0;

        // The name is derived from the ETL table id and quoted once here, so every statement below
        // uses the quoted form.
        var tempTableName = QuoteIdentifier(NamingHelper.GetDatasetLoadTempTableName(etlTable.Id));

        var connectionString = this.GetDataWarehouseConnectionString();

        await CheckExistDataBaseAndHandleByStrategyAsync(connectionString, cToken);

        // The default is 300 seconds. File sources raise it to 3600, and database sources with
        // more than 400 rows use GetReloadingCommandsTimeoutSeconds(count).
        var commandTimeoutSeconds = 300;

        if (dataSource.Category == DataSourceCategory.File)
        {
            commandTimeoutSeconds = 3600;
            // A file_name containing '*' or '#' is treated as a pattern over several files. First
            // throws if the data source has no file_name parameter.
            var isAsterisk = etlTable.DataSource.Parameters.First(f => f.Name == "file_name").Value.Contains('*') ||
                             etlTable.DataSource.Parameters.First(f => f.Name == "file_name").Value.Contains('#');
            var countOfFiles = 0;
            if (isAsterisk)
            {
                var providerFileDataSourceHandler = DataHandlersService.GetFileDataSourceHandler(dataSource);
                // The number of files is the number of keys returned for the path, and it is only
                // written to the log.
                countOfFiles = providerFileDataSourceHandler.GetFilesInfoInPath(etlTable.DataSource.Parameters.FirstOrDefault(x => x.Name == "file_name")?.Value).Keys.Count;
                transferLogger.AddLog(ActionTypeDataTransfer.AmountOfFiles, $"Found: {countOfFiles} files");
            }
        }
        else if (dataSource.Category == DataSourceCategory.DB)
        {
            var databaseSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource) as AbstractDatabaseHandler;

            // The ETL table's QueryString parameter is wrapped as the subquery "innerQuery", so
            // COUNT(*) counts exactly the rows that query returns.
            var queryParameter = (await this.DatabaseContext.EtlTableParameters.FirstOrDefaultAsync(x => x.Name == "QueryString" && x.EtlTableId == etlTable.Id, cToken))?.Value;
            var testQuery = new QueryBuilder(databaseSourceHandler)
            {
                SelectPart = $"COUNT(*) AS {QuoteIdentifier("countTest")}",
                FromPart = databaseSourceHandler.ExpressionBuilder.SubQuery(queryParameter, "innerQuery")
            };

            var countTestResult = await databaseSourceHandler.GetDataSourceQueryResult(dataSource, true, testQuery, null, false, true, null, cToken);
            // A null result counts as 0; otherwise the first cell of the first row is converted to
            // long.
            var count = countTestResult != null ? Convert.ToInt64(countTestResult.QueryData.QueryResult[0][0]) : 0;
            if (count > 400)
            {
                commandTimeoutSeconds = GetReloadingCommandsTimeoutSeconds(count);
            }
            transferLogger.AddLog(ActionTypeDataTransfer.AmountOfRecord, $"Number of records {count}");
        }

        // The timeout is set on the connection string, so every NpgsqlCommand opened on this
        // connection inherits it.
        NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(connectionString) { CommandTimeout = commandTimeoutSeconds };
        string databaseConnectionString = builder.ConnectionString;
        using var connection = new NpgsqlConnection(databaseConnectionString);

        try
        {
            await connection.OpenAsync(cToken);
            // Username and password are blanked in a copy of the builder before it is written to
            // the log.
            transferLogger.AddLog(ActionTypeDataTransfer.ConnectionToSource,
                $"Connection to Postgres. Connection string : {new NpgsqlConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");

            string? currentDatasetLocationSchemaName = null;
            string? schemaName = null;

            // Inserts, the final rename and MoveTempTablesAsync use this transaction. Their work
            // becomes visible only at CommitAsync, and disposing without a commit rolls it back.
            NpgsqlTransaction transaction = await connection.BeginTransactionAsync(cToken);

            try
            {
                // Order matters: the join/union split below relies on index positions in this
                // list.
                var transformations = await this.GetTransformations(etlTable.Id, cToken);
                var firstDwhJoinUnionDataSet = (Database.Entities.DataSet?)null;

                QueryBuilder query;
                SerializationTypes.QueryData transformedQuerySampleResult;
                // API and warehouse (DWH) sources are handled like files: their data already sits in a
                // warehouse temp table.
                var isTempTableSource = dataSource.Category == DataSourceCategory.File ||
                                        dataSource.Category is DataSourceCategory.API or DataSourceCategory.DWH;

                if (isTempTableSource)
                {
                    // DWH sources read a temp table keyed by both data source and ETL table; file
                    // and API sources read one keyed by data source only.
                    query = dataSource.Category == DataSourceCategory.DWH ? await this.GetTempTableQuery(dataSourceId, etlTable.Id, false, false, cToken) : await this.GetTempTableQuery(dataSourceId, null, cToken: cToken);
                    // A one-row sample supplies the field metadata that the transformations need.
                    var sourceQuerySampleResult = await GetQueryData(connection, transaction, query.ToString(), 1, cToken);
                    var sourceQuerySampleResultFields = sourceQuerySampleResult.FieldData.Select(s => new DataSetFieldViewModel { FieldType = s.FieldType, ColumnName = s.ColumnName, ColumnAlias = s.ColumnAlias, DataType = s.DataType }).ToList();
                    transformedQuerySampleResult = sourceQuerySampleResult;
                    if (transformations.Count > 0)
                    {
                        query = await this.ConstructQueryByTransformations(query, etlTable.DataSource, sourceQuerySampleResultFields, transformations, databaseConnectionString, false, cToken);
                        // The query is sampled again after the transformations because they can
                        // change the columns, and the temp table is created from this later
                        // sample.
                        transformedQuerySampleResult = await GetQueryData(connection, transaction, query.ToString(), 1, cToken);
                    }
                }
                else
                {
                    var databaseSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);
                    // Collects the target dataset of every join and union; the null-forgiving
                    // Value throws if a target id is missing.
                    var joinUnionDataSetIds = transformations.Where(w => w.TransformationType is DataSetTransformationType.union or DataSetTransformationType.join).Select(s => s.TransformationParams.TargetDataSetId!.Value).ToArray();
                    // Picks one join/union target that belongs to another data source and has
                    // IsDirect false. Such a target cannot be reached by the source database's own
                    // query.
                    firstDwhJoinUnionDataSet = await this.DatabaseContext.DataSets.FirstOrDefaultAsync(f => joinUnionDataSetIds.Contains(f.Id) && f.DataSourceId != dataSourceId && f.IsDirect == false, cToken);

                    var queryParameter = (await this.DatabaseContext.EtlTableParameters.FirstOrDefaultAsync(x => x.Name == "QueryString" && x.EtlTableId == etlTable.Id, cToken))?.Value;

                    // An empty query text is used when the ETL table has no QueryString parameter.
                    query = new QueryBuilder(databaseSourceHandler, queryParameter ?? string.Empty);
                    var dbSampleQueryResult = (await databaseSourceHandler.GetDataSourceQueryResult(etlTable.DataSource, true, query, 1, false, true, null, cToken)).QueryData;
                    var dbSampleQueryResultFields = dbSampleQueryResult.FieldData.Select(s => new DataSetFieldViewModel { FieldType = s.FieldType, ColumnName = s.ColumnName, ColumnAlias = s.ColumnAlias, DataType = s.DataType }).ToList();

                    if (firstDwhJoinUnionDataSet != null)
                    {
                        // Ensure all joins on the same /not- Direct stream are done before transferring to DWH
                        var transformation = transformations.First(f => f.TransformationType is DataSetTransformationType.union or DataSetTransformationType.join && f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSet.Id);
                        var joinUnionIndex = transformations.IndexOf(transformation);
                        // Take keeps the transformations strictly before the join/union, and Skip
                        // below keeps it and everything after. For example, with four
                        // transformations and the join at index 2, indexes 0–1 run on the source
                        // database and 2–3 run in the warehouse.
                        var transformationsUntilDwhJoin = transformations.Take(joinUnionIndex).ToList();

                        var query2 = await databaseSourceHandler.ConstructQueryByTransformations(query, etlTable.DataSource, dbSampleQueryResultFields, transformationsUntilDwhJoin, null, true, cToken);
                        // The partially transformed source rows are staged into a warehouse temp
                        // table, so the remaining steps can run in PostgreSQL.
                        await this.LoadDatabaseDataIntoTempTable(etlTable, query2, false, null, cToken);

                        // data is transferred from temp saved destination source
                        query = await this.GetTempTableQuery(dataSourceId, null, true, false, cToken);

                        transformations = transformations.Skip(joinUnionIndex).ToList();

                        // The remaining transformations are built by this warehouse handler on top
                        // of the staged temp-table query, still using the source's sampled fields
                        // as input columns.
                        query = await this.ConstructQueryByTransformations(query, etlTable.DataSource, dbSampleQueryResultFields, transformations, connection.ConnectionString, false, cToken);
                        transformedQuerySampleResult = await GetQueryData(connection, transaction, query.ToString(), 1, cToken);
                    }
                    else
                    {
                        dbSampleQueryResult = (await databaseSourceHandler.GetDataSourceQueryResult(etlTable.DataSource, true, query, 1, false, true, null, cToken)).QueryData;
                        if (transformations.Count > 0)
                        {
                            query = await databaseSourceHandler.ConstructQueryByTransformations(query, etlTable.DataSource, dbSampleQueryResultFields, transformations, null, false, cToken);
                            var transformedQueryResult = await databaseSourceHandler.GetDataSourceQueryResult(etlTable.DataSource, true, query, 1, false, true, null, cToken);
                            transformedQuerySampleResult = transformedQueryResult.QueryData;
                        }
                        else
                        {
                            transformedQuerySampleResult = dbSampleQueryResult;
                        }
                    }
                }

                // The raw schema name is checked or created before it is quoted; the quoted form
                // is used in SQL from here on.
                schemaName = this.GetEtlLoadingDestinationSchema(etlTable);
                await this.CheckExistSchemaAndHandleByStrategyAsync(connection, transaction, schemaName, cToken);

                schemaName = QuoteIdentifier(schemaName);

                currentDatasetLocationSchemaName = QuoteIdentifier(await this.DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken));
                // Drops any leftover temp table from the destination, current and default storage
                // schemas, so the CREATE below starts from an empty table.
                await this.DropTableFromSchemasIfExistsAsync(connection, tempTableName, cToken, schemaName, currentDatasetLocationSchemaName, await this.DwhSchemasProvider.GetDefaultEtlTableStorageSchemaNameAsync(dataSource.Id, cToken));

                var createTableCommandText = $"CREATE TABLE IF NOT EXISTS {schemaName}.{tempTableName} ";

                // Columns come from the transformed sample, so the table matches the final query's
                // shape and column order.
                List<string> tableColumnsDescription = this.GetTableColumnDescriptions(transformedQuerySampleResult.FieldData);
                await new NpgsqlCommand(
                        $"{createTableCommandText}({string.Join(", ", tableColumnsDescription)})",
                        connection, transaction)
                    .ExecuteNonQueryAsync(cToken);

                var insertQueryBeginning = $"INSERT INTO {schemaName}.{tempTableName} VALUES ";
                transferLogger.AddLog(ActionTypeDataTransfer.StartUploadToDWH,
                    $"Started uploading to Postgres. Connection string : {new NpgsqlConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");

                // Database path: rows are read in pages and written as literal value tuples, with
                // one INSERT statement per page.
                if (dataSource.Category == DataSourceCategory.DB)
                {
                    int insertLength;
                    do
                    {
                        SerializationTypes.QueryData? queryResult;
                        if (firstDwhJoinUnionDataSet != null)
                        {
                            // Taking only needed part of sql query by limiting records
                            query.OuterQuery = $"SELECT * FROM ({query.OuterQuery}) AS {QuoteIdentifier("datasetQuery")} OFFSET {iterationNumber * takenRecordsCount} LIMIT {takenRecordsCount}";
                            // Once rows were staged, the query reads the warehouse temp table, so
                            // it runs through this handler instead of the source handler.
                            queryResult = (await this.GetQueryResult(connectionString, query, null, true, false, false, null, cToken)).QueryData;
                        }
                        else
                        {
                            // The offset is iterationNumber times the page size; with a size of
                            // 1000, the third pass (iterationNumber 2) reads rows from offset
                            // 2000.
                            queryResult = await DataHandlersService.GetEtlDatabaseSourceHandler(dataSource).ExtractDataBulkAsync(etlTable.DataSource, query.Clone(), iterationNumber * takenRecordsCount, takenRecordsCount, cToken);
                        }

                        // The count is taken before the zero-byte cleanup and drives the loop. For
                        // 2500 rows with a size of 1000, pages of 1000, 1000 and 500 are read and
                        // the loop stops. For exactly 2000 rows, a third empty page ends it
                        // without an insert.
                        insertLength = queryResult.QueryResult.Count;

                        queryResult = GetDeletedZeroByteQueryData(queryResult);

                        if (insertLength > 0)
                        {
                            // Each row becomes one parenthesised tuple built from the field
                            // metadata. The INSERT has no column list, so values must follow the
                            // table's column order.
                            var insertExpressionValues =
                                queryResult.QueryResult.Values.Select(s => $"({string.Join(", ", this.ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s))})");

                            await new NpgsqlCommand(insertQueryBeginning + string.Join(", ", insertExpressionValues), connection, transaction).ExecuteNonQueryAsync(cToken);
                        }

                        iterationNumber++;
                    }
                    while (insertLength == takenRecordsCount);

                    if (eventsPublisher != null)
                    {
                        // Sent before the rename, so subscribers receive the quoted schema and the
                        // temp table name, not the final name.
                        await eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.LoadedInTemp), cToken);
                        await eventsPublisher.NotifySubscribersAsync(new DataSetLoadedInTempMessage(etlTable.Id, schemaName, tempTableName), cToken);
                    }
                }
                else
                {
                    var insertQuery = query.Clone();
                    // Non-database sources already sit in the warehouse, so one INSERT ... SELECT
                    // copies every row without paging.
                    insertQuery.OuterQuery = $"INSERT INTO {schemaName}.{tempTableName} {insertQuery.OuterQuery}";
                    await new NpgsqlCommand(insertQuery.ToString(), connection, transaction).ExecuteNonQueryAsync(cToken);

                    if (eventsPublisher != null)
                    {
                        await eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.LoadedInTemp), cToken);
                        await eventsPublisher.NotifySubscribersAsync(new DataSetLoadedInTempMessage(etlTable.Id, schemaName, tempTableName), cToken);
                    }
                    //Drop temp table.
                    var exportedTempTableSchemaName = await this.DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                    // The source's exported temp table is dropped inside the same transaction once
                    // its rows have been copied.
                    var tempTable = DwhTableNameHelper.GetTempTableName(dataSourceId, false);
                    await new NpgsqlCommand($"DROP TABLE IF EXISTS {QuoteIdentifier(exportedTempTableSchemaName)}.{QuoteIdentifier(tempTable)}", connection, transaction).ExecuteNonQueryAsync(cToken);

                    var recordCountQuery = $"SELECT COUNT(*) FROM {schemaName}.{tempTableName}";
                    var countTestResult = await GetQueryData(connection, transaction, recordCountQuery, null, cToken);
                    // This count is used only for the log entry; a null result counts as 0.
                    var count = countTestResult != null ? Convert.ToInt64(countTestResult.QueryResult[0][0]) : 0;

                    transferLogger.AddLog(ActionTypeDataTransfer.AmountOfRecord, $"Number of records {count}");
                }

                var tableName = QuoteIdentifier(DwhTableNameHelper.GetEtlTableName(etlTable));
                // Any existing final table is removed from both the current and the destination
                // schema before the rename, so the rename cannot collide.
                await this.DropTableFromSchemasIfExistsAsync(connection, tableName, cToken, currentDatasetLocationSchemaName!, schemaName);

                // RENAME keeps the table in its schema, so the final table ends up in the
                // destination schema.
                await new NpgsqlCommand($"ALTER TABLE {schemaName}.{tempTableName} RENAME TO {tableName}", connection, transaction).ExecuteNonQueryAsync(cToken);

                // Runs on the transaction's own connection, so the move is committed together with
                // the load.
                await this.MoveTempTablesAsync(transaction.Connection, etlTable, schemaName, cToken);

                await transaction.CommitAsync(cToken);
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }

            // Both names are quoted, so they compare equal only when the table stays in the same
            // schema. When it moves, the old schema is removed if empty, and the data source's
            // location parameter is updated.
            if (schemaName != currentDatasetLocationSchemaName)
            {
                await this.CheckAndDeleteEmptyStorageSchemaAsync(currentDatasetLocationSchemaName!, cToken);
                await this.SetDatasourceLocationSchemaParameterAsync(dataSourceId, schemaName!, cToken);
            }

            // The ETL table's location parameter is set on every successful load, whether or not
            // the schema changed.
            await this.SetEtlTableLocationSchemaParameterAsync(etlTable, schemaName!, cToken);

            transferLogger.AddLog(ActionTypeDataTransfer.EndSuccess,
                $"Uploading ended success to Postgres. Connection string : {new NpgsqlConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");
            // Persists the parameter changes made above through the database context.
            await this.DatabaseContext.SaveChangesAsync(cToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (DatabaseNotExistException)
        {
            throw;
        }
        catch (Exception e)
        {
            // An existing SqlLoadException is rethrown as is, and any other exception is wrapped
            // with the original as its inner exception. Cancellation and DatabaseNotExistException
            // pass through unwrapped.
            throw e is SqlLoadException ? e : new SqlLoadException(e.Message, e);
        }
        finally
        {
            // Runs on success and on every failure after the connection object was created.
            await connection.CloseAsync();
        }

        await this.DatabaseContext.SaveChangesAsync(cToken);
    }
}

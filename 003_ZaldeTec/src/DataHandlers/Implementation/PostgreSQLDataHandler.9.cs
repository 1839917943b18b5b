/*
 * Loads one ETL table into the PostgreSQL data warehouse and records the run as a job status plus
 * a series of transfer log entries. It first picks a command timeout from the source category and
 * row count. Then, inside one warehouse transaction, it builds the source query with its
 * transformations and creates a staging table shaped like a one-row sample of the transformed
 * result. It fills that table either page by page or with a single INSERT ... SELECT, renames it
 * over the final table and commits. Any error is turned into a Crashed, Failed or
 * DatabaseNotExists job state, and afterwards the next scheduled run is worked out from the
 * table's enabled load scheduler.
 */
using Cronos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZaldeTec.Common;
using ZaldeTec.Core;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Enums.QueryBuilderOptions;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL.Dataset;
using ZaldeTec.Models.ETL.Enums;
using ZaldeTec.Models.ETL.Factories.DataSet;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        public async Task LoadDataAsync(
            DataTransferJobInfo currentDataTransferJobInfo,
            EtlTable etlTable,
            string userId,
            Guid transferId,
            bool startFromCrone = false,
            CronExpression croneExpression = null,
            IPublisher eventsPublisher = null,
            CancellationToken cToken = default)
        {
            #region Prepare extracting and loading information
            // Runs started by the cron scheduler are attributed to a fixed literal user name, so
            // userId only matters for user-started runs.
            string currentUser = startFromCrone ? "ZALDETEC" : userId;
            // Converted once because every log entry built by the factory below carries the
            // transfer id as a string.
            string transferIdString = transferId.ToString();

            // The id is needed for the fallback lookup below and later for the temp-table query,
            // the temp-schema cleanup and the location parameter.
            int dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);


            // The data source attached to the table is used when present; otherwise it is loaded
            // by id, and SingleAsync throws unless exactly one row matches. This happens before
            // the try block, so such a failure leaves the method without a job status update.
            DataSource dataSource = etlTable.DataSource ??
                await DatabaseContext.DataSources.SingleAsync(s => s.Id == dataSourceId, cancellationToken: cToken);



            // The factory is bound to the table, transfer id, user and job id, so each Create call
            // below only supplies an action type and a message.
            var transferLogFactory = new DataTransferLogFactory(etlTable, transferIdString, currentUser, currentDataTransferJobInfo.Id);
            try
            {
                // Cron-started and user-started runs are told apart by the action type as well as
                // by the message text.
                var dataTransferLog = transferLogFactory.Create(startFromCrone ? ActionTypeDataTransfer.UploadingInDataWarehouseStarted : ActionTypeDataTransfer.UploadingInDataWarehouseStartedFromUser,
                        $"Started uploading to Postgres " +
                        $"by {(startFromCrone ? "cron" : "user")}");


                // Log entries are only added to the context here and below; they reach the
                // database together at the success save, in a catch block or at the end.
                DatabaseContext.DataTransferLogs.Add(dataTransferLog);


                // The load window size from settings is the page size for database extraction, and
                // iterationNumber counts pages to compute each offset.
                var etlLoadWindowRecordsCountSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                int takenRecordsCount = etlLoadWindowRecordsCountSettings.LoadWindowSize.GetValue<int>();
                int iterationNumber = 0;

                // The staging table name is derived from the table id and quoted once, and the
                // same quoted name is used for the drop, create, insert, count and rename
                // statements.
                string tempTableName = QuoteIdentifier(NamingHelper.GetDatasetLoadTempTableName(etlTable.Id));

                var connectionString = GetDataWarehouseConnectionString();
                // A DatabaseNotExistException thrown from this check or later goes to the
                // dedicated catch that sets the DatabaseNotExists status.
                await CheckExistDataBaseAndHandleByStrategyAsync(connectionString, cToken);

                // Default per-command timeout in seconds; file sources raise it to 3600 and
                // database sources with more than 400 rows get a value computed from their row
                // count.
                int commandTimeoutSeconds = 300;

                if (dataSource.Category == DataSourceCategory.File)
                {
                    commandTimeoutSeconds = 3600;
                    // Only when the file_name parameter contains '*' or '#' are the files in that
                    // path looked up and the number of returned keys logged.
                    if (etlTable.DataSource.Parameters.First(f => f.Name == "file_name").Value.Contains('*')
                        || etlTable.DataSource.Parameters.First(f => f.Name == "file_name").Value.Contains('#'))
                    {
                        int countFile = 0;
                        var fileSourceHander = DataHandlersService.GetFileDataSourceHandler(dataSource);
                        var fileInfo = fileSourceHander.GetFilesInfoInPath(etlTable.DataSource.Parameters.FirstOrDefault(x => x.Name == "file_name")?.Value);
                        countFile = fileInfo.Keys.Count;

                        dataTransferLog = transferLogFactory.Create(ActionTypeDataTransfer.FilesCount,
                                                                    $"Found: {countFile} files");
                        DatabaseContext.DataTransferLogs.Add(dataTransferLog);
                    }
                }
                else if (dataSource.Category == DataSourceCategory.Database)
                {
                    var databaseSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource) as AbstractDatabaseHandler;
                    // The stored source query is the QueryString table parameter; it is null when
                    // that parameter does not exist.
                    var queryString = (await DatabaseContext.EtlTableParameters
                        .FirstOrDefaultAsync(x => x.Name == "QueryString" && x.EtlTableId == etlTable.Id, cToken))?.Value;


                    // The stored query is wrapped as a subquery named innerQuery and counted with
                    // COUNT(*), so the count matches what the query returns.
                    var countTestQueryBuilder = new QueryBuilder(databaseSourceHandler)
                    {
                        SelectPart = $"COUNT(*) AS {QuoteIdentifier("countTest")}",
                        FromPart = databaseSourceHandler.ExpressionBuilder.SubQuery(queryString, "innerQuery"),
                    };


                    var countTestResult = await databaseSourceHandler.GetDataSourceQueryResult(dataSource, true,
                                                                                               countTestQueryBuilder, cancellationToken: cToken);

                    // A null result counts as 0 rows; otherwise the first column of the first row
                    // is converted to long.
                    long countFromDataSource = countTestResult != null ? Convert.ToInt64(countTestResult.QueryData.QueryResult[0][0]) : 0;

                    // Example: a count of 400 keeps 300 seconds, while 401 uses
                    // GetReloadingCommandsTimeoutSeconds(401).
                    if (countFromDataSource > 400)
                    {
                        commandTimeoutSeconds = GetReloadingCommandsTimeoutSeconds(countFromDataSource);
                    }

                    dataTransferLog = transferLogFactory.Create(ActionTypeDataTransfer.LoadingDataSetStarted, $"Number of records {countFromDataSource}");
                    DatabaseContext.DataTransferLogs.Add(dataTransferLog);
                }



                // The timeout goes into the connection string, so it becomes the default for every
                // command on this connection, including the staging-table statements.
                var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString)
                {
                    CommandTimeout = commandTimeoutSeconds
                };

                var databaseConnectionString = connectionStringBuilder.ConnectionString;

                await using var connection = new NpgsqlConnection(databaseConnectionString);
                #endregion
                try
                {
                    await connection.OpenAsync(cToken);

                    // The logged connection string is a copy with Password and Username set to
                    // empty, so credentials do not end up in the transfer log.
                    dataTransferLog = transferLogFactory.Create(ActionTypeDataTransfer.ConnectionToExternalResource,
                            $"Connection to Postgres. " +
                            $"Connection string : " +
                            $"{new NpgsqlConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");
                    DatabaseContext.DataTransferLogs.Add(dataTransferLog);



                    // Both schema names are declared outside the transaction block because the
                    // location-schema updates after commit need them.
                    string currentDatasetLocationSchemaName = null;
                    string schemaName = null;

                    // Every warehouse statement below takes this transaction, so the drop, create,
                    // fill and rename become visible together only at CommitAsync.
                    await using (var transaction = await connection.BeginTransactionAsync(cToken))
                    {
                        // The order of this list matters: a warehouse-side join or union splits it
                        // into a part run on the source and a part run in the warehouse.
                        var transformations = await GetTransformations(etlTable.Id, cToken);


                        // Stays null unless a database source joins or unions with a non-direct
                        // dataset from another data source; it decides both how the query is built
                        // and how pages are read later.
                        DataSet firstDwhJoinUnionDataSet = null;

                        QueryBuilder query;
                        QueryData transformedQuerySampleResult;
                        int joinUnionIndex;
                        // For file, application and cloud service sources the query is run on the
                        // open warehouse connection inside this transaction.
                        if (dataSource.Category == DataSourceCategory.File || dataSource.Category is DataSourceCategory.Application or DataSourceCategory.CloudServices)
                        {
                            // Cloud service sources pass the table id to GetTempTableQuery; file
                            // and application sources pass null.
                            if (dataSource.Category == DataSourceCategory.CloudServices)
                            {
                                query = await GetTempTableQuery(dataSourceId, etlTable.Id, false, false, cToken);
                            }
                            else
                            {
                                query = await GetTempTableQuery(dataSourceId, null, false, false, cToken);
                            }

                            // A single row is sampled only to learn the field list that the
                            // transformations need as input.
                            var queryResult = await GetQueryData(connection, transaction, query.ToString(), 1, cToken);
                            var fields = queryResult.FieldData.Select(s => new DataSetFieldViewModel
                            {
                                FieldType = s.FieldType,
                                ColumnName = s.ColumnName,
                                ColumnAlias = s.ColumnAlias,
                                DataType = s.DataType,
                            }).ToList();

                            // Without transformations the untransformed sample decides the staging
                            // table's columns.
                            transformedQuerySampleResult = queryResult;

                            if (transformations.Count > 0)
                            {
                                // Transformations are built by this handler and sampled again, so
                                // the staging columns match the transformed output.
                                query = await ConstructQueryByTransformations(query, etlTable.DataSource, fields, transformations,
                                                                             databaseConnectionString, false, cToken);

                                var transformedQueryResult = await GetQueryData(connection, transaction, query.ToString(), 1, cToken);
                                transformedQuerySampleResult = transformedQueryResult;
                            }
                        }
                        else
                        {
                            // For database sources the query and transformations are built by the
                            // source's own handler and run on the source, unless a warehouse-side
                            // join or union is found below.
                            var databaseSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);

                            // Collects the target dataset id of every join and union
                            // transformation.
                            var joinUnionDataSetIds = transformations.Where(w => w.TransformationType is DataSetTransformationType.JoinDataset or DataSetTransformationType.UnionDataset)
                                                                     .Select(s => s.TransformationParams.TargetDataSetId.Value)
                                                                     .ToArray();

                            // Looks among those targets for a dataset from a different data source
                            // with IsDirect false; only the first row the database returns is
                            // used.
                            firstDwhJoinUnionDataSet = await DatabaseContext.DataSets
                                                                    .FirstOrDefaultAsync(f => joinUnionDataSetIds.Contains(f.Id) &&
                                                                                              f.DataSourceId != dataSourceId &&
                                                                                             f.IsDirect == false, cancellationToken: cToken);



                            // The base query is the stored QueryString, or an empty string when
                            // that parameter is missing.
                            query = new QueryBuilder(databaseSourceHandler,
                                (await DatabaseContext.EtlTableParameters.FirstOrDefaultAsync(x => x.Name == "QueryString" && x.EtlTableId == etlTable.Id, cToken))?.Value ?? string.Empty);



                            // A one-row sample on the source supplies the field list for building
                            // the transformations.
                            var queryData = (await databaseSourceHandler.GetDataSourceQueryResult(etlTable.DataSource, true,
                                                                                       query, 1, cancellationToken: cToken)).QueryData;

                            var fields = queryData.FieldData.Select(s => new DataSetFieldViewModel
                            {
                                FieldType = s.FieldType,
                                ColumnName = s.ColumnName,
                                ColumnAlias = s.ColumnAlias,
                                DataType = s.DataType,
                            }).ToList();




                            if (firstDwhJoinUnionDataSet != null)
                            {
                                // The split point is the first join or union transformation that
                                // targets that dataset. Example: [Filter, Rename, Join X, Sort]
                                // with X found gives joinUnionIndex 2; Filter and Rename run on
                                // the source, Join X and Sort run in the warehouse.
                                var transformation = transformations.First(f => f.TransformationType is DataSetTransformationType.JoinDataset or DataSetTransformationType.UnionDataset &&
                                                                         f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSet.Id);

                                joinUnionIndex = transformations.IndexOf(transformation);

                                var transformationsBeforeUnionOrJoin = transformations.Take(joinUnionIndex).ToList();


                                // Only the transformations before the split are built by the
                                // source handler, with ignoreLimits set.
                                var queryBeforeTransformation = await databaseSourceHandler.ConstructQueryByTransformations(query, etlTable.DataSource, fields, transformationsBeforeUnionOrJoin, ignoreLimits: true, cancellationToken: cToken);


                                // The partially transformed source data is loaded into a warehouse
                                // temp table, and the query is then rebuilt over that table.
                                await LoadDatabaseDataIntoTempTable(etlTable, queryBeforeTransformation, cancellationToken: cToken);


                                query = await GetTempTableQuery(dataSourceId, null, true, false, cToken);

                                //union or join
                                transformations = transformations.Skip(joinUnionIndex).ToList();

                                // The remaining transformations, starting with the join or union
                                // itself, are built by this handler, and the result is sampled on
                                // the warehouse connection.
                                query = await ConstructQueryByTransformations(query, etlTable.DataSource, fields,
                                                                              transformations, connection.ConnectionString, false, cToken);

                                var transformedQueryResult = await GetQueryData(connection, transaction, query.ToString(), 1, cToken);
                                transformedQuerySampleResult = transformedQueryResult;
                            }
                            else
                            {
                                // Without a warehouse-side join or union, the whole transformation
                                // chain is built and sampled on the source, or the plain sample is
                                // used when there are no transformations.
                                queryData = (await databaseSourceHandler.GetDataSourceQueryResult(etlTable.DataSource, true,
                                                                                                  query, 1, cancellationToken: cToken)).QueryData;
                                if (transformations.Count > 0)
                                {
                                    query = await databaseSourceHandler.ConstructQueryByTransformations(query, etlTable.DataSource, fields,
                                                                                                        transformations, null,
                                                                                                        false, cToken);

                                    var tranformedQueryResult = await databaseSourceHandler.GetDataSourceQueryResult(etlTable.DataSource, true,
                                                                                                                     query, 1, cancellationToken: cToken);

                                    transformedQuerySampleResult = tranformedQueryResult.QueryData;
                                }
                                else
                                {
                                    transformedQuerySampleResult = queryData;
                                }
                            }
                        }


                        // The existence check receives the raw schema name, and quoting happens
                        // only afterwards.
                        schemaName = GetEtlLoadingDestinationSchema(etlTable);
                        await CheckExistSchemaAndHandleByStrategyAsync(connection, transaction, schemaName, cToken);

                        schemaName = QuoteIdentifier(schemaName);

                        // The schema where the table is stored now is used to remove old copies
                        // and to tell whether the table moves.
                        var currentDatasetLocationSchemaNameString = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);
                        currentDatasetLocationSchemaName = QuoteIdentifier(currentDatasetLocationSchemaNameString);

                        // A leftover staging table is dropped from the target schema, the current
                        // storage schema and the data source's default storage schema before
                        // CREATE.
                        await this.DropTableFromSchemasIfExistsAsync(
                            connection,
                            tempTableName,
                            cToken,
                            schemaName,
                            currentDatasetLocationSchemaName,
                            await DwhSchemasProvider.GetDefaultEtlTableStorageSchemaNameAsync(dataSource.Id, cToken));

                        string queryExpression =
                            $"CREATE TABLE IF NOT EXISTS {schemaName}.{tempTableName} ";

                        // Column definitions come from the transformed sample's fields, so the
                        // staging table has the shape of the final query output rather than the
                        // raw source.
                        List<string> descriptions = GetTableColumnDescriptions(transformedQuerySampleResult.FieldData);

                        var executeCreateTableExpressionCommand =
                            new NpgsqlCommand(queryExpression + "(" + string.Join(", ", descriptions) + ")",
                                              connection, transaction);

                        await executeCreateTableExpressionCommand.ExecuteNonQueryAsync(cToken);

                        // This prefix is reused by every page insert.
                        string insertQueryBeginning = $"INSERT INTO {schemaName}.{tempTableName} VALUES ";

                        dataTransferLog = transferLogFactory.Create(ActionTypeDataTransfer.StartUploadingInDataWarehouse,
                                        $"Started uploading to Postgres. " +
                                        $"Connection string : " +
                                        $"{new NpgsqlConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");
                        DatabaseContext.DataTransferLogs.Add(dataTransferLog);


                        // Database sources are copied through the application page by page; the
                        // other categories read their data inside the warehouse and are filled
                        // with one server-side statement.
                        if (dataSource.Category == DataSourceCategory.Database)
                        {
                            // The loop keeps fetching while a page returns exactly the window
                            // size. With a window of 1000 and 2500 rows, pages return 1000, 1000
                            // and 500 rows and the loop stops after the third; with exactly 2000
                            // rows a third page returns 0 rows, skips the INSERT and ends the
                            // loop.
                            do
                            {
                                QueryData queryResult;
                                if (firstDwhJoinUnionDataSet != null)
                                {
                                    //offset and fetch on innerQuery (last transformation query)
                                    var pagedQuery = query.Clone();
                                    // The full transformed query is wrapped as datasetQuery and
                                    // paged. Iteration 2 with a window of 1000 gives OFFSET 2000
                                    // LIMIT 1000, and it runs through GetQueryResult with the
                                    // original connectionString rather than the open transaction's
                                    // connection.
                                    pagedQuery.OuterQuery = $"SELECT * FROM ({query.OuterQuery}) AS {QuoteIdentifier("datasetQuery")} OFFSET {iterationNumber * takenRecordsCount} LIMIT {takenRecordsCount}";

                                    var queryResultObject = await GetQueryResult(connectionString, pagedQuery, cancellationToken: cToken);
                                    queryResult = queryResultObject.QueryData;
                                }
                                else
                                {
                                    var databaseSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);
                                    // The source handler extracts the page, and a fresh clone is
                                    // passed each time so every page starts from the same query.
                                    queryResult = await databaseSourceHandler.ExtractDataBulkAsync(etlTable.DataSource, query.Clone(),
                                                                                          iterationNumber * takenRecordsCount,
                                                                                                takenRecordsCount, cToken);
                                }

                                // joinUnionIndex is reused here as the raw page row count, taken
                                // before zero-byte cleanup, so the loop condition depends on what
                                // the source returned.
                                joinUnionIndex = queryResult.QueryResult.Count;

                                queryResult = GetDeletedZeroByteQueryData(queryResult);

                                //For optimization query must be sent only if exists records
                                if (joinUnionIndex > 0)
                                {
                                    // Each row becomes a parenthesised value list from the
                                    // expression builder, and all rows of the page go into one
                                    // multi-row INSERT within the transaction.
                                    var expressions = queryResult.QueryResult.Values.Select(s => $"({string.Join(", ", this.ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s))})");
                                    var executeInsertQueryCommand = new NpgsqlCommand(insertQueryBeginning + string.Join(", ", expressions), connection, transaction);

                                    await executeInsertQueryCommand.ExecuteNonQueryAsync(cToken);
                                }

                                iterationNumber++;
                            }
                            while (joinUnionIndex == takenRecordsCount);

                            // Events are only published when a publisher was given, and they are
                            // sent after the staging table is filled but before commit.
                            if (eventsPublisher != null)
                            {
                                await eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.StartedDataLoadInTemp), cToken);
                                await eventsPublisher.NotifySubscribersAsync(new DataSetLoadedInTempMessage(etlTable.Id, schemaName, tempTableName), cToken);
                            }
                        }
                        else
                        {
                            // Prefixing the outer query with INSERT INTO makes the warehouse copy
                            // the rows itself in a single statement.
                            var resultQuery = query.Clone();
                            resultQuery.OuterQuery = $"INSERT INTO {schemaName}.{tempTableName} {resultQuery.OuterQuery}";

                            var executeInsertQueryCommand = new NpgsqlCommand(resultQuery.ToString(), connection, transaction);
                            await executeInsertQueryCommand.ExecuteNonQueryAsync(cToken);

                            if (eventsPublisher != null)
                            {
                                await eventsPublisher.NotifySubscribersAsync(new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.StartedDataLoadInTemp), cToken);
                                await eventsPublisher.NotifySubscribersAsync(new DataSetLoadedInTempMessage(etlTable.Id, schemaName, tempTableName), cToken);
                            }

                            // After the copy, the data source's non-persisted temp table is
                            // dropped from its temp schema in the same transaction.
                            var tempSchemaName = await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken);
                            var tempTableQueryName = DwhTableNameHelper.GetTempTableName(dataSourceId, persisted: false);
                            var existingTempTableQuery = $"DROP TABLE IF EXISTS {QuoteIdentifier(tempSchemaName)}.{QuoteIdentifier(tempTableQueryName)}";

                            await new NpgsqlCommand(existingTempTableQuery, connection, transaction).ExecuteNonQueryAsync(cToken);

                            // These categories had no row count earlier, so the filled staging
                            // table is counted; a null result is logged as 0.
                            string selectCount = $"SELECT COUNT(*) FROM {schemaName}.{tempTableName}";

                            var countResult = await GetQueryData(connection, transaction, selectCount, cancellationToken: cToken);

                            long countFromDataSource = countResult != null ? Convert.ToInt64(countResult.QueryResult[0][0]) : 0;

                            dataTransferLog = transferLogFactory.Create(ActionTypeDataTransfer.LoadingDataSetStarted, $"Number of records {countFromDataSource}");
                            DatabaseContext.DataTransferLogs.Add(dataTransferLog);
                        }



                        // Any existing final table is dropped from the current storage schema and
                        // the target schema, so the rename cannot collide and no stale copy
                        // remains in the old schema.
                        string tableName = QuoteIdentifier(DwhTableNameHelper.GetEtlTableName(etlTable));

                        await DropTableFromSchemasIfExistsAsync(connection, tableName, cToken, currentDatasetLocationSchemaName, schemaName);

                        var executeAlterTableExpressionCommand = new NpgsqlCommand($"ALTER TABLE {schemaName}.{tempTableName} RENAME TO {tableName}", connection, transaction);
                        await executeAlterTableExpressionCommand.ExecuteNonQueryAsync(cToken);

                        // Called on the transaction's connection before commit.
                        await MoveTempTablesAsync(transaction.Connection, etlTable, schemaName, cToken);

                        await transaction.CommitAsync(cToken);
                    }

                    // When the table has moved to another schema, the old storage schema is
                    // checked and deleted if empty, and the data source's location parameter is
                    // set to the new schema. Both names are compared in quoted form.
                    if (schemaName != currentDatasetLocationSchemaName)
                    {
                        await CheckAndDeleteEmptyStorageSchemaAsync(currentDatasetLocationSchemaName, cToken);
                        await this.SetDatasourceLocationSchemaParameterAsync(dataSourceId, schemaName, cToken);
                    }

                    // The table's location parameter is updated after every successful commit.
                    await this.SetEtlTableLocationSchemaParameterAsync(etlTable, schemaName, cToken);

                    currentDataTransferJobInfo.Status = DataTransferJobStatus.Finished;
                    currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                    DatabaseContext.Update(currentDataTransferJobInfo);

                    dataTransferLog = transferLogFactory.Create(ActionTypeDataTransfer.EndUploadingInDataWarehouseSuccess,
                                        $"Uploading ended success to Postgres. " +
                                        $"Connection string : " +
                                        $"{new NpgsqlConnectionStringBuilder(databaseConnectionString) { Password = string.Empty, Username = string.Empty }}");

                    DatabaseContext.DataTransferLogs.Add(dataTransferLog);
                    // This single save persists the finished job together with every log entry
                    // added since the start.
                    await DatabaseContext.SaveChangesAsync(cToken);
                }
                catch (Exception exp)when (exp is not (OperationCanceledException or DatabaseNotExistException))
                {
                    // Everything except cancellation and a missing database leaves the inner block
                    // as a SqlLoadException, and existing ones are rethrown unchanged; the finally
                    // closes the connection in every case.
                    throw exp is SqlLoadException ? exp : new SqlLoadException(exp.Message, exp);
                }
                finally
                {
                    await connection.CloseAsync();
                }
            }
            catch (DatabaseNotExistException exp)
            {
                // A missing warehouse database is recorded with its own status, and the exception
                // message is stored as the job comment.
                currentDataTransferJobInfo.Status = DataTransferJobStatus.DatabaseNotExists;
                currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                currentDataTransferJobInfo.Comment = exp.Message;
                DatabaseContext.Update(currentDataTransferJobInfo);

                var errorLog = transferLogFactory.Create(ActionTypeDataTransfer.EndUploadingInDataWarehouseWithError,
                                    $"Uploading ended with error to Postgres. Error {exp}");
                DatabaseContext.DataTransferLogs.Add(errorLog);

                Logger.LogError(exp, "Error while Load Data (Database not exists)");
                await DatabaseContext.SaveChangesAsync(cToken);
            }
            catch (SqlLoadException exp)
            {
                // Failures from opening the connection onward arrive here wrapped as
                // SqlLoadException and are recorded as Crashed.
                currentDataTransferJobInfo.Status = DataTransferJobStatus.Crashed;
                currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                currentDataTransferJobInfo.Comment = exp.Message;
                DatabaseContext.Update(currentDataTransferJobInfo);

                var errorLog = transferLogFactory.Create(ActionTypeDataTransfer.EndUploadingInDataWarehouseWithError,
                                    $"Uploading ended with error to Postgres. Error {exp}");
                DatabaseContext.DataTransferLogs.Add(errorLog);

                Logger.LogError(exp, "Error while Load Data");
                await DatabaseContext.SaveChangesAsync(cToken);
            }
            catch (Exception exp)
            {
                // Errors raised before the connection is opened, such as in settings, counting or
                // the database check, and OperationCanceledException from anywhere in the try, end
                // up here and are recorded as Failed.
                currentDataTransferJobInfo.Status = DataTransferJobStatus.Failed;
                currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                currentDataTransferJobInfo.Comment = exp.Message;
                DatabaseContext.Update(currentDataTransferJobInfo);

                var errorLog = transferLogFactory.Create(ActionTypeDataTransfer.EndUploadingInDataWarehouseWithError,
                                    $"Uploading ended with error to Postgres. Error {exp}");
                DatabaseContext.DataTransferLogs.Add(errorLog);

                Logger.LogError(exp, "Error while Load Data");
                await DatabaseContext.SaveChangesAsync(cToken);
            }

            // Scheduling runs after the outcome has been recorded, whether the load succeeded or
            // failed.
            if (startFromCrone)
            {
                var loadScheduler = await DatabaseContext.DataSetLoadSchedulers
                    .Where(ds => ds.EtlTableId == etlTable.Id && ds.IsEnabled)
                    .FirstOrDefaultAsync(cToken);

                if (loadScheduler != null)
                {
                    var timeZone = TimeZoneInfo.FindSystemTimeZoneById(loadScheduler.TimeZone);
                    // The next start comes from the cron expression passed in, evaluated from the
                    // current UTC time in the scheduler's time zone, with inclusive false so the
                    // current instant is excluded.
                    var nextStart = croneExpression.GetNextOccurrence(DateTime.UtcNow, timeZone, false).Value;

                    await SetEtlTableTransferStatusAsync(etlTable, currentDataTransferJobInfo.UserId, currentDataTransferJobInfo.UserName,
                                                         DataTransferJobStatus.Scheduled, nextStart, null, null, cToken);
                }
            }
            else
            {
                // For user-started runs the table's pending Scheduled job record, if any, is
                // recreated with a new start time.
                var scheduled = await DatabaseContext.DataSetLoadSchedulers
                    .FirstOrDefaultAsync(f => f.EtlTableId == etlTable.Id && f.IsEnabled == true, cToken);

                if (scheduled != null)
                {
                    var scheduledRecord = await DatabaseContext.DataTransferJobInfos
                        .FirstOrDefaultAsync(f => f.EtlTableId == etlTable.Id && f.Status == DataTransferJobStatus.Scheduled, cToken);

                    if (scheduledRecord != null)
                    {
                        // The deletion is saved first, and the key is then reset to 0 before the
                        // same object is passed to Update with the next start time and the current
                        // job's user.
                        DatabaseContext.Remove(scheduledRecord);
                        await DatabaseContext.SaveChangesAsync(cToken);

                        scheduledRecord.Id = 0;

                        var cronExpression = CronExpression.Parse(scheduled.CronExpression);
                        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(scheduled.TimeZone);

                        // Uses the scheduler's own stored cron expression and time zone, not the
                        // croneExpression parameter.
                        scheduledRecord.DateStart = cronExpression.GetNextOccurrence(DateTime.UtcNow, timeZone, false).Value;
                        scheduledRecord.UserId = currentDataTransferJobInfo.UserId;
                        scheduledRecord.UserName = currentDataTransferJobInfo.UserName;

                        DatabaseContext.Update(scheduledRecord);
                    }
                }
            }

            // Persists the scheduling changes made above.
            await DatabaseContext.SaveChangesAsync(cToken);
        }
    }
}

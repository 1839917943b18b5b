/*
 * Loads one ETL table's data into ClickHouse and then swaps it in as the table's stored copy. Rows
 * are first written into a uniquely named temporary MergeTree table, then that table is renamed to
 * the ETL table's name, optimized, and recorded in metadata parameters. Source queries are either
 * executed inside ClickHouse with INSERT … SELECT (file, API and DWH sources) or streamed from the
 * source database and bulk-copied. A join or union transformation that needs the warehouse splits
 * the transformations: the earlier ones run in the source database and the rest run in ClickHouse
 * over an intermediate temp table. A single linked cancellation source and a timeout derived from
 * the source row count are shared by all commands after the counting step.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ClickHouse.Client.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.SubDataset;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Etl;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;
using DataSetTransformationType = ZaldeTec.SerializationTypes.Enums.DataSetTransformationType;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        public async Task LoadDataAsync(EtlTable etlTable, string userId, IEtlReloadingLogger transferLogger, bool startFromCrone = false, IPublisher? eventsPublisher = null, CancellationToken cToken = default)
        {
            // Stays null for cron runs or when no user id is given; the value is forwarded to
            // every source query made below.
            string userName = null;

            if (!startFromCrone && !string.IsNullOrEmpty(userId))
                userName = await UsersService.GetUserName(userId);

            int dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

            // Uses the already loaded navigation property when present, otherwise loads the data
            // source by id; SingleAsync throws if no row has that id.
            DataSource dataSource = etlTable.DataSource ?? await DatabaseContext.DataSources.SingleAsync(s => s.Id == dataSourceId, cToken);

            var etlTableParameters = await DatabaseContext.EtlTableParameters.Where(x => x.EtlTableId == etlTable.Id).ToListAsync(cToken);

            // A sub-dataset whose recorded parent dataset has been deleted fails here, before any
            // log entry or warehouse work; a sub-dataset with no parent id at all passes.
            if (etlTable.Type == EtlTableType.SubDataset)
            {
                int? parentDatasetId = await SubDatasetsService.GetParentDatasetIdOrDefaultAsync(etlTable.Id, cToken);

                if (parentDatasetId.HasValue && !await DatabaseContext.DataSets.AnyAsync(ds => ds.Id == parentDatasetId.Value, cToken))
                    throw new SubDatasetParentNotExistsException();
            }

            transferLogger.AddLog(!startFromCrone
                ? ActionTypeDataTransfer.StartManual
                : ActionTypeDataTransfer.StartAutomatic,
                $"Started uploading to Clickhouse by {(startFromCrone ? "cron" : "user")}");
            // Persists pending context changes before the long-running load starts, so they are
            // stored even if the load later fails.
            await DatabaseContext.SaveChangesAsync(cToken);

            string tempTableName = NamingHelper.GetDatasetLoadTempTableName(etlTable.Id);

            string loadingDestinationSchema = GetEtlLoadingDestinationSchema(etlTable);
            string defaultSchema = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);

            CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken);
            string dwhConnectionStringWithoutPooling = GetDataWarehouseConnectionString();

            // This short-lived connection is used only to check the warehouse database and apply
            // the configured strategy; it is disposed before the real load connection is opened.
            await using (var connection = await ClickhouseConnectionFactory.GetConnectionAsync(dwhConnectionStringWithoutPooling, cToken: cToken))
            {
                await CheckExistDataBaseAndHandleByStrategyAsync(connection, cancellationTokenSource);
            }

            // Timeout in seconds for the reload commands: 300 by default, 3600 for API sources,
            // and for DB sources or sub-datasets a value derived from the source row count.
            int reloadingCommandsTimeoutSeconds = 300;

            if (dataSource.Category == DataSourceCategory.API)
            {
                reloadingCommandsTimeoutSeconds = 3600;
            }
            else if (dataSource.Category == DataSourceCategory.DB || etlTable.Type == EtlTableType.SubDataset)
            {
                var databaseHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource) as AbstractDatabaseHandler;
                string queryString = etlTableParameters.FirstOrDefault(f => f.Name == "QueryString")?.Value;

                // Wraps the stored QueryString as a subquery aliased "innerQuery" and selects only
                // COUNT(*), so the source database counts the rows without returning them.
                var queryBuilder = new QueryBuilder(databaseHandler)
                {
                    SelectPart = $"COUNT(*) AS {databaseHandler.ExpressionBuilder.Field("countTest")}",
                    FromPart = (string)databaseHandler.ExpressionBuilder.SubQuery(queryString, "innerQuery")
                };
                var queryResult = await databaseHandler.GetDataSourceQueryResult(dataSource, false, queryBuilder, null, etl: true, userName: userName, cToken: cToken);

                // A null result is treated as zero rows; otherwise the single cell of the first
                // row is converted to long.
                long countOfRecords = queryResult is null ? 0 : Convert.ToInt64(queryResult!.QueryData.QueryResult[0][0]);

                reloadingCommandsTimeoutSeconds = GetReloadingCommandsTimeoutSeconds(countOfRecords);

                transferLogger.AddLog(ActionTypeDataTransfer.AmountOfRecord, $"Number of records {countOfRecords}");
            }

            // The count-based value is passed through the warehouse connection string once more
            // before it becomes the connection timeout below.
            reloadingCommandsTimeoutSeconds = GetDwhReloadingTimeoutSeconds(dwhConnectionStringWithoutPooling, reloadingCommandsTimeoutSeconds);

            var clickhouseConnectionStringBuilder = new ClickHouseConnectionStringBuilder(dwhConnectionStringWithoutPooling);

            // Puts the computed timeout into the connection string, so every command on
            // connections built from connectionString uses it.
            clickhouseConnectionStringBuilder.Timeout = TimeSpan.FromSeconds(reloadingCommandsTimeoutSeconds);

            string connectionString = clickhouseConnectionStringBuilder.ConnectionString;

            try
            {
                await using var connection1 = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, cToken: cToken);

                // Username and password are blanked in a copy of the builder before the connection
                // string is written to the transfer log.
                transferLogger.AddLog(ActionTypeDataTransfer.ConnectionToSource,
                    $"Connection to Clickhouse. Connection string : {new ClickHouseConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");

                var transformations = await GetTransformations(etlTable.Id, cToken);

                int? firstDwhJoinUnionDataSetId = null;

                QueryBuilder queryBuilder;
                List<QueryFieldData> tempTableQueryData;

                // File, API and DWH sources are read from a ClickHouse temp table, so both
                // counting and transformations run inside ClickHouse; every other category goes
                // through its source database handler.
                if (dataSource.Category == DataSourceCategory.File ||
                    dataSource.Category == DataSourceCategory.API ||
                    dataSource.Category == DataSourceCategory.DWH)
                {
                    // Only DWH sources pass the ETL table id to GetTempTableQuery; file and API
                    // sources pass null.
                    if (dataSource.Category == DataSourceCategory.DWH)
                        queryBuilder = await GetTempTableQuery(dataSourceId, etlTable.Id, cToken: cToken);
                    else
                        queryBuilder = await GetTempTableQuery(dataSourceId, null, cToken: cToken);

                    var queryFieldsData = await GetQueryFieldsDataAsync(connection1, queryBuilder, cToken);

                    List<DataSetFieldViewModel> datasetFields = queryFieldsData.ToDatasetFields();

                    // Computes per-field query data (min/max for numeric fields) over the
                    // untransformed query; this result is used unless transformations replace it
                    // below.
                    tempTableQueryData = await GetMinMaxForNumericFields(
                        connectionString,
                        queryString: queryBuilder.ToString(),
                        fields: datasetFields,
                        userName: userName,
                        cToken: cToken);

                    if (transformations.Count > 0)
                    {
                        queryBuilder = await ConstructQueryByTransformations(queryBuilder, etlTable.DataSource, datasetFields, transformations,
                            connectionString, cToken: cToken);

                        bool transformationsHasUnion = transformations.Any(
                            a => a.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union);
                        // Fetches at most one row only to learn the column metadata of the
                        // transformed query, whose columns may differ from the source fields.
                        var queryResult = await GetQueryData(connection1, queryBuilder.ToString(), maxRows: 1, cToken: cToken);
                        List<DataSetFieldViewModel> transformedFields = queryResult.FieldData.Select(s => new DataSetFieldViewModel
                        {
                            FieldType = s.FieldType,
                            ColumnName = s.ColumnName,
                            ColumnAlias = s.ColumnAlias,
                            DataType = s.DataType,
                            Nullable = s.Nullable
                        }).ToList();
                        // Recomputed over the transformed query, preferring aliases; joinUnion is
                        // set only when a join or union transformation is present.
                        tempTableQueryData = await GetMinMaxForNumericFields(
                            connectionString,
                            queryString: queryBuilder.ToString(),
                            fields: transformedFields,
                            dataSourceHandler: null,
                            dataSource: null,
                            preferAlias: true,
                            joinUnion: transformationsHasUnion,
                            userName: userName,
                            cToken: cToken);
                    }
                }
                else
                {
                    // Database-backed path: the query is built for the source database's own
                    // dialect through its handler.
                    var databaseHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);

                    var joinUnionTransformations = transformations
                        .Where(w => w.TransformationType == DataSetTransformationType.join || w.TransformationType == DataSetTransformationType.union);
                    var joinUnionDataSetIds = joinUnionTransformations.Select(s => s.TransformationParams.TargetDataSetId.Value).ToArray();
                    var joinUnionDataSets = await DatabaseContext.DataSets.Where(ds => joinUnionDataSetIds.Contains(ds.Id)).Include(ds => ds.DataSource).ToArrayAsync(cToken);

                    // Finds the first joined or unioned dataset that can only be read from the
                    // warehouse; direct datasets are flagged to the helper. Null means every
                    // transformation can run in the source database.
                    firstDwhJoinUnionDataSetId = (JoinUnionCompatibilityHelper.GetFirstDataSetRequiringDataWarehouse(
                            etlTable is DataSet { IsDirect: true }, joinUnionTransformations, joinUnionDataSets) as EtlTable)?.Id;

                    {
                        // Starts from the stored QueryString, then fetches one row so the field
                        // metadata can be read without loading data.
                        queryBuilder = new(databaseHandler, etlTableParameters.FirstOrDefault(f => f.Name == "QueryString")?.Value);

                        var queryResult = await databaseHandler.GetDataSourceQueryResult(etlTable.DataSource, false, queryBuilder, 1, etl: true, userName: userName, cToken: cToken);

                        var queryData = queryResult.QueryData;

                        List<DataSetFieldViewModel> queryFields =
                            queryData.FieldData.Select(s => new DataSetFieldViewModel
                            {
                                FieldType = s.FieldType,
                                ColumnName = s.ColumnName,
                                ColumnAlias = s.ColumnAlias,
                                DataType = s.DataType,
                                Nullable = s.Nullable
                            }).ToList();

                        if (firstDwhJoinUnionDataSetId.HasValue)
                        {
                            // Splits the transformation list at the first warehouse-dependent
                            // step. Example: [filter, join to dataset 7, calc] with dataset 7
                            // needing the warehouse gives index 1, so the source database runs
                            // [filter] and ClickHouse runs [join, calc].
                            var transformation = transformations.First(t => t.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSetId);
                            var transformationIndex = transformations.IndexOf(transformation);
                            var privateTransformationList = transformations.Take(transformationIndex).ToList();

                            queryBuilder = await databaseHandler.ConstructQueryByTransformations(queryBuilder, etlTable.DataSource, queryFields,
                                privateTransformationList, cToken: cToken);

                            // Materializes the partial result in a ClickHouse temp table; the
                            // remaining transformations must read from there because they
                            // reference warehouse data.
                            await LoadDatabaseDataIntoTempTable(etlTable, queryBuilder, false, userName, cToken);

                            //(continue) get task from database EtlTable and construct transformations from DataWarehouse
                            queryBuilder = await GetTempTableQuery(dataSourceId, null, cToken: cToken);
                            // Skip keeps the warehouse-dependent transformation itself, so it is
                            // applied once, on the ClickHouse side.
                            transformations = transformations.Skip(transformationIndex).ToList();

                            queryBuilder = await ConstructQueryByTransformations(queryBuilder, etlTable.DataSource, queryFields, transformations,
                                connectionString, cToken: cToken);
                            // Runs against ClickHouse (this handler) but with the field list taken
                            // before transformations, and always with joinUnion set.
                            tempTableQueryData = await GetMinMaxForNumericFields(
                                connectionString,
                                queryString: queryBuilder.ToString(),
                                fields: queryFields,
                                dataSourceHandler: this,
                                dataSource: etlTable.DataSource,
                                preferAlias: false,
                                joinUnion: true,
                                userName: userName,
                                cToken: cToken);
                        }
                        else
                        {
                            // Newlines become spaces so a keyword at a line break still matches;
                            // for example "a\njoin b" becomes "a join b" and matches " join ".
                            string checkedQuery = queryBuilder.ToString().Replace('\n', ' ');

                            // The surrounding spaces keep identifiers that merely contain "join"
                            // or "union" from matching.
                            string[] excludeStrings = [" join ", " union "];

                            bool isQueryTransformed = excludeStrings.Any(a => checkedQuery.Contains(a, StringComparison.InvariantCultureIgnoreCase));

                            if (transformations.Count > 0)
                            {
                                queryBuilder = await databaseHandler.ConstructQueryByTransformations(queryBuilder, etlTable.DataSource,
                                    queryFields, transformations, cToken: cToken);

                                var queryResultTr = await databaseHandler.GetDataSourceQueryResult(etlTable.DataSource, false, queryBuilder, 1, etl: true, userName: userName, cToken: cToken);

                                var queryDataTr = queryResultTr.QueryData;

                                List<DataSetFieldViewModel> queryFieldsTr =
                                    queryDataTr.FieldData.Select(s => new DataSetFieldViewModel
                                    {
                                        FieldType = s.FieldType,
                                        ColumnName = s.ColumnName,
                                        ColumnAlias = s.ColumnAlias,
                                        DataType = s.DataType,
                                        Nullable = s.Nullable
                                    }).ToList();

                                // Min/max are computed in the source database, using the
                                // connection string from the data source parameters, over the
                                // transformed query and its own field metadata.
                                tempTableQueryData = await databaseHandler.GetMinMaxForNumericFields(
                                    GetConnectionStringFromParameters(etlTable.DataSource.Parameters),
                                    queryString: queryBuilder.ToString(),
                                    fields: queryFieldsTr,
                                    dataSourceHandler: databaseHandler,
                                    dataSource: etlTable.DataSource,
                                    preferAlias: true,
                                    joinUnion: isQueryTransformed,
                                    userName: userName,
                                    cToken: cToken);
                            }
                            else
                            {
                                tempTableQueryData = await databaseHandler.GetMinMaxForNumericFields(
                                    GetConnectionStringFromParameters(etlTable.DataSource.Parameters),
                                    queryString: queryBuilder.ToString(),
                                    fields: queryFields,
                                    dataSourceHandler: databaseHandler,
                                    dataSource: etlTable.DataSource,
                                    preferAlias: true,
                                    joinUnion: isQueryTransformed,
                                    userName: userName,
                                    cToken: cToken);
                            }
                        }
                    }
                }

                // The load commands that follow run in a fresh session on the connection that
                // carries the timeout-bearing connection string.
                await connection1.ReopenWithNewSessionAsync(connectionString, cToken);

                string destinationFullTable = $"{QuoteIdentifier(loadingDestinationSchema)}.{QuoteIdentifier(tempTableName)}";

                // Removes any leftover temp table with this name from the loading schema, the
                // table's storage schema and the data source's default storage schema, so CREATE
                // TABLE IF NOT EXISTS starts from an empty table.
                await DropTableFromSchemasIfExistsAsync(connection1, tempTableName, cToken, loadingDestinationSchema, defaultSchema,
                    await DwhSchemasProvider.GetDefaultEtlTableStorageSchemaNameAsync(dataSource.Id, cToken));

                string createTableQuery = $"CREATE TABLE IF NOT EXISTS {destinationFullTable}";

                var etlTablesFields = await DatabaseContext.EtlTableFields.Where(x => x.EtlTableId == etlTable.Id).ToListAsync(cToken);

                // Replaces the inferred data types with the stored ETL field types matched by
                // alias; First throws if an alias has no stored field, and that error is wrapped
                // into SqlLoadException below.
                foreach (var qfd in tempTableQueryData)
                    qfd.DataType = etlTablesFields.First(dsf => dsf.ColumnAlias == qfd.ColumnAlias).DataType;

                List<string> tableColumnDescriptions;

                // For these three handler types the low-cardinality column types are set when the
                // table is created; the others get ApplyLowCardinalityOptimizationAsync after the
                // rename.
                if (queryBuilder.DbHandler is ClickhouseDataHandler or PostgreSQLDataHandler or ApacheHiveDataHandler)
                    tableColumnDescriptions = await GetTableColumnDescriptionsWithLowCardinalityAsync(tempTableQueryData, etlTable.Id, cToken);
                else
                    tableColumnDescriptions = GetTableColumnDescriptions(tempTableQueryData);

                // Builds a random column name of "id_" plus 32 hex digits, so it cannot collide
                // with user columns; it is the Int64 MergeTree sort key.
                string usIdForHandlingDataFromDwhFieldAlias = $"id_{Guid.NewGuid().ToString().Replace("-", "")}";
                tableColumnDescriptions.Add(@$"""{usIdForHandlingDataFromDwhFieldAlias}"" Int64");
                createTableQuery += $"({string.Join(", ", tableColumnDescriptions)}) ENGINE = MergeTree ORDER BY \"{usIdForHandlingDataFromDwhFieldAlias}\"";

                await InitAndExecuteCancellableCommandAsync(cancellationTokenSource, connection1, createTableQuery);

                transferLogger.AddLog(ActionTypeDataTransfer.StartUploadToDWH,
                    $"Started uploading to Clickhouse. Connection string : {new ClickHouseConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");

                if (dataSource.Category == DataSourceCategory.DB)
                {
                    var databaseSource = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);
                    QueryResultStreaming loadingTableWithData;

                    // Without a warehouse step, rows stream straight from the source database,
                    // using a query adjusted to types that can be stored; otherwise the query
                    // already reads ClickHouse tables, so this handler streams it.
                    if (!firstDwhJoinUnionDataSetId.HasValue)
                        loadingTableWithData = await databaseSource.GetQueryResultStreamedAsync(dataSource,
                            await databaseSource.ModifyQueryForeStorableDotnetTypesAsync(dataSource, queryBuilder.ToString(), cToken),
                            userName,
                            cToken);
                    else
                        loadingTableWithData = await GetQueryResultStreamedAsync(queryBuilder.ToString(),
                            userName,
                            cToken);

                    // Looks up the stored data type for each streamed column by name, in stream
                    // order; a column without a stored field makes First throw.
                    var resultFieldDataTypes = loadingTableWithData.FieldsData
                        .Select(fd => etlTablesFields.First(etf => etf.ColumnAlias == fd.ColumnName))
                        .Select(dsf => dsf.DataType).ToList();
                    var storableLoadingTable = MapToStorableTypes(loadingTableWithData);
                    // The rows pass through conversion to storable types, then to the stored field
                    // types, then reordering and zero-byte removal, before being handed to the
                    // bulk copy as a streaming reader.
                    var fromReader = GetDeletedZeroByteQueryData(GetOrderedQueryData(MapToTypes(storableLoadingTable, resultFieldDataTypes)))
                        .RowsDataStreaming;

                    // Aliases are backtick-quoted for the bulk copy column list; the generated id
                    // column is appended last without quotes.
                    var fieldsWithoutUSId = tempTableQueryData.Select(t => $"`{t.ColumnAlias}`").ToList();
                    fieldsWithoutUSId.Add(usIdForHandlingDataFromDwhFieldAlias);

                    var fieldsToClickhouseColumns = loadingTableWithData.FieldsData.Select(fd => fd.ColumnName).ToList();

                    // Drops the id column and strips the backticks, then requires the same names
                    // in the same order as the stream. Example: ["`a`","`b`","id_…"] becomes
                    // ["a","b"] and must equal the streamed ["a","b"].
                    if (!fieldsWithoutUSId.SkipLast(1).Select(cn => cn[1..^1])
                        .SequenceEqual(fieldsToClickhouseColumns))
                    {
                        // If names repeat, the exception lists the duplicates; any other mismatch
                        // raises the exception with no details.
                        var fieldsWithoutUSidNameDuplicates = fieldsToClickhouseColumns.GroupBy(qfn => qfn).Where(g => g.Count() > 1)
                            .Select(g => g.Key).ToList();

                        if (fieldsWithoutUSidNameDuplicates.Any())
                            throw new QueryFieldsHandlingException(fieldsWithoutUSidNameDuplicates, "Using of non-unique fields is not supported");

                        throw new QueryFieldsHandlingException();
                    }

                    // Batch size comes from the load window setting, and batches are sent one at a
                    // time because parallelism is 1.
                    var maxSysRows = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                    using ClickHouseBulkCopy loadingTable = new(connection1)
                    {
                        DestinationTableName = $"{QuoteIdentifier(loadingDestinationSchema)}.{QuoteIdentifier(tempTableName)}",
                        BatchSize = maxSysRows.LoadWindowSize.GetValue<int>(),
                        MaxDegreeOfParallelism = 1,
                        ColumnNames = fieldsWithoutUSId
                    };

                    var clickhouseDataHandlerLogger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();
                    try
                    {
                        try
                        {
                            var stopWatch = Stopwatch.StartNew();
                            // InitAsync loads the destination table's column metadata, which the
                            // bulk copy needs before WriteToServerAsync can serialize rows.
                            await loadingTable.InitAsync();
                            await loadingTable.WriteToServerAsync(fromReader, cToken);
                            stopWatch.Stop();
                            clickhouseDataHandlerLogger.LogInformation("Loading information from datasource with id {DataSource} to DWH : {ms} ms.",
                                dataSource.Id, stopWatch.ElapsedMilliseconds);

                            // Subscribers are told first that loading completed and then where the
                            // temp table lives; nothing is sent when no publisher was given.
                            if (eventsPublisher is not null)
                            {
                                await eventsPublisher.NotifySubscribersAsync(
                                    new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.Completed), cToken);

                                await eventsPublisher.NotifySubscribersAsync(
                                    new DataSetLoadedInTempMessage(etlTable.Id, loadingDestinationSchema, tempTableName), cToken);
                            }
                        }
                        catch (ClickHouseBulkCopySerializationException ex)
                        {
                            ExternalExceptionsHelper.LogError(clickhouseDataHandlerLogger, ex);
                            // The inner exception's message, when present, is appended after a
                            // colon so the serialization cause appears in the load error.
                            throw new SqlLoadException(ex.Message + (ex.InnerException == null ? string.Empty : ": " + ex.InnerException.Message), ex);
                        }
                    }
                    finally
                    {
                        // The streamed source result is disposed whether the bulk copy succeeds or
                        // throws.
                        loadingTableWithData.Dispose();
                    }
                }
                else
                {
                    // In this path ClickHouse copies the data itself: null symbols are replaced in
                    // the selected columns, and rowNumberInAllBlocks() fills the trailing Int64 id
                    // column.
                    string replaceNullSymbolSelectElements = GetReplaceNullSymbolSelectElements(tempTableQueryData);
                    QueryBuilder clonedQueryBuilder = queryBuilder.Clone();
                    // Removes the outer query text from the full query, and the insert below
                    // places the remaining text before a SELECT * over the outer query used as a
                    // subquery.
                    string innerQueryPart = clonedQueryBuilder.ToString().Replace(clonedQueryBuilder.OuterQuery, string.Empty);
                    string insertQuery = $"INSERT INTO {QuoteIdentifier(loadingDestinationSchema)}.{QuoteIdentifier(tempTableName)} " +
                        $"SELECT {replaceNullSymbolSelectElements}, rowNumberInAllBlocks() FROM ({innerQueryPart} SELECT * FROM ({clonedQueryBuilder.OuterQuery}))";

                    await InitAndExecuteCancellableCommandAsync(cancellationTokenSource, connection1, insertQuery);

                    if (eventsPublisher is not null)
                    {
                        await eventsPublisher.NotifySubscribersAsync(
                            new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.Completed), cToken);

                        await eventsPublisher.NotifySubscribersAsync(
                            new DataSetLoadedInTempMessage(etlTable.Id, loadingDestinationSchema, tempTableName), cToken);
                    }

                    // After the insert, the data source's table in the temp-table schema is
                    // dropped.
                    string tempTableSchemaName = await DwhSchemasProvider.GetTempTableSchemaName(cToken);
                    string tempTableName1 = DwhTableNameHelper.GetTempTableName(dataSourceId, false);

                    string query1 = @$"DROP TABLE IF EXISTS {tempTableSchemaName}.{tempTableName1}";

                    await InitAndExecuteCancellableCommandAsync(cancellationTokenSource, connection1, query1);

                    string countQuery = $@"SELECT COUNT(*) FROM {QuoteIdentifier(loadingDestinationSchema)}.{QuoteIdentifier(tempTableName)}";

                    var loadedRowsCountQueryData = await GetQueryData(connection1, countQuery, null, cToken: cToken);

                    // Logs the row count actually present in the loaded temp table; the DB path
                    // logged the source count earlier instead.
                    long countOfLoadedRecords = loadedRowsCountQueryData is null ? 0 : Convert.ToInt64(loadedRowsCountQueryData!.QueryResult[0][0]);
                    transferLogger.AddLog(ActionTypeDataTransfer.AmountOfRecord, $"Number of records {countOfLoadedRecords}");
                }

                // Move table to default schema
                string etlTableName = DwhTableNameHelper.GetEtlTableName(etlTable);

                // Existing copies of the final table are dropped from both the default and the
                // loading schema before the rename, so the rename cannot hit an existing name.
                await DeleteDataWarehouseTableAsync(defaultSchema, etlTableName, cToken: cToken);
                await DeleteDataWarehouseTableAsync(loadingDestinationSchema, etlTableName, cToken: cToken);
                string renameQuery = $"RENAME TABLE {QuoteIdentifier(loadingDestinationSchema)}.{QuoteIdentifier(tempTableName)} TO {QuoteIdentifier(loadingDestinationSchema)}.{QuoteIdentifier(etlTableName)}";
                await InitAndExecuteCancellableCommandAsync(cancellationTokenSource, connection1, renameQuery);
                // The same count-based timeout is reused for the low-cardinality and storage
                // optimization steps.
                var reloadingCommandTimeout = TimeSpan.FromSeconds(reloadingCommandsTimeoutSeconds);

                if (queryBuilder.DbHandler is not (ClickhouseDataHandler or PostgreSQLDataHandler or ApacheHiveDataHandler))
                    await ApplyLowCardinalityOptimizationAsync(loadingDestinationSchema, etlTable, reloadingCommandTimeout, cToken);

                // Optimize table
                await PerformStorageOptimizationsAsync(loadingDestinationSchema, etlTable, reloadingCommandTimeout, cToken);

                // Section access tables skip moving temp tables and updating the data source's
                // location schema; only their own location parameter is set.
                if (etlTable is not SectionAccessTable)
                {
                    await MoveTempTablesAsync(connection1, etlTable, loadingDestinationSchema, cToken);
                    await SetDatasourceLocationSchemaParameterAsync(dataSourceId, loadingDestinationSchema, cToken);
                }

                await SetEtlTableLocationSchemaParameterAsync(etlTable, loadingDestinationSchema, cToken);
                transferLogger.AddLog(ActionTypeDataTransfer.EndSuccess,
                    $"Uploading ended success to Clickhouse. Connection string : {new ClickHouseConnectionStringBuilder(connectionString) { Password = string.Empty, Username = string.Empty }}");

                // Reads the hasLowCardinalityTypes parameter synchronously; it is then created, or
                // updated when its value differs ignoring case, to the string "False".
                var hasLowCardinalityTypesParameter = DatabaseContext.EtlTableParameters.FirstOrDefault(x =>
                    x.EtlTableId == etlTable.Id && x.Name == "hasLowCardinalityTypes");

                string isLowCardinalityApplied = false.ToString();

                if (hasLowCardinalityTypesParameter is null)
                    DatabaseContext.EtlTableParameters.Add(EtlHelper.GetEtlTableParameterFactory(etlTable).Create(etlTable.Id,
                        "hasLowCardinalityTypes", isLowCardinalityApplied));
                else if (!string.Equals(hasLowCardinalityTypesParameter.Value, isLowCardinalityApplied,
                             StringComparison.OrdinalIgnoreCase))
                {
                    hasLowCardinalityTypesParameter.Value = isLowCardinalityApplied;
                    DatabaseContext.EtlTableParameters.Update(hasLowCardinalityTypesParameter);
                }
                
                // Stores the parameter change; this happens inside the try, so a failure here is
                // also reported as SqlLoadException.
                await DatabaseContext.SaveChangesAsync(cToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged so callers can tell it apart from load
                // failures.
                throw;
            }
            catch (Exception ex)
            {
                // Every other error reaches the caller as SqlLoadException, without wrapping one
                // that already is.
                throw ex is SqlLoadException ? ex : new SqlLoadException(ex.Message, ex);
            }

            // Reached only after a successful load, since every failure above leaves the method by
            // throwing.
            etlTable.DateModified = DateTime.UtcNow;
            DatabaseContext.EtlTables.Update(etlTable);
            await DatabaseContext.SaveChangesAsync(cToken);
        }
    }
}

/*
 * Loads one ETL table into the ClickHouse data warehouse and records how the run went. LoadData
 * picks a command timeout, works out the dataset's columns and numeric ranges (from the ClickHouse
 * temp table for connector sources, or from the source database otherwise), creates a MergeTree
 * temp table and fills it. The fill is a bulk copy of streamed rows for file sources, or an INSERT
 * … SELECT run inside ClickHouse for all other sources. The temp table is then renamed over the
 * final table and post-load optimizations run. Log entries and job status changes pile up in
 * DatabaseContext and are written by SaveChangesAsync calls at the end of the success path, in
 * each failure handler, and once more after the scheduling bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.DataSources;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Interfaces.UnitOfWork;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.Settings;
using ZaldeTec.Database.Interfaces;
using ZaldeTec.DataHandlers.UnSafeToStorableMapper;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Dwh.Clickhouse;
using ZaldeTec.Extensions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Factories.DataSet;
using ZaldeTec.Models.ETL.LoadScheduler;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Models.UserView;
using Cronos;
using ZaldeTec.Database.Services;
using ZaldeTec.Models.DataSource;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Dwh;
using ZaldeTec.Infrastructure.Helpers.ClickhouseGetTypeByName;
using ZaldeTec.DataHandlers.Storages;
using ZaldeTec.Infrastructure.Storages;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Helpers.ClickhouseGetTypeByName;
using ZaldeTec.ETL.Interfaces.DataSets;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.Admin.Storage;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        /// <summary>
        /// Runs one full load of etlTable and writes the outcome onto currentDataTransferJobInfo.
        /// It does not rethrow load failures: each is turned into a job status and log entry. The
        /// method then goes on to the schedule and transformation bookkeeping, so callers see a
        /// normal return after a failed load too. On cron runs croneExpression is read after the
        /// load to compute the next start, so it has to be supplied when startFromCrone is true.
        /// </summary>
        public async Task LoadData(EtlTable etlTable,
                                   DataTransferJobInfo currentDataTransferJobInfo,
                                   Guid transferId,
                                   Func<int, int, Task> progressCallback,
                                   Func<string> loadEncryptedPassphrase,
                                   GridStackParamsDTO gridStackParamsDTO = null,
                                   TimeSpan? timeout = null,
                                   bool startFromCrone = false,
                                   CronExpression croneExpression = null,
                                   string userId = null /*only if triggered not by crone*/,
                                   IEventsPublisher eventsPublisher = null,
                                   CancellationToken cToken = default)
        {
            // Cron runs never resolve a user name, and manual runs only do when userId is
            // non-empty. The resulting name, possibly null, is passed to every source query below.
            var userName = startFromCrone ? null : !string.IsNullOrEmpty(userId) ? await UsersService.GetUserName(userId) : null;

            var dataSourceId = EtlHelper.GetDataSourceId(etlTable);
            // Falls back to loading the data source by id when the table does not carry it.
            // SingleAsync throws if no row or more than one row matches.
            DataSource dataSource = etlTable.DataSource ?? await DatabaseContext.DataSources.SingleAsync(s => s.Id == dataSourceId, cToken);

            // Fetched once and reused later: for the row-count query, the base query, and the
            // DatasetQuery stored on the job at the end.
            var etlTableParametersList = await DatabaseContext.EtlTableParameters
                                                              .Where(x => x.EtlTableId == etlTable.Id)
                                                              .ToListAsync(cToken);

            // Cron runs are logged under the fixed actor "ZALDETEC" instead of a user id.
            var dataTransferLogFactory = new DataTransferLogFactory(etlTable, transferId.ToString(), startFromCrone ? "ZALDETEC" : userId, currentDataTransferJobInfo.Id);

            // Outer try: any failure inside it ends up in one of the handlers below. They set the
            // job status, add an EndError log and save, instead of propagating.
            try
            {
                if (etlTable.Type == EtlTableType.SubDataset)
                {
                    var parentDatasetId = await SubDatasetsService.GetParentDatasetIdOrDefaultAsync(etlTable.Id, cToken);
                    // A sub-dataset needs a parent id that still exists as a data set. A missing
                    // id and a deleted parent both lead to the ParentDatasetNotExists status in
                    // the handler further down.
                    if (!parentDatasetId.HasValue || !await DatabaseContext.DataSets.AnyAsync(ds => ds.Id == parentDatasetId.Value, cToken))
                        throw new Exceptions.Concrete.SubDataset.SubDatasetParentNotExistsException();
                }
                // The start entry is only added to the context here. It becomes visible once some
                // later SaveChangesAsync runs, on either the success or the failure path.
                var logEntry = dataTransferLogFactory.Create(startFromCrone ? ActionTypeDataTransfer.StartCron: ActionTypeDataTransfer.Start,
                                                startFromCrone
                                                    ? $"Started uploading to Clickhouse by cron"
                                                    : $"Started uploading to Clickhouse by user");

                DatabaseContext.DataTransferLogs.Add(logEntry);

                // The temp table name depends only on the ETL table id. That is why stale copies
                // can be dropped by name before the new one is created.
                var tempTableName = NamingHelper.GetDatasetLoadTempTableName(etlTable.Id);
                var destinationSchema = GetEtlLoadingDestinationSchema(etlTable);
                var storageTableSchema = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);

                // This linked token is what the ClickHouse DDL and INSERT commands below are run
                // with, so cancelling cToken also cancels them.
                var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(cToken);
                var connectionString = GetDataWarehouseConnectionString();

                // A short-lived connection with the default timeout, used only for the database
                // existence check. It sits outside the inner try, so an exception from it is not
                // wrapped as SqlLoadException and can reach its own outer handler.
                await using (var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, cToken: cToken))
                {
                    await CheckExistDataBaseAndHandleByStrategyAsync(connection, linkedToken);
                }

                // Default timeout in seconds for sources that neither branch below handles. Custom
                // connectors get a fixed hour. File sources and sub-datasets get a value derived
                // from their row count.
                int commandTimeout = 300;

                if (dataSource.Category == DataSourceCategory.CustomConnector)
                {
                    commandTimeout = 3600;
                }
                else if (dataSource.Category == DataSourceCategory.File || etlTable.Type == EtlTableType.SubDataset)
                {
                    var dataSourceDb = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource) as AbstractDatabaseHandler;
                    var query = etlTableParametersList.FirstOrDefault(f => f.Name == "QueryString")?.Value;
                    // Wraps the stored QueryString as subquery "innerQuery" and selects COUNT(*)
                    // aliased countTest. The count is run on the source handler itself, not in
                    // ClickHouse.
                    var queryBuilder = new QueryBuilder(dataSourceDb) { SelectPart = $"{"COUNT(*)"} {"AS"} {dataSourceDb.ExpressionBuilder.Field("countTest")}", FromPart = dataSourceDb.ExpressionBuilder.SubQuery(query, "innerQuery")};
                    var queryResult = await dataSourceDb.GetDataSourceQueryResult(dataSource, true, queryBuilder, null, false, true, userName, cToken);
                    // Takes the first cell of the first row as the count, and uses 0 when the
                    // handler returns no result. That 0 still goes through
                    // GetReloadingCommandsTimeoutSeconds.
                    var rowsCount = queryResult != null ? Convert.ToInt64(queryResult.QueryData.QueryResult[0][0]) : 0;
                    commandTimeout = GetReloadingCommandsTimeoutSeconds(rowsCount);
                    logEntry = dataTransferLogFactory.Create(ActionTypeDataTransfer.RecordCount, $"Number of records {rowsCount}");
                    DatabaseContext.DataTransferLogs.Add(logEntry);
                }

                // The chosen timeout is written into the ClickHouse connection string. Every later
                // connection and helper that receives updatedConnectionString uses it.
                var builder = new ClickHouseConnectionStringBuilder(connectionString) { Timeout = TimeSpan.FromSeconds(commandTimeout) };
                var updatedConnectionString = builder.ConnectionString;

                try
                {
                    // Disposed when the inner try block is left, on success or failure.
                    await using var clickhouseConn = await ClickhouseConnectionFactory.GetConnectionAsync(updatedConnectionString, cToken: cToken);

                    // A fresh builder with Username and Password set to empty, so the logged
                    // connection string leaves out the credentials.
                    logEntry = dataTransferLogFactory.Create(ActionTypeDataTransfer.Connection, $"Connection to {"Clickhouse"}. " +
                                                                                                $"Connection string : {new ClickHouseConnectionStringBuilder(updatedConnectionString)
                                                                                                                    {
                                                                                                                        Password = string.Empty,
                                                                                                                        Username = string.Empty
                                                                                                                    }}");
                    DatabaseContext.DataTransferLogs.Add(logEntry);

                    var transformations = await GetTransformations(etlTable.Id, cToken);

                    // Stays null unless a join or union transformation targets a non-direct data
                    // set. When set, it makes the default branch load in two stages, and it makes
                    // the file branch stream its rows from ClickHouse.
                    int? firstDwhJoinUnionDataSetId = null;
                    QueryBuilder queryBuilder;
                    List<QueryFieldData> fieldsData;
                    List<DataSetFieldViewModel> datasetFields;
                    switch (dataSource.Category)
                    {
                        // Connector sources already sit in a ClickHouse temp table, so the base
                        // query, field discovery and min/max all run against ClickHouse.
                        case DataSourceCategory.CustomConnector:
                        case DataSourceCategory.ApiConnector:
                        case DataSourceCategory.StructuredApiConnector:
                            // Only structured API connectors scope the temp table query to this
                            // ETL table id. The other connector categories pass null.
                            queryBuilder = dataSource.Category == DataSourceCategory.StructuredApiConnector
                                ? await GetTempTableQuery(dataSourceId, etlTable.Id, true, false, cToken)
                                : await GetTempTableQuery(dataSourceId, null, true, false, cToken);

                            fieldsData = await GetQueryFieldsDataAsync(clickhouseConn, queryBuilder, cToken);

                            datasetFields = fieldsData.ToDatasetFields();
                            fieldsData = await GetMinMaxForNumericFields(updatedConnectionString,
                                queryBuilder.ToString(),
                                datasetFields,
                                null,
                                null,
                                false, false,
                                userName, cToken);

                            // With transformations the column set can change, so the transformed
                            // query is run for one row to learn its fields, and min/max is
                            // recomputed on those fields.
                            if (transformations.Count > 0)
                            {
                                queryBuilder = await ConstructQueryByTransformations(
                                    queryBuilder,
                                    etlTable.DataSource,
                                    datasetFields,
                                    transformations,
                                    updatedConnectionString, false, cToken);

                                // The join/union flag is taken from the transformation types here.
                                // The default branch's no-staging path instead searches the query
                                // text.
                                var hasJoinOrUnionTransformation = transformations.Any(a => a.TransformationType is DataSetTransformationType.DerivedDatasetJoin or DataSetTransformationType.DerivedDatasetUnion);

                                var resultJoin = await GetQueryData(clickhouseConn, queryBuilder.ToString(), 1, cToken);
                                var fields = resultJoin.FieldData.Select(s => new DataSetFieldViewModel
                                {
                                    FieldType = s.FieldType,
                                    ColumnName = s.ColumnName,
                                    ColumnAlias = s.ColumnAlias,
                                    DataType = s.DataType,
                                    Nullable = s.Nullable
                                }).ToList();

                                fieldsData = await GetMinMaxForNumericFields(updatedConnectionString,
                                    queryBuilder.ToString(),
                                    fields,
                                    null,
                                    null,
                                    true, hasJoinOrUnionTransformation,
                                    userName, cToken);
                            }
                            break;
                        default:
                            var dataSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);
                            // Target data set ids of the join/union transformations, in
                            // transformation order. Value throws if one of them has no
                            // TargetDataSetId.
                            var firstQuery = transformations.Where(w => w.TransformationType is DataSetTransformationType.DerivedDatasetJoin or DataSetTransformationType.DerivedDatasetUnion);
                            var joinUnionDataSetIds = firstQuery.Select(s => s.TransformationParams.TargetDataSetId.Value).ToArray();
                            var joinUnionTables = await DatabaseContext.DataSets.Where(ds => joinUnionDataSetIds.Contains(ds.Id) && !ds.IsDirect).Select(ds => ds.Id).ToListAsync(cToken);

                            // Finds the earliest join/union target that is not a direct data set.
                            // For example, targets [7, 12, 9] with non-direct ids {12, 9} give
                            // index 1, so the id is 12. If none is non-direct the index is -1 and
                            // the id stays null.
                            var firstDatasetIndex = Array.FindIndex(joinUnionDataSetIds, joinUnionTables.Contains);

                            firstDwhJoinUnionDataSetId = firstDatasetIndex != -1 ? joinUnionDataSetIds[firstDatasetIndex] : null;

                            var query = etlTableParametersList.FirstOrDefault(f => f.Name == "QueryString")?.Value;
                            queryBuilder = new(dataSourceHandler, query);

                            // The base query is run on the source for a single row, only to read
                            // its field metadata.
                            var queryResult = await dataSourceHandler.GetDataSourceQueryResult(etlTable.DataSource, true, queryBuilder, 1, false, true, userName, cToken);
                            var queryData = queryResult.QueryData;
                            datasetFields = queryData.FieldData.Select(s => new DataSetFieldViewModel
                            {
                                FieldType = s.FieldType,
                                ColumnName = s.ColumnName,
                                ColumnAlias = s.ColumnAlias,
                                DataType = s.DataType,
                                Nullable = s.Nullable
                            }).ToList();

                            // Two-stage path. Transformations before the first join/union with a
                            // non-direct target run on the source, and their result is loaded into
                            // the ClickHouse temp table. The rest, starting with that join/union,
                            // then run in ClickHouse over the temp table.
                            if (firstDwhJoinUnionDataSetId.HasValue)
                            {
                                // Looks the transformation up again by its target id to get its
                                // position in the full list. If several transformations share that
                                // target, the first one wins.
                                var firstDwhJoinUnionDataSetTransformation = transformations.First(a => a.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSetId);

                                var firstDatasetIndx = transformations.IndexOf(firstDwhJoinUnionDataSetTransformation);

                                //Заливаем джойн/юнионы трансформации
                                var firstTransformations = transformations.Take(firstDatasetIndx).ToList();

                                queryBuilder = await dataSourceHandler.ConstructQueryByTransformations(
                                    queryBuilder,
                                    etlTable.DataSource,
                                    datasetFields,
                                    firstTransformations,
                                    null, true,
                                    cToken);

                                // Fills the ClickHouse temp table from the partly transformed
                                // source query. GetTempTableQuery just below then reads from it.
                                await LoadDatabaseDataIntoTempTable(etlTable, queryBuilder, false, userName, cToken);

                                //Следующие трансформации
                                queryBuilder = await GetTempTableQuery(dataSourceId, null, true, false, cToken);
                                // Skip keeps the join/union transformation itself, so it is
                                // applied in ClickHouse together with everything after it.
                                transformations = transformations.Skip(firstDatasetIndx).ToList();

                                queryBuilder = await ConstructQueryByTransformations(queryBuilder, etlTable.DataSource, datasetFields, transformations, updatedConnectionString, false, cToken);

                                // Min/max here runs through ClickHouse with this handler and the
                                // join/union flag set to true. The source handler is not used,
                                // because the remaining query targets the temp table.
                                fieldsData = await GetMinMaxForNumericFields(updatedConnectionString, queryBuilder.ToString(),
                                    datasetFields, this, etlTable.DataSource, false, true, userName, cToken);
                            }
                            else
                            {
                                // The text check needs the spaces around the keywords. Newlines
                                // become spaces first so that a keyword at a line break still
                                // matches.
                                var checkedQuery = queryBuilder.ToString().Replace('\n', ' ');
                                // Case-insensitive. For example "SELECT a FROM t\nJOIN u ON …"
                                // becomes "… t JOIN u …" and sets the flag. A column named
                                // "joined" does not match " join ".
                                var hasJoinOrUnionTransformation = new[] { " join ", " union " }.Any(a => checkedQuery.Contains(a, StringComparison.InvariantCultureIgnoreCase));

                                if (transformations.Count > 0)
                                {
                                    // Without a non-direct join/union target, all transformations
                                    // are applied on the source handler. Field discovery and
                                    // min/max then run there with the source's own connection
                                    // string.
                                    queryBuilder = await dataSourceHandler.ConstructQueryByTransformations(
                                        queryBuilder,
                                        etlTable.DataSource,
                                        datasetFields,
                                        transformations,
                                        null, false,
                                        cToken);

                                    var queryResult1 = await dataSourceHandler.GetDataSourceQueryResult(etlTable.DataSource, true, queryBuilder, 1, false, true, userName, cToken);
                                    var fields = queryResult1.QueryData.FieldData.Select(s => new DataSetFieldViewModel
                                    {
                                        FieldType = s.FieldType,
                                        ColumnName = s.ColumnName,
                                        ColumnAlias = s.ColumnAlias,
                                        DataType = s.DataType,
                                        Nullable = s.Nullable
                                    }).ToList();

                                    fieldsData = await dataSourceHandler.GetMinMaxForNumericFields(
                                        GetConnectionStringFromParameters(etlTable.DataSource.Parameters), queryBuilder.ToString(),
                                        fields,
                                        dataSourceHandler,
                                        etlTable.DataSource,
                                        true, hasJoinOrUnionTransformation,
                                        userName, cToken);
                                }
                                else
                                {
                                    fieldsData = await dataSourceHandler.GetMinMaxForNumericFields(
                                        GetConnectionStringFromParameters(etlTable.DataSource.Parameters), queryBuilder.ToString(),
                                        datasetFields,
                                        dataSourceHandler,
                                        etlTable.DataSource,
                                        true, hasJoinOrUnionTransformation,
                                        userName, cToken);
                                }
                            }

                            break;
                    }

                    // The drop, create and load statements after this run in a new session on the
                    // same connection, using the connection string that carries the computed
                    // timeout.
                    await clickhouseConn.ReopenWithNewSessionAsync(updatedConnectionString, cToken);

                    // Removes a leftover temp table from the destination, storage and default
                    // storage schemas, so CREATE TABLE IF NOT EXISTS below cannot reuse an old
                    // table.
                    await DropTableFromSchemasIfExistsAsync(clickhouseConn, tempTableName, cToken,
                                [destinationSchema, storageTableSchema, await DwhSchemasProvider.GetDefaultEtlTableStorageSchemaNameAsync(dataSource.Id, cToken)]);

                    var etlTableFields = await DatabaseContext.EtlTableFields
                                                                    .Where(x => x.EtlTableId == etlTable.Id)
                                                                    .ToListAsync(cToken);

                    // The stored ETL field types replace the discovered ones, matched by
                    // ColumnAlias. First throws when an alias has no stored field, and the inner
                    // catch turns that into SqlLoadException. For example, a discovered alias
                    // "amount" takes whatever DataType the EtlTableFields row with alias "amount"
                    // holds.
                    foreach (var qfd in fieldsData)
                    {
                        qfd.DataType = etlTableFields.First(dsf => dsf.ColumnAlias == qfd.ColumnAlias).DataType;
                    }

                    // The handler that owns the final query decides whether low-cardinality column
                    // types are set at table creation. For the three handler types listed here
                    // they are. For every other handler they are applied after the rename instead.
                    var dataBaseFileHandler = queryBuilder.DbHandler;
                    List<string> clickhouseTableColumns;

                    if (dataBaseFileHandler is ClickhouseDataHandler or PostgreSQLDataHandler or ApacheHiveDataHandler)
                    {
                        var result = await LowCardinalityMetaInformationService.GetMetaInformationAsync(etlTable.Id, cToken);
                        // Without successful meta information, the columns are described from the
                        // field data alone.
                        clickhouseTableColumns = result.IsSuccess ? GetTableColumnDescriptions(fieldsData, result.Result) : GetTableColumnDescriptions(fieldsData);
                    }
                    else
                    {
                        clickhouseTableColumns = GetTableColumnDescriptions(fieldsData);
                    }

                    // The name is "id_" followed by the GUID's 32 hex digits without dashes. It
                    // changes on every run and serves as the extra Int64 column and the MergeTree
                    // sort key.
                    var idColumnName = $"id_{Guid.NewGuid().ToString().Replace("-", "")}";
                    clickhouseTableColumns.Add($"\"{idColumnName}\" Int64");

                    var commandStatement = $"CREATE TABLE IF NOT EXISTS {QuoteIdentifier(destinationSchema)}.{QuoteIdentifier(tempTableName)}";
                    commandStatement += $"({string.Join(", ", clickhouseTableColumns)}) ENGINE = MergeTree ORDER BY \"{idColumnName}\"";

                    await InitAndExecuteCancellableCommandAsync(linkedToken, clickhouseConn, commandStatement);

                    logEntry = dataTransferLogFactory.Create(ActionTypeDataTransfer.NativeLoadStart, $"Started uploading to {"Clickhouse"}. " +
                                                                                                      $"Connection string : {new ClickHouseConnectionStringBuilder(updatedConnectionString)
                                                                                                                                       {
                                                                                                                                           Password = string.Empty,
                                                                                                                                           Username = string.Empty
                                                                                                                                       }}");

                    DatabaseContext.DataTransferLogs.Add(logEntry);

                    // File sources are streamed into .NET and bulk-copied. All other sources are
                    // loaded by one INSERT … SELECT executed inside ClickHouse.
                    if (dataSource.Category == DataSourceCategory.File)
                    {
                        var fileDataSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);
                        QueryResultStreaming? queryResultStreaming = null;

                        // Without staging, the file handler streams its own query, first adapted
                        // to storable .NET types. With staging, the query targets the ClickHouse
                        // temp table, so this handler streams it.
                        if (firstDwhJoinUnionDataSetId == null)
                        {
                            var modifiedQuery = await fileDataSourceHandler.ModifyQueryForeStorableDotnetTypesAsync(dataSource, queryBuilder.ToString(), cToken);
                            queryResultStreaming = await fileDataSourceHandler.GetQueryResultStreamedAsync(dataSource, modifiedQuery, userName, cToken);
                        }
                        else
                        {
                            queryResultStreaming = await GetQueryResultStreamedAsync(queryBuilder.ToString(), userName, cToken);
                        }

                        var dataSourceFieldsDataTypes = queryResultStreaming.FieldsData
                                                                            .Select(MapFromQueryFieldDataToEtlTableField).Select(dsf => dsf.DataType).ToList();


                        // The rows pass through a chain of steps in order: mapping to storable
                        // types, conversion to the stored ETL field types, column ordering, and
                        // removal of zero bytes. Only the resulting row stream is sent.
                        var mappedFieldsDataQueryResult = MapToStorableTypes(in queryResultStreaming);

                        var rowsDataStreaming = GetDeletedZeroByteQueryData(GetOrderedQueryData(MapToTypes(in mappedFieldsDataQueryResult, dataSourceFieldsDataTypes)))
                                                .RowsDataStreaming;

                        // Column aliases are backtick-quoted for the bulk copy. The generated id
                        // column goes last, unquoted.
                        var tableColumnsNames = fieldsData.Select(t => $"`{t.ColumnAlias}`").ToList();
                        tableColumnsNames.Add(idColumnName);

                        var sAColumnsNames = queryResultStreaming.FieldsData.Select(fd => fd.ColumnName).ToList();
                        // For example, names ["`a`","`b`", id] drop the id and lose their
                        // backticks to give ["a","b"]. That must equal the streamed column names
                        // in the same order, so ["b","a"] or a different count fails.
                        if (!tableColumnsNames.SkipLast(1).Select(cn => cn[1..^1]).SequenceEqual(sAColumnsNames))
                        {
                            var queryFieldNames = sAColumnsNames;
                            // Duplicate streamed names are reported by name. For example,
                            // ["a","a","b"] yields ["a"]. When there are no duplicates, a generic
                            // field handling exception is thrown instead.
                            var nonUniqueFieldsDataColumnNames = queryFieldNames.GroupBy(qfn => qfn)
                                                                                .Where(g => g.Count() > 1)
                                                                                .Select(g => g.Key).ToList();
                            if (nonUniqueFieldsDataColumnNames.Any())
                                throw new QueryFieldsHandlingException(nonUniqueFieldsDataColumnNames, "Using of non-unique fields is not supported");
                            throw new QueryFieldsHandlingException();

                        }

                        var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                        // The destination is the temp table just created. Rows are sent in batches
                        // whose size is read from the load window settings.
                        using var claClickHouseBulkCopy = new ClickHouseBulkCopy(clickhouseConn)
                        {
                            DestinationTableName = $"{QuoteIdentifier(destinationSchema)}.{QuoteIdentifier(tempTableName)}",
                            BatchSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>(),
                            ColumnNames = tableColumnsNames
                        };

                        var logger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();
                        try
                        {
                            var sw = Stopwatch.StartNew();
                            // InitAsync is awaited before WriteToServerAsync. Only the write is
                            // meant to take cToken.
                            await claClickHouseBulkCopy.InitAsync();
                            await claClickHouseBulkCopy.WriteToServerAsync(rowsDataStreaming, cToken);

                            sw.Stop();
                            logger.LogInformation("Loading information from datasource with id {DataSource} to DWH : {ms} ms.", dataSource.Id, sw.ElapsedMilliseconds);

                            // Subscribers first hear that the storage loading stage was reached,
                            // then where the temp table lives. The non-file branch sends the same
                            // pair in the same order.
                            await eventsPublisher?.NotifySubscribersAsync(
                                    new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.StorageLoading), cToken)!;

                            await eventsPublisher?.NotifySubscribersAsync(
                                    new DataSetLoadedInTempMessage(etlTable.Id, destinationSchema, tempTableName), cToken)!;
                        }
                        catch (ClickHouseBulkCopySerializationException ex)
                        {
                            logger.LogError(ex);
                            // Adds the inner exception's message, when there is one, after the
                            // serializer's message. The result is wrapped as SqlLoadException, so
                            // the outer handler records the Crashed status.
                            throw new SqlLoadException(ex.Message + (ex.InnerException == null ? string.Empty : $": {ex.InnerException.Message}"),
                                ex);
                        }
                        finally
                        {
                            // The stream is released whether the copy succeeds or fails.
                            queryResultStreaming.Dispose();
                        }
                    }
                    else
                    {
                        var selectionFields = GetReplaceNullSymbolSelectElements(fieldsData);

                        var clonedQueryBuilder = queryBuilder.Clone();

                        // The cloned builder's outer query text is cut out of its full text.
                        // Whatever text is left stays in front, and the outer query is wrapped as
                        // "SELECT * FROM (…)" right after it.
                        var queryStringWithoutClickHouseOuterPart =
                            clonedQueryBuilder.ToString().Replace(clonedQueryBuilder.OuterQuery, string.Empty);

                        // rowNumberInAllBlocks() numbers the rows across all blocks of the SELECT,
                        // and that number fills the generated id column at the end of the column
                        // list.
                        var query =
                            $"INSERT INTO {QuoteIdentifier(destinationSchema)}.{QuoteIdentifier(tempTableName)} " +
                            $"SELECT {selectionFields}, rowNumberInAllBlocks() FROM ({queryStringWithoutClickHouseOuterPart} SELECT * FROM ({clonedQueryBuilder.OuterQuery}))";

                        await InitAndExecuteCancellableCommandAsync(linkedToken, clickhouseConn, query);

                        await eventsPublisher?.NotifySubscribersAsync(
                                new DataSetLoadingMessage(etlTable.Id, DataSetLoadingEventStage.StorageLoading), cToken)!;

                        await eventsPublisher?.NotifySubscribersAsync(
                                new DataSetLoadedInTempMessage(etlTable.Id, destinationSchema, tempTableName), cToken)!;

                        var schemaName = await DwhSchemasProvider.GetTempTableSchemaName(cToken);
                        // Drops a ClickHouse temp table named after the data source, inside the
                        // temp table schema. This runs only on the non-file path.
                        var parquetTable = DwhTableNameHelper.GetTempTableName(dataSourceId, forParquet: false);
                        var dropParquetTable = $"DROP TABLE IF EXISTS {schemaName}.{parquetTable}";
                        await InitAndExecuteCancellableCommandAsync(linkedToken, clickhouseConn, dropParquetTable);

                        var selectRecordCount = $"SELECT COUNT(*) FROM {QuoteIdentifier(destinationSchema)}.{QuoteIdentifier(tempTableName)}";

                        var queryDataRecordCount = await GetQueryData(clickhouseConn, selectRecordCount, cToken: cToken);

                        // Counts rows in the temp table before it is renamed, and logs 0 when the
                        // query returns nothing. The file path logs no count here.
                        long rowCount = queryDataRecordCount != null
                                            ? Convert.ToInt64(queryDataRecordCount.QueryResult[0][0])
                                            : 0;

                        logEntry = dataTransferLogFactory.Create(ActionTypeDataTransfer.RecordCount, $"Number of records {rowCount}");
                        DatabaseContext.DataTransferLogs.Add(logEntry);
                    }

                    var etlTableName = DwhTableNameHelper.GetEtlTableName(etlTable);
                    // The final table is removed from both the storage and destination schemas.
                    // The rename target is then free, and no older copy stays behind in the other
                    // schema.
                    await DeleteDataWarehouseTableAsync(storageTableSchema, etlTableName, ignoreIfDoesntExist: true, cToken);
                    await DeleteDataWarehouseTableAsync(destinationSchema, etlTableName, ignoreIfDoesntExist: true, cToken);

                    // The temp table becomes the final table without leaving the destination
                    // schema.
                    var commandStatement1 = $"RENAME TABLE {QuoteIdentifier(destinationSchema)}.{QuoteIdentifier(tempTableName)} TO {QuoteIdentifier(destinationSchema)}.{QuoteIdentifier(etlTableName)}";
                    await InitAndExecuteCancellableCommandAsync(linkedToken, clickhouseConn, commandStatement1);

                    var reloadingCommandTimeout = TimeSpan.FromSeconds(commandTimeout);

                    // The complement of the earlier handler check: low-cardinality types are
                    // applied after loading only when they were not set at table creation.
                    if (dataBaseFileHandler is not ClickhouseDataHandler and not PostgreSQLDataHandler and not ApacheHiveDataHandler)
                        await ApplyLowCardinalityOptimizationAsync(destinationSchema, etlTable, reloadingCommandTimeout, cToken);

                    await PerformStorageOptimizationsAsync(destinationSchema, etlTable, reloadingCommandTimeout, cToken);

                    // Section access tables skip moving temp tables and updating the data source's
                    // location schema. Only the ETL table's own location schema is updated for
                    // them.
                    if (etlTable is not SectionAccessTable)
                    {
                        await MoveTempTablesAsync(clickhouseConn, etlTable, destinationSchema, cToken);

                        await SetDatasourceLocationSchemaParameterAsync(dataSourceId, destinationSchema, cToken);
                    }

                    await SetEtlTableLocationSchemaParameterAsync(etlTable, destinationSchema, cToken);

                    // These job, log and parameter changes are only tracked until the
                    // SaveChangesAsync at the end of this block. If anything before that throws,
                    // the handlers record a failure status instead.
                    currentDataTransferJobInfo.Status = DataTransferJobStatus.Finished;
                    currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                    DatabaseContext.Update(currentDataTransferJobInfo);

                    logEntry = dataTransferLogFactory.Create(ActionTypeDataTransfer.End, $"Uploading ended success to {"Clickhouse"}. " +
                                                                                         $"Connection string : {new ClickHouseConnectionStringBuilder(updatedConnectionString)
                                                                                           {
                                                                                               Password = string.Empty,
                                                                                               Username = string.Empty
                                                                                           }}");
                    DatabaseContext.DataTransferLogs.Add(logEntry);

                    #region updating lowcardinality hasLowCardinalityTypes etl table parameter value
                    // A synchronous query for this table's existing flag parameter.
                    var isLowCardinalityTypesParameter = DatabaseContext.EtlTableParameters
                            .FirstOrDefault(x => x.EtlTableId == etlTable.Id &&
                                                 x.Name == "hasLowCardinalityTypes");

                    // The flag is always written as false. bool.ToString() yields "False", and the
                    // case-insensitive comparison leaves a stored "false" untouched rather than
                    // rewriting it.
                    var hasLowCardinalityTypes = false;
                    if (isLowCardinalityTypesParameter is null)
                    {
                        var newParameter = EtlHelper
                                           .GetEtlTableParameterFactory(etlTable)
                                           .Create(etlTable.Id,
                                                   "hasLowCardinalityTypes",
                                                   hasLowCardinalityTypes.ToString());

                        DatabaseContext.EtlTableParameters.Add(newParameter);
                    }
                    else if (!string.Equals(isLowCardinalityTypesParameter.Value, hasLowCardinalityTypes.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        isLowCardinalityTypesParameter.Value = hasLowCardinalityTypes.ToString();
                        DatabaseContext.Update(isLowCardinalityTypesParameter);
                    }

                    #endregion

                    await DatabaseContext.SaveChangesAsync(cToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not wrapped as SqlLoadException. No outer handler matches it
                    // except the general Exception one, so a cancelled load is recorded as Failed
                    // rather than Crashed.
                    throw;
                }
                catch (Exception exception)
                {
                    // Any other failure after the timed connection was opened becomes
                    // SqlLoadException, which the outer handler records as Crashed. An existing
                    // SqlLoadException is rethrown as it is, without double wrapping.
                    throw exception is SqlLoadException loadException ? loadException : new SqlLoadException(exception.Message, exception);
                }

                // Only reached when the inner block succeeded. The change is tracked here and
                // written by the SaveChangesAsync at the end of the method.
                etlTable.DateModified = DateTime.UtcNow;

                DatabaseContext.Update(etlTable);
            }
            catch (DatabaseNotExistException exception)
            {
                // Each failure handler follows the same steps: set a status, end time and comment,
                // add an EndError log entry, log the error, and save at once. The bookkeeping
                // after the handlers therefore starts from a saved failure state.
                currentDataTransferJobInfo.Status = DataTransferJobStatus.DatabaseNotExists;
                currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                currentDataTransferJobInfo.Comment = exception.Message;
                DatabaseContext.Update(currentDataTransferJobInfo);

                var entry = dataTransferLogFactory.Create(ActionTypeDataTransfer.EndError, $"Uploading ended with error to {"Clickhouse"}. Error {exception}");
                DatabaseContext.DataTransferLogs.Add(entry);
                Logger.LogError(exception, "Error while Load Data (Database not exists)");
                await DatabaseContext.SaveChangesAsync(cToken);
            }
            catch (SqlLoadException exception)
            {
                currentDataTransferJobInfo.Status = DataTransferJobStatus.Crashed;
                currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                currentDataTransferJobInfo.Comment = exception.Message;
                DatabaseContext.Update(currentDataTransferJobInfo);

                var entry = dataTransferLogFactory.Create(ActionTypeDataTransfer.EndError, $"Uploading ended with error to {"Clickhouse"}. Error {exception}");
                DatabaseContext.DataTransferLogs.Add(entry);
                Logger.LogError(exception, "Error while Load Data");
                await DatabaseContext.SaveChangesAsync(cToken);
            }
            catch (Exceptions.Concrete.SubDataset.SubDatasetParentNotExistsException exception)
            {
                currentDataTransferJobInfo.Status = DataTransferJobStatus.ParentDatasetNotExists;
                currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                // A fixed comment is used instead of the exception message, matching the fixed
                // text of the log entry.
                currentDataTransferJobInfo.Comment = "The parent dataset does not exist.";

                DatabaseContext.Update(currentDataTransferJobInfo);

                var entry = dataTransferLogFactory.Create(ActionTypeDataTransfer.EndError, $"Uploading ended with error to Clickhouse. The parent dataset does not exist.");
                DatabaseContext.DataTransferLogs.Add(entry);
                Logger.LogError(exception, "Error while Load Data");
                await DatabaseContext.SaveChangesAsync(cToken);
            }
            catch (Exception exception)
            {
                // Catches everything the handlers above do not, including cancellation and
                // failures before the timed connection opened, such as the row-count query.
                currentDataTransferJobInfo.Status = DataTransferJobStatus.Failed;
                currentDataTransferJobInfo.DateEnd = DateTime.UtcNow;
                currentDataTransferJobInfo.Comment = exception.Message;
                DatabaseContext.Update(currentDataTransferJobInfo);

                var entry = dataTransferLogFactory.Create(ActionTypeDataTransfer.EndError, $"Uploading ended with error to {"Clickhouse"}. Error {exception}");
                DatabaseContext.DataTransferLogs.Add(entry);
                Logger.LogError(exception, "Error while Load Data");
                await DatabaseContext.SaveChangesAsync(cToken);
            }

            // Runs after success and failure alike, because the handlers above do not rethrow.
            if (startFromCrone)
            {
                var activeSchedule = await DatabaseContext.DataSetLoadSchedulers
                    .Where(ds => ds.EtlTableId == etlTable.Id && ds.IsEnabled)
                    .FirstOrDefaultAsync(cancellationToken: cToken);

                if (activeSchedule != null)
                {
                    // The schedule's time zone id must be known to TimeZoneInfo.
                    // FindSystemTimeZoneById throws otherwise.
                    var currentTimeZone = TimeZoneInfo.FindSystemTimeZoneById(activeSchedule.TimeZone);

                    // The next start comes from the cron expression passed in, evaluated from now
                    // in the schedule's time zone. The cast requires that GetNextOccurrence
                    // returns a value.
                    await SetEtlTableTransferStatusAsync(
                        etlTable,
                        userId: currentDataTransferJobInfo.UserId,
                        userName: currentDataTransferJobInfo.UserName,
                        DataTransferJobStatus.NotRunning,
                        ((DateTime)croneExpression.GetNextOccurrence(DateTime.UtcNow,
                            zone: currentTimeZone))!, null ,cToken: cToken);
                }
            }
            else
            {
                var dataSetScheduler = await DatabaseContext.DataSetLoadSchedulers.FirstOrDefaultAsync(f => f.EtlTableId == etlTable.Id
                                                                                                            && f.IsEnabled == true, cancellationToken: cToken);
                if (dataSetScheduler != null)
                {
                    // Picks the newest NotRunning job of this table by highest Id. That is the
                    // pending scheduled job a manual run replaces.
                    var lastJob = await DatabaseContext.DataTransferJobInfos.Where(f => f.EtlTableId == etlTable.Id
                                                                                        && f.Status == DataTransferJobStatus.NotRunning)
                                                                            .OrderByDescending(dt => dt.Id)
                                                                            .FirstOrDefaultAsync(cancellationToken: cToken);

                    if (lastJob != null)
                    {
                        // The old row is deleted and saved first. Id is then reset to 0, so the
                        // Add below inserts the same object as a new row rather than tracking it
                        // under its old key.
                        DatabaseContext.Remove(lastJob);
                        await DatabaseContext.SaveChangesAsync(cToken);

                        lastJob.Id = 0;
                        var cronExpression = CronExpression.Parse(dataSetScheduler.CronExpression);
                        var currentTimeZone = TimeZoneInfo.FindSystemTimeZoneById(dataSetScheduler.TimeZone);
                        // Unlike the cron path, the next start comes from the scheduler's own
                        // stored expression and time zone.
                        lastJob.DateStart = (DateTime)cronExpression.GetNextOccurrence(DateTime.UtcNow, currentTimeZone);
                        lastJob.UserId = currentDataTransferJobInfo.UserId;
                        lastJob.UserName = currentDataTransferJobInfo.UserName;

                        DatabaseContext.Add(lastJob);
                    }

                }
            }

            // The job records which transformations the table has, ordered by SortOrder with Id
            // breaking ties. This list is read from the database, not taken from the
            // transformations used in the load.
            var transformationIds = await DatabaseContext.DataSetTransformations.Where(t => t.EtlTableId == etlTable.Id)
                                                                                .OrderBy(t => t.SortOrder).ThenBy(t => t.Id).Select(t => t.Id).ToListAsync(cancellationToken: cToken);

            currentDataTransferJobInfo.Transformations = transformationIds;

            // Only file sources also store the query text on the job. The value is null when no
            // QueryString parameter exists.
            if (etlTable.DataSource.Category == DataSourceCategory.File)
            {
                currentDataTransferJobInfo.DatasetQuery = etlTableParametersList.FirstOrDefault(x => x.Name == "QueryString")?.Value;
            }
            DatabaseContext.Update(currentDataTransferJobInfo);
            // This final save also writes any still-pending tracked changes, such as the etlTable
            // update and the re-added scheduled job.
            await DatabaseContext.SaveChangesAsync(cToken);
        }

    }
}

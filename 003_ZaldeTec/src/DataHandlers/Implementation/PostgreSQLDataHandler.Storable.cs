using System.Data;
using DataSet = ZaldeTec.Database.Entities.DataSet;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;
using DataSetTransformationType = ZaldeTec.SerializationTypes.Enums.DataSetTransformationType;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// The IStorable and warehouse members of the PostgreSQL data warehouse: checks of loaded data sets and
/// tables, table schemas, scalar and non-query commands, incremental appends. ClickHouse-only storage
/// features (relationship shadow tables, MergeTree optimisation, FixedString columns) have no
/// PostgreSQL counterpart and are answered accordingly.
/// </summary>
public sealed partial class PostgreSQLDataHandler
{
    /// <summary>
    /// Rows of an incremental append are sent in batches of this size, one parameterised INSERT per row.
    /// </summary>
    private const int IncrementalAppendBatchSize = 1000;

    #region Scalar and non-query commands

    /// <inheritdoc/>
    public override async Task<object?> GetScalarQueryResultAsync(QueryBuilder query, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        await using var connection = new NpgsqlConnection(GetDataWarehouseConnectionString());
        await connection.OpenAsync(cToken);
        await using var command = new NpgsqlCommand(query.ToString(), connection);

        var result = await command.ExecuteScalarAsync(cToken);

        // DBNull (a NULL scalar) is reported as null, as an empty result is.
        return result is DBNull ? null : result;
    }

    /// <inheritdoc/>
    public override async Task<int> ExecuteNonQueryAsync(QueryBuilder query, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        await using var connection = new NpgsqlConnection(GetDataWarehouseConnectionString());
        await connection.OpenAsync(cToken);
        await using var command = new NpgsqlCommand(query.ToString(), connection);

        return await command.ExecuteNonQueryAsync(cToken);
    }

    #endregion

    #region Loaded data checks

    public async Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(
        int etlTableId,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        bool checkAnyRowsExistence = true,
        CancellationToken cToken = default)
    {
        var dataSet = await DatabaseContext.DataSets.FindAsync(new object[] { etlTableId }, cToken) ??
                      throw new KeyNotFoundException($"Cannot find Dataset with id = {etlTableId}");

        return await CheckDatasetLoadedInConfiguredSchemaAsync(dataSet, checkTransformations, checkDataSetQueryChanged, checkAnyRowsExistence, cToken);
    }

    public Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(
        EtlTable etlTable,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        bool checkAnyRowsExistence = true,
        CancellationToken cToken = default)
    {
        // The configured loading destination, not the storage schema the table was last loaded into.
        var tableSchema = GetEtlLoadingDestinationSchema(etlTable);

        return CheckDataSetLoadedAsync(tableSchema, etlTable, checkAnyRowsExistence, checkTransformations, checkDataSetQueryChanged, cToken);
    }

    public async Task<bool> CheckDataSetLoadedAsync(
        int etlTableId,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        CancellationToken cToken = default)
    {
        var dataSet = await DatabaseContext.DataSets.FindAsync(new object[] { etlTableId }, cToken) ??
                      throw new KeyNotFoundException($"Cannot find Dataset with id = {etlTableId}");

        return await CheckDataSetLoadedAsync(dataSet, checkTransformations, checkDataSetQueryChanged, cToken);
    }

    public async Task<bool> CheckDataSetLoadedAsync(
        EtlTable etlTable,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        CancellationToken cToken = default)
    {
        var tableSchema = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);

        return await CheckDataSetLoadedAsync(tableSchema, etlTable, checkTransformations: checkTransformations,
            checkDataSetQueryChanged: checkDataSetQueryChanged, cToken: cToken);
    }

    public async Task<bool> CheckDataSetLoadedAsync(
        string storageSchema,
        EtlTable etlTable,
        bool checkAnyRowsExistence = true,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        CancellationToken cToken = default)
    {
        var tableHasRows = await CheckTableExistenceAsync(storageSchema, DwhTableNameHelper.GetEtlTableName(etlTable), checkAnyRowsExistence, cToken);

        // Without the extra checks the answer is whether the table exists (and, if asked, holds rows).
        if (!tableHasRows || !checkTransformations && !checkDataSetQueryChanged)
        {
            return tableHasRows;
        }

        return await DataSetLoadChecker.CheckDataSetLoadedAsync(etlTable, tableHasRows, checkTransformations, checkDataSetQueryChanged, cToken);
    }

    /// <inheritdoc/>
    public async Task<bool> CheckTableExistenceAsync(
        string storageSchema,
        string tableName,
        bool checkAnyRowsExistence = true,
        CancellationToken cToken = default)
    {
        await using var connection = new NpgsqlConnection(GetDataWarehouseConnectionString());
        await connection.OpenAsync(cToken);

        // to_regclass gives NULL for a missing table instead of failing; the path is quoted, so
        // names keep their case.
        await using (var existsCommand = new NpgsqlCommand("SELECT to_regclass(@path) IS NOT NULL", connection))
        {
            existsCommand.Parameters.AddWithValue("path", GetTableSchemaPath(storageSchema, tableName));

            if (!(bool)(await existsCommand.ExecuteScalarAsync(cToken))!)
            {
                return false;
            }
        }

        // An existing table counts as present when rows are not asked about.
        if (!checkAnyRowsExistence)
        {
            return true;
        }

        await using var rowsCommand = new NpgsqlCommand($"SELECT EXISTS (SELECT 1 FROM {GetTableSchemaPath(storageSchema, tableName)})", connection);

        return (bool)(await rowsCommand.ExecuteScalarAsync(cToken))!;
    }

    /// <inheritdoc/>
    public async Task<long> GetRecordsQtyInTableAsync(string tableSchemaName, string? defaultConnectionString = null, CancellationToken cToken = default)
    {
        // The name is inserted as given, so the caller passes an already quoted path.
        await using var connection = new NpgsqlConnection(string.IsNullOrEmpty(defaultConnectionString)
            ? GetDataWarehouseConnectionString()
            : defaultConnectionString);
        await connection.OpenAsync(cToken);
        await using var command = new NpgsqlCommand($"SELECT COUNT(*) FROM {tableSchemaName}", connection);

        var result = await command.ExecuteScalarAsync(cToken);

        return long.TryParse(result?.ToString(), out var count) ? count : 0;
    }

    #endregion

    #region Table schemas

    /// <inheritdoc/>
    public async Task<ColumnSchema[]?> GetEtlTableSchemaOrDefaultAsync(string etlTableLocationSchema, EtlTable etlTable, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        return await GetTableSchemaOrDefaultAsync(etlTableLocationSchema, DwhTableNameHelper.GetEtlTableName(etlTable), cToken);
    }

    /// <inheritdoc/>
    public async Task<ColumnSchema[]?> GetTableSchemaOrDefaultAsync(string tableLocationSchema, string tableName, CancellationToken cToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tableLocationSchema);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);

        CheckHeaderRestrictionsAndThrow(tableLocationSchema, tableName);

        // An empty table still has a schema; only a missing one gives null.
        if (!await CheckTableExistenceAsync(tableLocationSchema, tableName, false, cToken))
        {
            return null;
        }

        await using var connection = new NpgsqlConnection(GetDataWarehouseConnectionString());
        await connection.OpenAsync(cToken);

        // The column types come from the reader's schema; no row is read.
        await using var command = new NpgsqlCommand($"SELECT * FROM {GetTableSchemaPath(tableLocationSchema, tableName)}", connection);
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cToken);

        var fieldsData = await GetReaderFieldsDataAsync(reader, cToken);
        var nativeTypes = (await reader.GetColumnSchemaAsync(cToken)).ToDictionary(c => c.ColumnName, c => c.DataTypeName);

        return fieldsData
            .Select(fieldData => new ColumnSchema
            {
                QueryFieldData = fieldData,
                NativeColumnType = nativeTypes.GetValueOrDefault(fieldData.ColumnName)
            })
            .ToArray();
    }

    #endregion

    #region Storage changes

    /// <summary>
    /// PostgreSQL columns are created with their final types (text, bigint, double precision,
    /// timestamp, ...) by GetSqlDataType, which does not narrow them to the loaded value ranges, so
    /// an appended portion always fits and no column has to be widened.
    /// </summary>
    public Task ChangeFieldsToStorableTypesAsync(string datasetLocationSchema, DataSet dataSet, QueryBuilder query, bool changeStringsTypes = false, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSet);
        ArgumentNullException.ThrowIfNull(query);

        return Task.CompletedTask;
    }

    /// <summary>
    /// String columns of the PostgreSQL warehouse are text, which has no length limit to lift.
    /// </summary>
    public Task UnsetStringColumnsLimitationsAsync(DataSet dataSet, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSet);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Refreshes the planner statistics of the ETL table after a load (ANALYZE).
    /// </summary>
    public Task PerformStorageOptimizationsAsync(string etlTableLocationSchema, EtlTable etlTable, TimeSpan? timeout = null, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        return PerformStorageOptimizationsAsync(etlTableLocationSchema, DwhTableNameHelper.GetEtlTableName(etlTable), cToken);
    }

    /// <summary>
    /// Refreshes the planner statistics of the table (ANALYZE).
    /// </summary>
    public async Task PerformStorageOptimizationsAsync(string datasetLocationSchema, string tableName, CancellationToken cToken = default)
    {
        await using var connection = new NpgsqlConnection(GetDataWarehouseConnectionString());
        await connection.OpenAsync(cToken);
        await using var command = new NpgsqlCommand($"ANALYZE {GetTableSchemaPath(datasetLocationSchema, tableName)}", connection);

        await command.ExecuteNonQueryAsync(cToken);
    }

    /// <summary>
    /// Appends the streamed rows to the table (an already quoted path) and returns the number of rows
    /// written. The values go as parameters, so the server casts them to the column types.
    /// </summary>
    public async Task<long> AppendIncrementalDataAsync(int dataSourceId, string tableSchemaName, QueryResultStreaming queryResultStreaming, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(queryResultStreaming);

        var columns = queryResultStreaming.FieldsData.Select(fd => QuoteIdentifier(fd.ColumnName)).ToArray();
        var insertCommandText =
            $"INSERT INTO {tableSchemaName} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((_, i) => $"${i + 1}"))})";

        await using var connection = new NpgsqlConnection(GetDataWarehouseConnectionString());
        await connection.OpenAsync(cToken);
        await using var transaction = await connection.BeginTransactionAsync(cToken);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        long rowsWritten = 0;
        var batch = new NpgsqlBatch(connection, transaction);

        try
        {
            foreach (var row in queryResultStreaming.RowsDataStreaming)
            {
                var batchCommand = new NpgsqlBatchCommand(insertCommandText);

                foreach (var value in row)
                {
                    batchCommand.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                }

                batch.BatchCommands.Add(batchCommand);

                if (batch.BatchCommands.Count == IncrementalAppendBatchSize)
                {
                    rowsWritten += await batch.ExecuteNonQueryAsync(cToken);
                    await batch.DisposeAsync();
                    batch = new NpgsqlBatch(connection, transaction);
                }
            }

            if (batch.BatchCommands.Count > 0)
            {
                rowsWritten += await batch.ExecuteNonQueryAsync(cToken);
            }

            await transaction.CommitAsync(cToken);
        }
        finally
        {
            await batch.DisposeAsync();
            queryResultStreaming.Dispose();
        }

        stopwatch.Stop();
        Logger.LogInformation("Loading incremental information from datasource with id {DataSource} to DWH : {ms} ms.",
            dataSourceId, stopwatch.ElapsedMilliseconds);

        return rowsWritten;
    }

    /// <summary>
    /// Loads the files of a folder ETL table into its temp table (StoreAsync does the work).
    /// </summary>
    public Task LoadFolderDataIntoTempTableAsync(EtlTable? etlTable, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        return StoreAsync(etlTable, cToken);
    }

    #endregion

    #region Relationship shadow tables

    /// <summary>
    /// Relationship shadow tables are made only on a ClickHouse warehouse (the new query builder);
    /// a PostgreSQL warehouse has none.
    /// </summary>
    public override Task<IEnumerable<ShadowTableDescriptor>> FindAllRelationshipShadowTablesAsync(CancellationToken cToken = default)
    {
        return Task.FromResult(Enumerable.Empty<ShadowTableDescriptor>());
    }

    /// <summary>
    /// CREATE TABLE with the single relationship column.
    /// </summary>
    protected override string CreateSqlForCreationEmptyRelationshipShadowTable(string creatingTableSchema, string creatingTableName, QueryFieldData creatingField)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(creatingTableSchema);
        ArgumentException.ThrowIfNullOrWhiteSpace(creatingTableName);
        ArgumentNullException.ThrowIfNull(creatingField);
        ArgumentException.ThrowIfNullOrWhiteSpace(creatingField.ColumnName, nameof(creatingField));

        var columnDescription = GetTableColumnDescriptions([creatingField]).Single();

        return $"CREATE TABLE {GetTableSchemaPath(creatingTableSchema, creatingTableName)} ({columnDescription})";
    }

    #endregion

    #region Incremental query

    /// <summary>
    /// The query that reads the data set for an incremental load, with its transformations applied,
    /// and the value ranges of its numeric fields. File, API and warehouse sources are read from their
    /// warehouse temp table; database sources are read at the source, and when a join or union needs a
    /// data set that lives only in the warehouse, the transformations before it run at the source, the
    /// result is staged in the warehouse and the rest run there.
    /// </summary>
    public override async Task<QueryTransformationInfoObject> ConstructQueryByTransformationsAsync(
        DataSet dataSet,
        DataSource dataSource,
        TimeSpan commandTimeout,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSet);
        ArgumentNullException.ThrowIfNull(dataSource);

        var transformations = await this.GetTransformations(dataSet.Id, cToken);

        // The timeout applies to the connections built from this string (the range queries).
        var databaseConnectionString = new NpgsqlConnectionStringBuilder(GetDataWarehouseConnectionString())
        {
            CommandTimeout = (int)commandTimeout.TotalSeconds
        }.ToString();

        QueryBuilder query;
        int? firstDwhJoinUnionDataSetId = null;
        List<QueryFieldData> minMaxFields;

        if (dataSource.Category is DataSourceCategory.File or DataSourceCategory.API or DataSourceCategory.DWH)
        {
            query = dataSource.Category == DataSourceCategory.DWH
                ? await GetTempTableQuery(dataSet.DataSourceId, dataSet.Id, true, false, cToken)
                : await GetTempTableQuery(dataSet.DataSourceId, null, true, false, cToken);

            var fields = await GetWarehouseQueryFieldsAsync(query, cToken);
            minMaxFields = await GetMinMaxForNumericFields(databaseConnectionString, query.ToString(), fields, cToken: cToken);

            if (transformations.Count != 0)
            {
                query = await ConstructQueryByTransformations(query, dataSet.DataSource, fields, transformations, databaseConnectionString, cToken: cToken);

                var hasJoinOrUnion = transformations.Any(a => a.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union);
                minMaxFields = await GetMinMaxForNumericFields(databaseConnectionString, query.ToString(), fields, null, null, true, hasJoinOrUnion, cToken: cToken);
            }
        }
        else
        {
            var databaseSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);
            var sourceConnectionString = GetConnectionStringFromParameters(dataSource.Parameters);

            var joinUnionTransformations = transformations
                .Where(w => w.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union)
                .ToList();
            var joinUnionDataSetIds = joinUnionTransformations.Select(s => s.TransformationParams.TargetDataSetId!.Value).ToArray();
            var joinUnionDataSetsInfo = await DatabaseContext.DataSets
                .Where(ds => joinUnionDataSetIds.Contains(ds.Id))
                .Include(ds => ds.DataSource)
                .ToArrayAsync(cToken);

            firstDwhJoinUnionDataSetId = JoinUnionCompatibilityHelper
                .GetFirstDataSetRequiringDataWarehouse(dataSet.IsDirect, joinUnionTransformations, joinUnionDataSetsInfo)?.Id;

            query = new QueryBuilder(databaseSourceHandler, dataSet.Parameters.FirstOrDefault(f => f.Name == "QueryString")?.Value);

            var sourceSample = (await databaseSourceHandler.GetDataSourceQueryResult(dataSet.DataSource, true, query, 1, false, true, null, cToken)).QueryData;
            var fields = ToDataSetFields(sourceSample.FieldData);

            if (firstDwhJoinUnionDataSetId is not null)
            {
                var joinUnionTransformation = transformations.First(f =>
                    f.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union
                    && f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSetId);
                var joinUnionIndex = transformations.IndexOf(joinUnionTransformation);

                // The transformations before the join or union run at the source, and the result is
                // staged in the warehouse temp table.
                var sourceQuery = await databaseSourceHandler.ConstructQueryByTransformations(query, dataSet.DataSource, fields,
                    transformations.Take(joinUnionIndex).ToList(), null, true, cToken);
                await LoadDatabaseDataIntoTempTable(dataSet, sourceQuery, false, cToken: cToken);

                // The join or union and everything after it run on the staged table.
                query = await GetTempTableQuery(dataSet.DataSourceId, null, true, false, cToken);
                fields = await GetWarehouseQueryFieldsAsync(query, cToken);
                query = await ConstructQueryByTransformations(query, dataSet.DataSource, fields,
                    transformations.Skip(joinUnionIndex).ToList(), databaseConnectionString, cToken: cToken);

                minMaxFields = await GetMinMaxForNumericFields(databaseConnectionString, query.ToString(), fields, this, dataSet.DataSource, false, true, cToken: cToken);
            }
            else
            {
                // A join or union written in the source query itself also changes how ranges are read.
                var checkedQuery = query.ToString().Replace('\n', ' ');
                var joinUnion = new[] { " join ", " union " }.Any(a => checkedQuery.Contains(a, StringComparison.InvariantCultureIgnoreCase));

                if (transformations.Count != 0)
                {
                    query = await databaseSourceHandler.ConstructQueryByTransformations(query, dataSet.DataSource, fields, transformations, null, false, cToken);
                }

                minMaxFields = await databaseSourceHandler.GetMinMaxForNumericFields(sourceConnectionString, query.ToString(), fields,
                    databaseSourceHandler, dataSet.DataSource, true, joinUnion, cToken: cToken);
            }
        }

        // The flag tells that source data was staged in the warehouse for a join or union.
        return new QueryTransformationInfoObject(query, firstDwhJoinUnionDataSetId.HasValue, minMaxFields);
    }

    /// <summary>
    /// The fields of a warehouse query, read from a one-row sample.
    /// </summary>
    private async Task<List<DataSetFieldViewModel>> GetWarehouseQueryFieldsAsync(QueryBuilder query, CancellationToken cToken)
    {
        await using var connection = new NpgsqlConnection(GetDataWarehouseConnectionString());
        await connection.OpenAsync(cToken);
        await using var transaction = await connection.BeginTransactionAsync(cToken);

        var sample = await GetQueryData(connection, transaction, query.ToString(), 1, cToken);

        return ToDataSetFields(sample.FieldData);
    }

    private static List<DataSetFieldViewModel> ToDataSetFields(IEnumerable<QueryFieldData> fieldData) =>
        fieldData
            .Select(s => new DataSetFieldViewModel
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType,
                Nullable = s.Nullable
            })
            .ToList();

    #endregion
}

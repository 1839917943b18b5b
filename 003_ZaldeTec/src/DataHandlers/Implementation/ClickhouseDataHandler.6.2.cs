/*
 * Part of a ClickHouse warehouse handler that reshapes a dataset's stored table after loading, and
 * builds or runs queries against the warehouse. The post-load methods read column metadata or
 * aggregate statistics. They turn them into OPTIMIZE TABLE or ALTER TABLE … MODIFY COLUMN
 * statements and run each through a cancellable command whose token source is linked to the
 * caller's token. Query construction takes a temp-table path for file-like sources and a
 * source-database path for the rest. On the database path it can split the transformation list at
 * the first join or union whose target dataset is stored in the warehouse, load the earlier result
 * into a temp table and continue in ClickHouse. The last two methods open a warehouse connection,
 * run one command and close it.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Readers;

using Cronos;

using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

using Npgsql;

using NpgsqlTypes;

using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.CommonObjects;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ExportApi;
using ZaldeTec.Resources.RuntimeErrors;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;

using System.Data.Common;
using System.Text.RegularExpressions;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <summary>
    /// Happens after dataset is fully loaded.
    /// </summary>
    public async Task UnsetStringColumnsLimitationsAsync(DataSet dataSet, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSet);

        ArgumentNullException.ThrowIfNull(dataSet.DataSource);

        ArgumentNullException.ThrowIfNull(dataSet.DataSource.Parameters);

        // If the dataset has not been loaded, the method returns quietly instead of throwing, so
        // callers can invoke it unconditionally.
        bool isDataSetLoaded = await CheckDataSetLoadedAsync(dataSet, cToken: cToken);
        if (!isDataSetLoaded)
        {
            return;
        }

        // The linked source is what the cancellable command helpers receive, so a running
        // statement can be cancelled through it while the caller's token still cancels everything.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        var dwhConnectionString = GetDataWarehouseConnectionString();
        var storageSchemaName = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(dataSet.Id, cToken);
        var etlTableName = DwhTableNameHelper.GetEtlTableName(dataSet);

        using var dwhConnection = new ClickHouseConnection(dwhConnectionString);

        // Replace all FixedString types with standard String type because FixedString is bad as storage types
        // and will accept only predetermined number of bytes
        using var dwhCmd = dwhConnection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token);
        // Lists the columns of the ETL table in its storage schema; each row is read below by its
        // "type" and "name" fields.
        dwhCmd.CommandText = CreateShowColumnsQueryString(storageSchemaName, etlTableName);
        using var reader = await dwhCmd.ExecuteCancellableReaderAsync(linkedCts);

        List<string> modifyColsParts = new();
        while (await reader.ReadAsync(cToken))
        {
            var typeFromDwh = await reader.GetFieldValueAsync<string>("type", cToken);
            // The pattern matches "FixedString(" plus any run of digits, even none, anywhere in
            // the type text, so wrappers survive: "Nullable(FixedString(16))" becomes
            // "Nullable(String)", while "String" is left unchanged.
            var newType = Regex.Replace(typeFromDwh, "FixedString\\(\\d*\\)", "String");
            // Only columns whose type text actually changed contribute a clause, so plain String
            // and non-string columns are left alone.
            if (newType != typeFromDwh)
            {
                // Add replacement if found match
                var columnName = await reader.GetFieldValueAsync<string>("name", cToken);
                modifyColsParts.Add($"MODIFY COLUMN {ExpressionBuilder.Field(columnName)} {newType}");
            }
        }

        // A table without any FixedString column needs no ALTER, so no second connection is
        // opened.
        if (modifyColsParts.IsNullOrEmpty()) // No replacements performed
        {
            return;
        }

        // The ALTER target comes from a separate path helper rather than from the schema and table
        // names used for the column listing above.
        var datasetTablePath = await GetDatasetTablePathAsync(dataSet, cToken);
        // All changes go into one statement, e.g. "ALTER TABLE t MODIFY COLUMN a String, MODIFY
        // COLUMN b Nullable(String)".
        string alterQuery = $"ALTER TABLE {datasetTablePath} " + string.Join(", ", modifyColsParts);

        // A second connection is used for the ALTER while the reader on the first connection is
        // still inside its using scope.
        using var connection = new ClickHouseConnection(GetDataWarehouseConnectionString());
        using var cmd = connection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token);

        await InitAndExecuteCancellableCommandAsync(linkedCts, cmd, alterQuery);
    }

    /// <summary>
    /// Happens after dataset is fully loaded.
    /// </summary>
    public async Task PerformStorageOptimizationsAsync(string? etlTableLocationSchema, EtlTable etlTable, TimeSpan? timeout = null, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        var dataSetId = etlTable.Id;

        // The effective timeout is derived from the optional argument and applied both to the
        // connection string and to the factory call below.
        var dwhOptimisationPerformingTimeout = GetDwhStorageOptimisationsPerformingTimeout(timeout);

        var dwhConnectionString = new ClickHouseConnectionStringBuilder(GetDataWarehouseConnectionString())
        {
            Timeout = dwhOptimisationPerformingTimeout
        }.ToString();

        // The connection is obtained in LoadData mode, with the same timeout as the connection
        // string.
        await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(dwhConnectionString, ClickhouseConnectionMod.LoadData, dwhOptimisationPerformingTimeout, cToken);

        var dataSetColumns = await GetEtlTableSchemaOrDefaultAsync(etlTableLocationSchema, etlTable, cToken);
        // Unlike UnsetStringColumnsLimitationsAsync, a missing table schema here is an error
        // rather than a silent return.
        if (dataSetColumns == null)
        {
            throw new InvalidOperationException($"Dataset {dataSetId} is not already loaded. Cannot perform optimizations.");
        }

        var datasetTableSchema = GetEtlTablePath(etlTableLocationSchema, etlTable);

        // OPTIMIZE … FINAL makes ClickHouse merge the table's data parts, which can take a long
        // time; hence the dedicated timeout.
        var optimizeTable = new QueryBuilder(this, $"OPTIMIZE TABLE {datasetTableSchema} FINAL");

        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        await connection.OpenAsync(cToken);

        await using (var dwhCommand = connection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token))
        {
            // This will throw TimeoutException in case when request timeouts
            await InitAndExecuteCancellableCommandAsync(linkedCts, dwhCommand, optimizeTable.ToString());
        }

        // Closed explicitly after the command completes; the await using still disposes the
        // connection if the command throws.
        await connection.CloseAsync();
    }

    /// <summary>
    /// Happens after dataset is fully loaded.
    /// </summary>
    public async Task ApplyLowCardinalityOptimizationAsync(string? etlTableLocationSchema, EtlTable etlTable, TimeSpan? timeout = null, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        var dataSetId = etlTable.Id;

        var dwhOptimisationPerformingTimeout = GetDwhStorageOptimisationsPerformingTimeout(timeout);

        var dwhConnectionString = new ClickHouseConnectionStringBuilder(GetDataWarehouseConnectionString())
        {
            Timeout = dwhOptimisationPerformingTimeout
        }.ToString();

        // Same connection setup as PerformStorageOptimizationsAsync; the connection is only opened
        // later, if any column qualifies.
        await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(dwhConnectionString, ClickhouseConnectionMod.LoadData, dwhOptimisationPerformingTimeout, cToken);

        var dataSetColumns = await GetEtlTableSchemaOrDefaultAsync(etlTableLocationSchema, etlTable, cToken);
        if (dataSetColumns == null)
        {
            throw new InvalidOperationException($"Dataset {dataSetId} is not already loaded. Cannot perform optimizations.");
        }

        var datasetTableSchema = GetEtlTablePath(etlTableLocationSchema, etlTable);

        // LowCardinality supported types, see https://clickhouse.com/blog/version-19-4#small-bug-fixes--relatively-unsafe-changes-
        DataSetFieldDataType[] allowedLowCardinalityTypes = [DataSetFieldDataType.String];

        // Only String columns are candidates; their order here fixes the order of the select
        // expressions and of the result values zipped below.
        var lowCardinalityCandidates = dataSetColumns.Where(c => allowedLowCardinalityTypes.Contains(c.QueryFieldData.DataType)).ToList();
        if (lowCardinalityCandidates.Any())
        {
            // We need to check how many unique columns are in candidates comma-separated in single query
            QueryBuilder uniqValuesCheckQuery = new(this)
            {
                SelectPart = ExpressionBuilder.GetSelectPart(lowCardinalityCandidates
                    .Select(candidate => $"COUNT(DISTINCT {ExpressionBuilder.Field(candidate.QueryFieldData.ColumnName)})").ToList(), false),
                FromPart = datasetTableSchema
            };

            IEnumerable<ulong>? uniqueValuesRowData;
            using (var uniqValuesResult = await GetQueryResultStreamedAsync(uniqValuesCheckQuery.ToString(), cToken: cToken))
            {
                // SingleOrDefault takes the single aggregate row, or null when no row comes back;
                // each value is cast to ulong.
                uniqueValuesRowData = uniqValuesResult.RowsDataStreaming.SingleOrDefault()?.Cast<ulong>();
            }

            // Second single-row query: the longest value length per candidate, with COALESCE
            // turning the NULL returned for an empty table into 0.
            QueryBuilder mostLongStringColumnCheckQuery = new(this)
            {
                SelectPart = ExpressionBuilder.GetSelectPart(lowCardinalityCandidates
                    .Select(candidate => $"COALESCE(MAX(LENGTH({ExpressionBuilder.Field(candidate.QueryFieldData.ColumnName)})), 0)").ToList(), false),
                FromPart = datasetTableSchema
            };

            IEnumerable<ulong>? longStringsRowData;
            using (var mostLongStringResult = await GetQueryResultStreamedAsync(mostLongStringColumnCheckQuery.ToString(), cToken: cToken))
            {
                longStringsRowData = mostLongStringResult.RowsDataStreaming.SingleOrDefault()?.Cast<ulong>();
            }

            // Zip pairs each candidate with its distinct count (Second) and max length (Third) by
            // position. A column qualifies when it has 1 to 10000 distinct values and its longest
            // value exceeds 8 characters. For example, 500 distinct values with max length 20
            // qualifies; 12000 distinct values, or max length 8, does not.
            var columnModificationStatements = lowCardinalityCandidates
                .Zip(uniqueValuesRowData, longStringsRowData)
                .Where(p => p.Second > 0 && p.Second <= 10000 && p.Third > 8L)
                .Select(p => $"MODIFY COLUMN {ExpressionBuilder.Field(p.Item1.QueryFieldData.ColumnName)} {GetLowCardinalityColumnType(p.Item1.NativeColumnType)}");

            // Joins the clauses with ", ", so an empty selection yields an empty string and the
            // ALTER is skipped.
            var modifications = string.Join(", ", columnModificationStatements);
            if (!string.IsNullOrEmpty(modifications))
            {
                // The low-cardinality type for each column comes from GetLowCardinalityColumnType
                // applied to the column's native type, so nullability wrappers are left to that
                // helper.
                var makeLowCardinalityQuery = $"ALTER TABLE {datasetTableSchema} {modifications}";

                var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

                await connection.OpenAsync(cToken);

                await using (var alterCommand = connection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token))
                {
                    // This will throw TimeoutException in case when request timeouts
                    await InitAndExecuteCancellableCommandAsync(linkedCts, alterCommand, makeLowCardinalityQuery);
                }

                await connection.CloseAsync();
            }
        }
    }

    public override async Task<QueryTransformationInfoObject> ConstructQueryByTransformationsAsync(DataSet dataSet, DataSource dataSource,
        TimeSpan commandTimeout, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSet);

        ArgumentNullException.ThrowIfNull(dataSource);

        using ClickHouseConnection? connection = GetDataWarehouseConnection() as ClickHouseConnection;
        // Transformations are applied in list order; the split logic below depends on that order.
        var transformations = await GetTransformations(dataSet.Id, cToken);

        // The caller's command timeout is applied only to this connection string, which the
        // warehouse-side min/max calls use.
        var databaseConnectionString = new ClickHouseConnectionStringBuilder(GetDataWarehouseConnectionString())
        {
            Timeout = commandTimeout
        }.ToString();

        QueryBuilder query = new(this);

        // Stays null unless the database path finds a join or union target stored in the
        // warehouse; the result's flag reports whether it was set.
        int? firstDwhJoinUnionDataSetId = null;

        List<QueryFieldData> queryFieldDataList;

        // Excel, file and config sources are already staged in a warehouse temp table, so every
        // step on this path runs in ClickHouse.
        if (dataSource.Category is DataSourceCategory.Excel or DataSourceCategory.File or DataSourceCategory.Config)
        {
            if (dataSource.Category == DataSourceCategory.Config)
            {
                // Config sources pass the dataset id to the temp-table lookup; Excel and file
                // sources pass null and are resolved by data source only.
                query = await GetTempTableQuery(dataSet.DataSourceId, dataSet.Id, true, false, cToken);
            }
            else
            {
                query = await GetTempTableQuery(dataSet.DataSourceId, null, true, false, cToken);
            }

            var queryData = await GetQueryData(connection, query.ToString(), 1, cToken);

            // Field view models are built from the query metadata and passed to the transformation
            // builder and the min/max calculation.
            List<DataSetFieldViewModel> fields = queryData.FieldData.Select(s => new DataSetFieldViewModel
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType,
                Nullable = s.Nullable
            }).ToList();

            // Min/max statistics for the untransformed query; they are replaced below if any
            // transformations exist.
            queryFieldDataList = await GetMinMaxForNumericFields(databaseConnectionString, query.ToString(), fields, cToken: cToken);

            if (transformations.Count > 0)
            {
                query = await ConstructQueryByTransformations(query, dataSet.DataSource, fields, transformations, databaseConnectionString, cToken: cToken);

                // Tells the min/max calculation whether the transformed query contains a union or
                // join.
                var hasUnionJoin = transformations.Any(a => a.TransformationType is DataSetTransformationType.Union or DataSetTransformationType.Join);

                queryFieldDataList = await GetMinMaxForNumericFields(databaseConnectionString, query.ToString(), fields, isExecutedWithTransform: true,
                    isJoinUnionWithDwh: hasUnionJoin, cToken: cToken);
            }
        }
        else // Database and other dynamic types (http, app server etc)
        {
            var databaseSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);

            var joinUnionTransformations =
                transformations.Where(w => w.TransformationType is DataSetTransformationType.Union or DataSetTransformationType.Join);

            // Union and join transformations are expected to carry a target dataset id; the
            // null-forgiving operator relies on that.
            var joinUnionDataSetIds = joinUnionTransformations.Select(s => s.TransformationParams.TargetDataSetId!.Value).ToArray();
            // Datasets that are not direct are treated as stored in the warehouse.
            var joinUnionDwhDataSetIds = await DatabaseContext.DataSets.Where(ds => joinUnionDataSetIds.Contains(ds.Id) && !ds.IsDirect)
                .Select(ds => ds.Id).ToListAsync(cToken);
            // FindIndex keeps transformation order, so the first warehouse target in the list
            // wins, not the first returned by the database. Example: targets [7, 3, 9] with
            // warehouse ids {9, 3} give index 1, so id 3.
            var firstDwhDataSetId = Array.FindIndex(joinUnionDataSetIds, joinUnionDwhDataSetIds.Contains);
            if (firstDwhDataSetId != -1)
            {
                firstDwhJoinUnionDataSetId = joinUnionDataSetIds[firstDwhDataSetId];
            }

            // Get query before transformations are executed
            query = new(databaseSourceHandler, dataSet.Parameters.FirstOrDefault(f => f.Name == "QueryString")?.Value);

            // Get schema from technical query
            var queryData = (await databaseSourceHandler.GetDataSourceQueryResult(dataSet.DataSource, true, query, 1, cToken: cToken)).QueryData;
            // The field list is built once from the untransformed source query and reused on both
            // branches.
            List<DataSetFieldViewModel> fields = queryData.FieldData.Select(s => new DataSetFieldViewModel
            {
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                ColumnAlias = s.ColumnAlias,
                DataType = s.DataType,
                Nullable = s.Nullable
            }).ToList();

            // Split path: the first part runs in the source database, the rest in the warehouse.
            if (firstDwhJoinUnionDataSetId.HasValue) // Обработка выборки с трансформацией, где один из датасетов имеет DWH тип
            {
                // Finds the union or join whose target is the selected warehouse dataset; its
                // position is the split point.
                var splittedJoinTransform = transformations.First(f =>
                    f.TransformationType is DataSetTransformationType.Union or DataSetTransformationType.Join &&
                    f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSetId);

                var joinUnionIndex = transformations.IndexOf(splittedJoinTransform);
                // Transformations before the split point run in the source database, where the
                // data still lives.
                var transformBeforeSplit = transformations.Take(joinUnionIndex).ToList();
                query = await databaseSourceHandler.ConstructQueryByTransformations(query, dataSet.DataSource, fields, transformBeforeSplit,
                    isPrevTransform: true, cToken: cToken);
                // Потоковая загрузка выполненной выборки в DWH
                await LoadDatabaseDataIntoTempTable(dataSet, query, cToken: cToken);
                // Construct from table's tempTable
                query = await GetTempTableQuery(dataSet.DataSourceId, cToken: cToken);

                queryData = await GetQueryData(connection, query.ToString(), 1, cToken);
                // Skip keeps the split transformation itself and everything after it for the
                // ClickHouse stage.
                transformations = transformations.Skip(joinUnionIndex).ToList();
                // Дальнейший обработка выборки с трансформациями
                query = await ConstructQueryByTransformations(query, dataSet.DataSource, fields, transformations,
                    databaseConnectionString, cToken: cToken);
                // Min/max is computed in the warehouse with isJoinUnionWithDwh set, since the
                // final query now runs there.
                queryFieldDataList = await GetMinMaxForNumericFields(databaseConnectionString, query.ToString(), fields, this, dataSet.DataSource,
                    isJoinUnionWithDwh: true, cToken: cToken);
            }
            else
            {
                // Runs the source query again to obtain its result metadata.
                queryData = (await databaseSourceHandler.GetDataSourceQueryResult(dataSet.DataSource, true, query, 1, cToken: cToken)).QueryData;

                // The following must be used anyway, because transformation can add Join and Union statements!
                var checkedQuery = query.ToString().Replace('\n', ' ');
                // The raw query text is searched for " join " or " union " with surrounding
                // spaces, case-insensitively; newlines were replaced so a keyword at a line break
                // still matches, but tabs are not.
                string[] joinUnionStatements = [" join ", " union "];
                bool joinUnion = joinUnionStatements.Any(a => checkedQuery.Contains(a, StringComparison.InvariantCultureIgnoreCase));

                // Обработка выборки с трансформациями
                if (transformations.Count > 0)
                {
                    // Without a warehouse target, all transformations run in the source database.
                    query = await databaseSourceHandler.ConstructQueryByTransformations(query, dataSet.DataSource, fields, transformations, cToken: cToken);
                    queryFieldDataList = await databaseSourceHandler.GetMinMaxForNumericFields(GetConnectionStringFromParameters(dataSet.DataSource.Parameters),
                        query.ToString(), fields, databaseSourceHandler, dataSet.DataSource, isExecutedWithTransform: true, isJoinUnion: joinUnion,
                        cToken: cToken);
                }
                else
                {
                    // Apart from the query being untransformed, this call is identical to the one
                    // above and uses the source's own connection string.
                    queryFieldDataList = await databaseSourceHandler.GetMinMaxForNumericFields(GetConnectionStringFromParameters(dataSet.DataSource.Parameters),
                        query.ToString(), fields, databaseSourceHandler, dataSet.DataSource, isExecutedWithTransform: true, isJoinUnion: joinUnion,
                        cToken: cToken);
                }
            }
        }

        // The boolean reports whether the split path was taken, i.e. the final query reads a
        // warehouse temp table.
        return new QueryTransformationInfoObject(query, firstDwhJoinUnionDataSetId != null, queryFieldDataList);
    }

    /// <summary>
    /// Opens a warehouse connection, executes the query as a scalar through a cancellable command
    /// and closes the connection before returning the value.
    /// </summary>
    public override async Task<object> GetScalarQueryResultAsync(QueryBuilder query, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        using ClickHouseConnection? dwhConnection = GetDataWarehouseConnection() as ClickHouseConnection;

        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        // Opened synchronously, unlike the optimization methods, which await OpenAsync.
        dwhConnection.Open();
        using var dwhCommand = dwhConnection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token);

        dwhCommand.CommandText = query.ToString();
        var result = await dwhCommand.ExecuteCancellableScalarAsync(linkedCts);

        await dwhConnection.CloseAsync();

        return result;
    }

    /// <summary>
    /// Runs the query as a non-query command on a fresh warehouse connection and returns the
    /// integer reported by InitAndExecuteCancellableCommandAsync.
    /// </summary>
    public override async Task<int> ExecuteNonQueryAsync(QueryBuilder query, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        using ClickHouseConnection? dwhConnection = GetDataWarehouseConnection() as ClickHouseConnection;

        dwhConnection.Open();
        using var dwhCommand = dwhConnection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token);

        var asyncResult = await InitAndExecuteCancellableCommandAsync(linkedCts, dwhCommand, query.ToString());

        await dwhConnection.CloseAsync();

        return asyncResult;
    }
}

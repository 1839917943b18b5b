/*
 * Builds and runs ClickHouse warehouse queries for data sets, maps streamed rows to storable
 * types, and produces CREATE TABLE column definitions and other SQL fragments.
 * ConstructQueryByTransformationsAsync is the main path: file, API and DWH sources are read from a
 * warehouse temp table and transformed there. Other sources are queried through an ETL database
 * handler, and when a join/union target needs the warehouse, the transformations are split: the
 * earlier ones run in the source, their result is loaded into the temp table, and the rest run in
 * ClickHouse. Command methods open their own connection and run a cancellable command bound to a
 * linked token source. Column-description helpers decide the LowCardinality wrapping used when
 * tables are created, including the relationship shadow table.
 */
using System.Data;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// Clickhouse implementation of DWH handler
/// </summary>
public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    ///<inheritdoc/>
    public override async Task<QueryTransformationInfoObject> ConstructQueryByTransformationsAsync(
        Database.Entities.DataSet dataSet,
        DataSource dataSource,
        TimeSpan commandTimeout,
        CancellationToken cToken = default)
    {
        // dataSource picks the branch below; dataSet supplies the ids, the QueryString parameter
        // and the DataSource handed to the handlers.
        ArgumentNullException.ThrowIfNull(dataSet);
        ArgumentNullException.ThrowIfNull(dataSource);
        // This connection is only passed to GetQueryData in the warehouse-reading branches and is
        // disposed when the method returns.
        using var connection = GetDataWarehouseConnection() as ClickHouseConnection;

        // Transformations are kept in their stored order; the join/union split below cuts this
        // list by index, so the order decides which steps run in the source and which in the
        // warehouse.
        var transformations = await GetTransformations(dataSet.Id, cToken);

        // Copy of the warehouse connection string carrying the caller's timeout; it is used for
        // min/max and transformation queries that run against ClickHouse.
        var databaseConnectionString =
            new ClickHouseConnectionStringBuilder(GetDataWarehouseConnectionString())
            {
                Timeout = commandTimeout
            }.ToString();

        var query = new QueryBuilder(this);
        // Stays null unless a join/union target forces a warehouse load; its HasValue is returned
        // as the result's flag.
        int? firstDwhJoinUnionDataSetId = null;

        List<DataSetFieldViewModel> fields;
        List<QueryFieldData> minMaxFields;

        // Data for these categories is already in the warehouse temp table, so the query reads
        // that table instead of an external database.
        if (dataSource.Category is DataSourceCategory.File or DataSourceCategory.API
            or DataSourceCategory.DWH)
        {
            // Only warehouse (DWH) sources scope the temp-table query to this data set's id. File
            // and API pass null.
            if (dataSource.Category == DataSourceCategory.DWH)
            {
                query = await GetTempTableQuery(
                    dataSet.DataSourceId,
                    dataSet.Id,
                    true,
                    false,
                    cToken);
            }
            else
            {
                query = await GetTempTableQuery(
                    dataSet.DataSourceId,
                    null,
                    true,
                    false,
                    cToken);
            }

            // Only FieldData of this result is used, to build the field list that later min/max
            // and transformation steps work from.
            var r = await GetQueryData(connection, query.ToString(), 1, cToken);

            fields = r.FieldData
                .Select(s => new DataSetFieldViewModel
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType,
                    Nullable = s.Nullable
                })
                .ToList();

            // Min/max over the untransformed temp-table query; this value is returned as-is when
            // there are no transformations.
            minMaxFields = await GetMinMaxForNumericFields(
                databaseConnectionString,
                query.ToString(),
                fields,
                cToken: cToken);

            if (transformations.Count != 0)
            {
                // Transformations rewrite the query, so min/max is computed again below over the
                // transformed SQL, whose columns and ranges can differ.
                query = await ConstructQueryByTransformations(
                    query,
                    dataSet.DataSource,
                    fields,
                    transformations,
                    databaseConnectionString,
                    cToken: cToken);

                // True when any join or union transformation exists; it is passed to the min/max
                // call as its join/union argument.
                var sqlContainsErrorJoin = transformations.Any(a =>
                    a.TransformationType is DataSetTransformationType.join
                        or DataSetTransformationType.union);
                minMaxFields = await GetMinMaxForNumericFields(
                    databaseConnectionString,
                    query.ToString(),
                    fields,
                    null,
                    null,
                    true,
                    sqlContainsErrorJoin,
                    cToken: cToken);
            }
        }
        else
        {
            // Database sources: SQL is built and run in the source engine's dialect through this
            // handler.
            var databaseSourceHandler = DataHandlersService.GetEtlDatabaseSourceHandler(dataSource);

            // Check transformations for DWH of dataset
            var joinUnionTransformations =
                transformations.Where(
                    w => w.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union);
            // TargetDataSetId.Value throws InvalidOperationException if a join or union
            // transformation has no target id.
            var joinUnionDataSetIds = joinUnionTransformations
                .Select(s => s.TransformationParams.TargetDataSetId.Value).ToArray();
            // Select dataSets that are targets for 'join' and 'union' transformations
            var joinUnionDataSetsInfo =
                await this.DatabaseContext.DataSets
                    .Where(ds => joinUnionDataSetIds.Contains(ds.Id))
                    .Include(ds => ds.DataSource)
                    .ToArrayAsync(cToken);

            // Specify dataSet that could have the DWH table and is not direct
            // That join and union target that is not direct and is not reversed
            // (T.e. NOT MySQL-like, SqlServer-like, PostgreSql-like, Oracle-like)
            var joinUnionDataSetForDwh = JoinUnionCompatibilityHelper
                .GetFirstDataSetRequiringDataWarehouse(
                    dataSet.IsDirect,
                    joinUnionTransformations,
                    joinUnionDataSetsInfo);
            // Check 'join' and 'union' transformation there exist
            // And save dataSetId that is needed
            firstDwhJoinUnionDataSetId = joinUnionDataSetForDwh?.Id;

            // The base query is the data set's "QueryString" parameter; the builder receives null
            // when that parameter is absent.
            query = new QueryBuilder(
                databaseSourceHandler,
                dataSet.Parameters.FirstOrDefault(f => f.Name == "QueryString")?.Value);

            var r = (await databaseSourceHandler.GetDataSourceQueryResult(
                dataSet.DataSource,
                true,
                query,
                1,
                false,
                true,
                null,
                cToken)).QueryData;

            // Field metadata comes from the source database result, not from the warehouse.
            fields = r.FieldData
                .Select(s => new DataSetFieldViewModel
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType,
                    Nullable = s.Nullable
                })
                .ToList();

            // Split path. Example: [filter, rename, join(target 7), sort] with join at index 2:
            // filter and rename are compiled into source SQL and loaded into the temp table, then
            // join and sort run in ClickHouse.
            if (firstDwhJoinUnionDataSetId is not null)
            {
                // The transformation is matched by both type and target id, so a union and a join
                // with different targets are not confused; First throws if nothing matches.
                var joinUnionTransform = transformations.First(f =>
                    f.TransformationType is DataSetTransformationType.join or DataSetTransformationType.union
                    && f.TransformationParams.TargetDataSetId == firstDwhJoinUnionDataSetId);
                int joinUnionIndex = transformations.IndexOf(joinUnionTransform);

                // Part 1 - source
                // Create SQL using transformations that must be applied before 'join/union' and write the result to the DWH.
                var transformationBeforeJoinUnion = transformations.Take(joinUnionIndex).ToList();
                // Part 1 runs with no connection string and the flag set to true, compiling only
                // the steps before the join/union into the source dialect.
                var query1 = await databaseSourceHandler.ConstructQueryByTransformations(
                    query,
                    dataSet.DataSource,
                    fields,
                    transformationBeforeJoinUnion,
                    null,
                    true,
                    cToken);

                // Because 'join' or 'union' is used we must create the DWH from the source
                await LoadDatabaseDataIntoTempTable(dataSet, query1, false, cToken: cToken);

                // Part 2 -  destination
                // The remaining transformations apply to the DWH
                query = await GetTempTableQuery(
                    dataSet.DataSourceId,
                    null,
                    true,
                    false,
                    cToken);

                r = await GetQueryData(connection, query.ToString(), 1, cToken);
                // Skip keeps the join/union itself, so it and every later step are applied to the
                // warehouse temp table rather than the source.
                transformations = transformations.Skip(joinUnionIndex).ToList();

                query = await ConstructQueryByTransformations(
                    query,
                    dataSet.DataSource,
                    fields,
                    transformations,
                    databaseConnectionString,
                    cToken: cToken);

                // Min/max is computed in the warehouse with this handler, since the final query
                // now reads the temp table.
                minMaxFields = await GetMinMaxForNumericFields(
                    databaseConnectionString,
                    query.ToString(),
                    fields,
                    this,
                    dataSet.DataSource,
                    false,
                    true,
                    cToken: cToken);
            }
            else
            {
                // No warehouse is needed here: the whole query, including any join or union, stays
                // in the source database.
                r = (await databaseSourceHandler.GetDataSourceQueryResult(
                    dataSet.DataSource,
                    true,
                    query,
                    1,
                    false,
                    true,
                    null,
                    cToken)).QueryData;

                // Newlines become spaces so a keyword at a line start or end still matches " join
                // " or " union ". Example: "SELECT a\nFROM t1\nJOIN t2" becomes "SELECT a FROM t1
                // JOIN t2", which contains " join " ignoring case; the check looks only at the
                // base query.
                var checkedQuery = query.ToString().Replace('\n', ' ');
                var joinUnion = new[] { " join ", " union " }
                    .Any(a => checkedQuery.Contains(a, StringComparison.InvariantCultureIgnoreCase));

                if (transformations.Count != 0)
                {
                    // Transformations are compiled into the source dialect with no connection
                    // string and the flag false, unlike the split path.
                    query = await databaseSourceHandler.ConstructQueryByTransformations(
                        query,
                        dataSet.DataSource,
                        fields,
                        transformations,
                        null,
                        false,
                        cToken);

                    // Min/max runs against the source database, using the connection string built
                    // from the data source parameters rather than the warehouse.
                    minMaxFields = await databaseSourceHandler.GetMinMaxForNumericFields(
                        connectionString: GetConnectionStringFromParameters(
                            dataSet.DataSource.Parameters),
                        query.ToString(),
                        fields,
                        dataSourceHandler: databaseSourceHandler,
                        dataSource: dataSet.DataSource,
                        preferAlias: true,
                        joinUnion,
                        cToken: cToken);
                }
                else
                {
                    minMaxFields = await databaseSourceHandler.GetMinMaxForNumericFields(
                        connectionString: GetConnectionStringFromParameters(
                            dataSet.DataSource.Parameters),
                        query.ToString(),
                        fields,
                        dataSourceHandler: databaseSourceHandler,
                        dataSource: dataSet.DataSource,
                        preferAlias: true,
                        joinUnion,
                        cToken: cToken);
                }
            }
        }

        // Returns the final query, whether a warehouse load took place, and the min/max values
        // from whichever branch ran.
        return new QueryTransformationInfoObject(
            query,
            firstDwhJoinUnionDataSetId.HasValue,
            minMaxFields);
    }

    ///<inheritdoc/>
    public override Task<object> GetScalarQueryResultAsync(
        QueryBuilder query,
        CancellationToken cToken = default)
    {
        // The public overload passes no connection string, so the private method falls back to the
        // default warehouse connection.
        return GetScalarQueryResultAsync(query, defaultConnectionString: null, cToken);
    }

    private async Task<object> GetScalarQueryResultAsync(
        QueryBuilder query,
        string defaultConnectionString = null,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // A null or empty connection string selects the warehouse connection; any other value
        // opens a connection built from that string.
        using var dwhConnection = string.IsNullOrEmpty(defaultConnectionString)
            ? GetDataWarehouseConnection() as ClickHouseConnection
            : CreateConnection(defaultConnectionString) as ClickHouseConnection;
        // The linked source lets the cancellable command be cancelled either through the caller's
        // token or by the helper itself.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        dwhConnection.Open();
        using var dwhCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(
            dwhConnection,
            ClickhouseConnectionFactory,
            linkedCts.Token);
        dwhCommand.CommandText = query.ToString();
        // The linked source, not just its token, is passed so the executing helper can cancel the
        // running query through it.
        var result = await dwhCommand.ExecuteCancellableScalarAsync(linkedCts);

        // Closed explicitly before returning; the using declarations still dispose the connection
        // and command afterwards.
        await dwhConnection.CloseAsync();
        return result;
    }

    /// <inheritdoc/>
    public override async Task<int> ExecuteNonQueryAsync(
        QueryBuilder query,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        await using var dwhConnection = GetDataWarehouseConnection() as ClickHouseConnection;

        await dwhConnection.OpenAsync(cToken);
        // The helper opens no connection of its own; the connection must already be open, which is
        // why OpenAsync comes first.
        var result = await InitAndExecuteCancellableCommandAsync(linkedCts, dwhConnection, query.ToString());
        await dwhConnection.CloseAsync();

        return result;
    }

    /// <summary>
    /// Internal transformation that maps driver types to storable types
    /// </summary>
    /// <param name="stream">Streaming source to transform</param>
    public static QueryResultStreaming MapToStorableTypes(in QueryResultStreaming stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The callback runs per row and replaces values in place only where GetSystemType reports
        // a mapping; column i is read against FieldsData[i], so row width and field count must
        // match.
        return stream.Apply((s, row) =>
        {
            for (var i = 0; i < row.Length; i++)
            {
                if (GetSystemType(row[i], s.FieldsData[i].DataType, out var mappedValue))
                {
                    row[i] = mappedValue;
                }
            }
        });
    }

    /// <summary>
    /// Provides CREATE TABLE SQL clauses with columns and their types
    /// </summary>
    /// <param name="fieldData">Fields data with their types (e.g. from source schema)</param>
    /// <param name="lowCardinalityMetaInformationDtos">
    /// LowCardinality meta info DTOs for specific fields in the schema
    /// </param>
    private List<string> GetTableColumnDescriptions(
        List<QueryFieldData> fieldData,
        List<LowCardinalityMetaInformationDTO> lowCardinalityMetaInformationDtos)
    {
        var tableColumnDescriptions = new List<string>();

        foreach (var field in fieldData)
        {
            // The alias wins over the column name, so created columns use the names the query
            // exposes.
            var targetName = string.IsNullOrEmpty(field.ColumnAlias)
                ? field.ColumnName
                : field.ColumnAlias;

            // Each entry is the quoted name, a space, and the type, for example a quoted Price
            // followed by its SQL type, or its LowCardinality(...) form.
            var fieldSql = QuoteIdentifier(targetName) + " " +
                           GetLowCardinalityColumnDescription(field, lowCardinalityMetaInformationDtos);

            tableColumnDescriptions.Add(fieldSql);
        }

        return tableColumnDescriptions;
    }

    private string GetLowCardinalityColumnDescription(
        QueryFieldData fieldData,
        List<LowCardinalityMetaInformationDTO> lowCardinalityMetaInformationDtos)
    {
        ArgumentNullException.ThrowIfNull(fieldData);
        ArgumentNullException.ThrowIfNull(lowCardinalityMetaInformationDtos);

        // DTOs are matched to fields by exact, case-sensitive ColumnAlias equality; a field with
        // no matching DTO gets the plain type.
        var lowCardinalityMetaInformationDto = lowCardinalityMetaInformationDtos.FirstOrDefault(dto =>
            dto.ColumnAlias.Equals(fieldData.ColumnAlias));

        // Wrapping needs 1 to 10000 distinct values and a longest value over 8. Example: 250
        // distinct values with max length 12 gives LowCardinality(type); 20000 distinct values, or
        // max length 8, gives the plain type.
        if (lowCardinalityMetaInformationDto is
            {
                UniqValuesCount: > 0 and <= 10000,
                MaxLengthValue: > 8
            })
        {
            return
                $"LowCardinality({GetSqlDataType(fieldData.DataType, fieldData.Nullable, fieldData.Min, fieldData.Max)})";
        }

        // A null type from GetSqlDataType becomes an empty string, so the definition is just the
        // quoted name and a space.
        return GetSqlDataType(fieldData.DataType, fieldData.Nullable, fieldData.Min, fieldData.Max) ?? "";
    }

    /// <summary>
    /// Builds comma-separated list of CREATE TABLE SQL clauses with columns and their types
    /// using LowCardinality detection
    /// </summary>
    /// <param name="fieldData">Fields data with their types (e.g., from source schema)</param>
    /// <param name="etlTableId">An ID of etl table that mapped to this data handler</param>
    /// <returns>List of column definitions</returns>
    internal async Task<List<string>> GetTableColumnDescriptionsWithLowCardinalityAsync(
        List<QueryFieldData> fieldData,
        int etlTableId,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(fieldData);

        try
        {
            // Get LowCardinality DTOs
            var lowCardinalityInfoResult = await LowCardinalityMetaInformationService
                .GetMetaInformationAsync(etlTableId, cToken);

            // When the meta-information service reports failure, columns are built with plain
            // types and no LowCardinality wrapping.
            return lowCardinalityInfoResult.IsSuccess
                ? GetTableColumnDescriptions(fieldData, lowCardinalityInfoResult.Result)
                : GetTableColumnDescriptions(fieldData);
        }
        catch (Exception ex) when (!cToken.IsCancellationRequested)
        {
            // Log the warning but continue without LowCardinality optimization
            Logger.LogWarning(
                ex,
                "LowCardinality analysis failed for ETL table {EtlTableId}. " +
                "String fields will be loaded without LowCardinality and data loading will continue.",
                etlTableId);

            return GetTableColumnDescriptions(fieldData);
        }
    }

    ///<inheritdoc/>
    public override async Task<string> GetRowOrderColumnNameOrDefaultAsync(
        EtlTable etlTable,
        CancellationToken cToken = default)
    {
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        // Schema and table name are both quoted, so names with special characters stay single
        // identifiers in the query.
        var quotedTableSchema = QuoteIdentifier(
            await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken));
        var quotedTableName = QuoteIdentifier(DwhTableNameHelper.GetEtlTableName(etlTable));

        // WHERE 0=1 returns no rows; the query is only used to read the table's column names.
        var query = $"SELECT * FROM {quotedTableSchema}.{quotedTableName} WHERE 0=1";

        using var connection = new ClickHouseConnection(GetDataWarehouseConnectionString());

        await connection.OpenAsync(cToken);

        using var dwhCmd = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(
            connection,
            ClickhouseConnectionFactory,
            linkedCts.Token);

        dwhCmd.CommandText = query;
        using var reader = await dwhCmd.ExecuteCancellableReaderAsync(linkedCts, CommandBehavior.Default);

        // The last column is taken as the row-order column; Last throws if the reader reports no
        // columns.
        var lastColName = reader.GetColumnNames().Last();
        await connection.CloseAsync();
        return lastColName;
    }

    /// <summary>
    /// Provides select statement with NUL symbol replace for Nullable columns "[column] as [alias]"
    /// </summary>
    /// <param name="fields">Fields the creating sql context</param>
    /// <exception cref="ArgumentException"></exception>
    public static string GetReplaceNullSymbolSelectElements(List<QueryFieldData> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // An empty list would join into an empty select list, so it is rejected before any SQL is
        // built.
        if (fields.Count == 0)
        {
            throw new ArgumentException("Query field data could not be empty");
        }

        // Example: a String field aliased Name gives replaceAll("Name", '\0', '') as "Name",
        // stripping NUL characters; an integer field aliased Id gives just "Id". Only ColumnAlias
        // is used, quoted with plain double quotes.
        return string.Join(
            ", ",
            fields.Select(f => f.DataType == DataSetFieldDataType.String
                ? $"replaceAll(\"{f.ColumnAlias}\", '\\0', '') as \"{f.ColumnAlias}\""
                : $"\"{f.ColumnAlias}\""));
    }

    ///<inheritdoc/>
    public override Task<QueryResultStreaming> GetDataSourceQueryResultStreamedAsync(
        DataSource dataSource,
        string readingQuery,
        TimeSpan? timeOut = null,
        string userName = null,
        CancellationToken cToken = default)
    {
        // DWH and DB sources are read with their own connection parameters; every other category
        // is read from the warehouse.
        var connectionString = dataSource.Category is DataSourceCategory.DWH
            or DataSourceCategory.DB
            ? GetConnectionStringFromParameters(dataSource.Parameters)
            : GetDataWarehouseConnectionString();

        return GetQueryResultStreamedInternalAsync(
            connectionString,
            readingQuery,
            timeOut: timeOut,
            userName: userName,
            cToken: cToken);
    }

    /// <inheritdoc/>
    protected override string GetUnionWithDistinctSqlKeyword()
    {
        // DISTINCT removes duplicate rows from the combined result, which ClickHouse expects to be
        // named explicitly after UNION.
        return "UNION DISTINCT";
    }

    /// <inheritdoc/>
    protected override string CreateSqlForCreationEmptyRelationshipShadowTable(string creatingTableSchema, string creatingTableName, QueryFieldData creatingField)
    {
        // Schema, table and column name must all be non-blank because each one is interpolated
        // directly into the DDL below.
        if (string.IsNullOrWhiteSpace(creatingTableSchema))
        {
            throw new ArgumentException("'creatingTableSchema' cannot be null or whitespace.", nameof(creatingTableSchema));
        }

        if (string.IsNullOrWhiteSpace(creatingTableName))
        {
            throw new ArgumentException("'creatingTableName' cannot be null or whitespace.", nameof(creatingTableName));
        }

        ArgumentNullException.ThrowIfNull(creatingField);

        if (string.IsNullOrWhiteSpace(creatingField.ColumnName))
        {
            throw new ArgumentException("'creatingField.ColumnName' cannot be null or whitespace.", nameof(creatingField));
        }

        // Single asserts that the one field produced exactly one column definition.
        var relationshipFieldPlusLowCardinality = GetTableColumnDescriptions(
                [creatingField]) // A LowCardinality optimization is useless here, skipped intentionally
            .Single();

        // MergeTree is keyed by the relationship column, and allow_nullable_key is set from the
        // field's Nullable flag so a nullable key column is accepted only when the field itself is
        // nullable.
        return $$"""
                 {{"CREATE"}} {{"TABLE"}} {{GetTableSchemaPath(creatingTableSchema, creatingTableName)}} (
                     {{relationshipFieldPlusLowCardinality}}
                 )
                 {{"ENGINE"}}=MergeTree()
                 {{"ORDER BY"}} {{QuoteIdentifier(creatingField.ColumnName)}}
                 SETTINGS allow_nullable_key = {{creatingField.Nullable}}
                 """;
    }
}

/*
 * Reshapes ClickHouse tables that hold loaded ETL data. GetEtlTableSchemaOrDefaultAsync joins the
 * registered field list from the application database with live column metadata read from
 * system.columns. Its result drives three operations: widening numeric bounds and nullability to
 * fit a loading query, dropping FixedString length limits, and converting small-dictionary string
 * columns to LowCardinality. Each operation builds a single ALTER or OPTIMIZE statement and runs
 * it on a ClickHouse connection, with a command token linked to the caller's token. When the table
 * is not loaded, the schema lookup returns null: the first two operations then do nothing and the
 * optimizations throw.
 */
using ZaldeTec.Clickhouse.Factories;
using System.Threading;
using ClickHouse.Client.ADO;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.QueryBuilders;
using ZaldeTec.DataHandlers.Types;
using ZaldeTec.DataHandlers.Types.Helpers.ClickHouse;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Extensions;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler: AbstractDataWarehouseHandler, IStorable
{
    /// <summary>
    /// Compares the stored table's columns with the loading query's fields and issues one ALTER
    /// TABLE with a MODIFY COLUMN for each column whose bounds are too narrow or whose nullability
    /// differs.
    /// </summary>
    public async Task ChangeFieldsToStorableTypesAsync(
        string datasetLocationSchema,
        DataSet dataSet,
        QueryBuilder query,
        bool changeStringsTypes = false,
        CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(dataSet, nameof(dataSet));
        ArgumentNullException.ThrowIfNull(dataSet.DataSource, nameof(dataSet.DataSource));
        ArgumentNullException.ThrowIfNull(query, nameof(query));

        // A null schema means the dataset table is not loaded yet, so there is nothing to alter.
        var loadedDatasetTableSchema = await GetEtlTableSchemaOrDefaultAsync(datasetLocationSchema, dataSet, cToken);
        if (loadedDatasetTableSchema is null)
        {
            return;
        }

        // With string changes off, string columns are removed here, and the same flag is passed to
        // GetQuerySchemaAsync. The two arrays must still end up the same length.
        if (!changeStringsTypes)
        {
            loadedDatasetTableSchema = (from tc in loadedDatasetTableSchema
                where tc.QueryFieldData.DataType != Core.Enums.DataSetFieldDataType.String
                select tc).ToArray();
        }

        var queryFieldsInfo = await DataHandlersService
            .GetEtlDatabaseSourceHandler(dataSet.DataSource)
            .GetQuerySchemaAsync(
                dataSet.DataSource,
                query,
                changeStringsTypes,
                cToken);

        // Extra or missing columns on either side abort the operation before any ALTER is built.
        if (loadedDatasetTableSchema.Length != queryFieldsInfo.Length)
        {
            throw new InvalidOperationException(
                "Uploaded dataset schema differs from loading query." +
                $" Query fields count [{queryFieldsInfo.Length}] not equals" +
                $" to uploaded data table" +
                " columns count" +
                $" [{loadedDatasetTableSchema.Length}]");
        }

        var fieldsCount = queryFieldsInfo.Length;
        List<SerializationTypes.QueryFieldData> incorrectTypedColumns = new(fieldsCount);

        // Fields are paired by name, not by position: each table column looks up the query field
        // whose ColumnAlias equals the column's ColumnName.
        for (var i = 0; i < fieldsCount; i++)
        {
            var currentTableField = loadedDatasetTableSchema[i].QueryFieldData;
            var correspondingQueryField =
                queryFieldsInfo.FirstOrDefault(qf =>
                    qf.ColumnAlias == currentTableField.ColumnName)
                ?? throw new InvalidOperationException(
                    "Uploaded dataset schema differs from loading query." +
                    " Cannot find query field with the same alias" +
                    " to uploaded data table column name.");

            var currentTableFieldMin = currentTableField.Min;
            var currentTableFieldMax = currentTableField.Max;
            var correspondingQueryFieldMin = correspondingQueryField.Min;
            var correspondingQueryFieldMax = correspondingQueryField.Max;

            var adjustedMin = combineNullable(currentTableFieldMin, correspondingQueryField.Min, Math.Min);
            var adjustedMax = combineNullable(currentTableFieldMax, correspondingQueryField.Max, Math.Max);

            // A side counts as having bounds if either the table or the query has a value. With
            // nullable operands, a comparison where one side is null yields false, so that case
            // also marks the column for change.
            var minsObtained = currentTableFieldMin != null || correspondingQueryFieldMin != null;
            var maxsObtained = currentTableFieldMax != null || correspondingQueryFieldMax != null;
            // For example, table Min 0 and Max 255 with query Min -5 and Max 100: 0 <= -5 is
            // false, so the column is rewritten with the combined bounds.
            var isMinMaxAdjusted = (!minsObtained || currentTableFieldMin <= correspondingQueryFieldMin) &&
                                   (!maxsObtained || currentTableFieldMax >= correspondingQueryFieldMax);
            var isNullableTypeCorrect = currentTableField.Nullable == correspondingQueryField.Nullable;

            if (!isMinMaxAdjusted || !isNullableTypeCorrect)
            {
                currentTableField.Min = adjustedMin;
                currentTableField.Max = adjustedMax;
                // Nullability only widens: the column becomes nullable if either side is nullable,
                // and it is never made non-nullable.
                currentTableField.Nullable = currentTableField.Nullable || correspondingQueryField.Nullable;
                incorrectTypedColumns.Add(currentTableField);
            }
        }

        if (incorrectTypedColumns.IsNullOrEmpty())
        {
            return;
        }

        var datasetTableSchema = GetEtlTablePath(datasetLocationSchema, dataSet);
        // GetSqlDataType turns each field's type, nullability and adjusted Min and Max into the
        // new column type. All changes go into one comma-joined ALTER statement.
        var alterFieldsToCorrectTypes = incorrectTypedColumns
            .Select(s => (Field: s, DataType: GetSqlDataType(s.DataType, s.Nullable, s.Min, s.Max)))
            .Select(pair => $"MODIFY COLUMN {ExpressionBuilder.Field(pair.Field.ColumnName)} {pair.DataType}");
        var queryChangeFieldsDataTypes = $"ALTER TABLE {datasetTableSchema} {string.Join(", ", alterFieldsToCorrectTypes)}";

        var mainCmdCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        await using var connection = new ClickHouseConnection(GetDataWarehouseConnectionString());
        await InitAndExecuteCancellableCommandAsync(
            mainCmdCts,
            connection,
            queryChangeFieldsDataTypes);
    }

    /// <summary>
    /// Returns the registered fields of a loaded ETL table, filled in with nullability, native type
    /// and size bounds read from ClickHouse. Returns null when the table is not loaded.
    /// </summary>
    public async Task<SerializationTypes.ColumnSchema[]?> GetEtlTableSchemaOrDefaultAsync(
        string etlTableLocationSchema,
        EtlTable etlTable,
        CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
        ArgumentNullException.ThrowIfNull(etlTable.DataSource, nameof(etlTable.DataSource));
        ArgumentNullException.ThrowIfNull(etlTable.DataSource.Parameters, nameof(etlTable.DataSource.Parameters));

        if (!await CheckDataSetLoadedAsync(etlTableLocationSchema, etlTable, cToken: cToken))
        {
            return null;
        }

        // Registered fields come from the application database. Their stored ColumnAlias becomes
        // ColumnName, the name matched against ClickHouse column names below.
        var datasetFieldsInfo = await DatabaseContext.EtlTableFields
            .Where(f => f.EtlTableId == etlTable.Id)
            .Select(dsf => new SerializationTypes.ColumnSchema
            {
                QueryFieldData = new SerializationTypes.QueryFieldData
                {
                    ColumnAlias = null,
                    ColumnName = dsf.ColumnAlias,
                    DataType = dsf.DataType
                },
                NativeColumnType = null
            })
            .ToArrayAsync(cToken);

        var mainCmdCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        var dwhConnString = GetDataWarehouseConnectionString();
        var tableNameWithoutPrefix = ETL.Helpers.DwhTableNameHelper.GetEtlTableName(etlTable);
        using var dwhConnection = new ClickHouseConnection(dwhConnString);
        using var dwhCmd = dwhConnection.CreateCancellableCommand(ClickhouseConnectionFactory, mainCmdCts.Token);
        dwhCmd.CommandText = CreateShowColumnsQueryString(
            etlTableLocationSchema,
            tableNameWithoutPrefix);

        // Rows arrive in column position order and cover only columns that are not part of the
        // sorting or primary key. Registered key columns are still in the result, but keep the
        // values set above and are never updated here.
        using var reader = await dwhCmd.ExecuteCancellableReaderAsync(mainCmdCts);
        while (await reader.ReadAsync(cToken))
        {
            var fieldAlias = await reader.GetFieldValueAsync<string>(reader.GetOrdinal("name"), cToken);
            var currentColumn = datasetFieldsInfo.FirstOrDefault(dsf =>
                dsf.QueryFieldData.ColumnName == fieldAlias);
            // A ClickHouse column without a registered field is treated as a schema mismatch, not
            // skipped.
            var currentField = currentColumn?.QueryFieldData
                ?? throw new InvalidOperationException(
                    "Got unregistered field from dataset storage table.");

            // is_nullable comes from ilike, which returns UInt8, so it is read as a byte. A value
            // of 1 means the type text contains Nullable.
            currentField.Nullable = await reader.GetFieldValueAsync<byte>(reader.GetOrdinal("is_nullable"), cToken) == 1;
            var fieldType = await reader.GetFieldValueAsync<string>(reader.GetOrdinal("type"), cToken);
            currentColumn.NativeColumnType = fieldType;

            if (currentField.DataType == Core.Enums.DataSetFieldDataType.String)
            {
                // ExpressionBuilder.GetSqlType converts only FixedStrings with length
                var fixedStringPattern = new System.Text.RegularExpressions.Regex(@"FixedString\((\d*)\)");
                var matched = fixedStringPattern.Match(fieldType);
                // For example, "Nullable(FixedString(16))" gives Max = 16. A plain String type
                // does not match, so Max stays unset.
                if (matched.Success)
                {
                    currentField.Max = long.Parse(matched.Groups[1].ToString());
                }
            }
            else if (currentField.DataType == Core.Enums.DataSetFieldDataType.Numeric)
            {
                // Bounds come from the ClickHouse integer type name. A maximum above long.MaxValue
                // is clamped so that it fits the long Max field.
                var (min, max) = ClickHouseTypeBoundsMapper.GetIntegerBounds(fieldType);
                currentField.Min = min;
                currentField.Max = max > long.MaxValue ? long.MaxValue : (long)max;
            }
        }

        return datasetFieldsInfo;
    }

    /// <summary>
    /// Builds a system.columns query that lists name, type and a nullable flag for non-key columns,
    /// ordered by position. Schema and table names are embedded as escaped string literals.
    /// </summary>
    private static string CreateShowColumnsQueryString(string schema, string table)
    {
        ArgumentException.ThrowIfNullOrEmpty(schema);
        ArgumentException.ThrowIfNullOrEmpty(table);

        var escapedSchema = EscapeStringLiteral(schema);
        var escapedTable = EscapeStringLiteral(table);

        return
            $"SELECT" +
            $"\n    name," +
            $"\n    type," +
            $"\n    ilike(type, '%Nullable%') as is_nullable" +
            $"\nFROM system.columns" +
            $"\nWHERE database='{escapedSchema}'" +
            $" and table='{escapedTable}'" +
            $" and is_in_sorting_key=0 and is_in_primary_key=0" +
            $"\nORDER BY \"position\"";
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. The opposite order would double the
    /// backslashes added for quotes. For example, a'b becomes a\'b.
    /// </summary>
    private static string EscapeStringLiteral(string value) =>
        value.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>
    /// Replaces each FixedString(n) column type with String, so stored strings have no length
    /// limit. Wrappers are kept, so "Nullable(FixedString(8))" becomes "Nullable(String)".
    /// </summary>
    public async Task UnsetStringColumnsLimitationsAsync(DataSet dataSet, CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(dataSet, nameof(dataSet));
        ArgumentNullException.ThrowIfNull(dataSet.DataSource, nameof(dataSet.DataSource));
        ArgumentNullException.ThrowIfNull(dataSet.DataSource.Parameters, nameof(dataSet.DataSource.Parameters));

        if (!await CheckDataSetLoadedAsync(dataSet, cToken: cToken))
        {
            return;
        }

        var mainCmdCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        var dwhConnString = GetDataWarehouseConnectionString();

        // Unlike the schema-parameter methods, this one resolves the storage schema from the
        // dataset id and later builds the table path with GetDatasetTablePathAsync.
        var schemaName = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(dataSet.Id, cToken);
        var tableNameWithoutPrefix = ETL.Helpers.DwhTableNameHelper.GetEtlTableName(dataSet);
        using var dwhConnection = new ClickHouseConnection(dwhConnString);
        using var dwhCmd = dwhConnection.CreateCancellableCommand(ClickhouseConnectionFactory, mainCmdCts.Token);
        dwhCmd.CommandText = CreateShowColumnsQueryString(schemaName, tableNameWithoutPrefix);
        using var reader = await dwhCmd.ExecuteCancellableReaderAsync(mainCmdCts);
        var modifyColsParts = new List<string>();
        while (await reader.ReadAsync(cToken))
        {
            var fixedStringType = await reader.GetFieldValueAsync<string>(reader.GetOrdinal("type"), cToken);
            const string fixedStringTypePattern = "(FixedString\\(\\d*\\))";
            var newType = System.Text.RegularExpressions.Regex
                .Replace(fixedStringType, fixedStringTypePattern, "String");

            // Only columns whose type text was changed by the replacement get a MODIFY clause. Key
            // columns never appear because the column query leaves them out.
            if (newType != fixedStringType)
            {
                var colName = await reader.GetFieldValueAsync<string>(reader.GetOrdinal("name"), cToken);
                modifyColsParts.Add($"MODIFY COLUMN {ExpressionBuilder.Field(colName)} {newType}");
            }
        }

        if (modifyColsParts.IsNullOrEmpty())
        {
            return;
        }

        // The same linked token source serves both the column query and the ALTER, so cancelling
        // the caller's token stops either step.
        var datasetTableSchema = await GetDatasetTablePathAsync(dataSet, cToken);
        var modifyColsQuery = $"ALTER TABLE {datasetTableSchema} {string.Join(", ", modifyColsParts)}";
        await using var connection = new ClickHouseConnection(GetDataWarehouseConnectionString());
        await InitAndExecuteCancellableCommandAsync(
            mainCmdCts,
            connection,
            modifyColsQuery);
    }

    /// <summary>
    /// Runs OPTIMIZE TABLE ... FINAL on a loaded ETL table, using a connection whose timeout comes
    /// from GetDwhStorageOptimisationsPerformingTimeout.
    /// </summary>
    public async Task PerformStorageOptimizationsAsync(
        string etlTableLocationSchema,
        EtlTable etlTable,
        TimeSpan? timeout = null,
        CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));

        var performingTimeout = GetDwhStorageOptimisationsPerformingTimeout(timeout);
        ClickHouseConnectionStringBuilder dwhConnStrBuilder = new(GetDataWarehouseConnectionString())
        {
            Timeout = performingTimeout
        };

        await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(
            dwhConnStrBuilder.ConnectionString,
            default,
            performingTimeout,
            cToken);

        // The schema is used only as a loaded check. A null result raises an error instead of
        // silently skipping the optimization.
        var datasetSchema = await GetEtlTableSchemaOrDefaultAsync(etlTableLocationSchema, etlTable, cToken);
        if (datasetSchema is null)
        {
            throw new InvalidOperationException(
                $"Dataset {etlTable.Id} is not already loaded. Cannot perform optimizations.");
        }

        var datasetTableSchema = GetEtlTablePath(etlTableLocationSchema, etlTable);
        var optimizeTable = new QueryBuilder(this, $"OPTIMIZE TABLE {datasetTableSchema} FINAL");

        var mainCmdCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        // The connection from the factory is opened here, after the loaded check, and closed once
        // the statement finishes.
        await connection.OpenAsync(cToken);
        await InitAndExecuteCancellableCommandAsync(
            mainCmdCts,
            connection,
            optimizeTable.ToString());
        await connection.CloseAsync();
    }

    /// <summary>
    /// Converts string columns to LowCardinality when they have few distinct values and long enough
    /// values. It measures each candidate with two aggregate queries, then issues one ALTER TABLE.
    /// </summary>
    public async Task ApplyLowCardinalityOptimizationAsync(
        string etlTableLocationSchema,
        EtlTable etlTable,
        TimeSpan? timeout = null,
        CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));

        var performingTimeout = GetDwhStorageOptimisationsPerformingTimeout(timeout);
        ClickHouseConnectionStringBuilder dwhConnStrBuilder = new(GetDataWarehouseConnectionString())
        {
            Timeout = performingTimeout
        };

        await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(
            dwhConnStrBuilder.ConnectionString,
            default,
            performingTimeout,
            cToken);

        var datasetSchema = await GetEtlTableSchemaOrDefaultAsync(etlTableLocationSchema, etlTable, cToken);
        if (datasetSchema is null)
        {
            throw new InvalidOperationException(
                $"Dataset {etlTable.Id} is not already loaded. Cannot perform optimizations.");
        }

        var datasetTableSchema = GetEtlTablePath(etlTableLocationSchema, etlTable);

        var allowedLowCardinalityTypes = new[]
        {
            Core.Enums.DataSetFieldDataType.String,
        };

        // Only String fields are candidates. The list order sets the column order of both
        // aggregate queries and the later zip.
        var lowCardinalityCandidates = datasetSchema
                                       .Where(c => allowedLowCardinalityTypes.Contains(c.QueryFieldData.DataType))
                                       .ToList();
        if (lowCardinalityCandidates.Any())
        {
            // Compute COUNT(DISTINCT) for target columns
            {
                // A single row holds one COUNT(DISTINCT) per candidate, in candidate order.
                // Cast<ulong> unboxes each value, so each must arrive as a 64-bit unsigned count.
                QueryBuilder query = new(this)
                {
                    SelectPart = ExpressionBuilder.GetSelectPart(lowCardinalityCandidates
                        .Select(candidate =>
                            $"COUNT(DISTINCT {ExpressionBuilder.Field(candidate.QueryFieldData.ColumnName)})")
                        .ToList()),
                    FromPart = datasetTableSchema
                };

                IEnumerable<ulong> uniqValuesResult;

                using (var queryResultStreaming = await GetQueryResultStreamedAsync(query.ToString(), null, cToken))
                {
                    uniqValuesResult = queryResultStreaming.RowsDataStreaming
                                                           .SingleOrDefault()?.Cast<ulong>()!;
                }

                // COALESCE turns MAX(LENGTH) on an empty table into 0, so every candidate still
                // gets a numeric length.
                QueryBuilder maxLengthOfValues = new(this)
                {
                    SelectPart = ExpressionBuilder.GetSelectPart(
                        lowCardinalityCandidates.Select(candidate =>
                                $"COALESCE(MAX(LENGTH({ExpressionBuilder.Field(candidate.QueryFieldData.ColumnName)})), 0)")
                            .ToList()),
                    FromPart = datasetTableSchema
                };

                IEnumerable<ulong>? uniqValueSizes = null;

                using (var queryResultStreaming =
                             await GetQueryResultStreamedAsync(maxLengthOfValues.ToString(), null, cToken))
                {
                    uniqValueSizes = queryResultStreaming.RowsDataStreaming
                                                         .SingleOrDefault()?.Cast<ulong>()!;
                }

                // The candidates, distinct counts and maximum lengths are zipped by position. Zip
                // stops at the shortest of the three sequences.
                var alterLowCardinalityParts = lowCardinalityCandidates
                                               .Zip(uniqValuesResult, uniqValueSizes)
                                               .Where(p =>
                                               {
                                                   var uniqValuesCount = p.Second;
                                                   // For example, 500 distinct values with maximum
                                                   // length 20 are converted. An empty column (0
                                                   // distinct), 20000 distinct values, or a maximum
                                                   // length of 8 or less leave the column unchanged.
                                                   return uniqValuesCount > 0 && uniqValuesCount <= 10000 &&
                                                          /* > LowCardinality overhead */ p.Third > 8;
                                               })
                                               .Select(p =>
                                                   $"MODIFY COLUMN {ExpressionBuilder.Field(p.First.QueryFieldData.ColumnName)} {makeLowCardinality(p.First.NativeColumnType)}");

                var alterLowCardinalityPartsStr = string.Join(", ", alterLowCardinalityParts);
                // When no column passes the filter, the joined text is empty and no ALTER is sent.
                // The connection is then never opened.
                if (!string.IsNullOrEmpty(alterLowCardinalityPartsStr))
                {
                    var makeLowCardinalityQuery = $"ALTER TABLE {datasetTableSchema} {alterLowCardinalityPartsStr}";
                    var mainCmdCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
                    await connection.OpenAsync(cToken);
                    await InitAndExecuteCancellableCommandAsync(
                        mainCmdCts,
                        connection,
                        makeLowCardinalityQuery);
                    await connection.CloseAsync();
                }
            }
        }
    }
}

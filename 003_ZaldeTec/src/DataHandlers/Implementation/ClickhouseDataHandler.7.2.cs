/*
 * Handles ClickHouse warehouse work for the data handler: narrowing the schema tree a data source
 * may see, building column type text for new tables, reading the stored schema of a loaded table,
 * tuning loaded tables and listing shadow-table columns. A column gets LowCardinality when its
 * distinct-value count is between 1 and 10,000 and its longest value is over 8 characters; both
 * the CREATE path and PerformStorageOptimizationsAsync use this rule.
 * PerformStorageOptimizationsAsync needs the table to exist, since it first asks
 * GetTableSchemaOrDefaultAsync, which in turn asks CheckTableExistenceAsync without the row check.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Localization;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.Calculations;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.Entities;
using ZaldeTec.DataHandlers.LocalizedResources;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.DataHandlers.Types.Helpers.ClickHouse;
using ZaldeTec.DataHandlers.Types.Mappers;
using ZaldeTec.DataHandlers.Types.Providers;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ExternalUserImport.BusinessLogic;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Filters;
using ZaldeTec.Filters.Condition;
using ZaldeTec.Filters.Condition.Match;
using ZaldeTec.Filters.Helpers;
using ZaldeTec.Infrastructure.Builders;
using ZaldeTec.Infrastructure.Builders.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.QueryResultProcessor.Cache.Configuration;
using ZaldeTec.Serialization;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSource;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Infrastructure.CacheKeyGeneration;
using ZaldeTec.Infrastructure.Configuration.Repositories;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        /// <summary>
        /// Starts from the base schema tree and narrows it in up to three steps. Non-personal
        /// sources, when the schema series is not InternalSingle, keep only the schema named by
        /// their Database parameter. Read-only warehouse sources are filtered again. Personal
        /// models lose the schemas that hold shadow tables and section access tables.
        /// </summary>
        public override async Task<List<DataSourceSchemaTreeViewModel>> GetSchemaTreeAsync(
            ZaldeTec.Models.DataSource dataSource,
            CancellationToken cToken = default)
        {
            List<DataSourceSchemaTreeViewModel> treeViews = await base.GetSchemaTreeAsync(dataSource, cToken);
            if (dataSource.Category != DataSourceCategory.WorkspacePersonalModel &&
                Settings.DataSourceSettings.ClickHouse.SchemaSeries != SchemasSeries.InternalSingle)
            {
                string workspaceDatabase = PrepareDataSourceFieldParameters(dataSource.Parameters, false)["Database"];
                // Ordinal comparison is case-sensitive, so a schema named "Sales" is dropped when
                // the parameter is "sales".
                treeViews = [.. treeViews.Where(x => string.Equals(x.Name, workspaceDatabase, StringComparison.Ordinal))];
            }
            if (DatasourceConditionsHelper.IsReadOnlyDwh(dataSource))
            {
                treeViews = GetFilteredSchemeTreeViews(dataSource, treeViews);
            }
            if (dataSource.Category == DataSourceCategory.WorkspacePersonalModel)
            {
                treeViews.RemoveAll(x =>
                    DwhSchemaHelper.CheckSchemaNameForStoringShadowTables(x.Name) ||
                    DwhSchemaHelper.CheckSchemaNameForSectionAccessTables(x.Name));
            }
            return treeViews;
        }

        /// <summary>
        /// Rewrites each row of the stream through Apply: a cell is passed to IsTypeInvalid with
        /// the data type of the field at the same index, and only when that reports a mismatch is
        /// the cell replaced by the mapped value. Cells that pass are left untouched, and the row
        /// length must not exceed the FieldsData count.
        /// </summary>
        private static QueryResultStreaming MapToStorableTypes(in QueryResultStreaming stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            return stream.Apply((s, row) =>
            {
                for (var i = 0; i < row.Length; i++)
                {
                    if (IsTypeInvalid(row[i], s.FieldsData[i].DataType, out var mappedValue))
                    {
                        row[i] = mappedValue;
                    }
                }
            });
        }

        /// <summary>
        /// Produces one "quoted name plus type" entry per field, in input order. The alias is used
        /// as the column name when it is non-empty, otherwise the plain column name. The
        /// low-cardinality lookup below matches on ColumnAlias itself, not on this fallback name.
        /// </summary>
        private List<string> GetTableColumnDescriptions(List<QueryFieldData> fieldData, List<LowCardinalityMetaInformationDTO> lowCardinalityMetaInformationDtos)
        {
            var result = new List<string>();
            foreach (QueryFieldData currentField in fieldData)
            {
                string columnAlias = string.IsNullOrEmpty(currentField.ColumnAlias) ? currentField.ColumnName : currentField.ColumnAlias;
                string currentFieldDescription = QuoteIdentifier(columnAlias) + " " + GetLowCardinalityColumnDescription(currentField, lowCardinalityMetaInformationDtos);
                result.Add(currentFieldDescription);
            }
            return result;
        }

        /// <summary>
        /// Looks up the first DTO whose alias equals the field's alias (case-sensitive). When found
        /// with 1 to 10,000 unique values and a longest value over 8, the SQL type is wrapped; e.g.
        /// 500 unique values of max length 12 give "LowCardinality(&lt;type&gt;)", while 500 values
        /// of max length 6, or 0 values, give the plain type.
        /// </summary>
        private string GetLowCardinalityColumnDescription(QueryFieldData fieldData, List<LowCardinalityMetaInformationDTO> lowCardinalityMetaInformationDtos)
        {
            ArgumentNullException.ThrowIfNull(fieldData);
            ArgumentNullException.ThrowIfNull(lowCardinalityMetaInformationDtos);
            LowCardinalityMetaInformationDTO? lowCardinalityMetaInformation = lowCardinalityMetaInformationDtos
                .FirstOrDefault(dto => dto.ColumnAlias.Equals(fieldData.ColumnAlias));
            if (lowCardinalityMetaInformation is not null)
            {
                int uniqValuesCount = lowCardinalityMetaInformation.UniqValuesCount;
                if (uniqValuesCount is > 0 and <= 10_000 && lowCardinalityMetaInformation.MaxLengthValue > 8)
                {
                    return "LowCardinality(" + GetSqlDataType(fieldData.DataType, fieldData.Nullable, fieldData.Min, fieldData.Max) + ")";
                }
            }
            // A null type from GetSqlDataType yields an empty description on this path.
            return GetSqlDataType(fieldData.DataType, fieldData.Nullable, fieldData.Min, fieldData.Max) ?? "";
        }

        /// <summary>
        /// Returns the name of the last column of the ETL table's storage table, read from result
        /// metadata rather than from any row. The command is bound to a token source linked to the
        /// caller's token, so cancelling the caller also cancels the query. Last() throws if the
        /// table reports no columns.
        /// </summary>
        public override async Task<string> GetRowOrderColumnNameOrDefaultAsync(EtlTable etlTable, CancellationToken cToken = default)
        {
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
            string storageSchemaPath = QuoteIdentifier(await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken));
            string storageTablePath = QuoteIdentifier(DwhTableNameHelper.GetEtlTableName(etlTable));
            // The false predicate returns no rows, but the reader still carries the full column
            // list.
            string query = $"SELECT * FROM {storageSchemaPath}.{storageTablePath} WHERE 0=1";
            using var connection = new ClickHouseConnection(GetDataWarehouseConnectionString());
            await connection.OpenAsync(cToken);
            using var dwhCmd = connection.CreateCancellableCommand(ClickhouseConnectionFactory, linkedCts.Token);
            dwhCmd.CommandText = query;
            using var reader = await dwhCmd.ExecuteCancellableReaderAsync(linkedCts, CommandBehavior.Default);
            var lastColName = reader.GetColumnNames().Last();
            await connection.CloseAsync();
            return lastColName;
        }

        /// <summary>
        /// Builds a SELECT list that strips NUL characters from text columns and keeps every alias.
        /// For Name (Text) and Age (Integer) the result is: replaceAll("Name", '\0', '') as "Name",
        /// "Age". The C# escape "\\0" puts the two characters backslash and zero into the SQL
        /// literal. An empty list throws instead of producing an empty SELECT.
        /// </summary>
        public static string GetReplaceNullSymbolSelectElements(List<QueryFieldData> fields)
        {
            ArgumentNullException.ThrowIfNull(fields);
            if (fields.Count == 0)
            {
                throw new ArgumentException("Query field data could not be empty");
            }
            return string.Join(", ", fields.Select(f =>
                f.DataType == DataSetFieldDataType.Text
                    ? $"replaceAll(\"{f.ColumnAlias}\", '\\0', '') as \"{f.ColumnAlias}\""
                    : $"\"{f.ColumnAlias}\""));
        }
        
        public override Task<QueryResultStreaming> GetDataSourceQueryResultStreamedAsync(
            ZaldeTec.Models.DataSource dataSource, 
            string readingQuery, 
            TimeSpan? timeOut = null, 
            string? userName = null, 
            CancellationToken cToken = default)
        {
            // Model data sources carry their own connection parameters; every other category reads
            // from the shared warehouse connection.
            string connectionString = dataSource.Category is DataSourceCategory.DwhModel or DataSourceCategory.WorkspacePersonalModel
                ? GetConnectionStringFromParameters(dataSource.Parameters)
                : GetDataWarehouseConnectionString();
            return GetQueryResultStreamedInternalAsync(connectionString, readingQuery, timeOut, false, userName, cToken);
        }

        /// <summary>
        /// Sets the text on the given command and runs it through the cancellable extension, so
        /// cancelling the passed token source stops execution.
        /// </summary>
        public static Task<int> InitAndExecuteCancellableCommandAsync(
            CancellationTokenSource tokenSource, 
            ClickHouseCommand command, 
            string commandText)
        {
            command.CommandText = commandText;
            return command.ExecuteCancellableNonQueryAsync(tokenSource);
        }

        /// <summary>
        /// ClickHouse needs the explicit DISTINCT form for a deduplicating union.
        /// </summary>
        protected override string GetUnionWithDistinctSqlKeyword() => "UNION DISTINCT";

        /// <summary>
        /// Validates schema, table and column name, then emits a one-column MergeTree table sorted
        /// by that column. The Nullable flag is interpolated as a C# bool, so the setting reads
        /// "allow_nullable_key = True" or "= False"; a nullable sort key needs that setting.
        /// </summary>
        protected override string CreateSqlForCreationEmptyRelationshipShadowTable(
            string creatingTableSchema, 
            string creatingTableName, 
            QueryFieldData creatingField)
        {
            if (string.IsNullOrWhiteSpace(creatingTableSchema))
            {
                throw new ArgumentException($"'{nameof(creatingTableSchema)}' cannot be null or whitespace.", nameof(creatingTableSchema));
            }
            if (string.IsNullOrWhiteSpace(creatingTableName))
            {
                throw new ArgumentException($"'{nameof(creatingTableName)}' cannot be null or whitespace.", nameof(creatingTableName));
            }
            ArgumentNullException.ThrowIfNull(creatingField);
            if (string.IsNullOrWhiteSpace(creatingField.ColumnName))
            {
                throw new ArgumentException($"'{nameof(creatingField)}.{nameof(creatingField.ColumnName)}' cannot be null or whitespace.", nameof(creatingField));
            }
            // The list holds a single field, so index 0 is its only column description.
            return $"CREATE TABLE {GetTableSchemaPath(creatingTableSchema, creatingTableName)} (\n    " +
                    $"{GetTableColumnDescriptions([creatingField])[0]}" +
                    "\n)\n" +
                    $"ENGINE=MergeTree()\n" +
                    $"ORDER BY {QuoteIdentifier(creatingField.ColumnName)}\n" +
                    $"SETTINGS allow_nullable_key = {creatingField.Nullable}";
        }

        /// <summary>
        /// Tunes a loaded table in place. Text columns are candidates; two one-row aggregate
        /// queries give, per candidate and in candidate order, the distinct-value count and the
        /// longest value. Qualifying columns are switched to LowCardinality in one ALTER, then
        /// OPTIMIZE FINAL merges the parts. Throws when the table is not loaded.
        /// </summary>
        public async Task PerformStorageOptimizationsAsync(string tableLocationSchema, string tableName, CancellationToken cToken = default)
        {
            using var connection = GetDataWarehouseConnection() as ClickHouseConnection;
            // The ALTER and OPTIMIZE statements run on this connection; the schema and statistics
            // queries are issued through other helpers.
            await connection!.OpenAsync();
            ColumnSchema[] storedTableSchema = await GetTableSchemaOrDefaultAsync(tableLocationSchema, tableName, cToken)
                ?? throw new InvalidOperationException($"Table {QuoteIdentifier(tableLocationSchema)}.{QuoteIdentifier(tableName)} is not already loaded. Cannot perform optimizations.");
            string tableSchemaPath = GetTableSchemaPath(tableLocationSchema, tableName);
            // Only text columns are considered for LowCardinality.
            var allowedLowCardinalityTypes = new DataSetFieldDataType[]
            {
                DataSetFieldDataType.Text,
            };
            var lowCardinalityCandidates = storedTableSchema
                .Where(c => allowedLowCardinalityTypes.Contains(c.QueryFieldData.DataType))
                .ToList();
            if (lowCardinalityCandidates.Any())
            {
                var uniqValuesQueryBuilder = new QueryBuilder(this)
                {
                    SelectPart = ExpressionBuilder.GetSelectPart(
                        lowCardinalityCandidates
                            .Select(candidate => $"COUNT(DISTINCT {QuoteIdentifier(candidate.QueryFieldData.ColumnName)})")
                            .ToList(),
                        distinct: false),
                    FromPart = tableSchemaPath
                };
                IEnumerable<ulong> uniqValuesResult;
                using (var uniqValuesQueryResponseStream = await GetQueryResultStreamedAsync(uniqValuesQueryBuilder.ToString(), cToken: cToken))
                {
                    // Single() requires exactly one aggregate row; Cast<ulong> requires each value
                    // to be a boxed UInt64, which COUNT(DISTINCT) returns, and throws
                    // InvalidCastException otherwise.
                    uniqValuesResult = uniqValuesQueryResponseStream.RowsDataStreaming.Single().Cast<ulong>();
                }
                // COALESCE turns a NULL maximum into 0 so every value can be cast to ulong.
                var maxLengthQueryBuilder = new QueryBuilder(this)
                {
                    SelectPart = ExpressionBuilder.GetSelectPart(
                        lowCardinalityCandidates
                            .Select(candidate => $"COALESCE(MAX(LENGTH({QuoteIdentifier(candidate.QueryFieldData.ColumnName)})), 0)")
                            .ToList(),
                        distinct: false),
                    FromPart = tableSchemaPath
                };
                IEnumerable<ulong>? maxLengthResult = null;
                using (var uniqValuesQueryResponseStream = await GetQueryResultStreamedAsync(maxLengthQueryBuilder.ToString(), cToken: cToken))
                {
                    maxLengthResult = uniqValuesQueryResponseStream.RowsDataStreaming.Single().Cast<ulong>();
                }
                // Zip pairs the three sequences by position, which relies on both queries listing
                // columns in candidate order. Example: City and Code with counts 120 and 50,000
                // and max lengths 14 and 5; only City passes (120 in range, 14 > 8) and yields one
                // MODIFY COLUMN clause.
                IEnumerable<string> sourceData = lowCardinalityCandidates
                   .Zip(uniqValuesResult, maxLengthResult)
                   .Where(p => p.Second > 0 && p.Second <= 10_000 && p.Third > 8)
                   .Select(p => $"MODIFY COLUMN {QuoteIdentifier(p.First.QueryFieldData.ColumnName)} {GetLowCardinalityNativeType(p.First.NativeColumnType)}");
                string orderedUniqValuesLowCardinalityMet = string.Join(", ", sourceData);
                // An empty join means no column qualified, so no ALTER is sent.
                if (!string.IsNullOrEmpty(orderedUniqValuesLowCardinalityMet))
                {
                    string lowCardinalityImprovementCommandText = "ALTER TABLE " + tableSchemaPath + " "
                                 + orderedUniqValuesLowCardinalityMet;
                    await ExecuteNonQueryAsync(connection, lowCardinalityImprovementCommandText, cToken);
                }
            }
            // Runs whether or not any column was altered.
            await ExecuteNonQueryAsync(connection, "OPTIMIZE TABLE " + tableSchemaPath + " FINAL", cToken);
        }

        /// <summary>
        /// Checks if table exists. Checks if there any rows in the table (if specified).
        /// </summary>
        public async Task<bool> CheckTableExistenceAsync(
            string storageSchema, 
            string tableName,
            bool checkAnyRowsExistence = true,
            CancellationToken cToken = default)
        {
            // EXISTS TABLE returns a UInt8 0 or 1, unboxed here as byte; the row check reuses the
            // same form, so an empty table gives 0 and returns false.
            string tableShemaPath = GetTableSchemaPath(storageSchema, tableName);
            var tableExistsQueryBuilder = new QueryBuilder(this, "EXISTS TABLE " + tableShemaPath);
            if ((byte) await GetScalarQueryResultAsync(tableExistsQueryBuilder, cToken) == 0)
            {
                return false;
            }
            if (checkAnyRowsExistence)
            {
                var checkRowsExistenceQueryBuilder = new QueryBuilder(this, "SELECT COUNT(*) >= 1 FROM " + tableShemaPath);
                return (byte) await GetScalarQueryResultAsync(checkRowsExistenceQueryBuilder, cToken) == 1;
            }
            return true;
        }
        
        /// <summary>
        /// Returns uploaded table columns schema.
        /// If table not exist - returns null.
        /// </summary>
        public async Task<ColumnSchema[]?> GetTableSchemaOrDefaultAsync(
            string tableLocationSchema,
            string tableName,
            CancellationToken cToken = default)
        {
            // Reads the schema in two passes. A SchemaOnly read gives column names and mapped data
            // types; a column-listing query then fills nullability, the native ClickHouse type and
            // numeric bounds into those same objects. Returns null only when the table is absent.
            if (string.IsNullOrWhiteSpace(tableLocationSchema))
            {
                throw new ArgumentException($"'{nameof(tableLocationSchema)}' cannot be null or whitespace.", nameof(tableLocationSchema));
            }
            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException($"'{nameof(tableName)}' cannot be null or whitespace.", nameof(tableName));
            }
            CheckHeaderRestrictionsAndThrow(tableLocationSchema, tableName);
            // Row presence is not required, so an empty table still yields its schema.
            if (!await CheckTableExistenceAsync(tableLocationSchema, tableName, false, cToken))
            {
                return null;
            }
            using var dwhConnection = GetDataWarehouseConnection() as ClickHouseConnection;
            await dwhConnection!.OpenAsync(cToken);
            ColumnSchema[] datasetFieldsInfo;
            using (var tableSchemaCmd = dwhConnection.CreateCommand())
            {
                tableSchemaCmd.CommandText = $"""
                    SELECT * FROM
                    {GetTableSchemaPath(tableLocationSchema, tableName)}
                    """;
                using DbDataReader tableSchemaReader = await tableSchemaCmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly);
                // ColumnAlias is cleared and the reader's alias becomes ColumnName, which is the
                // key the second pass matches on.
                datasetFieldsInfo = [.. GetReaderFieldsData(tableSchemaReader).Select(f => new ColumnSchema
                {
                    QueryFieldData = new QueryFieldData
                    {
                        ColumnAlias = null,
                        ColumnName = f.ColumnAlias,
                        DataType = f.DataType
                    },
                    NativeColumnType = null,
                })];
            }
            using var dwhCmd = dwhConnection.CreateCommand();
            dwhCmd.CommandText = CreateShowColumnsQueryString(tableLocationSchema, tableName);
            using DbDataReader reader = await dwhCmd.ExecuteReaderAsync(cToken);
            while (await reader.ReadAsync(cToken))
            {
                string fieldAlias = await reader.GetFieldValueAsync<string>("name", cToken);
                // Exact-name lookup; a column listed by the second query but not seen in the first
                // pass throws.
                ColumnSchema? currentColumn = datasetFieldsInfo.FirstOrDefault(dsf => dsf.QueryFieldData.ColumnName == fieldAlias);
                QueryFieldData? currentField = currentColumn?.QueryFieldData;
                if (currentField is null)
                {
                    throw new InvalidOperationException("Got unregistered field from dataset storage table.");
                }
                // The column listing reports nullability as a byte flag, 1 meaning nullable.
                currentField.Nullable = await reader.GetFieldValueAsync<byte>("is_nullable", cToken) == 1;
                string type = await reader.GetFieldValueAsync<string>("type", cToken);
                currentColumn!.NativeColumnType = type;
                if (currentField.DataType == DataSetFieldDataType.Text)
                {
                    // For FixedString(N) the length N becomes Max, e.g. FixedString(16) gives Max
                    // 16; a plain String type leaves Max unchanged.
                    Regex encodingRegex = new("FixedString\\((\\d*)\\)");
                    Match match = encodingRegex.Match(type);
                    if (match.Success)
                    {
                        currentField.Max = long.Parse(match.Groups[1].ToString());
                    }
                }
                else if (currentField.DataType == DataSetFieldDataType.Integer)
                {
                    // The upper bound is clamped before the cast because an unsigned 64-bit type's
                    // maximum exceeds long.MaxValue; for UInt64 Max becomes long.MaxValue.
                    var (lowerBoundDb, upperBoundDb) = ClickHouseTypeBoundsMapper.GetIntegerBounds(type);
                    currentField.Min = (long) lowerBoundDb;
                    currentField.Max = (long) (upperBoundDb > long.MaxValue ? long.MaxValue : upperBoundDb);
                }
            }
            return datasetFieldsInfo;
        }

        /// <summary>
        /// Lists every column of every table in the shadow-table database as one descriptor per
        /// column, so a table with three columns gives three descriptors. The creation time is
        /// taken from the third underscore-separated part of the table name, read as UTC ticks.
        /// Fewer than three parts throw IndexOutOfRangeException and a non-numeric part throws
        /// FormatException.
        /// </summary>
        public override async Task<IEnumerable<ShadowTableDescriptor>> FindAllRelationshipShadowTablesAsync(CancellationToken cToken = default)
        {
            using DbConnection connection = GetDataWarehouseConnection();
            using DbCommand command = connection.CreateCommand();
            
            command.CommandText = $"""
                SELECT
                    database,
                    table,
                    name
                FROM system.columns
                WHERE
                database = '{DwhSchemasProvider.GetShadowTablesSchemaName()}'
                """;
            
            var shadowTables = new List<ShadowTableDescriptor>();
            using DbDataReader reader = await command.ExecuteReaderAsync(cToken);
            while (await reader.ReadAsync(cToken))
            {
                string databaseName = await reader.GetFieldValueAsync<string>("database", cToken);
                string tableName = await reader.GetFieldValueAsync<string>("table", cToken);
                string tableColumnName = await reader.GetFieldValueAsync<string>("name", cToken);
                long ticks = Convert.ToInt64(tableName.Split('_')[2]);
                var createdDateUtc = new DateTime(ticks, DateTimeKind.Utc);
                shadowTables.Add(new ShadowTableDescriptor(databaseName, tableName, tableColumnName, createdDateUtc));
            }
            
            return shadowTables;
        }

        /// <summary>
        /// Delegates straight to the schemas provider.
        /// </summary>
        public Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default)
            => DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTableId, cToken);

        /// <summary>
        /// Opens a connection from the factory for the given connection string, checks the database
        /// through the overload below and disposes the connection on return.
        /// </summary>
        private async Task ThrowIfNotExistDatabaseAsync(string connectionString, string databaseName, CancellationToken cToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(connectionString);
            ArgumentException.ThrowIfNullOrEmpty(databaseName);
            await using ClickHouseConnection connection = await ClickhouseConnectionFactory.GetConnectionAsync(
                connectionString, cToken: cToken);
            await ThrowIfNotExistDatabaseAsync(connection, databaseName, cToken);
        }

        /// <summary>
        /// Throws DatabaseNotExistException when CheckExistDatabaseAsync reports that the named
        /// database is absent on this connection.
        /// </summary>
        private async Task ThrowIfNotExistDatabaseAsync(
            ClickHouseConnection connection,
            string databaseName,
            CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentException.ThrowIfNullOrEmpty(databaseName);
            if (!await CheckExistDatabaseAsync(connection, databaseName, cToken))
            {
                throw new Exceptions.Concrete.DatabaseNotExistException($"Database {databaseName} not exists.");
            }
        }
    }
}

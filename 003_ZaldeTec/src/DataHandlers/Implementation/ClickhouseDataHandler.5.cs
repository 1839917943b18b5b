/*
 * Turns filter requests into parenthesized ClickHouse conditions and builds select expressions for
 * type casts and column splits. It also streams query results from the warehouse or from an
 * external ClickHouse source, reads a table's sorting-key columns, bulk-appends incremental rows,
 * and checks whether a dataset table is loaded. The expression builders only return SQL text,
 * which callers splice into larger queries. The streaming executors return a QueryResultStreaming
 * that takes the open reader, command and connection, so rows can still be read after the method
 * returns. The dataset checks chain together: id overloads load the EtlTable, EtlTable overloads
 * resolve a schema, and the final overload runs the SQL checks.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ClickHouse.Client.ADO.Readers;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.DataHandlers.QueryParameters.Mappers.Implementation;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Services;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using System.Collections.Immutable;
using System.Data.Common;
using CancellableClickHouseCommandExtensions = ZaldeTec.Infrastructure.Extensions.CancellableClickHouseCommandExecuteExtensions;
using TaskExtensions = ZaldeTec.Core.Infrastructure.Extensions.TaskExtensions;
using ZaldeTec.Core;
using static ZaldeTec.QueryBuilders.SQLKeyword;


namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{

    #region QueryPartsHandler

    /// <summary>
    /// Returns the condition in parentheses so callers can join it with AND/OR without precedence
    /// surprises. Filter and data type combinations that no arm matches throw
    /// NotSupportedException.
    /// </summary>
    public override string GetFilterExpression(int fieldId, FilterType filterType,
        List<string?> values, string columnAlias, DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode)
    {
        // Only DateTime, Time and Date have a pattern here; a like filter on these types formats
        // the column as text with the matching pattern before ILIKE.
        var typePatternConverter = new Dictionary<DataSetFieldDataType, Func<DataSourceType, string>>
        {
            [DataSetFieldDataType.DateTime] = CultureService.GetDateTimePattern,
            [DataSetFieldDataType.Time] = CultureService.GetTimePattern,
            [DataSetFieldDataType.Date] = CultureService.GetDatePattern
        };

        var builder = new ClickHouseExpressionBuilder(); // separate builder to avoid aliases

        // Arm order matters: Model mode always uses the ds{dsId}_{fieldId} name, even when both
        // ids are zero. For example, dsId 3 and fieldId 7 give ds3_7. Outside the two explicit
        // modes, zero ids mean a bare alias; anything else is qualified with innerModelQuery.
        Expr columnExpression = filterMode switch
        {
            QueryConstructionMode.Model => builder.Field($"ds{dsId}_{fieldId}"),

            QueryConstructionMode.ModelTablePreview => builder.Field(columnAlias),

            _ when fieldId == 0 && dsId == 0 => builder.Field(columnAlias),

            _ => builder.Field("innerModelQuery", columnAlias)
        };

        // This is a lazy sequence, so each later use (FirstOrDefault, Skip, Tuple) builds the
        // expressions again. Pattern filters turn every value, null included, into a LIKE pattern
        // string; other filters produce typed literals.
        var valueExpressions = values.Select(v =>
        {
            Expr valueExpression;
            if (FilterTypeExtension.IsPatternFilter(filterType))
            {
                var patternString = FilterTypeExtension.BuildSqlLikePattern(filterType, v);
                valueExpression = builder.String(patternString);
            }
            else
            {
                // A null value and any casing of "null" ("NULL", "Null") become SQL NULL instead
                // of a literal.
                valueExpression = v?.ToLower() is null or "null"
                    ? builder.Null()
                    : FilterTypeExtension.Literal(builder, dataType, v);
            }
            return valueExpression;
        });

        // With an empty values list both expressions are null. The second one is read only by
        // between, which needs two values.
        var firstValueExpression = valueExpressions.FirstOrDefault();
        var secondValueExpression = valueExpressions.Skip(1).FirstOrDefault();

        // With the ReduceCasts flag off, string columns are explicitly cast to string before any
        // comparison.
        if (!Settings.FeatureFlags.ReduceCasts && dataType == DataSetFieldDataType.String)
            columnExpression = builder.CastToString(columnExpression, false);

        // The compare filters (between, lt, gt, lteq, gteq) apply only to types other than Boolean
        // and String; for those two types, compare filters fall through to the final throw.
        bool IsReduceCastDataType(DataSetFieldDataType type) =>
            type is not DataSetFieldDataType.Boolean and not DataSetFieldDataType.String;

        // For in/notin, the empty-string arms are tested before the null arms. Coalescing the
        // column to a sentinel built from the alias lets NULL rows count as "empty". For alias
        // name, the sentinel is "name"__NULL. The empty string also stays in the IN tuple, so real
        // empty strings match too. isnull and notnullstrict treat NULL and an empty text form
        // alike.
        Expr resultExpression = filterType switch
        {
            FilterType.eq => builder.Equal(columnExpression, firstValueExpression),
            FilterType.neq => builder.NotEqual(columnExpression, firstValueExpression),

            FilterType.@in when values.Contains("") =>
                builder.Or(
                    builder.In(columnExpression, builder.Tuple(valueExpressions)),
                    builder.Equal(
                        builder.Coalesce(columnExpression, builder.String("\"" + columnAlias + "\"__NULL")),
                        builder.String("\"" + columnAlias + "\"__NULL"))),

            FilterType.@in when values.Contains("null") || values.Contains(null) =>
                builder.Or(
                    builder.In(columnExpression, builder.Tuple(valueExpressions)),
                    builder.IsNull(columnExpression)),

            FilterType.@in => builder.In(columnExpression, builder.Tuple(valueExpressions)),


            FilterType.notin when values.Contains("") =>
                builder.And(
                    builder.NotIn(columnExpression, builder.Tuple(valueExpressions)),
                    builder.NotEqual(
                        builder.Coalesce(columnExpression, builder.String("\"" + columnAlias + "\"__NULL")),
                        builder.String("\"" + columnAlias + "\"__NULL"))),

            FilterType.notin when values.Contains("null") || values.Contains(null) =>
                builder.And(
                    builder.NotIn(columnExpression, builder.Tuple(valueExpressions)),
                    builder.IsNotNull(columnExpression)),

            FilterType.notin => builder.NotIn(columnExpression, builder.Tuple(valueExpressions)),

            _ when filterType.IsCompareFilter() && IsReduceCastDataType(dataType) => filterType switch
            {
                FilterType.between => builder.Between(columnExpression, firstValueExpression, secondValueExpression),

                FilterType.lt => builder.LessThen(columnExpression, firstValueExpression),

                FilterType.gt => builder.GreaterThen(columnExpression, firstValueExpression),

                FilterType.lteq => builder.LessEqualThen(columnExpression, firstValueExpression),

                FilterType.gteq => builder.GreaterEqualThen(columnExpression, firstValueExpression)
            },

            // "contain filter" condition for string and date types
            FilterType.like when dataType is DataSetFieldDataType.String
                && dataType is not DataSetFieldDataType.Boolean =>
                builder.ILike(columnExpression, firstValueExpression),
            FilterType.like when typePatternConverter.ContainsKey(dataType) => builder.ILike(
                builder.DateToStringFormated(columnExpression, typePatternConverter[dataType](DataSourceType.Clickhouse)),
                firstValueExpression),

            // "not contain filter" condition for string types
            FilterType.notlike when dataType is DataSetFieldDataType.String
                && dataType is not DataSetFieldDataType.Boolean =>
                builder.NotILike(columnExpression, firstValueExpression),

            // "begins with" condition for string and numeric types
            FilterType.starts when dataType is DataSetFieldDataType.Numeric or DataSetFieldDataType.Numeric =>
                builder.ILike(builder.ToString(columnExpression), firstValueExpression),
            FilterType.starts when dataType is DataSetFieldDataType.String =>
                builder.ILike(columnExpression, firstValueExpression),

            // "does not begin with" condition for string types
            FilterType.notstarts when dataType is DataSetFieldDataType.String =>
                builder.NotILike(columnExpression, firstValueExpression),

            // "ends with" condition for string types
            FilterType.ends when dataType is DataSetFieldDataType.String =>
                builder.ILike(columnExpression, firstValueExpression),

            // "does not end with" condition for string types
            FilterType.notends when dataType is DataSetFieldDataType.String =>
                builder.NotILike(columnExpression, firstValueExpression),

            // null check
            FilterType.isnull =>
                builder.Or(
                    builder.IsNull(columnExpression),
                    builder.Equal(builder.ToString(columnExpression), builder.String(""))),

            // not null check
            FilterType.notnullstrict =>
                builder.And(
                    builder.IsNotNull(columnExpression),
                    builder.NotEqual(builder.ToString(columnExpression), builder.String(""))),

            // exists check
            FilterType.@notnull => builder.IsNotNull(columnExpression),
            _ => throw new NotSupportedException(
                $"Condition {filterType} on type {dataType} is not supported"),
        };

        return "(" + resultExpression.Expression + ")";

    }
    #endregion QueryPartsHandler

    #region Executoring

    /// <summary>
    /// Runs the query against the warehouse's own connection string; the internal method does the
    /// streaming.
    /// </summary>
    public override Task<QueryResultStreaming> GetQueryResultStreamedAsync(
        string readingQuery,
        string? userName = null,
        CancellationToken cToken = default)
    {
        return GetQueryResultStreamedInternalAsync(GetDataWarehouseConnectionString(), readingQuery, userName: userName, cToken: cToken);
    }

    /// <summary>
    /// Connects to the external ClickHouse source described by the data source's parameters, not to
    /// the warehouse. The reader, command and connection are not disposed here; they are attached
    /// to the result because rows are read lazily after this method returns.
    /// </summary>
    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(
        DataSource dataSource, string queryWithParameters, string? userName = null, CancellationToken cToken = default, params QueryParameter[] queryParameters)
    {
        string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

        var dataSourceConnection = new ClickHouseConnection(connectionString);

        // The same linked source feeds both the command registration and the execute call, so the
        // caller's token reaches the running query.
        var linkedCTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        // The connection is opened synchronously before the cancellable command is created on it.
        dataSourceConnection.Open();

        var dataSourceCommand = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(
            dataSourceConnection, ClickhouseConnectionFactory, linkedCTokenSource.Token);
        dataSourceCommand.CommandText = queryWithParameters;

        var parameterMapper = new ClickhouseSqlQueryParameterMapper();
        // Each QueryParameter is mapped to a ClickHouse command parameter; the query text must
        // refer to them by name.
        dataSourceCommand.Parameters.AddRange(parameterMapper.CreateMap(queryParameters));

        DbDataReader reader = await dataSourceCommand.ExecuteCancellableReaderAsync(linkedCTokenSource);

        // Field metadata is read from the reader right away, while rows come from
        // reader.AsEnumerable only as the consumer iterates.
        var result = new QueryResultStreaming(
            GetReaderFieldsData(reader).ToArray(),
            reader.AsEnumerable());

        result.AttachDisposables(reader, dataSourceCommand, dataSourceConnection);

        return result;
    }

    /// <summary>
    /// Lists the names of columns in the table's sorting key, ordered by their position in
    /// system.columns, each quoted through ExpressionBuilder.Field. Backslashes are escaped before
    /// quotes so the backslashes added for quotes are not doubled. For example, O'Brien becomes
    /// O\'Brien. A null name leaves an empty literal in the SQL.
    /// </summary>
    public override async Task<IImmutableList<string>> GetListNamePrimaryKeysOfTableAsync(string schemaName, string tableName, CancellationToken cToken = default)
    {
        var connectionString = GetDataWarehouseConnectionString();
        var escapedSchemaName = schemaName?.Replace("\\", "\\\\").Replace("'", "\\'");
        var escapedTableName = tableName?.Replace("\\", "\\\\").Replace("'", "\\'");
        string sql = $@"{SELECT} {DISTINCT} name {FROM} system.columns {WHERE} database='{escapedSchemaName}' {AND} table='{escapedTableName}' {AND} is_in_sorting_key=1 {ORDER_BY} position";
        var tableInfo = await GetQueryResultStreamedInternalAsync(connectionString, sql, cToken: cToken);

        // Only the first column of each row is used; null or empty names are dropped before
        // quoting.
        var listNamePrimaryKeys = tableInfo.RowsDataStreaming.
                Select(x => x.FirstOrDefault()?.ToString()!).
                Where(x => !string.IsNullOrEmpty(x)).
                Select(identifier => ExpressionBuilder.Field(identifier)).
                ToList();

        // Returns an empty list when the table has no sorting-key columns.
        return (listNamePrimaryKeys.Any() ?
            listNamePrimaryKeys.Select(x => x.ToString()).ToImmutableList() : 
            ImmutableList<string>.Empty);
    }
    #endregion Executoring

    #region QueryBuilding

    /// <summary>
    /// Builds an expression that splits the column's text on the delimiter and takes one piece.
    /// ClickHouse arrays start at 1, so with delimiter "," and position 2, "a,b,c" yields "b".
    /// assumeNotNull and toString make the argument a non-null string; the delimiter is escaped the
    /// same way as in the key lookup.
    /// </summary>
    public override string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias, int position)
    {
        var escapedDelimiter = delimiter?.Replace("\\", "\\\\").Replace("'", "\\'");
        return $"splitByString('{escapedDelimiter}', toString(assumeNotNull({ExpressionBuilder.Field(splitFieldAlias)})))[{position}] {AS} {ExpressionBuilder.Field(newFieldAlias)}";
    }

    /// <summary>
    /// Boolean to String is handled on its own: NULL stays NULL, 1 becomes 'true', and any other
    /// value 'false'. Every other conversion stringifies the column, turns '' into NULL through
    /// nullif, and applies the shared conversion. The result keeps the original column name as its
    /// alias.
    /// </summary>
    public override string GetCastedColumnNameSelectArgument(string columnName, DataSetFieldDataType newDataType, DataSetFieldDataType oldDataType, DataSource? dataSource, string? culture = null, string? pattern = null)
    {
        var quotedColumnName = QuoteIdentifier(columnName);
        if (oldDataType == DataSetFieldDataType.Boolean && newDataType == DataSetFieldDataType.String)
        {
            return $@"IF(isNull({quotedColumnName}), toString(null), IF({quotedColumnName}=1,'true', 'false')) AS {quotedColumnName}";
        }

        var castArgument = $"nullif(toString({quotedColumnName}), '')";
        castArgument = GetCastedColumnNameSelectArgumentBase(castArgument, newDataType, oldDataType, dataSource);
        return castArgument + " AS " + quotedColumnName;
    }

    /// <summary>
    /// Works on an already stringified argument in three steps: whitespace cleanup, decimal
    /// separator fix, then the type conversion.
    /// </summary>
    public string GetCastedColumnNameSelectArgumentBase(string strArg,
        DataSetFieldDataType newDataType, DataSetFieldDataType oldDataType, DataSource? dataSource)
    {
        // String to Numeric removes all whitespace after NFKC normalization, so " 1 234 " becomes
        // "1234". Because of the else-if, other non-Boolean, non-String targets only get leading
        // and trailing whitespace trimmed.
        bool timeStringCleanUp = oldDataType == DataSetFieldDataType.String && newDataType is DataSetFieldDataType.Numeric or DataSetFieldDataType.Numeric;
        bool trimmString = oldDataType == DataSetFieldDataType.String && newDataType is not DataSetFieldDataType.Boolean and not DataSetFieldDataType.String;

        if (timeStringCleanUp)
        {
            strArg = $@"replaceRegexpAll(normalizeUTF8NFKC({strArg}), '\\s+', '')";
        }
        else if (trimmString)
        {
            strArg = $@"replaceRegexpAll(normalizeUTF8NFKC({strArg}), '^\\s+|\\s+$', '')";
        }

        // The culture comes from a data source parameter named "culture"; it is null when there is
        // no data source or no such parameter.
        string? culture = dataSource?.Parameters?.FirstOrDefault(p => p.Name == "culture")?.Value;
        // The warehouse's decimal separator is fetched by blocking on an async call.
        var currentDbDecimalSeparator = GetDbDecimalSeparatorAsync().GetSynchronousResult();

        // For String to Numeric, when the culture is neither ru nor es and the warehouse separator
        // is not a comma, the first comma is replaced by the warehouse separator. With separator
        // ".", "3,7" becomes "3.7".
        if ((oldDataType == DataSetFieldDataType.String) && (newDataType == DataSetFieldDataType.Numeric)
            && ((culture is not "ru" and not "es") && (currentDbDecimalSeparator != ",")))
        {
            strArg = $"replaceOne({strArg}, ',' , '{currentDbDecimalSeparator}')";
        }

        // Numeric parses as Float64, then rounds to Int64, so "3.7" becomes 4; Decimal stays
        // Float64. Date and time targets parse with the OrNull variant, so unparsable text yields
        // NULL. Boolean maps 'true' or '1', ignoring case, to true, any other non-null text to
        // false, and keeps NULL.
        strArg = newDataType switch
        {
            DataSetFieldDataType.Numeric => $"toInt64(round(toFloat64({strArg})))",
            DataSetFieldDataType.Decimal => $"toFloat64({strArg})",
            DataSetFieldDataType.DateTime => $"parseDateTime64BestEffortOrNull({ReplaceExcelBaseDate(strArg)})",
            DataSetFieldDataType.Date => $"toDate32(parseDateTime64BestEffortOrNull({ReplaceExcelBaseDate(strArg)}))",
            DataSetFieldDataType.Time => $"toDateTime(toTime(parseDateTime64BestEffortOrNull({ReplaceExcelBaseDate(strArg)})))",
            DataSetFieldDataType.Boolean => $@"IF(isNull({strArg}), {CAST}(NULL AS Nullable(Boolean)), IF(or(lowerUTF8({strArg})='true',lowerUTF8({strArg})='1'), true, false))",
            _ => strArg
        };
        return strArg;
    }

    /// <summary>
    /// Replaces the first occurrence of the literal text 31/12/1899 with 01/01/1900 before the date
    /// is parsed.
    /// </summary>
    private static string ReplaceExcelBaseDate(string strArg)
    {
        return $@"replaceOne({strArg}, '31/12/1899', '01/01/1900')";
    }

    #endregion QueryBuilding

    /// <summary>
    /// Method appends incremental data to the table.
    /// </summary>
    /// <param name="dataSourceId">Id of the data source the incremental data comes from.</param>
    /// <param name="tableSchemaName">Name of the table to append incremental data to.</param>
    /// <param name="queryResultStreaming">Incremental data.</param>
    /// <param name="cToken">CancellationToken for operation cancellation.</param>
    /// <returns>Number of the records inserted into the table.</returns>
    /// <exception cref="SqlLoadException">Data could not be serialized for the bulk copy.</exception>
    public async Task<long> AppendIncrementalDataAsync(int dataSourceId, string tableSchemaName, QueryResultStreaming queryResultStreaming, CancellationToken cToken = default)
    {
        var connectionString = GetDataWarehouseConnectionString();

        await using var connection = new ClickHouseConnection(connectionString);

        var loadWindowSizeSettings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
        // Rows are first mapped to types the bulk copy can store; column names come from the
        // mapped fields, not the incoming ones.
        var stream = MapToStorableTypes(queryResultStreaming);

        // The batch size comes from the load window settings; a parallelism of 1 sends batches one
        // after another.
        using var bulkCopyInterface = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = tableSchemaName,
            BatchSize = loadWindowSizeSettings.LoadWindowSize.GetValue<int>(),
            MaxDegreeOfParallelism = 1,
            ColumnNames = stream.FieldsData.Select(fd => ExpressionBuilder.Field(fd.ColumnName).ToString()).ToList()};

        _ = await GetRecordsQtyInTableAsync(tableSchemaName, cToken: cToken);

        var clickLogger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();

        try
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // InitAsync runs before writing because the bulk copy needs the destination column
            // information it loads.
            await bulkCopyInterface.InitAsync();

            await bulkCopyInterface.WriteToServerAsync(stream.RowsDataStreaming, cToken);

            stopwatch.Stop();

            clickLogger.LogInformation(
                        message: "Loading incremental information from datasource with id {DataSource} to DWH : {ms} ms.",
                        dataSourceId, stopwatch.ElapsedMilliseconds);

            // The count returned is the number of rows the bulk copy reports as written.
            return bulkCopyInterface.RowsWritten;
        }
        catch (ClickHouseBulkCopySerializationException ex)
        {
            ExternalExceptionsHelper.LogError(clickLogger, ex);

            // Only serialization failures are wrapped, with the inner message appended as "outer:
            // inner"; other exceptions propagate unchanged.
            throw new SqlLoadException(ex.Message + (ex.InnerException == null ? "" : ": " + ex.InnerException.Message), ex);
        }
    }

    /// <summary>
    /// Loads the dataset by id, throwing KeyNotFoundException when it does not exist, then checks
    /// it in its configured loading schema.
    /// </summary>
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

    /// <summary>
    /// Uses the ETL loading destination schema, whereas the CheckDataSetLoadedAsync overloads use
    /// the storage schema from DwhSchemasProvider.
    /// </summary>
    public Task<bool> CheckDatasetLoadedInConfiguredSchemaAsync(
        EtlTable etlTable,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        bool checkAnyRowsExistence = true,
        CancellationToken cToken = default)
    {
        var tableSchema = GetEtlLoadingDestinationSchema(etlTable);
        return CheckDataSetLoadedAsync(tableSchema, etlTable, checkAnyRowsExistence: checkAnyRowsExistence, checkTransformations: checkTransformations, checkDataSetQueryChanged: checkDataSetQueryChanged, cToken);
    }

    /// <summary>
    /// Same id lookup and exception as above; the row-existence check stays at its default of true.
    /// </summary>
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

    /// <summary>
    /// Resolves the storage schema asynchronously from the table id, then runs the shared check.
    /// </summary>
    public async Task<bool> CheckDataSetLoadedAsync(
        EtlTable etlTable,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        CancellationToken cToken = default)
    {
        var tableSchema = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);
        return await CheckDataSetLoadedAsync(tableSchema, etlTable, checkTransformations: checkTransformations, checkDataSetQueryChanged: checkDataSetQueryChanged, cToken: cToken);
    }


    public async Task<bool> CheckDataSetLoadedAsync(
        string storageSchema,
        EtlTable etlTable,
        bool checkAnyRowsExistence = true,
        bool checkTransformations = false,
        bool checkDataSetQueryChanged = false,
        CancellationToken cToken = default)
    {
        // The schema is quoted here; the table name comes from DwhTableNameHelper and is used as
        // returned.
        var datasetTableSchema = QuoteIdentifier(storageSchema) + '.' + DwhTableNameHelper.GetEtlTableName(etlTable);

        var checkTableExistenceOperation = new QueryBuilder(this, $@"{EXISTS} {TABLE} {datasetTableSchema}");

        // EXISTS TABLE returns a UInt8 read as a byte; 0 ends the check with false before any
        // other query runs.
        if ((byte)(await GetScalarQueryResultAsync(checkTableExistenceOperation, cToken))! == 0)
        {
            return false;
        }

        // Stays true when the row check is skipped, so later steps treat the table as non-empty.
        var checkTableContainsRowsOperation = true;
        if (checkAnyRowsExistence)
        {
            // COUNT(*) >= 1 yields 1 only when the table has at least one row.
            var checkTableContainsRowsOperation2 = new QueryBuilder(this, $@"{SELECT} COUNT(*) >= 1 {FROM} {datasetTableSchema}");
            checkTableContainsRowsOperation = ((byte)(await GetScalarQueryResultAsync(checkTableContainsRowsOperation2, cToken))! == 1);
        }

        // Without transformation or query-change checks, the result rests on table existence and
        // the row check alone.
        if (!checkTransformations && !checkDataSetQueryChanged)
        {
            return checkTableContainsRowsOperation;
        }

        // DataSetLoadChecker receives the row result and decides on the transformation and
        // query-change checks.
        return await DataSetLoadChecker.CheckDataSetLoadedAsync(etlTable, checkTableContainsRowsOperation, checkTransformations, checkDataSetQueryChanged, cToken);
    }
}

/*
 * Maintains ClickHouse storage for the data warehouse handler: it reads table schemas, checks
 * whether tables and databases exist, converts suitable string columns to LowCardinality, and
 * forces table merges. PerformStorageOptimizationsAsync calls GetTableSchemaOrDefaultAsync, which
 * calls CheckTableExistenceAsync, and then uses the native column types it returns to build one
 * ALTER statement. CheckExistDataBaseAndHandleByStrategyAsync either creates the loading database
 * through InitAndExecuteCancellableCommandAsync or goes through ThrowIfNotExistDatabaseAsync to
 * CheckExistDatabaseAsync. The remaining members compute timeouts, merge bounds, wrap types and
 * normalize cell values, and a nested ODBC handler passes SQL generation to its own
 * ClickhouseDataHandler. A last method turns shadow table columns into descriptors.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ClickHouse.Client.ADO;
using Hangfire.Storage;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.Implementation.ODBC;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.DataHandlers.Types.Helpers.ClickHouse;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using System.Data;
using System.Linq;
using DataSet = ZaldeTec.Database.Entities.DataSet;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    /// <inheritdoc/>
    public async Task PerformStorageOptimizationsAsync(
        string tableLocationSchema,
        string tableName,
        CancellationToken cToken = default)
    {
        // This method owns the connection and disposes it in the finally block. The ALTER and
        // OPTIMIZE statements run on this connection, while the two counting queries go through
        // GetQueryResultStreamedAsync.
        ClickHouseConnection? connection = GetDataWarehouseConnection() as ClickHouseConnection;

        try
        {
            await connection!.OpenAsync();

            // Находим кандидатов на изменение типов для оптимизации
            ColumnSchema[] columnsSchema = await GetTableSchemaOrDefaultAsync(
                tableLocationSchema,
                tableName,
                cToken)
                ?? throw new InvalidOperationException($"Table {QuoteIdentifier(tableLocationSchema)}.{QuoteIdentifier(tableName)} is not already loaded. Cannot perform optimizations.");

            // The qualified path serves as the FROM part of both measuring queries and as the
            // target of ALTER and OPTIMIZE.
            var tableSchemaPath = GetTableSchemaPath(tableLocationSchema, tableName);

            // Оптимизируем только строки (типы LowCardinality(String))
            DataSetFieldDataType[] allowedLowCardinalityTypes = [DataSetFieldDataType.String];
            // Only columns mapped to String are considered, and their order is kept: later the
            // per-column results are zipped with this list by position.
            var lowCardinalityCandidates = columnsSchema
                .Where(c => allowedLowCardinalityTypes.Contains(c.QueryFieldData.DataType))
                .ToList();

            // When there is no string column, the method skips the measuring queries and goes
            // straight to OPTIMIZE.
            if (lowCardinalityCandidates.Any())
            {
                // Выбираем кандидатов, для которых уничального значений < предельной величины
                var qbUniqValues = new QueryBuilder(this)
                {
                    SelectPart = ExpressionBuilder.GetSelectPart(
                        lowCardinalityCandidates
                        .Select(candidate => $"COUNT(DISTINCT {QuoteIdentifier(candidate.QueryFieldData.ColumnName)})")
                        .ToList(),
                        false),
                    FromPart = tableSchemaPath,
                };

                IEnumerable<ulong> uniqValuesResult;

                // A single SELECT holds one COUNT(DISTINCT col) per candidate, so it returns
                // exactly one row with values in candidate order. Single() throws if the result
                // does not have exactly one row.
                using (QueryResultStreaming uniqValuesResultSet = await GetQueryResultStreamedAsync(qbUniqValues.ToString(), null, cToken))
                {
                    uniqValuesResult = uniqValuesResultSet.RowsDataStreaming.Single().Cast<ulong>();
                }

                // Длина значений для выбранных кандидатов
                var qbMaxValueLengths = new QueryBuilder(this)
                {
                    SelectPart = ExpressionBuilder.GetSelectPart(
                        lowCardinalityCandidates
                        .Select(candidate => $"COALESCE(MAX(LENGTH({QuoteIdentifier(candidate.QueryFieldData.ColumnName)})), 0)")
                        .ToList(),
                        false),
                    FromPart = tableSchemaPath,
                };

                IEnumerable<ulong>? maxValueLengthsResult = null;

                // COALESCE turns a NULL maximum into 0, so a column with nothing to measure counts
                // as length 0 and is never converted.
                using (QueryResultStreaming resultSet = await GetQueryResultStreamedAsync(qbMaxValueLengths.ToString(), null, cToken))
                {
                    maxValueLengthsResult = resultSet.RowsDataStreaming.Single().Cast<ulong>();
                }

                // Создаем запрос на оптимизацию типов колонок в таблице
                var optimizationCommandString = string.Join(", ",
                    lowCardinalityCandidates
                    .Zip(uniqValuesResult, maxValueLengthsResult)
                    .Where(p => p.Second > 0 && p.Second <= 10_000 && p.Third > 8)
                    .Select(p => $"MODIFY COLUMN {QuoteIdentifier(p.First.QueryFieldData.ColumnName)} {AddLowCardinalityWrapperIfNotExistsAlreadyStringType(p.First.NativeColumnType!)}"));

                // Если кандидаты есть - выполняем оптимизацию
                if (!string.IsNullOrEmpty(optimizationCommandString))
                {
                    // A column is converted only if it has between 1 and 10,000 distinct values
                    // and its longest value is over 8. For example, 500 distinct values with max
                    // length 20 qualifies, while 500 with max length 8 does not. The clauses are
                    // comma-joined into one statement, such as MODIFY COLUMN a
                    // LowCardinality(String), MODIFY COLUMN b LowCardinality(Nullable(String)).
                    var query = $"ALTER TABLE {tableSchemaPath} {optimizationCommandString}";

                    await ExecuteNonQueryAsync(connection, query, cToken);
                }
            }

            // OPTIMIZE ... FINAL runs whether or not any column type changed, so it also runs for
            // tables with no string columns.
            await ExecuteNonQueryAsync(connection, $"OPTIMIZE TABLE {tableSchemaPath} FINAL", cToken);
        }
        finally
        {
            connection?.Dispose();
        }
    }

    /// <inheritdoc/>
    public async Task<bool> CheckTableExistenceAsync(
        string storageSchema,
        string tableName,
        bool checkAnyRowsExistence = true,
        CancellationToken cToken = default)
    {
        // The same qualified path is used for the existence query and for the row check.
        var tableShemaPath = GetTableSchemaPath(storageSchema, tableName);

        // Запрашиваем наличие таблицы
        var qb = new QueryBuilder(this, $"EXISTS TABLE {tableShemaPath}");
        var existsResultAsDbObj = await GetScalarQueryResultAsync(qb, cToken);
        // EXISTS TABLE returns a single UInt8, so the unboxing cast expects a byte: 1 when the
        // table exists, 0 otherwise.
        Byte existResult = (Byte)existsResultAsDbObj!;

        // Запрашиваем наличие записей в таблице, если таковая существует
        if (existResult == 0)
            return false;
        else if (checkAnyRowsExistence)
        {
            // COUNT(*) >= 1 yields UInt8 1 when at least one row exists, which avoids reading the
            // count itself.
            var qbRecordsCheck = new QueryBuilder(this, $"SELECT COUNT(*) >= 1 FROM {tableShemaPath}");

            var recordsExistsResultAsDbObj = await GetScalarQueryResultAsync(qbRecordsCheck, cToken);

            var recordsExistResult = (Byte)recordsExistsResultAsDbObj!;

            return recordsExistResult == 1;
        }

        // Reached when the table exists and the caller passed checkAnyRowsExistence = false.
        return true;
    }

    /// <inheritdoc/>
    public async Task<ColumnSchema[]?> GetTableSchemaOrDefaultAsync(
        string tableLocationSchema,
        string tableName,
        CancellationToken cToken = default)
    {
        if (String.IsNullOrWhiteSpace(tableLocationSchema))
            throw new ArgumentException($"\'{nameof(tableLocationSchema)}\' cannot be null or whitespace.", nameof(tableLocationSchema));

        if (String.IsNullOrWhiteSpace(tableName))
            throw new ArgumentException($"\'{nameof(tableName)}\' cannot be null or whitespace.", nameof(tableName));

        // Both names are checked against header restrictions before any query is built from them.
        // This check may throw.
        CheckHeaderRestrictionsAndThrow([tableLocationSchema, tableName]);

        // The row check is disabled, so an empty table still returns its schema; only a missing
        // table gives null.
        if (!await CheckTableExistenceAsync(tableLocationSchema, tableName, false, cToken))
            return null;

        ClickHouseConnection? dwhConnection = GetDataWarehouseConnection() as ClickHouseConnection;

        try
        {
            await dwhConnection!.OpenAsync(cToken);

            // Реквест для получения поверхностных схем колонок
            
            ColumnSchema[] datasetFieldsInfo;

            // The first pass uses CommandBehavior.SchemaOnly to get column names and mapped data
            // types without reading rows. The alias the reader reports becomes ColumnName, and
            // NativeColumnType stays null until the second pass fills it.
            using (var tableSchemaCmd = dwhConnection!.CreateCommand())
            {
                tableSchemaCmd.CommandText = $"""
                    SELECT * FROM
                    {GetTableSchemaPath(tableLocationSchema, tableName)}
                    """;

                using var tableSchemaReader = await tableSchemaCmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly);

                QueryFieldData[] fieldsInfo = GetReaderFieldsData(tableSchemaReader).ToArray();

                datasetFieldsInfo = fieldsInfo
                    .Select(f => new ColumnSchema()
                    {
                        QueryFieldData = new QueryFieldData()
                        {
                            ColumnAlias = null,
                            ColumnName = f.ColumnAlias,
                            DataType = f.DataType,
                        },
                        NativeColumnType = null,
                    })
                    .ToArray();
            }

            // Реквест для получения точных схем колонок
            using var dwhCmd = dwhConnection!.CreateCommand();

            // The second pass reads one row per column with name, is_nullable and type, and uses
            // it to complete the entries from the first pass.
            dwhCmd.CommandText = CreateShowColumnsQueryString(tableLocationSchema, tableName);
            using var reader = await dwhCmd.ExecuteReaderAsync(cToken);

            while (await reader.ReadAsync(cToken))
            {
                string fieldAlias = await reader.GetFieldValueAsync<string>("name", cToken);
                // Entries are matched by exact column name. A column returned here but absent from
                // the first pass throws instead of being added.
                ColumnSchema? currentColumn = datasetFieldsInfo.FirstOrDefault(dsf => dsf.QueryFieldData.ColumnName == fieldAlias);
                QueryFieldData? currentField = currentColumn?.QueryFieldData;
                
                if(currentField is null)
                    throw new InvalidOperationException("Got unregistered field from dataset storage table.");

                // is_nullable equal to 1 marks the field as nullable; any other value marks it as
                // not nullable.
                currentField.Nullable = (await reader.GetFieldValueAsync<byte>("is_nullable", cToken)) == 1;
                string nativeColumnType = await reader.GetFieldValueAsync<string>("type", cToken);
                // The native type stored here is what PerformStorageOptimizationsAsync later wraps
                // in LowCardinality.
                currentColumn!.NativeColumnType = nativeColumnType;

                // Определяем максимальную длину строки для типа String
                if (currentField.DataType == DataSetFieldDataType.String)
                {
                    // The pattern is not anchored, so "FixedString(16)" and
                    // "Nullable(FixedString(16))" both set Max to 16. A plain String match fails
                    // and leaves Max unchanged.
                    Regex regexMaxLength = new ("FixedString\\((\\d*)\\)");
                    var matchMaxLength = regexMaxLength.Match(nativeColumnType);

                    if (matchMaxLength.Success)
                        currentField.Max = Int64.Parse(matchMaxLength.Groups[1].ToString());
                }
                // Определяем максимально и минимальное значение для типов числового поля
                else if (currentField.DataType == DataSetFieldDataType.Numeric)
                {
                    // Bounds come from the native type. An upper bound above Int64.MaxValue is
                    // stored as Int64.MaxValue so that it fits the Int64 Max.
                    var (lowerLimit, upperLimit) = ClickHouseTypeBoundsMapper.GetIntegerBounds(nativeColumnType);

                    currentField.Min = lowerLimit;
                    currentField.Max = (Int64)(upperLimit <=  Int64.MaxValue ? upperLimit : Int64.MaxValue);
                }
            }

            
            // A column that the second query does not list keeps a null NativeColumnType and its
            // default Nullable value.
            return datasetFieldsInfo;
        }
        finally
        {
            dwhConnection?.Dispose();
        }
    }

    /// <summary>
    /// Обертка перегруженного метода для одиночного соединения
    /// <see cref="ThrowIfNotExistDatabaseAsync(ClickHouseConnection, string, CancellationToken)"/>
    /// </summary>
    private async Task ThrowIfNotExistDatabaseAsync(
        string connectionString,
        string databaseName,
        CancellationToken cToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionString);
        ArgumentException.ThrowIfNullOrEmpty(databaseName);

        // The connection built from the given string is disposed asynchronously when this wrapper
        // returns.
        await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(
            connectionString,
            default,
            default,
            cToken);

        await ThrowIfNotExistDatabaseAsync(connection, databaseName, cToken);
    }

    /// <summary>
    /// Проверяет существование БД и выбрасывает исключение при ее отсутствии
    /// arg[0]: connection - соединение с БД (как правило, datawarehouse)
    /// arg[1]: databaseName - имя БД для поиска
    /// </summary>
    private async Task ThrowIfNotExistDatabaseAsync(
        ClickHouseConnection connection,
        string databaseName,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Throws DatabaseNotExistException when CheckExistDatabaseAsync reports false. The lookup
        // opens and then closes the given connection.
        ArgumentException.ThrowIfNullOrEmpty(databaseName);

        // Проверяем коннекшн на наличие запрашиваемой отсутствующей БД

        if (await CheckExistDatabaseAsync(connection, databaseName, cToken) == false)
            throw new DatabaseNotExistException($"Database {databaseName} not exists.");
    }

    /// <summary>
    /// Проверяет существование БД в соединении
    /// </summary>
    private async Task<bool> CheckExistDatabaseAsync(
        ClickHouseConnection connection,
        string databaseName,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrEmpty(databaseName);

        // Проверяем коннекшн на наличие запрашиваемой отсутствующей БД
        await connection.OpenAsync(cToken);

        // The database name is quoted before being formatted into EXISTS DATABASE, which returns a
        // single UInt8.
        const string existExpression = "EXISTS DATABASE {0}";
        string query = String.Format(existExpression, QuoteIdentifier(databaseName));
        var command = connection.CreateCommand();
        command.CommandText = query;

        bool isExist = false;
        await using var reader = await command.ExecuteReaderAsync(cToken);

        // If no row comes back, the result stays false.
        if (await reader.ReadAsync(cToken))
        {
            byte result = reader.GetByte(0);
            isExist = result == 1;
        }

        // The connection is closed before returning, so the caller gets it back closed and must
        // open it again to reuse it.
        await connection.CloseAsync();

        return isExist;
    }

    /// <summary>
    /// Проверяет существование БД и обрабатывает ее существование или отсутствие в зависимости от стратегии
    /// </summary>
    private async Task CheckExistDataBaseAndHandleByStrategyAsync(
        ClickHouseConnection connection,
        CancellationTokenSource cToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(cToken);

        // The target database is the ETL loading schema for DataSet. If AutoCreateDwhStorage is
        // off, the method only verifies that the database exists and throws if it is missing.
        var databaseName = GetEtlLoadingDestinationSchema<DataSet>();
        
        // Если настроено авоматическое создание БД
        if (Settings.DatabaseSettings.DataWarehouse.AutoCreateDwhStorage)
        {
            await connection.OpenAsync(cToken.Token);

            // IF NOT EXISTS makes this statement idempotent, so repeated loads do not fail on an
            // existing database.
            const string existExpression = "CREATE DATABASE IF NOT EXISTS {0}";
            string query = string.Format(existExpression, QuoteIdentifier(databaseName));

            // The statement runs as a cancellable command bound to the token source. The
            // connection is then closed, matching the state in which CheckExistDatabaseAsync
            // leaves it.
            await InitAndExecuteCancellableCommandAsync(
                cToken,
                connection,
                query);

            await connection.CloseAsync();
        }
        // Если имеет место воля создавать БД вручную - отыскивем БД для загрузки отчета
        else
            await ThrowIfNotExistDatabaseAsync(connection, databaseName, cToken.Token);
    }
    
    /// <inheritdoc/>
    public async Task<long> GetRecordsQtyInTableAsync(string tableSchemaName, string? defaultConnectionString = null, CancellationToken cToken = default)
    {
        // tableSchemaName is inserted as is, so callers must pass an already qualified and quoted
        // path.
        var qb = new QueryBuilder(this, $"SELECT COUNT(*) FROM {tableSchemaName}");
        var result = await GetScalarQueryResultAsync(qb, defaultConnectionString, cToken);

        // A null scalar or one that cannot be parsed as a long gives 0, the same as an empty
        // table.
        return long.TryParse(result?.ToString(), out Int64 numReturn) ? numReturn : 0;
    }

    /// <summary>
    /// Executes one non-query through a command registered with the connection factory for
    /// cancellation, and returns the count reported by ExecuteCancellableNonQueryAsync. The command
    /// is disposed even when execution throws or is cancelled.
    /// </summary>
    private async Task<int> InitAndExecuteCancellableCommandAsync(
        CancellationTokenSource tokenSource,
        ClickHouseConnection connection,
        string commandText)
    {
        ArgumentNullException.ThrowIfNull(tokenSource);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrEmpty(commandText);

        // Создаем отменяемую команду
        var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(
            connection,
            ClickhouseConnectionFactory,
            tokenSource.Token);

        try
        {
            command.CommandText = commandText;

            return await command.ExecuteCancellableNonQueryAsync(tokenSource);
        }
        finally
        {
            await command.DisposeAsync();
        }
    }

    /// <summary>
     /// Retrieves the data warehouse reloading timeout in seconds, using provided connection string and command timeout settings.
     /// </summary>
     /// <param name="connectionString">The connection string used to establish a connection to the database. This parameter cannot be null or empty.</param>
     /// <param name="commandTimeoutSeconds">The timeout duration in seconds for executing the command. This value is used if it is greater than the DWH timeout setting.</param>
     /// <returns>An integer representing the data warehouse reloading timeout in seconds.</returns>
     /// <exception cref="ArgumentException">Thrown when <paramref name="connectionString"/> is null or empty.</exception>
    private static int GetDwhReloadingTimeoutSeconds(string connectionString, int commandTimeoutSeconds)
    {
        // The connection string's Timeout is rounded up and capped at 86400 seconds, and the
        // larger of that and the command timeout is returned. For example, a Timeout of 2.5 s
        // becomes 3, and with commandTimeoutSeconds 60 the result is 60.
        ArgumentException.ThrowIfNullOrEmpty(connectionString);

        // API Timeout числом
        int connectTimeout = (int)Math.Min(
            // Timeout настроен с округлением с большей стороны
            Math.Ceiling(new ClickHouseConnectionStringBuilder(connectionString).Timeout.TotalSeconds),
            86400d);

        return Math.Max(commandTimeoutSeconds, connectTimeout);
    }

    /// <summary>
    /// The larger of the external timeout and the configured DWH timeout is capped at 86400
    /// seconds, and then compared with the connection string Timeout, which is not capped. For
    /// example, external null, setting 300 and API 120 give 300 s, while an API Timeout of 90000
    /// gives 90000 s.
    /// </summary>
    private TimeSpan GetDwhStorageOptimisationsPerformingTimeout(TimeSpan? externalTimeout = default)
    {
        // Минимальное из настроек
        var limitedDwhStorageTimeoutSeconds = Math.Min(
            Math.Max(
                externalTimeout?.TotalSeconds ?? 0,
                Settings.DatabaseSettings.DataWarehouse.TimeOutSeconds),
            86400d);

        // API Timeout числом
        var clickhouseBaseApiTimeoutSeconds = new ClickHouseConnectionStringBuilder(GetDataWarehouseConnectionString()).Timeout
            .TotalSeconds;
            
        return TimeSpan.FromSeconds(Math.Max(limitedDwhStorageTimeoutSeconds, clickhouseBaseApiTimeoutSeconds));
    }

    #region Functions
    /// <summary>
    /// When both bounds are present, the selector decides: (5, 3, Math.Min) gives 3. Otherwise the
    /// non-null one is returned, and two nulls give null.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long? GetAccessDwhValueMax(
        long? tableValueBound,
        long? queryValueBound,
        Func<long, long, long> selector)
    {
        return tableValueBound != null && queryValueBound != null
            ? selector(tableValueBound.Value, queryValueBound.Value)
            : tableValueBound == null ? queryValueBound : tableValueBound;
    }

    /// <summary>
    /// The check is a plain substring test, so any type already containing "LowCardinality"
    /// anywhere is returned unchanged. For example, "String" becomes "LowCardinality(String)".
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static string AddLowCardinalityWrapper(string nativeClickhouseColumnType) =>
        nativeClickhouseColumnType.Contains("LowCardinality") is false
            ? $"LowCardinality({nativeClickhouseColumnType})"
            : nativeClickhouseColumnType;

    internal static bool TryNormalizeCellValue(object cellValue, DataSetFieldDataType dataType, out object? result)
    {
        // result starts as the input, so when the method returns false the caller keeps the
        // original value.
        result = cellValue;

        switch (cellValue)
        {
            // Binary data is converted only when the target type is String; byte[] with any other
            // type falls through to false.
            case byte[] bytes when dataType == DataSetFieldDataType.String:
                result = QueryDataValueFormatter.FormatBinaryValue(bytes);
                return true;
            // A DateOnly becomes a DateTime at midnight of the same day.
            case DateOnly dateOnly when dataType == DataSetFieldDataType.DateTime:
                result = dateOnly.ToDateTime(TimeOnly.MinValue);
                return true;
            // A time of day is placed on the Unix epoch day; for example, 13:30 becomes 13:30 on
            // that day.
            case TimeOnly timeOnly when dataType == DataSetFieldDataType.Time:
                result = DateTime.UnixEpoch.Add(timeOnly.ToTimeSpan());
                return true;
            case TimeSpan timeSpan when dataType == DataSetFieldDataType.Time:
            {
                // Spans longer than 24 hours throw. A span of exactly 24 hours passes and lands at
                // midnight of the day after the epoch.
                if (timeSpan > TimeSpan.FromHours(24))
                    throw new InvalidOperationException(
                        $"Time span with value '{timeSpan}' cannot be used with '{dataType}' type casting.");

                result = DateTime.UnixEpoch.Add(timeSpan);
                return true;
            }
            // Every other combination of value and type, such as a DateOnly with String, returns
            // false and leaves the value as is.
            default:
                return false;
        }
    }

    /// <summary>
    /// Gives the same result as AddLowCardinalityWrapper; PerformStorageOptimizationsAsync uses
    /// this one when building MODIFY COLUMN clauses.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static string AddLowCardinalityWrapperIfNotExistsAlreadyStringType(string nativeClickhouseColumnType) =>
        nativeClickhouseColumnType.Contains("LowCardinality") is false
            ? $"LowCardinality({nativeClickhouseColumnType})"
            : nativeClickhouseColumnType;
    #endregion Functions

    #region OdbcHandler
    /// <summary>
    /// Handler для ODBC драйвера Clickhouse для работы с различными запросами к Clickhouse за счет нельзя поддерживаемых функций
    /// отсутствия у драйвера Clickhouse.
    /// </summary>
    public sealed class OdbcHandler : OdbcDataHandler
    {
        #region Fields&Properties
        /// <summary>
        /// The ODBC variant reports its own source type but borrows its DBMS name, column limit and
        /// SQL fragments from the private ClickhouseDataHandler that each instance creates.
        /// </summary>
        public override DataSourceType Type => DataSourceType.OdbcClickHouse;

        /// <summary>
        /// The inner handler's DBMS name is passed through GetOdbcDbmsName instead of being
        /// reported directly.
        /// </summary>
        public override string DbmsName => GetOdbcDbmsName(DbHandler.DbmsName);

        public override int MaxNumberOfColumns => DbHandler.MaxNumberOfColumns;

        /// <summary>
        /// Обработчик Clickhouse БД при определенных операций.<br/>
        /// IMPORTANT: за основание взят Clickhouse Data Driver из-за его большого функционала
        /// </summary>
        private ClickhouseDataHandler DbHandler { get; } = new();
        #endregion Fields&Properties

        #region Methods
        /// <summary>
        /// Splitting is delegated so that ODBC queries produce the same ClickHouse SQL as the
        /// native handler.
        /// </summary>
        public override string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias, int position)
        {
            return DbHandler.SplitNewColumn(delimiter, splitFieldAlias, newFieldAlias, position);
        }

        /// <summary>
        /// LIMIT/OFFSET syntax is taken from the native handler for the same reason.
        /// </summary>
        public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
        {
            return DbHandler.ConstructLimitOffsetPart(limit, offset, query);
        }
        #endregion Methods
    }
    #endregion OdbcHandler

    /// <inheritdoc/>
    public override async Task<IEnumerable<ShadowTableDescriptor>> FindAllRelationshipShadowTablesAsync(CancellationToken cToken = default)
    {
        using var connection = GetDataWarehouseConnection();
        using var command = connection.CreateCommand();

        // system.columns returns one row per column, so each shadow table produces one descriptor
        // for every column it has.
        command.CommandText = $"""
            SELECT
                database,
                table,
                name
            FROM system.columns
            WHERE
            database = '{DwhSchemasProvider.GetShadowTablesSchemaName()}'
            """;

        var result = new List<ShadowTableDescriptor>();
        using var reader = await command.ExecuteReaderAsync(cToken);

        while (await reader.ReadAsync(cToken))
        {
            var databaseName = await reader.GetFieldValueAsync<string>("database", cToken);
            var tableName = await reader.GetFieldValueAsync<string>("table", cToken);
            var columnName = await reader.GetFieldValueAsync<string>("name", cToken);

            // The third underscore-separated segment of the table name is read as a tick count and
            // treated as UTC creation time. A name with fewer than three segments or a non-numeric
            // third segment throws.
            long timestampName = Convert.ToInt64(tableName.Split('_')[2]);
            DateTime createDatetime = new DateTime(timestampName, DateTimeKind.Utc);

            result.Add(new ShadowTableDescriptor(databaseName, tableName, columnName, createDatetime));
        }

        return result;
    }

    /// <summary>
    /// Delegates to DwhSchemasProvider, which resolves the storage schema for the given ETL table
    /// id.
    /// </summary>
    public Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default) =>
        DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTableId, cToken);
}

/*
 * Holds the PostgreSQL-specific part of a data warehouse handler. It checks that the warehouse
 * database and schemas exist by querying pg_catalog and information_schema, and it creates the
 * database when the AutoCreateDwhStorage setting allows it. It also builds PostgreSQL cast
 * expressions that turn text, numeric and date values into a target field type.
 * LoadDatabaseDataIntoTempTable first ensures the database exists, then, inside one transaction,
 * recreates a staging table, fills it page by page from the source handler and swaps it in for the
 * warehouse table by drop and rename. The streaming methods open a connection and reader and pass
 * them to QueryResultStreaming, which disposes them. Cast building calls
 * GetDbDecimalSeparatorAsync synchronously, so each cast expression opens a warehouse connection
 * whenever a connection string is configured.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Npgsql;
using NpgsqlTypes;

using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.DataHandlers.QueryModifiers.Implementation;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.DataHandlers.QueryParameters.Mappers.Implementation;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Etl;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// Обработчик специфичных действий с PostgreSQL
/// </summary>
public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
{
    #region private методы

    /// <summary>
    /// Проверяет существование базы данных. При передаче AutoCreateDwhStorage = true проверяет существование БД и создает ее при необходимости
    /// </summary>
    /// <param name="connectionString">Строка подключения к БД</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    private async Task CheckExistDataBaseAndHandleByStrategyAsync(string connectionString, CancellationToken cToken)
    {
        // The string is rejected before parsing, so both strategy branches below start from a
        // non-empty string.
        ArgumentException.ThrowIfNullOrEmpty(connectionString, nameof(connectionString));

        // The setting chooses the strategy: create the database when it is missing, or only verify
        // it and throw DatabaseNotExistException through ThrowIfNotExistDatabaseAsync.
        if (Settings.DatabaseSettings.DataWarehouse.AutoCreateDwhStorage)
        {
            var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);

            // The target name is captured before the builder is repointed. The null-forgiving
            // operator only silences the compiler, and a string without Database reaches the
            // lookup as an empty parameter value.
            string databaseName = connectionStringBuilder.Database!;

            // The target database may not exist yet, so the connection goes to the postgres
            // maintenance database, where pg_database can be queried and CREATE DATABASE issued.
            connectionStringBuilder.Database = "postgres";

            await using var connection = new NpgsqlConnection(connectionStringBuilder.ToString());

            // The connection is opened without the token, so cancellation is not observed while
            // connecting or while running the lookup and creation commands.
            await connection.OpenAsync();

            try
            {
                var command = new NpgsqlCommand("SELECT datname FROM pg_catalog.pg_database WHERE datname = @dbname", connection);
                // The name is bound as a text parameter for the lookup. CREATE DATABASE takes no
                // parameters, so the creation statement quotes the name with QuoteIdentifier
                // instead.
                command.Parameters.Add("dbname", NpgsqlDbType.Text).Value = databaseName ?? string.Empty;
                
                object? res = await command.ExecuteScalarAsync();

                // ExecuteScalarAsync yields null when no row matches, and that is the only case
                // that triggers creation; an existing database is left as it is.
                if (res == null)
                {
                    // This runs on a connection with no open transaction, which PostgreSQL
                    // requires for CREATE DATABASE.
                    var createCommand = new NpgsqlCommand("CREATE DATABASE " + QuoteIdentifier(databaseName), connection);
                    await createCommand.ExecuteNonQueryAsync();
                }
            }
            catch { throw; }
            finally
            {
                // Closing in finally releases the connection even when the lookup or creation
                // throws; the await using declaration then disposes it.
                await connection.CloseAsync();
            }

        }
        else
        {
            // Passing null makes ThrowIfNotExistDatabaseAsync take the database name from the
            // connection string itself.
            await ThrowIfNotExistDatabaseAsync(connectionString, null, cToken);
        }
    }

    /// <summary>
    /// Проверяет существование базы данных
    /// </summary>
    /// <param name="connectionString">Строка подключения к БД</param>
    /// <param name="databaseName">Имя базы данных</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    private async Task ThrowIfNotExistDatabaseAsync(
        string connectionString,
        string? databaseName = null,
        CancellationToken cToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionString, nameof(connectionString));

        var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);

        // An explicit name wins; otherwise the Database key of the connection string is used, so a
        // string with Database=dwh checks for dwh.
        databaseName ??= connectionStringBuilder.Database;

        // CheckExistDatabaseAsync rewrites the builder's Database to postgres, but databaseName
        // was read beforehand, so the exception message still names the requested database.
        if (!await CheckExistDatabaseAsync(connectionStringBuilder, databaseName!, cToken))
        {
            throw new DatabaseNotExistException($"Database {databaseName} not exists.");
        }
    }

    /// <summary>
    /// Проверяет существование базы данных
    /// </summary>
    /// <param name="connectionStringBuilder">Строка подключения к БД</param>
    /// <param name="databaseName">Имя базы данных</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    /// <returns><see langword="true"/> если база данных существует</returns>
    private async Task<bool> CheckExistDatabaseAsync(
        NpgsqlConnectionStringBuilder connectionStringBuilder,
        string databaseName,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(connectionStringBuilder, nameof(connectionStringBuilder));
        // A null or empty name throws ArgumentException here. A connection string without Database
        // ends up here when it comes through ThrowIfNotExistDatabaseAsync.
        ArgumentException.ThrowIfNullOrEmpty(databaseName, nameof(databaseName));

        bool databaseExist = false;

        // This also changes the caller's builder: after the call its Database is postgres, not the
        // name that was checked.
        connectionStringBuilder.Database = "postgres";

        await using var connection = new NpgsqlConnection(connectionStringBuilder.ToString());

        await connection.OpenAsync(cToken);

        try
        {
            await using var command = connection.CreateCommand();
            // Unlike the auto-create path, this lookup passes the token to both opening and
            // execution.
            command.CommandText = "SELECT 1 FROM pg_catalog.pg_database WHERE datname = @dbname";
            command.Parameters.Add("dbname", NpgsqlDbType.Text).Value = databaseName;

            object? res = await command.ExecuteScalarAsync(cToken);
            // SELECT 1 returns 1 for a match and null when there is no row; only a real value
            // counts as existing.
            databaseExist = res is not null and not DBNull;
        }
        finally
        {
            await connection.CloseAsync();
        }

        return databaseExist;
    }

    /// <summary>
    /// Проверяет существование схемы
    /// </summary>
    /// <param name="connection">Подключение к БД</param>
    /// <param name="schemaName">Имя схемы</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    private async Task ThrowIfNotExistSchemaAsync(NpgsqlConnection connection, string schemaName,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection, nameof(connection));
        ArgumentException.ThrowIfNullOrEmpty(schemaName, nameof(schemaName));

        // The check runs on the caller's connection, so that connection must already be open and
        // pointed at the database whose schemas are checked.
        if (!await CheckExistSchemaAsync(connection, schemaName, cToken))
        {
            throw new DatabaseNotExistException($"Schema {schemaName} not exists.");
        }
    }

    /// <summary>
    /// Проверяет существование схемы
    /// </summary>
    /// <param name="connection">Подключение к БД</param>
    /// <param name="schemaName">Имя схемы</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    /// <returns><see langword="true"/> если схема существует</returns>
    private async Task<bool> CheckExistSchemaAsync(
        NpgsqlConnection connection,
        string schemaName,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection, nameof(connection));
        ArgumentException.ThrowIfNullOrEmpty(schemaName, nameof(schemaName));

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM information_schema.schemata WHERE schema_name = @schemaname";
        command.Parameters.Add("schemaname", NpgsqlDbType.Text).Value = schemaName;

        object? res = await command.ExecuteScalarAsync(cToken);
        // This follows the same rule as the database check: a returned value means the schema
        // exists, and null or DBNull means it does not.
        return res is not null and not DBNull;
    }

    #endregion private методы

    #region public методы

    #region вспомогательные методы

    /// <inheritdoc />
    protected override string GetSqlDataType(
        DataSetFieldDataType dataType,
        bool nullable,
        long? min,
        long? max) => dataType switch
    {
        DataSetFieldDataType.String => "text" + (nullable ? " NULL" : ""),
        DataSetFieldDataType.Numeric => "integer" + (nullable ? " NULL" : ""),
        DataSetFieldDataType.Decimal => "double precision" + (nullable ? " NULL" : ""),
        DataSetFieldDataType.DateTime => "timestamp" + (nullable ? " NULL" : ""),
        DataSetFieldDataType.Date => "date" + (nullable ? " NULL" : ""),
        DataSetFieldDataType.Time => "time" + (nullable ? " NULL" : ""),
        DataSetFieldDataType.Boolean => "boolean" + (nullable ? " NULL" : ""),
        _ => throw new Exception($"Realization for {dataType} is not present"),
    };

    /// <summary>
    /// Проверяет соединение источника данных
    /// </summary>
    /// <param name="dataSource">Источник данных</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    public override async Task<KeyValuePair<bool, Exception?>> CheckDataWarehouseConnectivity(
        DataSource dataSource, CancellationToken cToken = default)
    {
        try
        {
            // The connection string is built inside the try, so a malformed parameter set is
            // reported as a failed check rather than thrown.
            string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
            await using (var con = new NpgsqlConnection(connectionString))
            {
                // Only opening is tested and no query is run, so a reachable server that accepts
                // the credentials and database counts as connected.
                await con.OpenAsync(cToken);
                await con.CloseAsync();
            }

            // The key is the verdict and the value is the failure, null on success. Any exception,
            // including cancellation, becomes false paired with that exception.
            return new(true, null);
        }
        catch (Exception ex) { return new(false, ex); }
    }

    #endregion вспомогательные методы

    #region Query Cast Methods

    /// <summary>
    /// Кастует выражение к необходимому типу поля данных
    /// </summary>
    /// <param name="arg">Выражение либо имя поля</param>
    /// <param name="newDataType">Новый тип</param>
    /// <param name="oldDataType">Старый тип</param>
    /// <param name="dataSource">Источник данных, для которого будет выполняться запрос</param>
    /// <param name="culture"><see cref="CultureInfo"/></param>
    /// <param name="pattern">Паттерн каста для дат(необставно для других типов), если он указан,
    /// будет использовать более точный способ каста
    /// <br/>
    /// <b>в формате DotNet</b>
    /// </param>
    /// <returns>Строковая репрезентация каста аргумента к типу данных newDataType</returns>
    public override string GetCastedStatementRepresentation(
        string arg,
        DataSetFieldDataType newDataType,
        DataSetFieldDataType oldDataType,
        DataSource? dataSource,
        string? culture = null,
        string? pattern = null)
    {
        // An explicit culture wins; otherwise the data source parameter named culture is used, and
        // with neither the culture stays null.
        culture ??= dataSource?.Parameters?.FirstOrDefault(p => p.Name == "culture")?.Value;
        // This blocks on an asynchronous warehouse query, so each call opens a connection. With no
        // warehouse connection string the separator is a dot.
        string dbDecimalSeparator = GetDbDecimalSeparatorAsync().GetSynchronousResult();

        #region Обработка строковых полей
        if (oldDataType == DataSetFieldDataType.String)
        {
            // Every text source is first cast to text and an empty string is turned into NULL, so
            // blank cells become NULL instead of failing the later cast.
            arg = $"nullif({arg}::text, '')";

            if (newDataType is DataSetFieldDataType.Numeric or DataSetFieldDataType.Decimal)
            {
                // Удаление пробелов из строки
                arg = $"REPLACE({arg}, ' ' , '')";

                // The comma becomes a dot when the culture is ru or es, or when the database
                // reports any separator other than a comma. For example, ' 1 234,5' with culture
                // ru becomes '1234,5' after the space removal and then '1234.5'.
                if (culture is "ru" or "es" || dbDecimalSeparator != ",")
                {
                    // Переносим РАЗДЕЛИТЕЛЬ ОРФОГРАФИЧЕСКИХ ЕДИНИЦ на разделитель базы данных
                    arg = $"REPLACE({arg}, ',' , '.')";
                }
            }

            // This branch applies only without an explicit pattern. The value is tested against a
            // day-month-year shape; anything else is left to PostgreSQL's own cast.
            if (newDataType is DataSetFieldDataType.Date or DataSetFieldDataType.DateTime && pattern == null)
            {
                string castType = newDataType == DataSetFieldDataType.Date ? "date" : "timestamp";

                // The regex accepts a one or two digit day and month and a four digit year,
                // separated by dots or slashes, with optional surrounding spaces, an optional
                // hour:minute and optional seconds.
                string dateTimePattern = @"^\s*\d{1,2}[./]\d{1,2}[./]\d{4}(\s+\d{1,2}:\d{2}(:\d{2})?)?\s*$";
                // Matching values go through to_date or to_timestamp with DD.MM.YYYY HH24:MI:SS,
                // so they are read day first. Other text is cast directly with ::date or
                // ::timestamp.
                return $"CASE WHEN {arg} ~ '{dateTimePattern}' " +
                $"THEN to_{castType}({arg}, 'DD.MM.YYYY HH24:MI:SS')::{castType} " +
                $"ELSE {arg}::{castType} END";
            }
            
        }
        #endregion Обработка строковых полей

        //Перое округление, чтобы не упереться в целочисленное переполнение, затем приведение типа к integer
        if (newDataType == DataSetFieldDataType.Numeric)
            arg = $"ROUND({arg}::decimal)";

        // A pattern changes the result only for Date, Time and DateTime. For other types it is
        // converted and then ignored, and the plain cast below is used.
        if (pattern != null)
        {
            // The .NET pattern is first turned into PostgreSQL template fields; for example,
            // dd.MM.yyyy HH:mm becomes DD.MM.YYYY HH24:MI.
            pattern = ConvertToSqlPattern(pattern);
            // The timestamp expression is built before the switch because Time reuses it: the
            // value is parsed as a timestamp and then cast down to time.
            string timestamp = $"to_{DataSetDataType.DataTypeDateTimeName}({arg}, '{pattern}')";
            switch (newDataType)
            {
                // Date uses the date parsing function directly, so time fields in the pattern do
                // not survive into the result.
                case DataSetFieldDataType.Date: return $"to_{DataSetDataType.DataTypeDateName}({arg}, '{pattern}')";
                case DataSetFieldDataType.Time: return timestamp + "::" + DataSetDataType.DataTypeTimeName;
                case DataSetFieldDataType.DateTime: return timestamp;
            }
        }

        //Преобразование выражения к новому типу
        string castToT = "";

        // This maps the field type to a PostgreSQL type name from DataSetDataType. Decimal uses
        // decimal here, while GetSqlDataType declares Decimal columns as double precision.
        switch (newDataType)
        {
            case DataSetFieldDataType.String: castToT = DataSetDataType.DataTypeStringName; break;
            case DataSetFieldDataType.Decimal: castToT = "decimal"; break;
            case DataSetFieldDataType.Numeric: castToT = DataSetDataType.DataTypeIntegerName; break;
            case DataSetFieldDataType.DateTime: castToT = DataSetDataType.DataTypeDateTimeName; break;
            case DataSetFieldDataType.Date: castToT = DataSetDataType.DataTypeDateName; break;
            case DataSetFieldDataType.Time: castToT = DataSetDataType.DataTypeTimeName; break;
            case DataSetFieldDataType.Boolean: castToT = DataSetDataType.DataTypeBooleanName; break;
        }

        // For Numeric the argument is already wrapped in ROUND(...::decimal), so the text '12.6'
        // ends as ROUND of 12.6 cast to the integer type name, which gives 13.
        return $"{arg}::{castToT}";
    }

    /// <summary>
    /// Преобразует .NET форматтер в SQL форматтер
    /// </summary>
    /// <param name="dotnetPattern">Формат дотнета</param>
    /// <returns>Формат, необходимый для use-case каста в PSQL</returns>
    private static string ConvertToSqlPattern(string dotnetPattern)
    {
        // The keys are regular expressions, not literal text. The first rule doubles single quotes
        // because the caller embeds the result in a single-quoted SQL literal. The \b anchors mean
        // a run glued to other letters, such as yyyyMMdd, is left untranslated.
        Dictionary<string, string> patternsMappings = new()
        {
            ["'"] = "''",
            [@"K\b"] = "TZH'':''TZM",
            [@"\bh{1,2}\b"] = "HH12",
            [@"\bH{1,2}\b"] = "HH24",
            [@"\bm{1,2}\b"] = "MI",
            [@"\bs{1,2}\b"] = "SS",
            [@"\by{4}\b"] = "YYYY",
            [@"\by{1,2}\b"] = "YY",
            [@"\bM{1}\b"] = "MM",
            [@"\bd{1,2}\b"] = "DD",
            [@"\btt\b"] = "AM"
        };

        // This adds fractional-second rules from f to ffffff, mapped to FF1 through FF6. The
        // lookahead lets a run end at a T or a word boundary, and a longer run such as fff is not
        // matched by the shorter rules.
        for (int i = 1; i <= 6; i++)
            patternsMappings[$@"\bf{{{i}}}(?=(T|\b))"] = $"FF{i}";

        string postgresPattern = dotnetPattern;
        foreach (var mapping in patternsMappings)
            postgresPattern = Regex.Replace(postgresPattern, mapping.Key, mapping.Value);

        return postgresPattern;
    }

    #endregion Query Cast Methods

    /// <inheritdoc/>
    public override async Task LoadDatabaseDataIntoTempTable(
            EtlTable etlTable,
            QueryBuilder query,
            bool isPreliminaryLoad,
            string? userName = null,
            CancellationToken cToken = default)
    {
        #region сбор исходной информации

        // Both the table and its data source must be present before any connection is opened.
        _ = etlTable ?? throw new ArgumentNullException(nameof(etlTable));
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        // The source handler resolved here does the paged extraction later; the warehouse is the
        // only side written to.
        IDatabaseSource handler = DataHandlersService.GetEtlDatabaseSourceHandler(etlTable.DataSource);
        string dataWarehouseConnectionString = GetDataWarehouseConnectionString();

        // The database check runs before the transaction starts, because creating a database
        // cannot happen inside one.
        await CheckExistDataBaseAndHandleByStrategyAsync(dataWarehouseConnectionString, cToken);

        // Only FieldData from this result is used below, to describe the columns of the staging
        // table.
        var res = await QueryDataService.GetQueryResultAsync(etlTable, query, 100, true, false, cToken);

        var queryData = res.QueryData;

        var queryFields = new List<QueryFieldData>(queryData.FieldData);

        // This raises the command timeout to 3600 seconds for the long DDL and bulk inserts on
        // this connection.
        NpgsqlConnectionStringBuilder csb = new(dataWarehouseConnectionString) { CommandTimeout = 3600 };
        dataWarehouseConnectionString = csb.ConnectionString;

        int dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        // Both the staging name and the final table name derive from the data source id and the
        // preliminary flag, and both are quoted by ExpressionBuilder.
        string tempTableName = this.ExpressionBuilder.QuoteIdentifier(
            DwhTableNameHelper.GetTempTableName(dataSourceId, isPreliminaryLoad));

        #endregion сбор исходной информации

        #region загрузка данных

        await using var connection = new NpgsqlConnection(dataWarehouseConnectionString);
        {
            try
            {
                // Opening uses the token, so cancellation applies from here on. The transaction
                // spans all DDL and inserts below.
                await connection.OpenAsync(cToken);

                await using Npgsql.NpgsqlTransaction transaction =
                    await connection.BeginTransactionAsync(cToken);
                {
                    try
                    {
                        #region подготовка таблицы в SAS

                        string tempTableSchema = await this.DwhSchemasProvider.GetTempTableSchemaName(cToken);
                        // The temp schema is ensured on this same connection and transaction
                        // before any table is created in it.
                        await CheckExistSchemaAndHandleByStrategyAsync(connection, transaction, tempTableSchema, cToken);

                        // The raw name is used for the existence check and is quoted only
                        // afterwards, for the SQL text.
                        tempTableSchema = QuoteIdentifier(tempTableSchema);

                        // Очистка старой темповой таблицы
                        string cleanTempTableScript = $"DROP TABLE IF EXISTS {tempTableSchema}.{tempTableName}";
                        await using var cleanCommand = new NpgsqlCommand(cleanTempTableScript, connection, transaction);
                        _ = await cleanCommand.ExecuteNonQueryAsync(cToken);

                        // Создание темповой таблицы
                        var tableColumnDescriptions = GetTableColumnDescriptions(queryFields);
                        // Because the old staging table was just dropped, IF NOT EXISTS never
                        // skips creation here. The columns come from the metadata fetched earlier.
                        string createTableQuery = $"CREATE TABLE IF NOT EXISTS {tempTableSchema}.{tempTableName} ({string.Join(", ", tableColumnDescriptions)})";

                        await using var createCommand = new NpgsqlCommand(createTableQuery, connection, transaction);
                        _ = await createCommand.ExecuteNonQueryAsync(cToken);

                        // Rows are sent as literal VALUES tuples, one INSERT per page, rather than
                        // as command parameters.
                        string insertQueryBeginning = $"INSERT INTO {tempTableSchema}.{tempTableName} VALUES ";

                        int bulkRecordsCount = 0;

                        LoadWindowSizeSettings settings = SettingsService.GetSettingsByGroup<LoadWindowSizeSettings>();
                        // The page size for each extraction comes from the load window setting.
                        int takenRecordsCount = settings.LoadWindowSize.GetValue<int>();

                        int iterationNumber = 0;

                        do
                        {
                            // The offset grows by one page per pass; with a window of 1000, the
                            // third pass skips 2000 rows and takes the next 1000.
                            int skippedRecordsCount = iterationNumber * takenRecordsCount;

                            var queryResult = await handler.ExtractDataBulkAsync(etlTable.DataSource, query, skippedRecordsCount, takenRecordsCount, cToken);

                            // The count is taken before GetDeletedZeroByteQueryData runs, so the
                            // loop's stop condition depends on what the source returned.
                            bulkRecordsCount = queryResult.QueryResult.Count;

                            queryResult = GetDeletedZeroByteQueryData(queryResult);

                            if (bulkRecordsCount > 0)
                            {
                                // Each row becomes a parenthesised tuple of values prepared by
                                // ExpressionBuilder from the page's field metadata, so two rows
                                // give (a1, b1), (a2, b2).
                                var records = queryResult.QueryResult.Values
                                    .Select(s => "(" +
                                        string.Join(", ", ExpressionBuilder.GetPreparedInsertExpressionValues(queryResult.FieldData, s)) +
                                        ")");

                                string insertQuery = insertQueryBeginning + string.Join(", ", records);
                                await using var insertCommand = new NpgsqlCommand(insertQuery, connection, transaction);

                                _ = await insertCommand.ExecuteNonQueryAsync(cToken);
                            }

                            // Settings are preview => break cycle
                            if (isPreliminaryLoad)
                            {
                                // A preliminary load takes only the first page, however many rows
                                // the source holds.
                                break;
                            }

                            // A full page means more rows may follow, and a shorter page ends the
                            // loop. A source whose size is an exact multiple of the window costs
                            // one extra request that returns nothing.
                            iterationNumber++;

                            // Check incomplete bulk
                        } while (bulkRecordsCount == takenRecordsCount);

                        #endregion подготовка таблицы в SAS

                        #region Транзакция вставки

                        // The final table sits in the same temp schema as the staging table.
                        string tableName = this.ExpressionBuilder.QuoteIdentifier(
                            DwhTableNameHelper.GetDwhTableName(dataSourceId, isPreliminaryLoad));

                        string dropTableQuery = $"DROP TABLE IF EXISTS {tempTableSchema}.{tableName}";
                        await using var dropCommand = new NpgsqlCommand(dropTableQuery, connection, transaction);
                        _ = await dropCommand.ExecuteNonQueryAsync(cToken);

                        // The drop of the old table and the rename of the filled one happen in the
                        // same transaction, so after commit the new table replaces the old one in
                        // one step.
                        string renameTempTableQuery = $"ALTER TABLE {tempTableSchema}.{tempTableName} RENAME TO {tableName}";
                        await using var renameCommand = new NpgsqlCommand(renameTempTableQuery, connection, transaction);
                        _ = await renameCommand.ExecuteNonQueryAsync(cToken);

                        // Nothing is persisted before this commit. An exception before it leaves
                        // the transaction uncommitted, and it is rolled back when disposed.
                        await transaction.CommitAsync(cToken);

                        #endregion Транзакция вставки
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            finally
            {
                await connection.CloseAsync();
            }

            // This runs after the connection is closed and saves whatever the Entity Framework
            // context tracked. It is skipped when the load throws.
            await DatabaseContext.SaveChangesAsync(cToken);
        }

        #endregion загрузка данных
    }

    /// <inheritdoc/>
    public override async Task<string> GetDbDecimalSeparatorAsync(CancellationToken cToken = default)
    {
        // Without a warehouse connection string, a dot is assumed and no query runs.
        string? dataWarehouseConnectionString = GetDataWarehouseConnectionString();
        if (string.IsNullOrEmpty(dataWarehouseConnectionString))
            return ".";

        await using var connection = new NpgsqlConnection(dataWarehouseConnectionString);
        {
            try
            {
                await connection.OpenAsync(cToken);

                // The query parses a fixed sample with the locale-dependent G (group) and D
                // (decimal) markers. It reports '.' when the resulting number's text contains a
                // dot and ',' otherwise, so the answer follows the server's numeric locale.
                string sql = "SELECT CASE WHEN position('.' in NUM::text) > 0 THEN '.' ELSE ',' END FROM (select to_number('1.000,56', '9G999D99')) as NUM;";

                await using var command = new NpgsqlCommand(sql, connection);

                string decimalSeparator = (string)await command.ExecuteScalarAsync(cToken);
                return decimalSeparator;
            }
            catch { throw; }
            finally
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <inheritdoc/>
    protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string? connectionString) =>
        connectionString != null ? new NpgsqlConnectionStringBuilder(connectionString) : new NpgsqlConnectionStringBuilder();

    /// <inheritdoc/>
    protected override DbConnection CreateConnection(string? connectionString) =>
        connectionString != null ? new NpgsqlConnection(connectionString) : new NpgsqlConnection();

    /// <inheritdoc/>
    protected override DbConnection GetDataWarehouseConnection() =>
        CreateConnection(GetDataWarehouseConnectionString());

    /// <inheritdoc/>
    protected override string GetDuplicateTableWithoutDataQuery(string source, string target, bool checkExistence, string engine) =>
        $"CREATE TABLE{(checkExistence ? " IF NOT EXISTS" : string.Empty)} {QuoteIdentifier(target)} AS " +
        $"TABLE {QuoteIdentifier(source)} WITH NO DATA";

    /// <summary>
    /// The base copy creates the target with ClickHouse's CREATE DATABASE; PostgreSQL keeps the
    /// warehouse tables in schemas of one database, so the target schema is created instead and
    /// the table copied with CREATE TABLE ... AS TABLE, with or without its rows.
    /// </summary>
    public override async Task DuplicateTableAsync(string sourceSchemaName, string targetSchemaName,
        string originalTableName, string duplicateTableName, bool isNeedCopyData = false, CancellationToken cToken = default)
    {
        // Schema and table are quoted separately, so each part of the dotted name is its own
        // identifier.
        var source = QuoteIdentifier(sourceSchemaName) + "." + QuoteIdentifier(originalTableName);
        var target = QuoteIdentifier(targetSchemaName) + "." + QuoteIdentifier(duplicateTableName);
        try
        {
            await using var connection = GetDataWarehouseConnection();
            await connection.OpenAsync(cToken);
            // The target schema is created if missing, on the same open connection.
            await CreateSchemaAsync(connection, targetSchemaName, true);
            // Any existing target is dropped first, so the copy replaces it instead of failing.
            await ExecuteNonQueryAsync(connection, GetDropTableQuery(target, checkExistence: true), cToken);
            // CREATE TABLE ... AS TABLE copies the column layout and, with WITH DATA, the rows.
            // Indexes, constraints and defaults of the source are not carried over.
            await ExecuteNonQueryAsync(connection,
                $"CREATE TABLE {target} AS TABLE {source} {(isNeedCopyData ? "WITH DATA" : "WITH NO DATA")}", cToken);
        }
        catch (Exception e)
        {
            // Every failure, including cancellation, is rethrown as SqlLoadException with the
            // original as the inner exception.
            throw new SqlLoadException(e.Message, e);
        }
    }

    /// <inheritdoc/>
    protected override string GetRenameTableQuery(string oldName, string newName, string schema) =>
        $"ALTER TABLE {QuoteIdentifier(oldName)} RENAME TO {QuoteIdentifier(newName)}";

    /// <inheritdoc/>
    protected override string GetSelectDatabaseQuery(string databaseName) =>
        $"SELECT * FROM pg_database WHERE datname = '{databaseName?.Replace("'", "''")}'";

    /// <inheritdoc/>
    protected override Task CreateSchemaAsync(
        DbConnection connection,
        string schemaName,
        bool checkExistence) =>
        ExecuteNonQueryAsync(connection, $"CREATE SCHEMA{(checkExistence ? " IF NOT EXISTS" : string.Empty)} {QuoteIdentifier(schemaName)}");

    /// <inheritdoc/>
    protected override ExceptionType GetExceptionType(Exception ex) => ex is PostgresException { SqlState: "42P01" } ? ExceptionType.UnknownTable : ExceptionType.None;

    #endregion вспомогательные методы

    /// <summary>
    /// Получает данные из источника по ридеру и делет перцветимый кастинг
    /// </summary>
    /// <param name="dataSource">Источник данных</param>
    /// <param name="readingQuery">Запрос к источнику</param>
    /// <param name="userName">Имя пользователя, по которому будет осуществляться выполнение запроса</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    /// <returns>Результат выполнения запроса <paramref name="readingQuery"/> к источнику <paramref name="dataSource"/></returns>
    public override Task<QueryResultStreaming>
        GetQueryResultStreamedAsync(
        DataSource dataSource,
        string readingQuery,
        string? userName = null,
        CancellationToken cToken = default)
    {
        // The connection string comes from the data source parameters, not from the warehouse
        // settings; userName is not used.
        string? dataSourceConnectionString = GetConnectionStringFromParameters(dataSource.Parameters);

        return GetQueryResultStreamedInternalAsync(dataSourceConnectionString, readingQuery, cToken);

    }

    /// <summary>
    /// Получает данные из источника по ридеру и делет перцветимый кастинг
    /// так как это внутренний метод и не нуждается в доступе к источнику
    /// используется внутренняя строка подключения для с DWH 
    /// </summary>
    /// <param name="dataSourceConnectionString">Строка подключения к источнику</param>
    /// <param name="readingQuery">Запрос к источнику</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    private async Task<QueryResultStreaming>
        GetQueryResultStreamedInternalAsync(
        string dataSourceConnectionString,
        string readingQuery,
        CancellationToken cToken = default)
    {
        // Connection, command and reader stay open after return because the caller enumerates rows
        // through them. AttachDisposables makes the result responsible for disposing them.
        var dataSourceConnection = new NpgsqlConnection(dataSourceConnectionString);
        await dataSourceConnection.OpenAsync(cToken);
        var dataSourceCommand = dataSourceConnection.CreateCommand();
        dataSourceCommand.CommandText = readingQuery;
        var dataSourceReader = await dataSourceCommand.ExecuteReaderAsync(cToken);

        // Field metadata is read from the reader before the rows, and the rows are exposed as a
        // sequence over the same reader, so they are available only while it stays open.
        var result = new QueryResultStreaming(
            (await GetReaderFieldsDataAsync(dataSourceReader, cToken)).ToArray(),
            dataSourceReader.AsEnumerable());
        result.AttachDisposables(dataSourceReader, dataSourceCommand, dataSourceConnection);

        return result;
    }

    /// <summary>
    /// This follows the same streaming path as the data-source overload but uses the warehouse's
    /// own connection string; userName is not used.
    /// </summary>
    public override Task<QueryResultStreaming>
        GetQueryResultStreamedAsync(
        string readingQuery,
        string? userName = null,
        CancellationToken cToken = default)
    {
        string? databaseStorageConnectionString = GetDataWarehouseConnectionString();
        return GetQueryResultStreamedInternalAsync(databaseStorageConnectionString, readingQuery, cToken);
    }

    /// <summary>
    /// Получает данные для параметризированного запроса на источнике в виде ридера и делет перцветимый кастинг.
    /// Параметры преобразуются в соответствии с парсером Postgres
    /// </summary>
    /// <param name="dataSource">Источник данных</param>
    /// <param name="queryWithParameters">Запрос</param>
    /// <param name="userName">Имя пользователя, по которому будет осуществляться выполнение запроса</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    /// <param name="queryParameters">Параметры запроса. Для формирования коллекции параметров Npgsql используется <see cref="PostgreQueryParameterMapper"/></param>
    public override async Task<QueryResultStreaming>
        GetQueryResultStreamedAsync(
        DataSource dataSource,
        string queryWithParameters,
        string? userName = null,
        CancellationToken cToken = default,
        params QueryParameter[] queryParameters)
    {
        string? dataSourceConnectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        var dataSourceConnection = new NpgsqlConnection(dataSourceConnectionString);
        // The connection is opened synchronously, unlike the other streaming path, so the token
        // does not apply while connecting.
        dataSourceConnection.Open();
        var dataSourceCommand = dataSourceConnection.CreateCommand();
        dataSourceCommand.CommandText = queryWithParameters;
        var npgMapper = new PostgreQueryParameterMapper();
        // PostgreQueryParameterMapper turns the generic QueryParameter values into Npgsql
        // parameters, which are attached before the reader executes.
        dataSourceCommand.Parameters.AddRange(npgMapper.CreateMap(queryParameters));
        var dataSourceReader = await dataSourceCommand.ExecuteReaderAsync(cToken);

        var result = new QueryResultStreaming(
            (await GetReaderFieldsDataAsync(dataSourceReader, cToken)).ToArray(),
            dataSourceReader.AsEnumerable());
        result.AttachDisposables(dataSourceReader, dataSourceCommand, dataSourceConnection);

        return result;
    }

    /// <summary>
    /// Метод конвертации запроса в тег
    /// </summary>
    /// <param name="dataSource"><see cref="DataSource"/></param>
    /// <param name="query">Начальный запрос</param>
    /// <param name="cToken"><see cref="CancellationToken"/></param>
    /// <returns>Конвертируемый тег</returns>
    /// <exception cref="Npgsql.PostgresException"/>
    public override Task<string> ModifyQueryForeStorableDotnetTypesAsync(DataSource dataSource, string query, CancellationToken cToken = default) =>
        new PostgresQueryModifier(
            this,
            GetConnectionStringFromParameters(dataSource.Parameters),
            DBConnectionsFactory)
        .ModifyQueryColumnsToStorableDoubleValuesAsync(query, cToken);
}

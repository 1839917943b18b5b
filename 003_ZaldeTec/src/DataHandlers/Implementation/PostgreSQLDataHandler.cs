/*
 * Translates between the PostgreSQL connection form fields and a single encrypted connection
 * string, renders filter, split and date-to-text SQL fragments, drops warehouse storage, and runs
 * queries. Form values are escaped and formatted into CONNECTION_STRING_FORMAT, then encrypted and
 * stored as one "ConnectionString" parameter. The stored string is later decrypted and parsed back
 * with CONNECTION_STRING_PATTERN, so the format and the pattern must keep the same field order.
 * The warehouse delete and empty-schema cleanup each open their own connection to the warehouse
 * connection string. Queries run outside any ambient transaction, with a 300-second command
 * timeout added when none is given.
 */
using System.Text.RegularExpressions;
using System.Transactions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Infrastructure.Helpers;
using static ZaldeTec.QueryBuilders.PsqlKeyword;

namespace ZaldeTec.DataHandlers.Implementation
{
    public sealed partial class PostgreSQLDataHandler : AbstractDataWarehouseHandler, IStorable
    {
        /// <summary>
        /// Capture groups 1 to 6 are user, password, host, port, database and the remaining
        /// options. For example "User ID='u';Password='p';Host=h;Port=5432;Database=db;" yields
        /// 'u', 'p', h, 5432, db and an empty rest. The group order must match
        /// GetDataSourceParameters.
        /// </summary>
        private const string CONNECTION_STRING_PATTERN = @"User ID=(.*);Password=(.*);Host=(.+);Port=(.+);Database=(.+?);(.*)";
        /// <summary>
        /// Placeholders {0} to {5} follow the same order as the capture groups in
        /// CONNECTION_STRING_PATTERN, so a string built here can be parsed back by it.
        /// </summary>
        private const string CONNECTION_STRING_FORMAT = @"User ID={0};Password={1};Host={2};Port={3};Database={4};{5}";

        /// <summary>
        /// 1600 is PostgreSQL's limit on the number of columns in one table.
        /// </summary>
        public override int MaxNumberOfColumns => 1600;
        public override string DbmsName => "PostgreSQL";

        #region Properties

        protected override string DataWarehouseConnectionKey => "PostgreSqlConnection";
        public override string ServerParamName => "Host";

        /// <summary>
        /// These are the key names used inside the connection string ("User ID"), not the form
        /// field names ("UserId") from GetDataSourceParameters.
        /// </summary>
        protected override string[] GetRequiredParameters()
        {
            return new[] { "User ID", "Password", "Host", "Port" , "Database"};
        }

        #endregion

        #region Methods

        public override DataSourceType Type => DataSourceType.PostgreSQL;

        /// <summary>
        /// The order of this list is load-bearing: PrepareDataSourceFieldParameters maps regex
        /// groups onto it by index. Reordering entries would assign parsed values to the wrong
        /// fields.
        /// </summary>
        public override List<ParameterWithLocalization> GetDataSourceParameters()
        {
            return new List<ParameterWithLocalization>{
                new() { Name = "UserId", LocalizedName = Localizer["UserId"], Type = "text", Required = true },
                new() { Name = "Password", LocalizedName = Localizer["Password"], Type = "password", IsEncrypted = true, Required = true },
                new() { Name = "Host", LocalizedName = Localizer["Host"], Type = "text", Required = true },
                new() { Name = "Port", LocalizedName = Localizer["Port"], Type = "number", Required = true },
                new() { Name = "Database", LocalizedName = Localizer["Database"], Type = "text", Required = true },
                new() { Name = "OtherParameters", LocalizedName = Localizer["OtherParameters"], Type = "text", Required = false },
            };
        }

        #endregion
        
        public override List<ParameterWithLocalization> GetDataSetParameters()
        {
            return new List<ParameterWithLocalization>{
                new() { Name = "QueryString", LocalizedName = Localizer["QueryString"], Type = "text", Required = true },
                new() { Name = "SchemaName", LocalizedName = Localizer["SchemaName"], Type = "text", Required = true }
              };
        }

        /// <summary>
        /// When a stored connection string exists, it is decrypted, its password values are
        /// cleared, and it is exported as the only parameter. Otherwise every parameter except
        /// those named "password" (compared case-insensitively) is exported unchanged. Any
        /// exception, for example a failed decryption, yields just the empty connection-string
        /// template.
        /// </summary>
        public override List<DataSourceParameterExportView> GetDataSourceParameterForExport(
            IEnumerable<DataSourceParameter> dataSourceParameters)
        {
            try
            {
                DataSourceParameter connStringParam =
                    dataSourceParameters.FirstOrDefault(f => f.Name == "ConnectionString");
                if (connStringParam is not null)
                {
                    var connection = CredentialsService.DecryptCredential(connStringParam.Value);
                    connection = DataHandlerHelper.ClearPasswordValuesInConnectionString(connection);
                    return new List<DataSourceParameterExportView>
                    {
                        new()
                        {
                            Name = "ConnectionString",
                            Value = connection == string.Empty ? GetEmptyConnectionString() : connection
                        },
                    };
                }

                var notExportableParamKeys = new[] { "password" };
                return dataSourceParameters
                    .Where(p => !notExportableParamKeys.Contains(p.Name.ToLower()))
                    .Select(p => new DataSourceParameterExportView
                     {
                         Name = p.Name,
                         Value = p.Value,
                     })
                    .ToList();
            }
            catch (Exception)
            {
                return new List<DataSourceParameterExportView>
                {
                    new() { Name = "ConnectionString", Value = GetEmptyConnectionString() },
                };
            }
        }

        public override string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias,
            int position)
        {
            // Single quotes are doubled so the delimiter stays inside its SQL string literal; a
            // null delimiter interpolates as an empty literal.
            var escapedDelimiter = delimiter?.Replace("'", "''", StringComparison.Ordinal);
            // split_part counts positions from 1; with delimiter "-" and value "a-b-c", position 2
            // gives "b".
            return $"split_part({QuoteIdentifier(splitFieldAlias)}, '{escapedDelimiter}', {position}) {As} {QuoteIdentifier(newFieldAlias)}";
        }

        public override string GetEmptyConnectionString()
        {
            return "UserId=;Password;Host=;Port=;Database=;";
        }

        /// <summary>
        /// UserId and password are escaped into quoted values, while host, port and database are
        /// inserted as given. OtherParameters is optional and becomes an empty trailing segment
        /// when absent. The array order must follow CONNECTION_STRING_FORMAT.
        /// </summary>
        private string GetConnectionStringFromFieldParameters(Dictionary<string, string> fieldParameters,
            IEnumerable<DataSourceParameter>? previousParameters = null)
        {
            string[] paramsToEscape =
            [
                EscapeString(fieldParameters["UserId"]),
                ResolvePassword(fieldParameters, previousParameters),
                fieldParameters["Host"],
                fieldParameters["Port"],
                fieldParameters["Database"],
                fieldParameters.TryGetValue("OtherParameters", out var other) ? other : ""
            ];

            var conStrBuilder = string.Format(CONNECTION_STRING_FORMAT, paramsToEscape);

            return conStrBuilder;
        }

        /// <summary>
        /// An empty submitted password, with previous parameters available, means "keep the stored
        /// one". The password is then read back from the previously stored connection string
        /// instead of being overwritten with an empty value.
        /// </summary>
        private string ResolvePassword(Dictionary<string, string> fieldParameters,
            IEnumerable<DataSourceParameter>? previousParameters)
        {
            string password;

            if (string.IsNullOrEmpty(fieldParameters["Password"]) && previousParameters != null)
            {
                // Groups.Values starts with group 0, the whole match, so Skip(2) lands on group 2,
                // the password.
                password = GetConnectionStringRegexMatch(previousParameters)
                    .Groups.Values
                    .Skip(2)
                    .First().Value;

                // The stored value is normally already quoted by EscapeString; only a value
                // lacking both quotes is wrapped again. For example abc becomes 'abc', while 'abc'
                // stays unchanged.
                if (password.Length >= 2 &&
                    !password.StartsWith('\'') &&
                    !password.EndsWith('\''))
                {
                    password = "'" + password + "'";
                }
            }
            else
            {
                password = EscapeString(fieldParameters["Password"]);
            }

            return password;
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles any inner apostrophes, so O'Neil becomes
        /// 'O''Neil'. Null, empty or whitespace-only input is returned unchanged and unquoted.
        /// </summary>
        private static string EscapeString(string srcString)
        {
            if (string.IsNullOrWhiteSpace(srcString))
            {
                return srcString;
            }

            string escapedString = srcString.Replace("'", "''", StringComparison.Ordinal);
            return "'" + escapedString + "'";
        }

        public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(
            Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter>? previousParameters = null)
        {
            // Only the encrypted form of the full connection string is returned, so host, port and
            // the other fields are stored inside it rather than as separate parameters.
            string connectionString = GetConnectionStringFromFieldParameters(fieldParameters, previousParameters);
            connectionString = CredentialsService.EncryptCredential(connectionString);

            return new List<DataSourceParameter>
            {
                new() { Name = "ConnectionString", Value = connectionString }
            };
        }
        
        private Match GetConnectionStringRegexMatch(IEnumerable<DataSourceParameter> dataSourceParameters)
        {
            var connectionString = GetConnectionStringFromParameters(dataSourceParameters);
            return Regex.Match(connectionString, CONNECTION_STRING_PATTERN);
        }

        /// <summary>
        /// Decrypts and parses the stored connection string, then assigns regex groups 1 to 6 to
        /// the fields of GetDataSourceParameters by position. Encrypted fields, here the password,
        /// come back empty unless isNeedPassword is true. If the pattern does not match, there are
        /// no groups and the result is empty.
        /// </summary>
        public override Dictionary<string, string> PrepareDataSourceFieldParameters(
            List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false)
        {
            var result = new Dictionary<string, string>();
            var labeledParameters = GetDataSourceParameters();
            var i = 0;

            foreach (var group in GetConnectionStringRegexMatch(dataSourceParameters).Groups.Values.Skip(1))
            {
                var paramValue = group.Value;
                if (labeledParameters[i].IsEncrypted && !isNeedPassword)
                {
                    paramValue = "";
                }

                result[labeledParameters[i].Name] =
                    RemoveOddApostrophesFromFieldParameter(paramValue);
                i++;
            }

            return result;
        }

        /// <summary>
        /// Picks the culture pattern that matches the field type and formats the column as text
        /// with it. Types other than Date, DateTime and Time throw NotSupportedException.
        /// </summary>
        public override string GetDateTimeToStringRepresentation(DataSetFieldDataType dataType, string columnAlias)
        {
            var navigator = new PostgresExpressionBuilder();
            var col = navigator.Field(columnAlias);
            string format;
            switch (dataType)
            {
                case DataSetFieldDataType.Date:
                    format = CultureService.GetDatePattern(DataSourceType.PostgreSQL);
                    break;
                case DataSetFieldDataType.DateTime:
                    format = CultureService.GetDateTimePattern(DataSourceType.PostgreSQL);
                    break;
                case DataSetFieldDataType.Time:
                    format = CultureService.GetTimePattern(DataSourceType.PostgreSQL);
                    break;
                default:
                    throw new NotSupportedException($"Data type '{dataType}' is not supported for datetime casting");
            }

            return navigator.ToStringFormated(col, format).Expression;
        }
        
        /// <summary>
        /// In Model mode the caller's alias is replaced by the generated column name; for example
        /// dsId 3 and fieldId 17 give ds3_17.
        /// </summary>
        public override string GetFilterExpression(int fieldId, FilterType filterType, List<string> values,
            string columnAlias, DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode)
        {
            if (filterMode == QueryConstructionMode.Model)
            {
                columnAlias = $"ds{dsId}_{fieldId}";
            }

            Dictionary<DataSetFieldDataType, Func<DataSourceType, string>> dateTimeFormatsGetter = new();
            dateTimeFormatsGetter.Add(DataSetFieldDataType.DateTime, CultureService.GetDateTimePattern);
            dateTimeFormatsGetter.Add(DataSetFieldDataType.Time, CultureService.GetTimePattern);
            dateTimeFormatsGetter.Add(DataSetFieldDataType.Date, CultureService.GetDatePattern);


            var navigator = new PostgresExpressionBuilder();
            var col = navigator.Field(columnAlias);
            // Each value becomes a LIKE pattern string for pattern filters. Otherwise the literal
            // "null" (any case) or a null value becomes SQL NULL, and anything else becomes a
            // typed literal for dataType.
            var valuesExpr = values
                    .Select(v => FilterTypeExtension.IsPatternFilter(filterType)
                    ? navigator.String(FilterTypeExtension.BuildSqlLikePattern(filterType, v))
                    : v?.ToLower() is "null" or null ? navigator.Null() : FilterTypeExtension.Literal(navigator, dataType, v));

            // Most conditions use only the first value; between also uses the second. A missing
            // value leaves v1 or v2 null.
            var v1 = valuesExpr.FirstOrDefault();
            var v2 = valuesExpr.Skip(1).FirstOrDefault();

            // String fields are compared as text, so the column is cast before any condition is
            // built.
            if (dataType == DataSetFieldDataType.String)
            {
                col = navigator.CastToString(col);
            }

            // Ordering comparisons are allowed for every type except Boolean and String.
            Func<DataSetFieldDataType, bool> isNonDateComparable = static type =>
                type != DataSetFieldDataType.Boolean &&
                type != DataSetFieldDataType.String;

            // Unsupported combinations of filter type and data type fall through to the last arm
            // and throw NotSupportedException.
            Expr expr = filterType switch
            {
                FilterType.eq => navigator.Equal(col, v1),
                FilterType.neq => navigator.NotEqual(col, v1),

                FilterType.@in =>
                    values.Contains("") || values.Contains("null") || values.Contains(null)
                        ? navigator.Or(navigator.In(col, navigator.Tuple(valuesExpr)), navigator.IsNull(col))
                        : navigator.In(col, navigator.Tuple(valuesExpr)),

                FilterType.notin =>
                    values.Contains("") || values.Contains("null") || values.Contains(null)
                        ? navigator.And(navigator.NotIn(col, navigator.Tuple(valuesExpr)), navigator.IsNotNull(col))
                        : navigator.NotIn(col, navigator.Tuple(valuesExpr)),

                _ when FilterTypeExtension.IsCompareFilter(filterType) && isNonDateComparable(dataType) =>
                    filterType switch
                    {
                        FilterType.between => navigator.Between(col, v1, v2),
                        FilterType.lt => navigator.LessThen(col, v1),
                        FilterType.gt => navigator.GreaterThen(col, v1),
                        FilterType.lteq => navigator.LessEqualThen(col, v1),
                        FilterType.gteq => navigator.GreaterEqualThen(col, v1),
                    },

                FilterType.like =>
                    dataType switch
                    {
                        DataSetFieldDataType.String => navigator.ILike(col, v1),
                        DataSetFieldDataType.DateTime => navigator.ILike(navigator.ToStringFormated(col, CultureService.GetDateTimePattern(DataSourceType.PostgreSQL)), v1),
                        DataSetFieldDataType.Date => navigator.ILike(navigator.ToStringFormated(col, CultureService.GetDatePattern(DataSourceType.PostgreSQL)), v1),
                        DataSetFieldDataType.Time => navigator.ILike(navigator.ToStringFormated(col, CultureService.GetTimePattern(DataSourceType.PostgreSQL)), v1),

                        _ => throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported")
                    },

                FilterType.starts =>
                    dataType switch
                    {
                        DataSetFieldDataType.String => navigator.ILike(col, v1),
                        DataSetFieldDataType.Numeric or DataSetFieldDataType.Decimal => navigator.ILike(navigator.CastToString(col), v1),

                        _ => throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported")
                    },

                FilterType.ends when dataType == DataSetFieldDataType.String =>
                    navigator.ILike(col, v1),

                FilterType.notlike or FilterType.notstarts or FilterType.notends when dataType == DataSetFieldDataType.String =>
                    navigator.NotILike(col, v1),

                FilterType.isnull =>
                    navigator.Or(navigator.IsNull(col), navigator.Equal(navigator.ToString(col), navigator.String(""))),

                FilterType.notnullstrict =>
                    navigator.And(navigator.IsNotNull(col), navigator.NotEqual(navigator.ToString(col), navigator.String(""))),

                FilterType.@notnull =>
                    navigator.IsNotNull(col),

                _ => throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported"),
            };

            // The outer parentheses keep the condition intact when callers join it with other
            // conditions using AND or OR.
            return $"({expr.Expression})";
        }
        
        /// <summary>
        /// Drops the warehouse objects of a data source inside a transaction and commits only if
        /// every step succeeds. On failure it rolls back, logs the entity and query being dropped
        /// at that moment, and rethrows.
        /// </summary>
        public async Task DeleteDataWarehouseDataSourceStorageAsync(DataSource dataSource,
            CancellationToken cToken = default)
        {
            var connectionString = GetDataWarehouseConnectionString();
            await using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync(cToken);

            var dwhSchemaNameParameter =
                dataSource.Parameters.FirstOrDefault(f => f.Name == "DWHSchemeName");
            string deletedEntity = "";
            string deletedEntityName = "";
            string dropQuery = "";

            await using var t = await connection.BeginTransactionAsync(cToken);

            try
            {
                // File and API categories keep one table per dataset, named dataset_{Id}, in
                // the schema stored as DWHSchemeName. Each is dropped, then the three working
                // tables in the temp schema: the base name, the base name plus "_new", and the
                // variant from GetDwhTableName(id, true).
                if ((dataSource.Category == DataSourceCategory.File ||
                     dataSource.Category == DataSourceCategory.API) &&
                    dwhSchemaNameParameter is not null)
                {
                    // deletedEntity, deletedEntityName and dropQuery are updated before each
                    // statement so the error log names the statement that failed.
                    deletedEntity = "table";
                    string schemaName = dwhSchemaNameParameter.Value;
                    deletedEntityName = "";
                    dropQuery = "";

                    foreach (DataSet dataset in dataSource.DataSets)
                    {
                        deletedEntityName =
                            $"{QuoteIdentifier(schemaName)}.{QuoteIdentifier($"dataset_{dataset.Id}")}";
                        dropQuery = $"DROP TABLE IF EXISTS {deletedEntityName}";
                        await using var command = new NpgsqlCommand(dropQuery, connection);
                        command.CommandText = dropQuery;
                        await command.ExecuteNonQueryAsync(cToken);
                    }

                    string datasourceTempSchema =
                        QuoteIdentifier(await DwhSchemasProvider.GetTempTableSchemaNameAsync(
                            dataSource, cToken));
                    string datasourceName = DwhTableNameHelper.GetDwhTableName(dataSource.Id);

                    await using var deleteSourceTableCommand = connection.CreateCommand();
                    dropQuery = $"{DropTableIfExists} {datasourceTempSchema}.{QuoteIdentifier(datasourceName)}";
                    deleteSourceTableCommand.CommandText = dropQuery;
                    await deleteSourceTableCommand.ExecuteNonQueryAsync(cToken);

                    dropQuery =
                        $"{DropTableIfExists} {datasourceTempSchema}.{QuoteIdentifier(datasourceName + "_new")}";
                    deleteSourceTableCommand.CommandText = dropQuery;
                    await deleteSourceTableCommand.ExecuteNonQueryAsync(cToken);

                    dropQuery =
                        $"{DropTableIfExists} {datasourceTempSchema}.{QuoteIdentifier(DwhTableNameHelper.GetDwhTableName(dataSource.Id, true))}";
                    deleteSourceTableCommand.CommandText = dropQuery;
                    await deleteSourceTableCommand.ExecuteNonQueryAsync(cToken);
                }
                else if (dataSource.DataSourceType == DataSourceType.Folder)
                {
                    // Folder data sources are handled by a separate routine that receives the same
                    // open connection.
                    await DeleteDataWarehouseFolderDataSourceStorageAsync(connection, dataSource, cToken);
                }
                else
                {
                    // All other categories keep their storage in a schema of their own, named by
                    // GetDwhTableName(dataSource.Id); CASCADE drops every object inside it along
                    // with the schema.
                    deletedEntity = "schema";
                    deletedEntityName = DwhTableNameHelper.GetDwhTableName(dataSource.Id);
                    dropQuery = $"DROP SCHEMA IF EXISTS {QuoteIdentifier(deletedEntityName)} CASCADE";
                    await using var deleteSourceTableCommand = new NpgsqlCommand(dropQuery, connection, t);
                    await deleteSourceTableCommand.ExecuteNonQueryAsync(cToken);
                }

                await t.CommitAsync(cToken);
            }
            catch (Exception ex)
            {
                await t.RollbackAsync(cToken);
                Logger.LogError(ex, "Error while dropping {DeletedEntity} \"{DeletedEntityName}\". Query: {DropQuery}",
                    deletedEntity, deletedEntityName, dropQuery);
                throw;
            }
            finally
            {
                await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Returns true only when pg_catalog.pg_tables lists no table in the schema, and in that
        /// case drops the schema. Failures are wrapped in QueryHandleException, whose query is null
        /// if the count itself failed.
        /// </summary>
        protected override async Task<bool> CheckAndDeleteEmptyStorageSchemaAsync(string databaseSchema,
            CancellationToken cToken = default)
        {
            await using var dwhConnection = new NpgsqlConnection(GetDataWarehouseConnectionString());
            await dwhConnection.OpenAsync(cToken);

            await using var command = dwhConnection.CreateCommand();

            string? dropQuery = null;

            try
            {
                command.CommandText =
                    $"{Select} count(*) = 0 {From} pg_catalog.pg_tables {Where} schemaname = @schemaName";
                // pg_tables stores unquoted names, so the quoted identifier is unquoted before
                // comparison; a null result is sent as an empty string.
                command.Parameters.AddWithValue("schemaName",
                    ExpressionBuilder.UnquoteIdentifier(databaseSchema) ?? string.Empty);
                var result = await command.ExecuteScalarAsync(cToken);

                var isEmptyDatasetLocationSchema = (bool) result!;

                if (isEmptyDatasetLocationSchema)
                {
                    // Without CASCADE, PostgreSQL refuses to drop a schema that still holds
                    // objects pg_tables does not list, such as views, and the command then throws.
                    dropQuery = "DROP SCHEMA IF EXISTS " + QuoteIdentifier(databaseSchema);
                    // The command is reused, so the schemaName parameter from the count query is
                    // removed before the drop statement runs.
                    command.Parameters.Clear();
                    command.CommandText = dropQuery;
                    await command.ExecuteNonQueryAsync(cToken);
                }

                return isEmptyDatasetLocationSchema;
            }
            catch (Exception ex)
            {
                throw new QueryHandleException("Error when dropping empty schema", dropQuery, ex);
            }
            finally
            {
                await dwhConnection.CloseAsync();
            }
        }

        /// <summary>
        /// Service data builders already carry their result and return it without touching the
        /// database.
        /// </summary>
        protected override async Task<QueryResult> CalculateQueryResultAsync(string connectionString,
            QueryBuilder inputQuery, int? maxRows, bool kerberosFlow = false, string userName = null,
            CancellationToken cToken = default)
        {
            if (inputQuery is ServiceDataBuilder serviceData)
            {
                return serviceData.QueryResult;
            }

            // The builder is cloned so the row limit added below does not change the caller's
            // query.
            var query = inputQuery.Clone();

            if (maxRows.HasValue && maxRows > 0)
            {
                query.AddLimitOffset(maxRows);
            }
            string queryString = query.ToString();

            var logger = LoggerFactory.CreateLogger<PostgreSQLDataHandler>();

            // A timeout of 300 seconds is appended only when the string has no CommandTimeout
            // entry; for example "Host=h;Database=d;" becomes
            // "Host=h;Database=d;CommandTimeout=300;". The Contains check is case-sensitive.
            if (!connectionString.Contains("CommandTimeout"))
            {
                connectionString = connectionString.TrimEnd(';');
                connectionString += ";CommandTimeout=300;";
            }

            QueryData queryData;

            using (var queryLogger = new QueryLogger(logger, queryString))
            {
                try
                {
                    // Suppress keeps the connection out of any ambient transaction. Enabled lets
                    // the scope flow across the awaits below.
                    using var scope = new TransactionScope(TransactionScopeOption.Suppress,
                        TransactionScopeAsyncFlowOption.Enabled);

                    await using (var connection = new NpgsqlConnection(connectionString))
                    {
                        await connection.OpenAsync(cToken);
                        queryLogger.DatabaseName = connection.Database;

                        // The transaction is disposed without a commit, which rolls back anything
                        // the read left pending.
                        await using (var transaction = (NpgsqlTransaction)await connection.BeginTransactionAsync(cToken))
                        {
                            queryData = await GetQueryData(connection, transaction, queryString, maxRows, cToken);
                        }

                        await connection.CloseAsync();
                    }

                    scope.Complete();
                }
                catch (Exception ex) when (ex.InnerException is TimeoutException innerTimeoutException)
                {
                    throw new TimeoutException("Timeout error", innerTimeoutException);
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded on the query logger before being rethrown.
                    queryLogger.Exception = ex;
                    throw;
                }
            }
            
            return new QueryResult(queryData, queryString, FromCacheState.Raw);
        }
    }
}

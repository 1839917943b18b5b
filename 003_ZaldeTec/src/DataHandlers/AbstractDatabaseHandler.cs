/*
 * Base class for relational-database data handlers. It builds dialect-aware SQL fragments through
 * a shared SqlExpressionBuilder and turns stored data source parameters into connection strings,
 * decrypting them when required parameter names are missing. It runs queries through the abstract
 * CalculateQueryResultAsync, optionally behind a memory cache keyed by a SHA-256 hash.
 * GetDataSourceQueryResult is the main read path: it chooses either the source's own connection or
 * the data warehouse connection, validates required parameters, detects Kerberos authentication,
 * calls GetQueryResult and wraps failures into business exceptions. Transformation lists are
 * grouped into packs, applied in sort order and then checked by running the resulting queries;
 * other members compose dashboard, filter-option, min/max and uniqueness queries.
 */
using System.Data.Common;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.DatabaseFormulaHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryComposers.Implementation;
using ZaldeTec.QueryConstructors.Implementation;
using ZaldeTec.Resources.Localization;
using ZaldeTec.Resources.Services;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.DataSet;
using FormulaExpressionsService = ZaldeTec.Services.FormulaExpressionsService;
using ZaldeTec.Models.Enums;
using QueryConstructionMode = ZaldeTec.SerializationTypes.Enums.QueryConstructionMode;
using DataSetTransformationType = ZaldeTec.SerializationTypes.Enums.DataSetTransformationType;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.DataHandlers
{
    public abstract partial class AbstractDatabaseHandler : AbstractDataHandler, IDatabaseSource
    {
        /// <summary>
        /// One builder instance per handler, used by QuoteIdentifier, casts, subquery aliases and
        /// select-list assembly in this class. Because the property is virtual, an override changes
        /// quoting and casting in every query built here.
        /// </summary>
        public virtual SqlExpressionBuilder ExpressionBuilder { get; } = new SqlExpressionBuilder();

        /// <summary>
        /// Максимальное количество столбцов в запросе
        /// </summary>
        public abstract int MaxNumberOfColumns { get; }

        public abstract Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(DataSource dataSource, string tableName, CancellationToken cToken = default);

        /// <summary>
        /// The single point where a derived handler actually executes SQL. Both the uncached path
        /// and the cache-miss factory in GetQueryResultWithCacheAsync end here, and on the cached
        /// path whatever this returns is what the cache stores.
        /// </summary>
        protected abstract Task<QueryResult> CalculateQueryResultAsync(string connectionString, QueryBuilder query, int? maxRows,
            bool kerberosFlow = false, string userName = null, CancellationToken cToken = default);

        /// <summary>
        /// Возвращает приведенное к другому типу поле, заданное как Expression объект
        /// </summary>
        /// <param name="arg">Имя поля, которое будем приводить к другому типу</param>
        /// <param name="newDataType">Новый тип поля</param>
        /// <param name="oldDataType">Исходный тип поля</param>
        /// <param name="culture">Локаль</param>
        /// <param name="pattern">Шаблон приведения даты</param>
        /// <returns>Приведенное поле</returns>
        public abstract string GetCastedStatementRepresentation(string arg, DataSetFieldDataType newDataType, DataSetFieldDataType oldDataType, DataSource dataSource = null, string culture = null, string pattern = null);

        public virtual bool AlwaysWrapQueriesWhenLimitPartIsAdded => false;

        public virtual bool DoNotUseCtes => false;

        /// <summary>
        /// Возвращает результат выполнения запроса, попутно кэшируя результат
        /// </summary>
        /// <param name="connectionString">Строка подключения</param>
        /// <param name="query">Экземпляр запроса</param>
        /// <param name="maxRows">Максимальное количество возвращаемых запросом строк</param>
        /// <param name="etl"></param>
        /// <param name="kerberosFlow"></param>
        /// <param name="noCache"></param>
        /// <returns>Экземпляр <see cref="QueryResult"/></returns>
        [Obsolete("Использовать метод GetQueryResultAsync из IQueryDataService")]
        public virtual async Task<QueryResult> GetQueryResult(string connectionString, QueryBuilder query, int? maxRows, bool etl,
            bool kerberosFlow = false, bool noCache = false, string userName = null, CancellationToken cToken = default)
        {
            // Cancellation is checked before the trace scope is opened or the cache is touched, so
            // a cancelled call does no work at all.
            cToken.ThrowIfCancellationRequested();

            using var mScope = TraceEventsLogger.DeriveTraceEventsLogScope("Getting query result", $"Query: {query}");

            // The request ID is written into the caller's QueryBuilder itself, not into a copy.
            // The cache key is built from a clone whose comment is cleared, so queries that differ
            // only by request ID still share one cache entry.
            if (!string.IsNullOrEmpty(RequestId))
            {
                query.Comment = $" Request ID: {RequestId} ";
            }

            // Caching needs all three conditions: the caller did not pass noCache, the call is not
            // an ETL run, and the memory cache is enabled in settings. ETL reads, including
            // transformation checks and bulk extraction, therefore always go to the data source.
            if (!noCache && !etl && Settings.MemoryCache.Enabled)
            {
                return await GetQueryResultWithCacheAsync(connectionString, query, maxRows, kerberosFlow, userName, cToken);
            }

            var runQueryResult = await CalculateQueryResultAsync(connectionString, query, maxRows, kerberosFlow, userName, cToken);

            // Raw marks a result that came straight from the source without any cache lookup, as
            // opposed to PrimaryCache, which is a cache miss that was then stored.
            return new QueryResult(runQueryResult.QueryData, runQueryResult.ExecutedQueryString, FromCacheState.Raw);
        }

        /// <summary>
        /// Builds a cache key from the connection string, the comment-free query text, the optional
        /// row limit and, under Kerberos, the current user id. It hashes that key and lets
        /// GetOrSetAsync run the query only on a miss.
        /// </summary>
        private async Task<QueryResult> GetQueryResultWithCacheAsync(string connectionString, QueryBuilder query, int? maxRows, bool kerberosFlow, string userName, CancellationToken cToken)
        {
            using var mScope = TraceEventsLogger.DeriveTraceEventsLogScope("Trying to find previously cached query result", $"Query: {query}");

            FromCacheState fromCacheState;

            // Cloning before clearing Comment leaves the request-ID comment on the query that is
            // actually executed, while keeping it out of the key.
            var queryCopy = query.Clone();
            queryCopy.Comment = string.Empty;
            // The whole connection string is part of the key, so the same SQL run against
            // different servers or credentials never shares an entry. Example: connection "C",
            // query text "Q" and maxRows 10 give the raw key "C_Q_10" before hashing.
            var rawKey = $"{connectionString}_{queryCopy}";
            if (maxRows.HasValue)
            {
                // A limited run and an unlimited run of the same query are cached separately; a
                // null maxRows adds nothing to the key.
                rawKey += $"_{maxRows}";
            }

            // With Kerberos the query runs under the caller's identity, so the user id is appended
            // with no separator and each user gets a separate cache entry.
            if (kerberosFlow)
            {
                var currentUserId = await UsersService.GetCurrentUserIdAsync(cToken);
                rawKey += currentUserId;
            }

            // The SHA-256 hex string gives a fixed-length key and means the raw connection string
            // is not used as the key text.
            var key = CryptographyHelper.GetSHA256StringHash(rawKey);
            // The state starts as Cache and is changed only inside the factory, which
            // GetOrSetAsync invokes only on a miss. After the await, the variable therefore shows
            // which path produced the result.
            fromCacheState = FromCacheState.Cache;

            var runQueryResult = await MemoryCache.GetOrSetAsync(key, async (ctx, ct) =>
            {
                using var missingCacheScope =
                    TraceEventsLogger.DeriveTraceEventsLogScope("Missing cache for query result, getting datasource query result",
                        $"Query: {query}");

                fromCacheState = FromCacheState.PrimaryCache;
                return await CalculateQueryResultAsync(connectionString, query, maxRows, kerberosFlow, userName, cToken);
            }, token: cToken);

            if (fromCacheState == FromCacheState.PrimaryCache)
            {
                mScope.Log("Cache not found, executed query result on datasource");
            }
            else if (fromCacheState == FromCacheState.Cache)
            {
                mScope.Log("Returning cached query result");
            }

            // QueryData goes through DeepCopy before it is handed out; the null-conditional call
            // keeps a null QueryData as null. The cache state chosen above travels with the
            // result.
            return new QueryResult(runQueryResult.QueryData?.DeepCopy(), runQueryResult.ExecutedQueryString, fromCacheState);
        }

        /// <summary>
        /// Возвращает список аргументов выборки для выбранного столбца, включая приведение к нужному типу и аликас
        /// </summary>
        /// <param name="columnName">Имя столбца</param>
        /// <param name="newDataType">Новый тип данных столбца</param>
        /// <param name="oldDataType">Исходный тип данных столбца</param>
        /// <param name="dataSource"></param>
        /// <param name="culture"></param>
        /// <param name="pattern"></param>
        /// <returns>Строка для выборки столбца</returns>
        public virtual string GetCastedColumnNameSelectArgument(string columnName, DataSetFieldDataType newDataType, DataSetFieldDataType oldDataType,
            DataSource dataSource, string? culture = null, string? pattern = null)
        {
            // The column is quoted first, and that quoted form is used both as the value and as
            // the alias.
            var column = ExpressionBuilder.Field(columnName);
            // A cast is added only when the types differ. Example: column "amount" going from
            // String to Numeric becomes the dialect cast of "amount" aliased back to "amount".
            // With equal types, the quoted column is simply aliased to itself.
            var statement = oldDataType != newDataType
                ? GetCastedStatementRepresentation(column, newDataType, oldDataType, dataSource, culture, pattern)
                : column;
            return ExpressionBuilder.GetStatementWithAliasSelectField(statement, column);
        }

        public abstract string ServerParamName { get; }

        public abstract string DbmsName { get; }

        /// <summary>
        /// Parameter names that a plaintext connection string must contain.
        /// ConnectionStringIsEncrypted treats any string that lacks one of them as encrypted.
        /// </summary>
        protected abstract string[] GetRequiredParameters();

        [Obsolete("Использовать метод GetFilterExpression из IDatabaseQueryHandler")]
        public abstract string GetFilterExpression(int fieldId, FilterType filterType, List<string> values, string columnAlias, DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode);

        public abstract string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias, int position);

        protected abstract DbConnectionStringBuilder CreateConnectionStringBuilder(string connectionString = null);

        protected abstract DbConnection CreateConnection(string connectionString = null);

        /// <summary>
        /// Создает подзапрос оборачивая его в скобки, после передает ему аликас
        /// </summary>
        /// <param name="query"></param>
        /// <param name="alias"></param>
        /// <returns></returns>
        public string CreateSubquery(string query, string alias)
        {
            // A null or empty query yields an empty string rather than "() AS alias", so callers
            // can concatenate the result without checking it. Example: ("SELECT 1", "t") gives
            // "(SELECT 1)" followed by GetTableAliasPart("t").
            return string.IsNullOrEmpty(query)
                ? string.Empty
                : $"({query}) {GetTableAliasPart(alias)}";
        }

        protected string GetSelectAllQuery(string tableName)
        {
            return $"{SqlConstants.Select} * {SqlConstants.From} {QuoteIdentifier(tableName)}";
        }

        public string CreateCte(string alias, string query)
        {
            // Produces a single "alias AS (query)" element of a WITH list; the WITH keyword and
            // the separating commas are left to the caller. The newlines put the inner query on
            // its own lines in logged SQL.
            return $"{QuoteIdentifier(alias)} {SqlConstants.As} (\n{query}\n)";
        }

        /// <summary>
        /// Создает часть начала основного запроса
        /// </summary>
        /// <param name="alias"></param>
        /// <returns>Часть запроса c позиционированием и выводом аликаса</returns>
        public virtual string GetTableAliasPart(string alias)
        {
            // Virtual, and used by CreateSubquery, so an override changes the alias syntax of
            // every subquery built there.
            return $"{SqlConstants.As} {QuoteIdentifier(alias)}";
        }

        public virtual char QuoteSymbol => '"';

        /// <summary>
        /// Заключает идентификатор в кавычки (как правило в двойные)
        /// </summary>
        /// <param name="identifier">Переменная</param>
        public string QuoteIdentifier(string identifier) => ExpressionBuilder.Field(identifier);

        /// <summary>
        /// Ordering by a constant subquery gives a syntactically present ORDER BY clause that does
        /// not rank rows by any column.
        /// </summary>
        public string DefaultOrderByPart
        {
            get
            {
                // TrimEnd removes the trailing space left when DefaultFromPart is empty. In that
                // case the property yields "ORDER BY (SELECT 0)".
                var queryWitnOrderByPartClause = $"{SqlConstants.Select} 0 {DefaultFromPart}".TrimEnd();
                return $"{SqlConstants.OrderBy} ({queryWitnOrderByPartClause})";
            }
        }

        /// <summary>
        /// Empty in the base class; when a derived handler returns text, DefaultOrderByPart puts it
        /// after "SELECT 0".
        /// </summary>
        protected virtual string DefaultFromPart => string.Empty;

        /// <summary>
        /// Результат метода IDataSource.DataSourceCategory
        /// </summary>
        public override DataSourceCategory DataSourceCategory => DataSourceCategory.DB;

        /// <summary>
        /// Получить представления исходного и нового типов в виде строк
        /// для последующих преобразований и вставки в запрос
        /// </summary>
        /// <param name="firstColumnInfo">Первый обрабатываемый столбец</param>
        /// <param name="secondColumnInfo">Второй обрабатываемый столбец</param>
        /// <param name="needAlias">Нужен ли алиас</param>
        /// <returns>Кортеж из двух строк, значения которых уже представлены в конкретной СУБД</returns>
        protected (string FirstColumn, string SecondColumn) GetCastToCommonTypeRepresentations(
            POCO.ShadowTable.ColumnInfoForShadowTable firstColumnInfo, POCO.ShadowTable.ColumnInfoForShadowTable secondColumnInfo, bool needAlias = true)
        {
            // Unpacks the shadow-table column name and type and forwards them to the tuple
            // overload, which holds the casting rule.
            return GetCastToCommonTypeRepresentations(
                (firstColumnInfo.ColumnName, firstColumnInfo.ColumnDataType),
                (secondColumnInfo.ColumnName, secondColumnInfo.ColumnDataType), needAlias);
        }

        private (string FirstColumn, string SecondColumn) GetCastToCommonTypeRepresentations(
            (string ColumnName, DataSetFieldDataType DataType) first,
            (string ColumnName, DataSetFieldDataType DataType) second,
            bool needAlias = true)
        {
            string firstColumn = QuoteIdentifier(first.ColumnName);
            string secondColumn = QuoteIdentifier(second.ColumnName);
            // Both columns stay plainly quoted when their types match. When they differ, every
            // non-string side is cast to string so that both sides compare as text. Example:
            // Numeric vs String casts only the first column, while Numeric vs Date casts both.
            if (first.DataType != second.DataType)
            {
                // Строки приводить не будем, только другие типы
                if (first.DataType != DataSetFieldDataType.String)
                {
                    firstColumn = ExpressionBuilder.CastToString(firstColumn, needAlias);
                }

                if (second.DataType != DataSetFieldDataType.String)
                {
                    secondColumn = ExpressionBuilder.CastToString(secondColumn, needAlias);
                }
            }

            return (firstColumn, secondColumn);
        }

        private bool ConnectionStringIsEncrypted(string connectionString)
        {
            // This is an ordinal, case-sensitive substring test. A string containing every
            // required name is treated as plaintext; missing any one of them marks it as
            // encrypted. Example: with required names {"Host","Database"}, "Host=h;Database=d" is
            // plaintext. When GetRequiredParameters returns an empty array, All is true and
            // nothing is ever treated as encrypted.
            return !GetRequiredParameters().All(connectionString.Contains);
        }

        protected async Task<string> GetConnectionStringFromDataSourceAsync(DataSource dataSource, CancellationToken cToken = default)
        {
            // Parameters already loaded on the entity are used when there is at least one; a null
            // or empty collection causes a load from DataSourceParameters by data source id.
            var parameters = dataSource.Parameters is { Count: > 0 }
                ? dataSource.Parameters
                : await DatabaseContext.DataSourceParameters
                                       .Where(p => p.DataSourceId == dataSource.Id)
                                       .ToListAsync(cToken);
            return GetConnectionStringFromParameters(parameters);
        }

        public virtual string GetDateTimeToStringRepresentation(DataSetFieldDataType dataType, string columnAlias)
        {
            // The base version ignores dataType: it quotes the alias and casts it to string
            // without adding an alias.
            return ExpressionBuilder.CastToString(ExpressionBuilder.Field(columnAlias), false);
        }

        [Obsolete("Использовать метод ConstructLimitOffsetPart из IDatabaseQueryHandler")]
        public virtual string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
        {
            // Null, zero or negative values are left out. Example: (10, 20) gives "LIMIT 10 OFFSET
            // 20"; (null, 20) builds " OFFSET 20", which TrimStart turns into "OFFSET 20"; (0, 0)
            // gives an empty string.
            string limitOffsetPart = string.Empty;

            if (limit is > 0)
            {
                limitOffsetPart += $"{SqlConstants.Limit} {limit}";
            }

            if (offset is > 0)
            {
                limitOffsetPart += $" {SqlConstants.Offset} {offset}";
            }

            return limitOffsetPart.TrimStart();
        }

        public string GetConnectionStringFromParameters(IEnumerable<DataSourceParameter> dataSourceParameters)
        {
            // SingleOrDefault throws InvalidOperationException when more than one
            // connection-string parameter is present. When there is none, the ArgumentException
            // below is thrown instead.
            var connectionStringParam = dataSourceParameters.SingleOrDefault(p => p.Name == ParameterName.ConnectionString);

            if (connectionStringParam is null)
            {
                throw new ArgumentException("The connection string parameter is missing.");
            }

            var rawConnectionString = connectionStringParam.Value;

            // A plaintext string is returned unchanged without calling the credentials service.
            if (!ConnectionStringIsEncrypted(rawConnectionString))
            {
                return rawConnectionString;
            }

            try
            {
                // A decryption failure is logged with the data source id and rethrown as
                // ConnectionStringDecryptionException with a localized message.
                // CheckDataSourceParameters catches exactly this type.
                return CredentialsService.DecryptCredential(rawConnectionString);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Cannot decrypt connection string for data source with ID {connectionStringParam.DataSourceId}.");

                throw new ConnectionStringDecryptionException(ex, Localizer[nameof(Messages.CannotDecryptConnectionString)]);
            }
        }

        public abstract Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string readingQuery,
            string? userName = null, CancellationToken cToken = default);

        public abstract Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string queryWithParameters,
            string? userName = null, CancellationToken cToken = default, params QueryParameter[] queryParameters);

        public abstract string GetEmptyConnectionString();

        public string GetEtlPaginationIgnoredSchemaName()
        {
            return Settings.DatabaseSettings.DataWarehouse.Sources.All.SchemaName;
        }

        public SchemasSeries GetEtlPaginationClickhouseSchemaSeries()
        {
            return Settings.DataSourceSettings.ClickHouse.SchemaSeries;
        }

        public virtual Task<string> GetEnforceCaseSensitivityPartAsync(string connectionString, CancellationToken cToken = default)
        {
            // The base dialect adds no case-sensitivity clause. It returns a completed empty
            // string so callers can concatenate the result unconditionally.
            return Task.FromResult(string.Empty);
        }

        public virtual async Task<QueryBuilder> GetTempTableQuery(int dataSourceId, int? dataSetId = null, bool orderBy = false, bool isPreliminary = false,
            CancellationToken cToken = default)
        {
            string tempTableSchema;
            string tableName;

            // Without a data set id, the schema and table name are derived from the data source
            // alone. With one, the folder temp schema is used and the table name is built from
            // both ids; isPreliminary is forwarded to the name helper in both branches.
            if (dataSetId is null)
            {
                tempTableSchema = await DwhSchemasProvider.GetTempTableSchemaNameByAsync(dataSourceId, cToken);
                tableName = DwhTableNameHelper.GetDwhTableName(dataSourceId, isPreliminary);
            }
            else
            {
                tempTableSchema = await DwhSchemasProvider.GetFolderTempTableSchemaNameAsync(dataSetId.Value, cToken);
                tableName = DwhTableNameHelper.GetDwhTableName(dataSourceId, dataSetId.Value, isPreliminary);
            }

            // Schema and table are quoted separately and joined with a dot, giving SELECT * FROM
            // schema.table.
            return new QueryBuilder(this)
            {
                SelectPart = "*",
                FromPart = $"{ExpressionBuilder.Field(tempTableSchema)}.{ExpressionBuilder.Field(tableName)}"
            };
        }

        public async Task<List<QueryFieldData>> GetMinMaxForNumericFields
            (string connectionString, string queryString, List<DataSetFieldViewModel> fields, IDataSource? dataSourceHandler = null,
                DataSource? dataSource = null, bool preferAlias = false, bool joinUnion = false, string userName = null, CancellationToken cToken = default)
        {
            var selectFields = new List<string>();
            // The result has one entry per input field, in input order. Non-numeric fields keep
            // null Min and Max. Nullable is forced to true when joinUnion is set, and preferAlias
            // puts the alias into ColumnName.
            var resultList = fields.Select(s => new QueryFieldData
            {
                Min = null,
                Max = null,
                FieldType = s.FieldType,
                ColumnAlias = s.ColumnAlias,
                ColumnName = preferAlias ? s.ColumnAlias : s.ColumnName,
                DataType = s.DataType,
                Nullable = s.Nullable || joinUnion
            }).ToList();

            foreach (var field in fields)
            {
                if (field.DataType != DataSetFieldDataType.Numeric)
                {
                    continue;
                }

                // The aggregate aliases carry Min_ and Max_ prefixes, and the loop below matches
                // them back by those prefixes. Example: field price yields MIN over price as
                // Min_price and MAX over price as Max_price.
                selectFields.Add($"MIN({ExpressionBuilder.Field(field.ColumnAlias)}) as {QuoteIdentifier("Min_" + field.ColumnAlias)}");
                selectFields.Add($"MAX({QuoteIdentifier(field.ColumnAlias)}) as {QuoteIdentifier("Max_" + field.ColumnAlias)}");
            }

            // When no field is numeric, no query runs and the list is returned with every Min and
            // Max null.
            if (selectFields.Count > 0)
            {
                string selectFieldsSubstring = ExpressionBuilder.GetSelectPart(selectFields, false);
                // The original query becomes a subquery aliased query, so the aggregates cover its
                // whole result set.
                queryString = $"{selectFieldsSubstring} {SqlConstants.From} ({queryString}) {ExpressionBuilder.SubQueryAlias(QuoteIdentifier("query"))}";

                QueryResult? queryResult = null;
                var minMaxQueryBuilder = new QueryBuilder(this, queryString);

                // Routing: with neither a handler nor a source, or whenever joinUnion is set, this
                // handler runs the query against connectionString. Otherwise the supplied handler
                // runs it through its data source. If only dataSource is given, nothing runs and
                // the values stay null. Every branch passes etl true, which bypasses the memory
                // cache.
                if (dataSourceHandler == null && dataSource == null)
                {
                    queryResult = await GetQueryResult(connectionString, minMaxQueryBuilder, null, true, false, false, userName, cToken);
                }
                else if (joinUnion)
                {
                    queryResult = await GetQueryResult(connectionString, minMaxQueryBuilder, null, true, false, false, userName, cToken);
                }
                else if (dataSourceHandler != null)
                {
                    queryResult = await dataSourceHandler.GetDataSourceQueryResult(dataSource!, true, minMaxQueryBuilder, null,
                        false, true, userName, cToken);
                }

                if (queryResult != null)
                {
                    foreach (var field in queryResult.QueryData.FieldData)
                    {
                        // Each returned column is matched to the result entry whose alias, with a
                        // Min_ or Max_ prefix, equals the column alias. Columns that match no
                        // entry are skipped.
                        var fieldToUpdate = resultList.FirstOrDefault(f =>
                            field.ColumnAlias.Equals("Min_" + f.ColumnAlias) || field.ColumnAlias.Equals("Max_" + f.ColumnAlias));

                        if (fieldToUpdate == null) continue;

                        int startColumnIndex = queryResult.QueryData.FieldData.FindIndex(f => f.Equals(field));

                        if (field.ColumnAlias.Equals("Min_" + fieldToUpdate.ColumnAlias))
                        {
                            // Values come from the first row only. An empty or null cell becomes
                            // 0; any other value goes through Convert.ToInt64. Example: the row
                            // ["3", "17"] for Min_price and Max_price gives Min 3 and Max 17.
                            fieldToUpdate.Min = !string.IsNullOrEmpty(queryResult.QueryData.QueryResult[0][startColumnIndex]) ? Convert.ToInt64(queryResult.QueryData.QueryResult[0][startColumnIndex]) : 0;
                        }
                        else if (field.ColumnAlias.Equals("Max_" + fieldToUpdate.ColumnAlias))
                        {
                            fieldToUpdate.Max = !string.IsNullOrEmpty(queryResult.QueryData.QueryResult[0][startColumnIndex]) ? Convert.ToInt64(queryResult.QueryData.QueryResult[0][startColumnIndex]) : 0;
                        }
                    }
                }
            }

            return resultList;
        }

        /// <summary>
        /// Заменяет все вхлждения параметра в строке query на его значение
        /// </summary>
        /// <param name="query">Строка с запросом</param>
        /// <param name="parameter">Строка с именем параметра</param>
        /// <param name="value">Строка со значением параметра, которое будет заменено</param>
        /// <param name="useQuotes">Нужно ли заменять параметры в кавычки</param>
        /// <returns>Строка с подставленным параметром</returns>
        public string SubstituteParameterValueInQuery(string query, string parameter, string value, bool useQuotes = false)
        {
            // With quoting on, single quotes are doubled and the value is wrapped in quotes before
            // ToUnicodeString. Example: O'Brien becomes 'O''Brien'. A null value becomes the empty
            // literal ''.
            if (useQuotes)
            {
                value = ExpressionBuilder.ToUnicodeString($"'{value?.Replace("'", "''")}'");
            }

            return query.Replace(@$"<{parameter}>", value);
        }

        [Obsolete("Использовать метод GetDataSourceQueryResultAsync из IQueryDataService")]
        public override async Task<QueryResult> GetDataSourceQueryResult(
            DataSource dataSource,
            bool isDirect,
            QueryBuilder query,
            int? maxRows,
            bool noCache = false,
            bool etl = false,
            string? userName = null,
            CancellationToken cToken = default)
        {
            using var mScope = TraceEventsLogger.DeriveTraceEventsLogScope("Preparing getting query result", $"Query: {query}");

            // A ServiceDataBuilder already carries a computed result. It is returned before the
            // handler-type check, the cancellation check or any connection work.
            if (query is ServiceDataBuilder dataBuilder)
            {
                mScope.Log("Query calculated on service side, no datasource call has been performed");
                return dataBuilder.QueryResult;
            }

            // Rejects a query whose builder belongs to a handler of another DataSourceType than
            // this one.
            if (query.DbHandler.Type != Type)
            {
                throw new ArgumentException("Query must be linked to the same handler.", nameof(query));
            }

            cToken.ThrowIfCancellationRequested();

            if (maxRows != null)
            {
                mScope.Log($"Max rows: {maxRows}");
            }

            mScope.Log($"Cache: {!noCache}");

            DataSource? dwh = null;
            List<DataSourceParameter> parameters;
            string connectionString;
            // A DB source read directly or by ETL uses its own parameters and connection string.
            // Only a null Parameters collection triggers a database load here; an empty one does
            // not.
            if (dataSource.Category == DataSourceCategory.DB && (etl || isDirect))
            {
                parameters = dataSource.Parameters ?? await DatabaseContext.DataSourceParameters
                                                                           .Where(p => p.DataSourceId == dataSource.Id)
                                                                           .ToListAsync(cToken);
                connectionString = GetConnectionStringFromParameters(parameters);
                mScope.Log($"Datasource type: {dataSource.DataSourceType}");
            }
            else
            {
                // A warehouse (DWH) source that already has its parameters is used as the warehouse
                // source itself. Otherwise the read-and-write warehouse is loaded.
                dwh = dataSource.Category == DataSourceCategory.DWH && dataSource.Parameters is not null ? dataSource : await DwhService.GetDwhReadAndWriteAsync(cToken);
                mScope.Log($"Datasource type: {dwh.DataSourceType}");
                parameters = dwh.Parameters;

                // The connection string comes from the default warehouse handler rather than from
                // dwh.Parameters. The warehouse parameters are kept for validation and for the
                // error log.
                var dataWarehouseHandler = DataHandlersService.GetDefaultDataWarehouseHandler();
                connectionString = dataWarehouseHandler.GetDataWarehouseConnectionString();
            }

            // File, API, DWH and non-direct DB sources validate the source's own Parameters
            // collection. A direct DB source validates the parameters loaded above, and any other
            // category validates the warehouse parameters.
            var useDatasourceParams = dataSource.Category == DataSourceCategory.File ||
                                      dataSource.Category == DataSourceCategory.API ||
                                      dataSource.Category == DataSourceCategory.DWH ||
                                      dataSource.Category == DataSourceCategory.DB && !isDirect;

            var connectionStringParameters = useDatasourceParams
                ? dataSource.Parameters!
                : parameters;

            // Runs outside the try block, so a missing-parameter error reaches the caller as
            // thrown and is not turned into a business exception.
            CheckDataSourceParameters(dataSource, connectionStringParameters);

            try
            {
                // The authentication type is read from the warehouse when one was chosen,
                // otherwise from the source. A Kerberos result makes GetQueryResult key its cache
                // per user.
                var externalServicesOptions = new DataSourceExternalServicesOptionsDto(dwh ?? dataSource,
                    ProcessType.Ordinary);

                var kerberosFlow = await DataSourceAuthenticationTypeExtractor.GetAuthenticationType(
                                           externalServicesOptions, cToken) == ExternalServiceAuthenticationType.Kerberos;

                return await GetQueryResult(connectionString, query, maxRows, etl, kerberosFlow, noCache, userName, cToken);
            }
            catch (TokenMissingException)
            {
                // A missing token propagates untouched, skipping both the logging and the
                // business-exception conversion below.
                throw;
            }
            catch (Exception ex)
            {
                string? databaseName = null;
                string? serverName = null;

                // Database and server names are extracted only for the log. A failure here is
                // logged separately and does not replace the original exception.
                try
                {
                    var cachedDataSourceParameters = PrepareDataSourceFieldParameters(parameters, false);
                    databaseName = cachedDataSourceParameters.TryGetValue(ParameterName.Database, out var dbName)
                        ? dbName
                        : null;

                    cachedDataSourceParameters.TryGetValue(ServerParamName, out serverName);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, e.Message);
                }

                Logger.LogError(ex,
                    "Data source ID: {DataSourceId}, host: {ConnectionStringParameter}, database: {Database}, query string: {Query}",
                    dataSource.Id, serverName, databaseName, query);

                // True only when a warehouse was used and its access type is Read; on the direct
                // path dwh is null, which gives false.
                bool isOnlyDirectQueryAccessAllowed = dwh?.AccessDataType == AccessDataType.Read;
                throw GetBusinessException(ex, isOnlyDirectQueryAccessAllowed);
            }
        }

        private void CheckDataSourceParameters(DataSource dataSource, List<DataSourceParameter> parameters)
        {
            // Validation uses the ETL handler for this source, whose parameter list defines which
            // names are required.
            var dataSourceHandler = DataHandlersService.GetEtlDatasourceHandler(dataSource);

            var dataSourceParameters = new Dictionary<string, string>();
            // If decryption fails, the dictionary stays empty and the check below skips validation
            // entirely.
            try
            {
                dataSourceParameters = dataSourceHandler.PrepareDataSourceFieldParameters(parameters, true);
            }
            catch (ConnectionStringDecryptionException)
            {
            }

            if (!dataSourceParameters.Any()) return;

            var requiredParameters = dataSourceHandler
                                    .GetDataSourceParameters()
                                    .Where(w => w.Required)
                                    .Select(s => s.Name)
                                    .ToArray();

            // A warehouse source is not required to name a database.
            if (dataSource.Category is DataSourceCategory.DWH)
            {
                // A warehouse (DWH) source does not have to name a database.
                requiredParameters = requiredParameters.ToList().Where(p => p != ParameterName.Database).ToArray();
            }

            // For the listed ODBC types, user id and password are removed from the required set.
            if (dataSource.DataSourceType is DataSourceType.OdbcMsSqlServer or DataSourceType.OdbcPostgres or DataSourceType.OdbcOracle or DataSourceType.OdbcTrino)
            {
                requiredParameters = requiredParameters.Where(p => p != ParameterName.UserId && p != ParameterName.Password).ToArray();
            }

            // Passes only when every remaining required name is present and its value is
            // non-empty. Example: required {Server, Database} with Server "h" and Database ""
            // fails on the empty Database.
            if (requiredParameters.All(a => dataSourceParameters.ContainsKey(a))
                && !requiredParameters.Any(a => string.IsNullOrEmpty(dataSourceParameters[a])))
            {
                return;
            }

            Logger.LogError($"Required fields are not specified, DataSourceId: {dataSource.Id}");
            // A plain Exception carrying a localized message is thrown after the data source id
            // has been logged.
            throw new Exception(Localizer[nameof(Messages.RequiredFieldsAreNotSpecified)]);
        }

        public virtual async Task<QueryResult> GetDataWarehouseQueryResult(QueryBuilder query, int? maxRows, bool noCache = false, CancellationToken cToken = default)
        {
            var dataSource = await DwhService.GetDwhReadAndWriteAsync(cToken);
            // Always reads the read-and-write warehouse with isDirect true, forwarding noCache and
            // leaving etl false.
            return await GetDataSourceQueryResult(dataSource, true, query, maxRows, noCache: noCache, cToken: cToken);
        }

        public virtual async Task<QueryResultStreaming> GetDataWarehouseQueryResultStreamedAsync(DataSource dataSource, string readingQuery, CancellationToken cToken = default)
        {
            var dwh = await DwhService.GetDwhReadAndWriteAsync(cToken);
            // Streams readingQuery against the read-and-write warehouse source returned by
            // DwhService.
            return await GetQueryResultStreamedAsync(dwh, readingQuery, cToken: cToken);
        }

        /// <summary>
        /// Порядок: SELECT fieldname, FROM ( Transformed Query (q) s Modify Where by Values in OUTER Query) t GROUP BY fieldname
        /// </summary>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="searchText"></param>
        /// <param name="trueColumnName"></param>
        /// <param name="transformedQuery"></param>
        /// <param name="field"></param>
        /// <param name="countQuery"></param>
        /// <returns></returns>
        public string GetFilterOptionsEtlQueryString(int limit, int offset, string searchText, string trueColumnName, string transformedQuery, DataSetFieldViewModel field, bool countQuery = false)
        {
            // The column is quoted once and reused for the select item, GROUP BY and ORDER BY so
            // all three refer to the same name.
            trueColumnName = ExpressionBuilder.Field(trueColumnName);

            var mainQuery = new QueryBuilder(this)
            {
                SelectPart = countQuery ? "COUNT(*)" : $"{ExpressionBuilder.GetCastedToNullableColumnName(trueColumnName, field.DataType)} {SqlConstants.As} {trueColumnName}",
                FromPart = ExpressionBuilder.SubQuery(transformedQuery, "TransformedQuery")
            };

            if (!string.IsNullOrEmpty(searchText))
            {
                // Types accepted by UseLikeOperator use like, others use eq. Numeric and Boolean
                // fields then always switch to starts, overriding that choice.
                var filterType = FilterBuilder.UseLikeOperator(field.DataType) ? FilterType.like : FilterType.eq;
                if (field.DataType is DataSetFieldDataType.Numeric or DataSetFieldDataType.Boolean)
                {
                    filterType = FilterType.starts;
                }

                // The filter is built from the field alias with field id 0 and data set id 0, in
                // Table construction mode, with the search text as the single value.
                mainQuery.WherePart = GetFilterExpression(0, filterType, new List<string>
                {
                    searchText
                }, field.ColumnAlias, field.DataType, 0, QueryConstructionMode.Table);
            }

            // A count query gets no grouping, ordering or paging, so it covers every matching row;
            // only the option list itself is grouped, sorted and paged.
            if (!countQuery)
            {
                mainQuery.GroupByPart = trueColumnName;
                mainQuery.OrderByPart = trueColumnName;
                mainQuery.AddLimitOffset(limit, offset, false, false);
            }

            return mainQuery.ToString();
        }

        public async Task<QueryBuilder> ConstructVariableQuery(int applicationId,
            Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, CancellationToken cToken = default)
        {
            // When the service can compute the result itself, a ServiceDataBuilder is returned and
            // no SQL is composed.
            if (ServiceDataBuilder.CanBeCalculatedInService(dataConfigs, dataConfigAdditional))
            {
                return new ServiceDataBuilder(dataConfigs);
            }

            // Dimensions are read from the first item of the "values" config only and reduced to
            // distinct (Id, Title) pairs. A missing "values" key throws KeyNotFoundException, and
            // an empty Data list makes First throw.
            var dimesions = dataConfigs["values"].Data.First()
                .Properties.FormulaExpressionPropertiesList.OfType<DimensionExpressionProperties>()
                .Select(x => (x.Id, x.Title)).Distinct().ToList();

            // Any existing "categories" entry in the caller's dictionary is replaced with one
            // field item per distinct dimension.
            dataConfigs["categories"] = new DataConfig(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem>());

            foreach (var (id, title) in dimesions)
            {
                var item = new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
                {
                    Id = id,
                    Title = title,
                    Type = ConfigValueType.field
                });

                dataConfigs["categories"].Data.Add(item);
            }

            try
            {
                // Query and formula handlers are created for this handler's Type and passed to the
                // composer together with the shared services.
                var dbQueryHandler = DatabaseQueryHandlerFactory.CreateDatabaseQueryHandler(Type);
                var dbFormulaHandler = DatabaseQueryHandlerFactory.CreateDatabaseFormulaHandler(Type);

                var composerData = new QueryComposerDataDTO
                {
                    DatabaseContext = DatabaseContext,
                    DashboardQueryService = DashboardQueryService,
                    FormulaFieldsService = FormulaFieldsService,
                    FormulaExpressionsService = FormulaExpressionsService,
                    DatabaseQueryHandler = dbQueryHandler,
                    DatabaseFormulaHandler = dbFormulaHandler,
                    ApplicationId = applicationId,
                    DataConfigs = dataConfigs,
                    DataConfigAdditional = dataConfigAdditional,
                    TraceEventsLogger = TraceEventsLogger,
                    ApplicationDataContainer = ApplicationDataContainer,
                    CancellationToken = cToken
                };

                return await ConstructCteQuery(composerData);
            }
            catch (TokenMissingException)
            {
                // Missing-token errors are rethrown without logging. Any other error is logged and
                // then rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Query construction error");
                throw;
            }
        }

        protected async Task PrepareDataConfigsForCommonQueryAsync(
            int applicationId,
            Dictionary<string, DataConfig> dataConfigs,
            DataConfigAdditional dataConfigAdditional,
            DashboardItemViewOptionsViewModel? options,
            GraphType? graphType)
        {
            // Filter cleanup runs only for a positive application id and modifies dataConfigs and
            // dataConfigAdditional in place.
            if (applicationId > 0)
            {
                await DataConfigService.RemoveAllInapplicableFiltersAsync(
                    dataConfigs,
                    dataConfigAdditional,
                    applicationId);
            }

            if (graphType is GraphType.pivot_table)
            {
                if (options is {
                    HideEmptyDimensions: true
                })
                {
                    // Only groups that have at least one filter are merged into one
                    // disjunctive-normal-form group.
                    var clearedUserDataFilters = dataConfigAdditional.DataFilterGroups
                                                                     .Where(w =>
                                                                         w.DataFilters is { Count: > 0 })
                                                                     .ToList()
                                                                     .GetDisjunctiveNormalFormFilterGroup();

                    var hideEmptyDimensionsFilterGroup = GetHideEmptyDimensionsFilterGroup(dataConfigs);

                    // The filter groups are replaced by exactly two: the merged user filters and
                    // the hide-empty-dimensions group.
                    dataConfigAdditional.DataFilterGroups = new List<DataFilterGroup> { clearedUserDataFilters, hideEmptyDimensionsFilterGroup };
                }
            }
        }

        protected DataFilterGroup GetHideEmptyDimensionsFilterGroup(Dictionary<string, DataConfig> dataConfigs)
        {
            // Every dimensions config is collected except the aggr_pivot_groupings entry, and
            // their items are flattened into one sequence.
            var dimensions = dataConfigs.Where(w =>
                    w.Key is not "aggr_pivot_groupings")
                .Select(s => s.Value)
                .Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                .ToArray()
                .SelectMany(s => s.Data);

            var dataConfigItems = new List<DataConfigItem>();
            foreach (var dimension in dimensions)
            {
                var filter = DataConfigItemHelper.GetDimensionNotNullFilter(dimension);

                // The first filter keeps the Join value it was created with, and each later one is
                // set to OR. With the group also joined by OR, a row passes when any single
                // dimension filter matches.
                if (dataConfigItems.Any())
                {
                    filter.Properties.Join = JoinType.OR;
                }

                dataConfigItems.Add(filter);
            }

            return new DataFilterGroup
            {
                DataFilters = dataConfigItems,
                JoinType = JoinType.OR
            };
        }

        /// <summary>
        /// Возвращает скомпилированный запрос с диалектом определенной СУБД
        /// </summary>
        /// <param name="commonQueryData">Параметры построения запроса</param>
        /// <returns></returns>
        [Obsolete("Использовать метод ConstructCommonQueryAsync из IDashboardQueryService")]
        public virtual async Task<QueryBuilder> ConstructCommonQuery(CommonQueryDataDTO commonQueryData)
        {
            // The trace scope records the additional config, graph type and limit before the
            // configs are changed below.
            using var tScope = TraceEventsLogger.DeriveTraceEventsLogScope("Construct common query");

            tScope.Log(commonQueryData.DataConfigAdditional);
            tScope.Log($"Graph type: {commonQueryData.GraphType}");
            tScope.Log($"Limit: {commonQueryData.Limit}");

            // Filter pruning and the pivot handling change the configs in place before the
            // constructor reads them.
            await PrepareDataConfigsForCommonQueryAsync(
                commonQueryData.ApplicationId,
                commonQueryData.DataConfigs,
                commonQueryData.DataConfigAdditional,
                commonQueryData.Options,
                commonQueryData.GraphType);

            var queryComposerData = new QueryConstructorDataDTO
            {
                DatabaseContext = DatabaseContext,
                DatabaseHandler = this,
                DatabaseQueryHandler = DatabaseQueryHandlerFactory.CreateDatabaseQueryHandler(Type),
                DashboardQueryService = DashboardQueryService,
                ApplicationId = commonQueryData.ApplicationId,
                DataConfigs = commonQueryData.DataConfigs,
                DataConfigAdditional = commonQueryData.DataConfigAdditional,
                Options = commonQueryData.Options,
                Limit = commonQueryData.Limit,
                QueryConstructorOptions = commonQueryData.QueryConstructorOptions,
                GraphType = commonQueryData.GraphType,
                CancellationToken = commonQueryData.CancellationToken,
                ApplicationDataContainer = ApplicationDataContainer,
                CteAlias = commonQueryData.CteAlias,
                DataWarehouseSettings = Settings.DatabaseSettings.DataWarehouse,
                ExpressionBuilder = ExpressionBuilder,
                FeatureFlagsSettings = Settings.FeatureFlags
            };

            // Preparation and construction are called in this order on the same constructor
            // instance.
            var standardQueryConstructor = new StandardQueryConstructor(queryComposerData);
            await standardQueryConstructor.PrepareDataAndCheckApplicabilityAsync();
            var queryResult = await standardQueryConstructor.ConstructCommonQueryAsync();

            tScope.Log($"Resulting query: {queryResult}");
            return queryResult;
        }

        public async Task<QueryBuilder> ConstructCteQuery(QueryComposerDataDTO queryComposerData)
        {
            var dataConfigs = queryComposerData.DataConfigs;
            var dataConfigAdditional = queryComposerData.DataConfigAdditional;
            var graphType = queryComposerData.GraphType;

            // определяем, что идет запрос для серии, тогда мы делаем подзапрос по TOP на первую серию
            // чтобы достать топ не только категорий, но и серий

            QueryBuilder query;
            // Graph types with series and no explicit DataTop go through SeriesQueryComposer;
            // every other case goes through StandardQueryComposer.
            if (dataConfigs.IsBaseGraphTypeWithSeries(graphType) && dataConfigAdditional.DataTop == null)
            {
                var serieQueryComposer = new SeriesQueryComposer(queryComposerData);
                query = await serieQueryComposer.ComposeCteQueryAsync();
            }
            else
            {
                var standardQueryComposer = new StandardQueryComposer(queryComposerData);
                query = await standardQueryComposer.ComposeCteQueryAsync();
            }

            return query;
        }

        [Obsolete("Использовать метод из IDatabaseFormulaHandler")]
        public virtual Task<string> GetDbDecimalSeparatorAsync(CancellationToken cToken = default) => Task.FromResult(".");

        [Obsolete("Использовать метод из IDatabaseQueryHandler")]
        public string ConstructQueryWithColumnNames(string originalQuery, IEnumerable<string> columnNames)
        {
            // Names are wrapped in literal double quotes here instead of going through
            // QuoteIdentifier. Example: ["a", "b"] over Q gives SELECT "a", "b" FROM (Q) AS
            // innerQuery.
            return "SELECT " +
                   string.Join(", ", columnNames.Select(s => $"\"{s}\"")) +
                   $" {SqlConstants.From} ({originalQuery}) {SqlConstants.As} innerQuery";
        }

        public virtual async Task<QueryBuilder> ConstructDataWarehouseBaseQueryAsync(EtlTable etlTable, CancellationToken cToken = default)
        {
            // The storage schema is looked up by the ETL table id, and the table name is built
            // synchronously by the overload below.
            string? customDwhStorageSchema = await DwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);

            return ConstructDataWarehouseBaseQuery(customDwhStorageSchema, etlTable);
        }

        [Obsolete("Использовать метод ConstructDataWarehouseBaseQueryAsync из IDashboardQueryService")]
        public QueryBuilder ConstructDataWarehouseBaseQuery(string customDwhStorageSchema, EtlTable etlTable)
        {
            var dwhTableName = DwhTableNameHelper.GetEtlTableName(etlTable);

            return new QueryBuilder(this)
            {
                SelectPart = "*",
                FromPart = QuoteIdentifier(customDwhStorageSchema) + "." + QuoteIdentifier(dwhTableName)
            };
        }

        protected async Task<QueryBuilder> ConstructDistinctValuesByFieldIdQueryAsync(DataSetField targetDataSetField,
            int applicationId, List<DataFilterGroup> dataFilters, List<DataFilterGroup> rlsFilters,
            int limit, int offset, IEnumerable<DataConfigItem>? sortConfigData = null, bool isSubquery = false, string? cteAlias = null,
            CancellationToken cToken = default)
        {
            using var traceEventsScope = TraceEventsLogger.DeriveTraceEventsLogScope("Construct GetDistinctValuesByFieldIdAsync query");
            var dataConfigAdditional = new DataConfigAdditional { DataFilterGroups = dataFilters, RlsFilters = rlsFilters };

            // Sorting is applied only when the query is not built as a subquery.
            if (sortConfigData is not null && !isSubquery)
            {
                dataConfigAdditional.DataSort = sortConfigData.ToList();
            }

            // The target field becomes the single dimension in "categories", titled with its
            // column alias.
            var dataSetFieldDataConfig = new DataConfig(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem>
            {
                new(ConfigValueType.field, new DataConfigItemProperties
                {
                    Id = targetDataSetField.Id,
                    Title = targetDataSetField.ColumnAlias
                })
            });

            var dataConfigs = new Dictionary<string, DataConfig> { { "categories", dataSetFieldDataConfig } };

            DashboardItemViewOptionsViewModel? options = null;

            // The pager is set only for a positive limit, which also avoids dividing by zero. Page
            // = 1 + offset / limit with integer division. Example: limit 50 and offset 100 give
            // page 3; offset 120 also gives page 3.
            if (limit > 0)
            {
                options = new DashboardItemViewOptionsViewModel
                {
                    Pager = new DataItemViewPager
                    {
                        Size = limit,
                        Page = 1 + offset / limit
                    }
                };
            }

            var commonQueryData = new CommonQueryDataDTO
            {
                ApplicationId = applicationId,
                DataConfigs = dataConfigs,
                DataConfigAdditional = dataConfigAdditional,
                Options = options,
                Limit = limit,
                CteAlias = cteAlias,
                CancellationToken = cToken
            };

            var resultQuery = await ConstructCommonQuery(commonQueryData);
            traceEventsScope.Log($"Result query: {resultQuery}");
            return resultQuery;
        }

        protected virtual string GetInnerQuerySelectPart(string selectPart, string fromPart, QueryConstructionMode constructionMode)
        {
            // The base version ignores constructionMode and wraps fromPart as a subquery aliased
            // innerModelQuery.
            return $"{selectPart} {SqlConstants.From} ({fromPart}) AS {QuoteIdentifier("innerModelQuery")}";
        }

        public override async Task<QueryBuilder> ConstructQueryByTransformations(QueryBuilder query, DataSource dataSource,
            List<DataSetFieldViewModel> fields, List<DataSetTransformationViewModel>? transformations,
            string? connectionString = null, bool needCheck = true, CancellationToken cToken = default)
        {
            // With no transformations, the query comes back unchanged, before any connection or
            // authentication work.
            if (transformations is null || transformations.Count == 0)
            {
                return query;
            }

            // OrderBy is stable, so transformations sharing a SortOrder keep their input order.
            var orderedTransformations = transformations.OrderBy(x => x.SortOrder).ToList();
            // Used when the caller gave no connection string; it throws when the source has no
            // connection-string parameter.
            connectionString ??= GetConnectionStringFromParameters(dataSource.Parameters);

            // The Kerberos flag is worked out once and reused by every applicability check below.
            var kerberosFlow = false;
            var dataSourceExternalServicesOptionsDto = new DataSourceExternalServicesOptionsDto(dataSource, ProcessType.Ordinary);
            var authenticationType = await DataSourceAuthenticationTypeExtractor.GetAuthenticationType(dataSourceExternalServicesOptionsDto, cToken);
            kerberosFlow = authenticationType == ExternalServiceAuthenticationType.Kerberos;

            var transformationPacks = SplitTransformationsToPacks(orderedTransformations);
            // Keyed by the pack list instances themselves; each value is the query as it stood
            // after that pack was applied.
            var packsQueries = new Dictionary<List<DataSetTransformationViewModel>, QueryBuilder>();

            var mScopeCreateTransformationQuery = TraceEventsLogger.DeriveTraceEventsLogScope("Transformations construction");
            foreach (var transformationPack in transformationPacks)
            {
                try
                {
                    // A multi-item pack holds only consecutive rename or change_type
                    // transformations and is applied as one combined transformation.
                    if (transformationPack.Count > 1)
                    {
                        var transformationsPack = TransformationFactory.CreateTransformationPack(this, fields, transformationPack, dataSource, connectionString);
                        query = await transformationsPack.ApplyTransformationAsync(query, cToken);
                    }
                    else
                    {
                        var transformationType = transformationPack.First().TransformationType;
                        var transformation = await TransformationFactory.CreateTransformation(this, fields, transformationPack.Single(), dataSource, connectionString);
                        query = await transformation.ApplyTransformationAsync(query, cToken);

                        // Transpose changes the column set. One row is fetched with etl true, and
                        // the caller's fields list is cleared and refilled with the resulting
                        // columns, so later packs and the caller both see the new fields.
                        if (transformationType is DataSetTransformationType.transpose)
                        {
                            var fieldsTransposeExample = (await GetDataSourceQueryResult(dataSource, true, query, 1, false, true, cToken: cToken)).QueryData;

                            fields.Clear();
                            fields.AddRange(fieldsTransposeExample.FieldData.Select(f => new DataSetFieldViewModel
                            {
                                FieldType = f.FieldType,
                                ColumnName = f.ColumnName,
                                ColumnAlias = f.ColumnAlias,
                                DataType = f.DataType,
                                Nullable = f.Nullable
                            }));
                        }
                    }

                    packsQueries[transformationPack] = query;
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
                    throw new QueryConstructionException(ex.Message, ex);
                }
            }

            mScopeCreateTransformationQuery.Log($"Result query: {query}");
            mScopeCreateTransformationQuery.Complete();

            cToken.ThrowIfCancellationRequested();

            if (needCheck)
            {
                using var mScopeCheckTransformationQuery = TraceEventsLogger.DeriveTraceEventsLogScope("Checking transformations");
                mScopeCheckTransformationQuery.Log($"Transformations packs count: {packsQueries.Count}");
                var foundIncorrect = false;
                Exception? incorrectEx = null;

                // Packs are checked in the order of packsQueries.Reverse(). A failure is
                // remembered and the loop moves on. The first success either throws the most
                // recently remembered failure or returns the final query. Example: with packs P1,
                // P2, P3 visited as P3, P2, P1, if P3 and P2 fail and P1 succeeds, P2's error is
                // thrown.
                foreach (var (transformationPack, currentQuery) in packsQueries.Reverse())
                {
                    var lastTransformationInPack = transformationPack.Last();
                    var (opinion, ex) = await CheckTransformedQueryApplicabilityAsync(currentQuery, connectionString,
                        lastTransformationInPack, kerberosFlow, cToken);

                    if (opinion is false)
                    {
                        foundIncorrect = true;
                        incorrectEx = ex;
                    }
                    else
                    {
                        if (foundIncorrect)
                        {
                            throw incorrectEx!;
                        }

                        return query;
                    }
                }

                // Reached only when every check failed. The error kept is then the one from the
                // last pack visited.
                throw incorrectEx!;
            }

            return query;
        }

        public DataSetFieldViewModel? GetFieldByTransformationColumn(List<DataSetFieldViewModel> fields, DataSetTransformationViewModel transformation)
        {
            // Matches by alias when the transformation names one, otherwise by column name,
            // comparing trimmed values. SingleOrDefault throws when two fields match.
            return !string.IsNullOrEmpty(transformation.TransformationParams.ColumnAlias)
                ? fields.SingleOrDefault(s => s.ColumnAlias.EqualsTrimmed(transformation.TransformationParams.ColumnAlias))
                : fields.SingleOrDefault(s => s.ColumnName.EqualsTrimmed(transformation.TransformationParams.ColumnName));
        }

        public virtual string GetDefaultOffset()
        {
            return "OFFSET 0 ROWS";
        }

        private void CheckHeaderRestrictionsAndThrow(IEnumerable<string> headersToCheck)
        {
            // Only PostgreSQL is checked; every other type returns without inspecting the names.
            if (Type != DataSourceType.PostgreSQL)
            {
                return;
            }

            // The limit counts UTF-8 bytes, not characters. Example: 32 Cyrillic letters take 64
            // bytes and are rejected, while 63 ASCII letters pass.
            var tooLongHeaders = headersToCheck.Where(h => Encoding.UTF8.GetByteCount(h) > 63).ToList();

            if (tooLongHeaders.Any())
            {
                throw new HeadingNamesAreTooLongException("byte", 63,
                    tooLongHeaders.Select(identifier => ExpressionBuilder.Field(identifier).ToString()));
            }
        }

        public void CheckHeaderRestrictionsAndThrow(params string[] headersToCheck)
        {
            CheckHeaderRestrictionsAndThrow(headersToCheck.AsEnumerable());
        }

        public virtual string GetSelectReplaceEmptyOrNullString(string columnName, string newValue)
        {
            // Single quotes in the replacement are doubled, and a null replacement becomes an
            // empty literal. columnName is inserted exactly as given, so the caller supplies any
            // quoting.
            var escapedValue = newValue?.Replace("'", "''");

            return $"CASE WHEN {columnName} IS NULL THEN '{escapedValue}'" +
                   $"WHEN {columnName} = '' THEN '{escapedValue}'" +
                   $"ELSE {columnName} END AS {columnName}";
        }

        /// <summary>
        /// Проверяет запрос трансформации.
        /// </summary>
        /// <returns>Результат из источника данных.</returns>
        public virtual Task<QueryResult> CheckTransformedQuery(QueryBuilder query, string connectionString, DataSetTransformationViewModel transformation, bool kerberosFlow = false, CancellationToken cToken = default)
        {
            try
            {
                // Runs the query with at most 1000 rows as a non-ETL call with noCache set.
                return GetQueryResult(connectionString, query, 1000, false, kerberosFlow, true, null, cToken);
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new QueryHandleException($"Error while applying transformation {transformation.TransformationType}: {ex.Message}", query.ToString());
            }
        }

        /// <summary>
        /// Check transformation query.
        /// </summary>
        /// <returns>Result from datasource.</returns>
        private async Task<(bool, QueryHandleException?)> CheckTransformedQueryApplicabilityAsync(QueryBuilder query, string connectionString, DataSetTransformationViewModel transformation, bool kerberosFlow, CancellationToken cToken = default)
        {
            try
            {
                // The ETL flag and noCache both keep this check out of the memory cache. Up to
                // 1000 rows are read, and only success or failure matters.
                await GetQueryResult(connectionString, query, 1000, true, kerberosFlow, true, null, cToken);
                return (true, null);
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (IncompatibleColumnTypesException ex)
            {
                // A type mismatch is reported with the column types listed. Any other failure is
                // reported with its message, and in both cases the query text is attached.
                return (false, new QueryHandleException($"Error while applying transformation {transformation.TransformationType}: Incompatible column types:  {ex.ColumnTypes}", query.ToString()));
            }
            catch (Exception ex)
            {
                return (false, new QueryHandleException($"Error while applying transformation {transformation.TransformationType}: {ex.Message}", query.ToString()));
            }
        }

        public virtual string GetTransformInnerQueryAlias(IEnumerable<DataSetTransformationViewModel> transformationsPack)
        {
            var firstTransofrmation = transformationsPack.First();

            // Example: a rename pack spanning SortOrder 2 to 4 gives the alias
            // renameTransformationFrom2to4.
            return $"{firstTransofrmation.TransformationType}TransformationFrom{firstTransofrmation.SortOrder}to{transformationsPack.Last().SortOrder}";
        }

        public async Task<QueryBuilder> ApplyTransformationsAsync(QueryBuilder query, int dataSetId, CancellationToken cToken = default)
        {
            // Transformations are loaded for the given id; with none, no data set is loaded and
            // the query comes back unchanged.
            var transformations = await GetTransformations(dataSetId, cToken);

            if (transformations.Count > 0)
            {
                // Loads the data set with its source, the source parameters and the fields. Single
                // throws when the id does not exist.
                var dataSet = DatabaseContext.DataSets.Include(s => s.DataSource)
                                              .ThenInclude(x => x!.Parameters)
                                              .Include(s => s.Fields)
                                              .Single(s => s.Id == dataSetId);

                var dataSourceHandler = DataHandlersService.GetDataSourceHandler(dataSet, false);

                // One row is fetched only to learn the current column set, which is passed to
                // ConstructQueryByTransformations with checking turned off.
                var fieldsResult = await QueryDataService.GetQueryResultAsync(dataSet, query, 1, true, cToken: cToken);
                var fields = fieldsResult.QueryData.ToEtlQueryResult().Fields.ToList();

                query = await dataSourceHandler.ConstructQueryByTransformations(
                    query, dataSet.DataSource!, fields, transformations, needCheck: false, cToken: cToken);
            }

            return query;
        }

        protected async Task<List<DataSetTransformationViewModel>> GetTransformations(int etlTableId, CancellationToken cToken = default)
        {
            // Rows are read without tracking and sorted by SortOrder, so the result keeps that
            // order.
            var transformations = await DatabaseContext.EtlTableTransformations.AsNoTracking().Where(x => x.EtlTableId == etlTableId)
                                                       .OrderBy(x => x.SortOrder).ToListAsync(cToken);
            var result = new List<DataSetTransformationViewModel>(transformations.Count);

            foreach (var transformation in transformations)
            {
                // An entry is dropped if its type text does not parse with case-sensitive
                // Enum.Parse, or if reading its typed parameters throws.
                try
                {
                    result.Add(new DataSetTransformationViewModel
                    {
                        SortOrder = transformation.SortOrder,
                        HasError = transformation.HasError,
                        TransformationType = Enum.Parse<DataSetTransformationType>(transformation.TransformType),
                        TransformationParams = transformation.TransformationTyped
                    });
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            return result;
        }

        /// <summary>
        /// Получить части для апдейта результата трансофрмации fill
        /// </summary>
        /// <param name="subqueryWherePart">Условие для подзапроса</param>
        /// <param name="baseQueryName">Исходная таблица</param>
        /// <param name="subQueryName">Название подзапроса</param>
        /// <param name="arg">Остальные аргументы. В порядке Указывать в порядке bool IsReplaceEmpty, string TableToFillSelectArgs, string FillColumnName, string FillFieldName</param>
        /// <returns></returns>
        public virtual string GetSubQueryForTransformationFill(string subqueryWherePart, string baseQueryName,
            string subQueryName, (bool IsReplaceEmpty, string TableToFillSelectArgs, string FillColumnName, string FillFieldName) arg)
        {
            // The subquery selects the fill column from the base query, which is aliased
            // subQueryName and restricted by the given condition.
            var subquery = new QueryBuilder(this)
            {
                SelectPart = QuoteIdentifier(arg.FillColumnName),
                FromPart = $"{QuoteIdentifier(baseQueryName)} {ExpressionBuilder.SubQueryAlias(subQueryName)}",
                WherePart = subqueryWherePart
            };

            // Limited to a single row, so each outer row gets at most one fill value.
            subquery.AddLimitOffset(1, null, false, true);

            // LEFT JOIN LATERAL with ON 1 = 1 keeps every outer row, including those for which the
            // subquery finds nothing.
            return $"{SqlConstants.LeftJoinLateral} {ExpressionBuilder.SubQuery(subquery.ToString(), arg.FillFieldName)} {SqlConstants.On} 1 = 1";
        }

        public virtual Task<string> ModifyQueryForeStorableDotnetTypesAsync(DataSource dataSource, string query, CancellationToken cToken = default)
        {
            // The base dialect returns the query text unchanged.
            return Task.FromResult(query);
        }

        /// <inheritdoc />
        public async Task<bool> CheckAllFieldValuesIsUniqueAsync(DataSetField field, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(field, nameof(field));
            ArgumentException.ThrowIfNullOrWhiteSpace(field.ColumnAlias, $"{nameof(field)}.{nameof(field.ColumnAlias)}");

            // When the data set is not attached, it is loaded by EtlTableId; FirstAsync throws
            // when none exists.
            var dataSet = field.DataSet
                          ?? await DatabaseContext.DataSets
                                                  .AsNoTracking()
                                                  .FirstAsync(x =>
                                                      x.Id == field.EtlTableId, cToken);

            var dataSource = dataSet.DataSource
                             ?? await DatabaseContext.DataSources
                                                     .AsNoTracking()
                                                     .Include(x => x.Parameters)
                                                     .FirstAsync(x =>
                                                         x.Id == dataSet.DataSourceId, cToken);

            QueryBuilder baseQuery;
            var isDirect = dataSet.IsDirect;

            // A direct data set starts from its stored query-string parameter with its
            // transformations applied. Otherwise the warehouse storage table is the base.
            if (isDirect)
            {
                var dataSetParams = dataSet.Parameters
                                    ?? await DatabaseContext.DataSetParameters
                                                            .AsNoTracking()
                                                            .Where(x => x.EtlTableId == dataSet.Id)
                                                            .ToListAsync(cToken);

                baseQuery = new QueryBuilder(this)
                {
                    OuterQuery = dataSetParams.First(x => string.Equals(x.Name, ParameterName.QueryString, StringComparison.Ordinal)).Value
                };

                baseQuery = await ApplyTransformationsAsync(baseQuery, dataSet.Id, cToken);
            }
            else
            {
                baseQuery = await ConstructDataWarehouseBaseQueryAsync(dataSet, cToken);
            }

            // Both counts use the same string-cast expression, so they compare the same values.
            var castedFieldAlias = ExpressionBuilder.CastToString(QuoteIdentifier(field.ColumnAlias), false);
            var countQueryBuilder = new QueryBuilder(this)
            {
                FromPart = ExpressionBuilder.SubQuery(baseQuery.ToString(), "innerQuery"),
                SelectPart = $"COUNT({castedFieldAlias})"
            };

            var countDistinctQueryBuilder = countQueryBuilder.Clone();
            countDistinctQueryBuilder.SelectPart = $"{SqlConstants.Count}({SqlConstants.Distinct}({castedFieldAlias}))";

            // SQL COUNT and COUNT(DISTINCT) both skip NULLs, so NULLs do not affect the result.
            // Example: a, b, b gives 3 vs 2 and returns false; a, b, NULL gives 2 vs 2 and returns
            // true.
            var countQueryResult = (await GetDataSourceQueryResult(dataSource, isDirect, countQueryBuilder, 1, cToken: cToken)).QueryData;
            var countDistinctQueryResult = (await GetDataSourceQueryResult(dataSource, isDirect, countDistinctQueryBuilder, 1, cToken: cToken)).QueryData;

            // Each count is read from the first cell of the first row with int.Parse.
            var totalCount = int.Parse(countQueryResult.QueryResult[0][0]);
            var countDistinct = int.Parse(countDistinctQueryResult.QueryResult[0][0]);

            return totalCount == countDistinct;
        }

        /// <inheritdoc />
        public virtual async Task<QueryData> ExtractDataBulkAsync(DataSource dataSource, QueryBuilder query, int offset, int limit,
            CancellationToken cToken = default)
        {
            var connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
            // Works on a clone, so the caller's query keeps no limit or offset.
            var queryPage = query.Clone().AddLimitOffset(limit, offset, false, false);

            // ETL mode with noCache set means bulk pages never pass through the memory cache.
            var result = await GetQueryResult(connectionString, queryPage, null, true, noCache: true, cToken: cToken);

            return result.QueryData;
        }

        public virtual Task<QueryResultStreaming> GetDataSourceQueryResultStreamedAsync(DataSource dataSource, string readingQuery,
            TimeSpan? timeOut = null, string? userName = null, CancellationToken cToken = default)
        {
            return GetQueryResultStreamedAsync(dataSource, readingQuery, userName, cToken);
        }

        public virtual Task<QueryResultStreaming> GetDataBulkStreamedAsync(DataSource dataSource, string readingQuery, int limit, int? offset = null,
            string? userName = null, CancellationToken cToken = default)
        {
            // The raw reading query is wrapped in a QueryBuilder only so that limit and offset can
            // be added before streaming.
            var queryWithLimitOffset = new QueryBuilder(this, readingQuery).AddLimitOffset(limit, offset, false, false);

            return GetQueryResultStreamedAsync(dataSource, queryWithLimitOffset.ToString(), userName, cToken);
        }

        public virtual string GetParameterString(string parameterName)
        {
            // Example: "id" becomes "@id".
            return '@' + parameterName;
        }

        /// <inheritdoc/>
        public async Task<QueryFieldData[]> GetQuerySchemaAsync(DataSource dataSource, QueryBuilder query,
            bool includeStringsMaxLength = false, CancellationToken cToken = default)
        {
            // The source must come with its parameters already loaded, because no database lookup
            // is done here.
            ArgumentNullException.ThrowIfNull(dataSource.Parameters, $"{nameof(dataSource)}.{nameof(dataSource.Parameters)}");
            ArgumentNullException.ThrowIfNull(query, nameof(query));
            var substitutedQueryString = query.ToString();
            var connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

            QueryFieldData[] queryFieldsInfo;

            // The first streaming run is used only for column metadata and is disposed right after
            // FieldsData is read.
            using (var queryResult = await GetQueryResultStreamedAsync(dataSource, substitutedQueryString,
                       cToken: cToken, queryParameters: query.QueryParameters.ToArray()))
            {
                queryFieldsInfo = queryResult.FieldsData;
            }

            var selectFields = new List<string>();

            if (!includeStringsMaxLength)
            {
                // Without the flag, string columns are removed from the returned schema entirely.
                queryFieldsInfo = queryFieldsInfo.Where(qf => qf.DataType != DataSetFieldDataType.String).ToArray();
            }

            foreach (var queryFieldData in queryFieldsInfo)
            {
                var field = ExpressionBuilder.Field(queryFieldData.ColumnAlias);
                if (queryFieldData.DataType == DataSetFieldDataType.Numeric)
                {
                    // Numeric columns get Min_ and Max_ aggregates; string columns get a
                    // MAXLENGTH_ aggregate only when string lengths were requested.
                    selectFields.Add($"MIN({field}) as {QuoteIdentifier("Min_" + queryFieldData.ColumnAlias)}");
                    selectFields.Add($"MAX({field}) as {QuoteIdentifier("Max_" + queryFieldData.ColumnAlias)}");
                }
                else if (includeStringsMaxLength && queryFieldData.DataType == DataSetFieldDataType.String)
                {
                    selectFields.Add($"MAX(LENGTH({field})) as {QuoteIdentifier("MAXLENGTH_" + queryFieldData.ColumnAlias)}");
                }
            }

            if (selectFields.Count > 0)
            {
                // The aggregate query runs over query.OuterQuery. CTEs are copied from the
                // original query so any it references still resolve, and the original parameters
                // are passed again.
                var propertiesStatementsQuery = new QueryBuilder(query.DbHandler)
                {
                    SelectPart = ExpressionBuilder.GetSelectPart(selectFields, false),
                    FromPart = $"({query.OuterQuery}) {ExpressionBuilder.SubQueryAlias(QuoteIdentifier("query"))}",
                };
                propertiesStatementsQuery.AddCtesFrom(query);
                object[] values = null!;

                using (var queryResult = await GetQueryResultStreamedAsync(dataSource, propertiesStatementsQuery.ToString(),
                           cToken: cToken, queryParameters: query.QueryParameters.ToArray()))
                {
                    // Aggregates return one row, so only the first row is read.
                    values = queryResult.RowsDataStreaming.First();
                    var aggregatedFieldsInfo = queryResult.FieldsData;

                    for (var i = 0; i < aggregatedFieldsInfo.Length; i++)
                    {
                        var field = aggregatedFieldsInfo[i];

                        var fieldToUpdate = queryFieldsInfo.FirstOrDefault(f =>
                            field.ColumnAlias == "Min_" + f.ColumnAlias
                            || field.ColumnAlias == "Max_" + f.ColumnAlias
                            || field.ColumnAlias == "MAXLENGTH_" + f.ColumnAlias
                        );

                        if (fieldToUpdate == null) continue;

                        int startColumnIndex = Array.FindIndex(queryResult.FieldsData, (f) => f.Equals(field));

                        // DBNull or null becomes null; anything else is converted to Int64.
                        var value = values[startColumnIndex] is DBNull or null
                            ? null
                            : (long?)Convert.ToInt64(values[startColumnIndex]);

                        if (field.ColumnAlias.Equals("Min_" + fieldToUpdate.ColumnAlias))
                        {
                            fieldToUpdate.Min = value;
                        }
                        else if (field.ColumnAlias.Equals("Max_" + fieldToUpdate.ColumnAlias))
                        {
                            fieldToUpdate.Max = value;
                        }
                        else if (field.ColumnAlias == "MAXLENGTH_" + fieldToUpdate.ColumnAlias)
                        {
                            // The maximum string length is stored in Max, and Min stays null for
                            // string columns.
                            fieldToUpdate.Max = value;
                        }
                    }
                }
            }

            return queryFieldsInfo;
        }

        /// <summary>
        /// Consecutive rename transformations are grouped into one pack, and consecutive
        /// change_type ones likewise; every other transformation forms its own pack. First throws
        /// on an empty list, so callers pass at least one item.
        /// </summary>
        internal static List<List<DataSetTransformationViewModel>> SplitTransformationsToPacks(List<DataSetTransformationViewModel> transformations)
        {
            var typesPackingAllowed = new[]
            {
                DataSetTransformationType.rename, DataSetTransformationType.change_type
            };

            var listOfTransformationsPacks = new List<List<DataSetTransformationViewModel>>();

            var firstTransformation = transformations.First();

            var currentTransformationsPack = new List<DataSetTransformationViewModel>
            {
                firstTransformation
            };

            var currentType = firstTransformation.TransformationType;

            foreach (var transformation in transformations.Skip(1))
            {
                var currentTypeCopy = transformation.TransformationType;

                // A new pack starts when the type changes or when the type is not packable.
                // Example: rename, rename, change_type, transpose, transpose gives [rename,
                // rename], [change_type], [transpose], [transpose].
                if (currentType != currentTypeCopy || !Array.Exists(typesPackingAllowed, type => type == currentTypeCopy))
                {
                    listOfTransformationsPacks.Add(currentTransformationsPack);
                    currentTransformationsPack = new List<DataSetTransformationViewModel>();
                }

                currentTransformationsPack.Add(transformation);
                currentType = currentTypeCopy;
            }

            if (currentTransformationsPack.Any())
            {
                listOfTransformationsPacks.Add(currentTransformationsPack);
            }

            return listOfTransformationsPacks;
        }
    }
}

/*
 * Connects the application to Oracle databases. It describes the fields of the data source form,
 * rebuilds those fields from a stored connection string, and runs SQL over ODP.NET connections.
 * Both query entry points open a fresh connection outside any ambient transaction and pass it to
 * GetQueryData. GetQueryData reads column metadata through GetReaderFieldsDataAsync and
 * ConvertOracleColumnDataType, then turns every row into an array of strings. The order of
 * GetDataSourceParameters must match the capture groups of CONNECTION_STRING_PATTERN, because
 * PrepareDataSourceFieldParameters pairs them by position.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database.Entities;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;
using System.Transactions;
using System.Threading;
using ZaldeTec.Core;
using ZaldeTec.Core.Infrastructure.Helpers;
using System.Collections.ObjectModel;

namespace ZaldeTec.DataConnectionHandlers.Implementation
{
    /// <summary>
    /// Реализация обработчика подключения к Oracle БД.
    /// </summary>
    public class OracleDataConnectionHandler : AbstractDatabaseConnectionHandler, IDatabaseConnectionHandler
    {
        #region Fields and Properties

        /// <summary>
        /// Построитель выражений для построителя запроса к СУБД Oracle.
        /// </summary>
        private readonly OracleExpressionBuilder nbo = new OracleExpressionBuilder();

        /// <summary>
        /// Построитель выражений, используемый для формирования запросов для данной СУБД.
        /// </summary>
        protected override OracleExpressionBuilder ExpressionBuilder
        {
            get
            {
                // One instance is created per handler, so every query built through this handler
                // shares the same expression builder.
                return nbo;
            }
        }

        /// <summary>
        /// Название параметра, отображающего сервер БД.
        /// </summary>
        public override string ServerParamName
        {
            // The value matches the Name of the first entry in GetDataSourceParameters, so the
            // server is read from the "Host" form field.
            get { return "Host"; }
        }

        /// <summary>
        /// Тип источника данных.
        /// </summary>
        public override DataSourceType Type
        {
            get
            {
                return DataSourceType.Oracle;
            }
        }

        /// <summary>
        /// Шаблон строки подключения к источнику данных на выбранной СУБД.
        /// </summary>
        private const string CONNECTION_STRING_PATTERN = "Data Source=\\(DESCRIPTION=\\(ADDRESS=\\(PROTOCOL=TCP\\)\\(HOST=(.+)\\)\\(PORT=(.+)\\)\\)\\(CONNECT_DATA=\\(SERVICE_NAME=(.+)\\)\\)\\);User Id=(.+);Password=(.+?);(.*)";

        #endregion Fields and Properties

        #region Constructors

        /// <summary>
        /// No Oracle-specific setup; all configuration is handled by the base class.
        /// </summary>
        public OracleDataConnectionHandler(DataConnectionHandlerConfig values) : base(values)
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Возвращает список параметров, необходимых для создания источника данных.
        /// </summary>
        /// <returns>Список необходимых параметров.</returns>
        public override string[] GetRequiredParameters()
        {
            // These are the five entries of GetDataSourceParameters marked Required;
            // OtherParameters is left out because it is optional.
            return [
                "Host",
                "Port",
                "SID",
                "UserId",
                "Password"
            ];
        }

        /// <summary>
        /// Возвращает список параметров, необходимых для создания источника данных.
        /// </summary>
        public override List<ParameterWithLocalization> GetDataSourceParameters()
        {
            // The order of these six entries matters: PrepareDataSourceFieldParameters gives the
            // i-th regex group to the i-th entry, so Host, Port, SID, UserId, Password and
            // OtherParameters line up with the HOST, PORT, SERVICE_NAME, User Id, Password and
            // trailing groups of CONNECTION_STRING_PATTERN.
            return [
                new ParameterWithLocalization()
                {
                    Name = "Host",
                    LocalizedName = Localizer["Host"],
                    Type = "text",
                    Required = true
                },
                new ParameterWithLocalization()
                {
                    Name = "Port",
                    LocalizedName = Localizer["Port"],
                    Type = "number",
                    Required = true
                },
                new ParameterWithLocalization()
                {
                    Name = "SID",
                    LocalizedName = "SID",
                    Type = "text",
                    Required = true
                },
                new ParameterWithLocalization()
                {
                    Name = "UserId",
                    LocalizedName = Localizer["UserId"],
                    Type = "text",
                    Required = true
                },
                new ParameterWithLocalization()
                {
                    Name = "Password",
                    LocalizedName = Localizer["Password"],
                    Type = "password",
                    IsEncrypted = true,
                    Required = true
                },
                new ParameterWithLocalization()
                {
                    Name = "OtherParameters",
                    LocalizedName = Localizer["OtherParameters"],
                    Type = "text",
                    Required = false
                }
            ];
        }

        /// <summary>
        /// Создает объект, представляющий строку подключения с источнику данных. 
        /// </summary>
        /// <param name="connectionString">Строка подключения с заполнением всех необходимых параметров.</param>
        /// <returns>Построитель строки подключения к источнику данных.</returns>
        protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string connectionString)
        {
            // A null string yields an empty builder rather than passing null to the constructor.
            return connectionString != null
                ? new OracleConnectionStringBuilder(connectionString)
                : new OracleConnectionStringBuilder();
        }

        /// <summary>
        /// Создает объект, представляющий подключение к источнику данных. 
        /// </summary>
        /// <param name="connectionString">Строка подключения с заполнением всех необходимых параметров.</param>
        public override DbConnection CreateConnection(string connectionString)
        {
            // As with the builder, a null string yields an unconfigured connection.
            return connectionString != null
                ? new OracleConnection(connectionString)
                : new OracleConnection();
        }

        /// <summary>
        /// Возвращает результат выполнения регулярного выражения, соответствующего подключению к Oracle.
        /// </summary>
        /// <param name="dataSourceParameters">Список параметров источника данных.</param>
        /// <returns>Результат выполнения регулярного выражения.</returns>
        private Match GetConnectionStringRegexMatch(IEnumerable<DataSourceParameter> dataSourceParameters)
        {
            // The pattern is not anchored, so the first matching span of the assembled string is
            // used. The lazy password group stops at the first semicolon after "Password=". For
            // "...User Id=u1;Password=p1;Pooling=false" group 5 is "p1" and group 6 is
            // "Pooling=false".
            return Regex.Match(GetConnectionStringFromParameters(dataSourceParameters), CONNECTION_STRING_PATTERN);
        }

        /// <summary>
        /// Возвращает заполненные значения параметров в привычной пользователю структуре для корректного отображения в окне подключения к источнику данных.
        /// </summary>
        /// <param name="dataSourceParameters">Список имеющихся параметров источника данных.</param>
        /// <param name="isNeedPassword">Требуется ли вывод пароля.</param>
        public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false)
        {
            // Maps form field names to the values shown in the connection dialog.
            Dictionary<string, string> result = [];
            var defaultParameters = GetDataSourceParameters();
            int i = 0;
            // Group 0 is the whole match, so Skip(1) leaves the six capture groups in pattern
            // order, and i indexes defaultParameters in step with them.
            foreach (System.Text.RegularExpressions.Group match in GetConnectionStringRegexMatch(dataSourceParameters).Groups.Values.Skip(1))
            {
                var fieldValue = match.Value;

                // Only Password has IsEncrypted set, so its value is blanked unless the caller
                // asks for it, while its key is still added.
                if (defaultParameters[i].IsEncrypted && !isNeedPassword)
                    fieldValue = "";

                // Duplicate names cannot occur because each group writes to a different parameter
                // name.
                result[defaultParameters[i].Name] = RemoveOddApostrophesFromFieldParameter(fieldValue);
                i++;
            }
            return result;
        }

        /// <summary>
        /// Runs the query text as it is: no limit is added to the SQL, and GetQueryData stops after
        /// maxRows rows. Like CalculateQueryResultAsync it runs outside any ambient transaction.
        /// </summary>
        public override async Task<QueryResult> GetQueryResultAsync(string connectionString, string inputQueryString, int? maxRows,
            bool kerberosFlow = false, string? userName = null, CancellationToken cToken = default)
        {
            // The logger is created for each call, and QueryLogger is disposed when the method
            // exits, on success and on failure alike.
            var logger = LoggerFactory.CreateLogger<OracleDataConnectionHandler>();
            using var queryLogger = new QueryLogger(logger, inputQueryString);
            try
            {
                // Suppress keeps the Oracle connection from enlisting in a caller's ambient
                // transaction. The Enabled flow option is needed so the suppressed scope stays in
                // effect across the awaits that follow.
                using var scope = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);
                await using var connection = new OracleConnection(connectionString);
                // Lets the session open with an hour offset when the client's time zone region is
                // not one the server recognizes.
                connection.UseHourOffsetForUnsupportedTimezone = true;
                await connection.OpenAsync(cToken);
                // The database name is known only after OpenAsync succeeds, so failures during
                // opening are logged without it.
                queryLogger.DatabaseName = connection.DatabaseName;
                // The local transaction is never committed, so disposing it at the end of the
                // method discards any change the statement made.
                await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync(cToken);

                // maxRows reaches only the reading loop here; the SQL text is sent unchanged.
                var result = await GetQueryData(connection, transaction, inputQueryString, maxRows, cToken);

                scope.Complete();
                return new QueryResult(result, inputQueryString, FromCacheState.Raw);
            }
            catch (Exception ex)
            {
                // The exception is attached to the query log, and the bare throw rethrows it with
                // its original stack trace.
                queryLogger.Exception = ex;
                throw;
            }
        }

        /// <summary>
        /// Получение результата запроса с учетом значений из кэша.
        /// </summary>
        /// <param name="connectionString">Строка подключения к СУБД.</param>
        /// <param name="inputQuery">Сформированный запрос за данными (в столбчатом виде).</param>
        /// <param name="maxRows">Максимальное число строк, возвращаемых в результате.</param>
        /// <param name="kerberosFlow">Выполнить запрос в рамках Kerberos авторизации?</param>
        /// <param name="userName">Логин пользователя.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        /// <returns>Результат запроса.</returns>
        protected override async Task<QueryResult> CalculateQueryResultAsync(
            string connectionString, QueryBuilder inputQuery, int? maxRows,
            bool kerberosFlow = false, string userName = null, CancellationToken cToken = default)
        {
            // Service data builders already carry their result, so they are returned without
            // touching the database.
            if (inputQuery is ServiceDataBuilder plugInRequestData)
                return plugInRequestData.QueryResult;

            // The builder is cloned so that adding the row limit does not change the caller's
            // QueryBuilder.
            var queryData = inputQuery.Clone();
            // Null, zero or negative maxRows adds no limit to the SQL. With maxRows = 50 the limit
            // is written into the query text and also enforced again by GetQueryData.
            if (maxRows.HasValue && maxRows > 0)
                queryData.AddLimitOffset(maxRows);
            var queryString = queryData.ToString();

            var logger = LoggerFactory.CreateLogger<OracleDataConnectionHandler>();
            using var queryLogger = new QueryLogger(logger, queryString);
            try
            {
                // Same isolation as GetQueryResultAsync: no enlistment in an ambient transaction,
                // and a local transaction that is disposed without commit.
                using (var scope = new TransactionScope(TransactionScopeOption.Suppress,
                    TransactionScopeAsyncFlowOption.Enabled))
                {
                    await using var connection = new OracleConnection(connectionString);
                    connection.UseHourOffsetForUnsupportedTimezone = true;
                    await connection.OpenAsync(cToken);
                    queryLogger.DatabaseName = connection.DatabaseName;
                    await using var transaction =
                        (OracleTransaction)await connection.BeginTransactionAsync(cToken);

                    // The reader stops at maxRows even if the database returns more rows.
                    var result = await GetQueryData(connection, transaction, queryString, maxRows, cToken);

                    scope.Complete();
                    return new QueryResult(result, queryString, FromCacheState.Raw);
                }
            }
            catch (Exception ex)
            {
                // Records the failure on the query log before rethrowing it unchanged.
                queryLogger.Exception = ex;
                throw;
            }
        }

        /// <summary>
        /// Получение основных данных результата запроса.
        /// </summary>
        /// <param name="connection">Подключение к СУБД.</param>
        /// <param name="transaction">Транзакция, в рамках которой выполняется запрос.</param>
        /// <param name="executedQueryString">Запрос к BD, для получения необходимых данных.</param>
        /// <param name="maxRows">Максимальное число строк, возвращаемых в результате.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        private async Task<QueryData> GetQueryData(OracleConnection connection, OracleTransaction transaction,
            string executedQueryString, int? maxRows, CancellationToken cToken = default)
        {
            QueryData queryData = new();
            // KeyInfo asks the provider for key and base-table column information, which
            // GetColumnSchemaAsync then returns with the columns.
            await using OracleDataReader dr = await new OracleCommand(executedQueryString, connection)
                { Transaction = transaction }.ExecuteReaderAsync(CommandBehavior.KeyInfo, cToken);

            // FieldData is read before any row, and it holds exactly one entry per reader column,
            // so FieldData[i] below lines up with ordinal i.
            queryData.FieldData = await GetReaderFieldsDataAsync(dr, cToken);
            int rowNo = 0;

            // ReadAsync runs before the row check, so with maxRows = 3 a fourth row is fetched and
            // then the loop ends. Null or 0 means no cap. A negative value fails rowNo < maxRows
            // at once, so no rows are read.
            while (await dr.ReadAsync(cToken) && (!maxRows.HasValue || maxRows == 0 || rowNo < maxRows))
            {
                var rowValues = new List<string>();
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    object value;
                    try
                    {
                        // GetValue can throw InvalidCastException when a provider value cannot be
                        // converted to its .NET type.
                        value = dr.GetValue(i);
                    }
                    catch (InvalidCastException e) // casting issues with value returning.
                    {
                        // Falls back to reading the column as text and parsing it into the type
                        // mapped for this column.
                        value = Core.Infrastructure.Helpers.Parser.Parse(dr.GetString(i), queryData.FieldData[i].DataType,
                            false);
                    }

                    string textColumn = null;
                    if (value != null)
                    {
                        // DBNull becomes a null entry, so the array keeps one slot per column even
                        // for empty values.
                        if (value is DBNull)
                        {
                            textColumn = null;
                        }
                        else
                        {
                            // The DateTime, Date and Time branches call the same formatter with
                            // the column's type, which selects the output format.
                            if (queryData.FieldData[i].DataType == DataSetFieldDataType.DateTime)
                            {
                                textColumn = QueryDataValueFormatter.FormatDateTimeValue(value,
                                    queryData.FieldData[i].DataType);
                            }
                            else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Date)
                            {
                                textColumn = QueryDataValueFormatter.FormatDateTimeValue(value,
                                    queryData.FieldData[i].DataType);
                            }
                            else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Time)
                            {
                                textColumn = QueryDataValueFormatter.FormatDateTimeValue(value,
                                    queryData.FieldData[i].DataType);
                            }
                            else
                            {
                                // ToString uses the current culture, so numeric text depends on
                                // the thread culture.
                                textColumn = value.ToString();
                            }
                        }
                    }

                    rowValues.Add(textColumn);
                }

                // Rows are keyed by their zero-based position in the result.
                queryData.QueryResult.Add(rowNo, rowValues.ToArray());
                rowNo++;
            }

            return queryData;
        }

        /// <summary>
        /// Функция преобразования типа данных из типа Oracle в тип задействованный в приложении. 
        /// </summary>
        /// <param name="columnData">СУБД-специфичные параметры колонки результата.</param>
        /// <returns>Тип данных задействованный в приложении.</returns>
        private DataSetFieldDataType? ConvertOracleColumnDataType(DbColumn columnData)
        {
            // The checks run in order and the final else maps every unlisted type to String, so
            // the result is never null.
            DataSetFieldDataType? result = null;
            var type = columnData.DataType;
            // Nullable forms are checked alongside DateOnly and TimeOnly. DateTime and bool are
            // matched only in their plain form.
            if (type == typeof(DateOnly) || type == typeof(DateOnly?))
                result = DataSetFieldDataType.Date;
            else if (type == typeof(TimeOnly) || type == typeof(TimeOnly?))
                result = DataSetFieldDataType.Time;
            else if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                result = DataSetFieldDataType.Numeric;
            else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                result = DataSetFieldDataType.Decimal;
            else if (type == typeof(string))
                result = DataSetFieldDataType.String;
            else if (type == typeof(DateTime))
                result = DataSetFieldDataType.DateTime;
            else if (type == typeof(bool))
                result = DataSetFieldDataType.Boolean;
            else
                result = DataSetFieldDataType.String;
            // A byte array or TimeSpan column, for example, reaches the else branch and is
            // reported as String.
            return result;
        }

        /// <summary>
        /// Функция получения необходимых для обработки данных исходной таблицы-результата.
        /// </summary>
        /// <param name="reader">Экземпляр считывателя набора записей.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        private async Task<List<QueryFieldData>> GetReaderFieldsDataAsync(OracleDataReader reader, CancellationToken cToken = default)
        {
            // Schema is read from an open reader before any row, which GetQueryData guarantees.
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            if (reader.IsClosed)
                throw new ArgumentException("Reader cannot be closed when try getting query fields information.");

            // Returns one DbColumn per result column, in ordinal order.
            ReadOnlyCollection<DbColumn> schemaTable = await reader.GetColumnSchemaAsync(cToken);

            // Capacity equals the column count, and since ConvertOracleColumnDataType never
            // returns null, every column is added and indexes stay aligned.
            List<QueryFieldData> fieldData = new(schemaTable.Count);

            foreach (DbColumn dataRow in schemaTable)
            {
                DataSetFieldDataType? type = ConvertOracleColumnDataType(dataRow);
                // The guard never skips a column, because the conversion always yields a value.
                if (type.HasValue)
                {
                    // The alias is the same as the column name, since the reader reports only the
                    // name shown in the result.
                    fieldData.Add(new QueryFieldData
                    {
                        DataType = type.Value,
                        ColumnName = dataRow.ColumnName,
                        ColumnAlias = dataRow.ColumnName,
                        FieldType = dataRow.IsExpression.HasValue && dataRow.IsExpression.Value
                            ? DataSetFieldType.Function
                            : DataSetFieldType.Column,
                        Nullable = dataRow.AllowDBNull == null || dataRow.AllowDBNull.Value
                    });
                }
            }
            // The list has one entry per column of the reader, in column order.
            return fieldData;
        }

        #endregion Methods
    }
}

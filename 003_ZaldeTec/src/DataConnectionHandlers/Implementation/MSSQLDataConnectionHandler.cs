/*
 * Connects the application to Microsoft SQL Server. It describes the connection form fields,
 * builds SqlClient connections, splits a stored connection string back into form values, and runs
 * queries into tables of string cells. Both query methods open a connection outside any ambient
 * transaction and run the SQL inside a local transaction that is never committed. Each reads the
 * column metadata through GetReaderFieldsDataAsync before reading rows, because every cell is
 * formatted by looking up its column type by index in that list. CalculateQueryResultAsync starts
 * from a query builder and may push a row limit into the SQL, while GetQueryResultAsync runs raw
 * SQL text.
 */
using Microsoft.Data.SqlClient;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.SerializationTypes;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System;
using System.Transactions;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.DataConnectionHandlers.Implementation
{
    public class MSSQLDataConnectionHandler : AbstractDatabaseConnectionHandler, IDatabaseConnectionHandler
    {
        /// <summary>
        /// These are form field names: USER_ID_PARAM_NAME has no space, unlike the "User Id"
        /// connection-string keyword used in GetRequiredParameters and in the regex.
        /// </summary>
        private const string PORT_PARAM_NAME = "Port";
        private const string USER_ID_PARAM_NAME = "UserId";
        private const string PASSWORD_PARAM_NAME = "Password";

        /// <summary>
        /// Has six placeholders in the same key order that GetConnectionStringRegexMatch expects,
        /// and {5} places any extra text after the trailing semicolon.
        /// </summary>
        private const string CONNECTION_STRING_FORMAT = "Server={0};Database={1};User Id={2};Password={3};TrustServerCertificate={4};{5}";

        /// <summary>
        /// SqlClient reports tinyint columns with the CLR type byte, and this name lets
        /// ConvertMSSQLColumnDataType tell them apart from binary columns.
        /// </summary>
        private const string TINYINT_MSSQL_TYPE_NAME = "tinyint";

        /// <summary>
        /// The base class reaches this SQL Server builder through the ExpressionBuilder override,
        /// and the instance lives as long as the handler.
        /// </summary>
        private readonly MsSqlExpressionBuilder _expressionBuilder = new MsSqlExpressionBuilder();
        protected override MsSqlExpressionBuilder ExpressionBuilder => _expressionBuilder;

        public MSSQLDataConnectionHandler(DataConnectionHandlerConfig values) : base(values)
        {
        }

        #region DataSourceHandler implementation
        public override string ServerParamName => "Server";

        /// <summary>
        /// Uses connection-string keyword spelling, so "User Id" has a space here. The optional
        /// Port and OtherParameters fields are not included.
        /// </summary>
        public override string[] GetRequiredParameters() =>
            new[]
            {
                "Server",
                "Database",
                "User Id",
                PASSWORD_PARAM_NAME,
                "TrustServerCertificate",
            };

        public override DataSourceType Type => DataSourceType.MSSQL;

        /// <summary>
        /// Order matters: PrepareDataSourceFieldParameters walks this list by index alongside the
        /// regex groups and skips Port at index 1, because the port is stored inside the Server
        /// value. Inserting or reordering entries shifts that mapping.
        /// </summary>
        public override List<ParameterWithLocalization> GetDataSourceParameters()
            => new List<ParameterWithLocalization>
            {
                new ParameterWithLocalization
                {
                    Name = ServerParamName,
                    LocalizedName = Localizer[ServerParamName],
                    Type = "text",
                    Required = true,
                },
                new ParameterWithLocalization
                {
                    Name = PORT_PARAM_NAME,
                    LocalizedName = Localizer[PORT_PARAM_NAME],
                    Type = "text",
                    Required = false,
                },
                new ParameterWithLocalization
                {
                    Name = "Database",
                    LocalizedName = Localizer["Database"],
                    Type = "text",
                    Required = true,
                },
                new ParameterWithLocalization
                {
                    Name = USER_ID_PARAM_NAME,
                    LocalizedName = Localizer[USER_ID_PARAM_NAME],
                    Type = "text",
                    Required = true,
                },
                new ParameterWithLocalization
                {
                    Name = PASSWORD_PARAM_NAME,
                    LocalizedName = Localizer[PASSWORD_PARAM_NAME],
                    Type = "password",
                    IsEncrypted = true,
                    Required = true,
                },
                new ParameterWithLocalization
                {
                    Name = "TrustServerCertificate",
                    LocalizedName = Localizer["TrustServerCertificate"],
                    Type = "checkbox",
                    Required = false,
                },
                new ParameterWithLocalization
                {
                    Name = "OtherParameters",
                    LocalizedName = Localizer["OtherParameters"],
                    Type = "text",
                    Required = false,
                }
            };

        /// <summary>
        /// A null string gives an empty builder rather than passing null to the constructor. A
        /// malformed string makes SqlConnectionStringBuilder throw.
        /// </summary>
        protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string connectionString)
        {
            return connectionString != null
                ? new SqlConnectionStringBuilder(connectionString)
                : new SqlConnectionStringBuilder();
        }

        /// <summary>
        /// Returns an unopened connection, and the caller opens and disposes it.
        /// </summary>
        public override DbConnection CreateConnection(string connectionString)
        {
            return connectionString != null
                ? new SqlConnection(connectionString)
                : new SqlConnection();
        }

        #endregion

        #region DataSourceFieldHandler implementation

        /// <summary>
        /// The pattern needs the keys in exactly this order and spelling, as in
        /// CONNECTION_STRING_FORMAT. It yields six groups: server, database, user id, password
        /// (which may be empty), TrustServerCertificate and the remaining text.
        /// </summary>
        private Match GetConnectionStringRegexMatch(IEnumerable<DataSourceParameter> dataSourceParameters)
        {
            var connectionString = GetConnectionStringFromParameters(dataSourceParameters);

			var regex = new Regex("Server=(.+);Database=(.+);User Id=(.+);Password=(.*);TrustServerCertificate=(.+);(.*)");
            var match = regex.Match(connectionString);

            return match;
        }

        public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false)
        {
            var returnDict = new Dictionary<string, string>();

            var parametersInfo = GetDataSourceParameters();

            // Skip(1) drops group 0, the whole match, which leaves the six captured values in
            // order.
            var paramValuesFromCS = GetConnectionStringRegexMatch(dataSourceParameters).Groups.Values.Skip(1).ToArray();


            // i walks the captured groups and j walks parametersInfo. j runs one ahead once the
            // Port entry is passed, so for the groups server, database, user, password, trust and
            // rest, j takes the values 0, 2, 3, 4, 5 and 6.
            var i = 0;
            var j = 0;
            while (i < paramValuesFromCS.Length)
            {
                var paramValue = paramValuesFromCS[i].Value;
                // The encrypted flag is read before the Port skip. Only the Password entry sets
                // it, so the password comes back empty unless isNeedPassword is true.
                if (parametersInfo[j].IsEncrypted && !isNeedPassword)
                {
                    paramValue = string.Empty;
                }
                var paramName = parametersInfo[j].Name;
                if (paramName == PORT_PARAM_NAME)
                {
                    j++;
                    paramName = parametersInfo[j].Name;
                }

                if (paramName == ServerParamName)
                {
                    // A port is written as "host,port", so "db01,1433" gives Server "db01" and
                    // Port "1433". Without a comma, Port is set to an empty string, so the key is
                    // present either way.
                    if (paramValue.Contains(','))
                    {
                        returnDict[ServerParamName] = paramValue.Split(',')[0];
                        returnDict[PORT_PARAM_NAME] = paramValue.Split(',')[1];
                    }
                    else
                    {
                        returnDict[ServerParamName] = paramValue;
                        returnDict[PORT_PARAM_NAME] = string.Empty;
                    }
                }
                else
                {
                    // Only the user id and password go through
                    // RemoveOddApostrophesFromFieldParameter, and the other values are stored
                    // exactly as captured.
                    returnDict[paramName] = paramName == USER_ID_PARAM_NAME || paramName == PASSWORD_PARAM_NAME
                        ? RemoveOddApostrophesFromFieldParameter(paramValue)
                        : paramValue;
                }
                
                i++;
                j++;
            }

            return returnDict;
        }

        protected override async Task<QueryResult> CalculateQueryResultAsync(
            string connectionString,
            QueryBuilder inputQuery,
            int? maxRows,
            bool kerberosFlow = false,
            string userName = null,
            CancellationToken cToken = default)
        {
            // A ServiceDataBuilder already holds its result, so no database call is made and
            // maxRows is not applied.
            if (inputQuery is ServiceDataBuilder serviceDataBuilder)
            {
                return serviceDataBuilder.QueryResult;
            }

            var queryData = new QueryData();

            // Works on a clone so that adding the limit leaves the caller's builder unchanged.
            var workQuery = inputQuery.Clone();

            // A positive maxRows is pushed into the SQL, while null or 0 means no limit, the same
            // rule the read loop applies.
            if (maxRows != null && maxRows > 0)
            {
                workQuery.AddLimitOffset(maxRows);
            }

            var queryString = workQuery.ToString();

            // The logger receives the final SQL text, including any added limit, and is disposed
            // after the catch block, so a failing query has its exception recorded on it first.
            var logger = LoggerFactory.CreateLogger<MSSQLDataConnectionHandler>();
            using (var queryLogger = new QueryLogger(logger, queryString))
            {
                try
                {
                    // Suppress keeps the connection out of any ambient transaction the caller
                    // holds. The async flow option lets the scope stay in effect across the
                    // awaits.
                    using (var scope = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        await using (var conn = new SqlConnection(connectionString))
                        {
                            await conn.OpenAsync(cToken);
                            queryLogger.DatabaseName = conn.Database;
                            // Because nothing commits this transaction, disposing it rolls back
                            // anything the statement changed.
                            await using (var transaction = conn.BeginTransaction())
                            {
                                await using (var dr = await new SqlCommand(queryString, conn, transaction).ExecuteReaderAsync(cToken))
                                {
                                    // The field list must exist before rows are read, since each
                                    // cell looks up FieldData[j]. This indexing holds because
                                    // GetReaderFieldsDataAsync adds one entry for each column.
                                    queryData.FieldData = await GetReaderFieldsDataAsync(dr, cToken);

                                    var i = 0;
                                    // ReadAsync runs before the cap is tested. With maxRows 2,
                                    // rows 0 and 1 are stored, and the third ReadAsync call
                                    // advances the reader before i < 2 ends the loop.
                                    while (await dr.ReadAsync(cToken) && (!maxRows.HasValue || maxRows == 0 || i < maxRows))
                                    {
                                        var row = new List<string>();
                                        for (var j = 0; j < dr.FieldCount; j++)
                                        {
                                            var value = dr.GetValue(j);
                                            string valueString;
                                            // Both null and DBNull become a null cell, not an
                                            // empty string.
                                            if (value == null)
                                            {
                                                valueString = null;
                                            }
                                            else if (value is DBNull)
                                            {
                                                valueString = null;
                                            }
                                            else if (queryData.FieldData[j].DataType == DataSetFieldDataType.DateTime)
                                            {
                                                // Date, date-time and time columns are formatted by
                                                // QueryDataValueFormatter according to the column's
                                                // mapped type rather than with ToString.
                                                valueString = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[j].DataType);
                                            }
                                            else if (queryData.FieldData[j].DataType == DataSetFieldDataType.Date)
                                            {
                                                valueString = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[j].DataType);
                                            }
                                            else if (queryData.FieldData[j].DataType == DataSetFieldDataType.Time)
                                            {
                                                valueString = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[j].DataType);
                                            }
                                            else if (value.ToString() == "System.Byte[]")
                                            {
                                                // A byte array's ToString returns its type name,
                                                // which is how binary cells are recognised here.
                                                // They become hex, so bytes 0A FF give "0x0AFF".
                                                valueString = "0x" + Convert.ToHexString(dr.GetValue(j) as byte[] ?? Array.Empty<byte>());
                                            }
                                            else
                                            {
                                                valueString = value.ToString();
                                            }

                                            row.Add(valueString);
                                        }

                                        // Rows are keyed by their zero-based position in the
                                        // result.
                                        queryData.QueryResult.Add(i, row.ToArray());

                                        i++;
                                    }
                                }
                            }

                            // The connection is closed before the scope completes, and the using
                            // block would also dispose it.
                            await conn.CloseAsync();
                            scope.Complete();
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is attached to the query logger and rethrown unchanged.
                    queryLogger.Exception = e;
                    throw;
                }
            }

            // The text returned with the result is the SQL actually executed, including any added
            // limit.
            return new QueryResult(queryData, queryString, FromCacheState.Raw);
        }

        /// <summary>
        /// Runs the query text as it is: no limit is added to the SQL, and reading stops after
        /// maxRows rows (null or 0: no limit). Values are turned into strings as in
        /// CalculateQueryResultAsync, and the query runs outside any ambient transaction.
        /// </summary>
        public override async Task<QueryResult> GetQueryResultAsync(string connectionString, string inputQueryString, int? maxRows,
            bool kerberosFlow = false, string? userName = null, CancellationToken cToken = default)
        {
            var queryData = new QueryData();
            var logger = LoggerFactory.CreateLogger<MSSQLDataConnectionHandler>();
            using var queryLogger = new QueryLogger(logger, inputQueryString);
            try
            {
                using var scope = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);
                await using var conn = new SqlConnection(connectionString);
                await conn.OpenAsync(cToken);
                queryLogger.DatabaseName = conn.Database;
                // Never committed, so anything the statement changed is rolled back.
                await using var transaction = conn.BeginTransaction();
                await using var dr = await new SqlCommand(inputQueryString, conn, transaction).ExecuteReaderAsync(cToken);

                queryData.FieldData = await GetReaderFieldsDataAsync(dr, cToken);

                // Here the cap is tested before ReadAsync, so with maxRows 2 the loop ends after
                // two rows without fetching a third.
                for (var i = 0; (!maxRows.HasValue || maxRows == 0 || i < maxRows) && await dr.ReadAsync(cToken); i++)
                {
                    var row = new string[dr.FieldCount];
                    for (var j = 0; j < dr.FieldCount; j++)
                    {
                        var value = dr.GetValue(j);
                        // Matches CalculateQueryResultAsync, but byte arrays are found by type.
                        // Arm order matters: null and DBNull come first, and byte arrays are
                        // caught before the date test.
                        row[j] = value switch
                        {
                            null or DBNull => null,
                            byte[] bytes => "0x" + Convert.ToHexString(bytes),
                            _ when queryData.FieldData[j].DataType is DataSetFieldDataType.DateTime or DataSetFieldDataType.Date or DataSetFieldDataType.Time
                                => QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[j].DataType),
                            _ => value.ToString()
                        };
                    }

                    queryData.QueryResult.Add(i, row);
                }

                // The using declarations dispose at the end of the try block in reverse order: the
                // reader, then the uncommitted transaction (rolling it back), then the connection,
                // and last the scope.
                scope.Complete();
            }
            catch (Exception e)
            {
                queryLogger.Exception = e;
                throw;
            }

            return new QueryResult(queryData, inputQueryString, FromCacheState.Raw);
        }

        /// <summary>
        /// Maps a column by its CLR type, with the SQL type name deciding the date and tinyint
        /// cases. Every branch assigns a value, so the nullable result is never null here.
        /// </summary>
        private DataSetFieldDataType? ConvertMSSQLColumnDataType(DbColumn columnData)
        {
            DataSetFieldDataType? result = null;

            var dataType = columnData.DataType;
            // Checked by name first because SqlClient reports date columns with DataType DateTime,
            // which would otherwise map to DataSetFieldDataType.DateTime.
            if (columnData.DataTypeName == "date")
            {
                result = DataSetFieldDataType.Date;
            }
            else if (dataType == typeof(TimeSpan))
            {
                // SQL Server time columns arrive as TimeSpan.
                result = DataSetFieldDataType.Time;
            }
            else if (dataType == typeof(int) || dataType == typeof(long) || dataType == typeof(short))
            {
                result = DataSetFieldDataType.Numeric;
            }
            else if (dataType == typeof(float) || dataType == typeof(double) || dataType == typeof(decimal))
            {
                result = DataSetFieldDataType.Decimal;
            }
            else if (dataType == typeof(string))
            {
                result = DataSetFieldDataType.String;
            }
            else if (dataType == typeof(DateTime) || dataType == typeof(DateTimeOffset))
            {
                result = DataSetFieldDataType.DateTime;
            }
            else if (dataType == typeof(byte[]) || dataType == typeof(byte))
            {
                // tinyint is treated as a number, while binary columns (byte[]) are typed as
                // String and their cells are shown as hex.
                if (columnData.DataTypeName == TINYINT_MSSQL_TYPE_NAME)
                {
                    result = DataSetFieldDataType.Numeric;
                }
                else
                {
                    result = DataSetFieldDataType.String;
                }
            }
            else if (dataType == typeof(bool))
            {
                result = DataSetFieldDataType.Boolean;
            }
            else if (dataType == typeof(Guid))
            {
                // Guid values are kept as their string form.
                result = DataSetFieldDataType.String;
            }
            else
            {
                // Any other CLR type falls back to String.
                result = DataSetFieldDataType.String;
            }

            return result;
        }

        /// <summary>
        /// Requires an open reader and reads its column schema without consuming any rows.
        /// </summary>
        private async Task<List<QueryFieldData>> GetReaderFieldsDataAsync(SqlDataReader reader, CancellationToken cToken = default)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            if (reader.IsClosed)
            {
                throw new ArgumentException("Reader cannot be closed when try getting query fields information.");
            }

            var columnSchema = await reader.GetColumnSchemaAsync(cToken);

            var fieldsInfo = new List<QueryFieldData>(columnSchema.Count);

            foreach (var columnData in columnSchema)
            {
                var fieldDataType = ConvertMSSQLColumnDataType(columnData);
                if (fieldDataType != null)
                {
                    // The alias is the same as the column name the reader reports. An unknown
                    // IsExpression counts as a plain column, and an unknown AllowDBNull counts as
                    // nullable.
                    fieldsInfo.Add(new QueryFieldData
                    {
                        DataType = fieldDataType.Value,
                        ColumnName = columnData.ColumnName,
                        ColumnAlias = columnData.ColumnName,
                        FieldType = columnData.IsExpression ?? false
                            ? DataSetFieldType.Function
                            : DataSetFieldType.Column,
                        Nullable = columnData.AllowDBNull ?? true
                    });
                }
            }

            return fieldsInfo;
        }

        #endregion
    }
}

/*
 * Connects the application to PostgreSQL data sources through Npgsql and turns query results into
 * string rows with typed field metadata. Connection parameters are read back out of a stored
 * connection string with a regular expression, and its capture groups are mapped by position onto
 * the form fields. Both query entry points add a command timeout when none is set, open a
 * connection outside any ambient transaction, and run the SQL inside a local transaction.
 * GetQueryData then builds the column metadata from the reader's schema and formats each row as
 * strings, using that metadata index by index.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using Npgsql.Schema;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace ZaldeTec.DataConnectionHandlers.Implementation
{
    /// <summary>
    /// PostgreSQL-specific handler; the base class supplies the shared flow (Localizer,
    /// LoggerFactory, GetConnectionStringFromParameters) and calls the overrides below.
    /// </summary>
    public sealed class PostgreSQLDataConnectionHandler : AbstractDatabaseConnectionHandler
    {
        /// <summary>
        /// Six capture groups in the order user, password, host, port, database and the remainder
        /// after the database's semicolon; the database group is lazy, so it stops at the first ';'
        /// after "Database=".
        /// </summary>
        private const string CONNECTION_STRING_PATTERN = "User ID=(.*);Password=(.*);Host=(.+);Port=(.+);Database=(.+?);(.*)";

        public PostgreSQLDataConnectionHandler(DataConnectionHandlerConfig values) : base(values)
        {
        }

        public override DataSourceType Type => DataSourceType.PostgreSQL;

        /// <summary>
        /// Connection-string key that holds the server address for this source type.
        /// </summary>
        public override string ServerParamName => "Host";

        /// <summary>
        /// A new builder instance is created on every access.
        /// </summary>
        protected override SqlExpressionBuilder ExpressionBuilder => new PostgresExpressionBuilder();

        public override string[] GetRequiredParameters()
        {
            // These are connection-string keys, so they use "User ID" with a space, unlike the
            // form field names in GetDataSourceParameters.
            return new string[] { "User ID", "Password", "Host", "Port", "Database" };
        }

        public override List<ParameterWithLocalization> GetDataSourceParameters()
        {
            // The order of this list must match the capture-group order of
            // CONNECTION_STRING_PATTERN, because PrepareDataSourceFieldParameters pairs them by
            // index.
            return new List<ParameterWithLocalization>()
            {
                new ParameterWithLocalization(){ Name = "UserId", LocalizedName = Localizer["UserId"], Type = "text", Required = true },
                new ParameterWithLocalization(){ Name = "Password", LocalizedName = Localizer["Password"], Type = "password", IsEncrypted = true, Required = true},
                new ParameterWithLocalization(){ Name = "Host", LocalizedName = Localizer["Host"], Type = "text", Required = true},
                new ParameterWithLocalization(){ Name = "Port", LocalizedName = Localizer["Port"], Type = "number", Required = true},
                new ParameterWithLocalization(){ Name = "Database", LocalizedName = Localizer["Database"], Type = "text", Required = true},
                new ParameterWithLocalization(){ Name = "OtherParameters", LocalizedName = Localizer["OtherParameters"], Type = "text", Required = false}
            };
        }

        /// <summary>
        /// Example: "User ID=u;Password=p;Host=h;Port=5432;Database=db;Pooling=true" yields
        /// UserId=u, Password="" (unless isNeedPassword), Host=h, Port=5432, Database=db and
        /// OtherParameters=Pooling=true.
        /// </summary>
        public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false)
        {
            var parameters = new Dictionary<string, string>();
            var dataSourceParameterNames = GetDataSourceParameters();
            var index = 0;
            // Skip(1) drops group 0, the whole match, leaving only the six captures.
            foreach (var group in GetConnectionStringRegexMatch(dataSourceParameters).Groups.Values.Skip(1))
            {
                var fieldValue = group.Value;

                // Encrypted fields (here only Password) are blanked unless the caller asks for the
                // secret.
                if (dataSourceParameterNames[index].IsEncrypted && !isNeedPassword)
                {
                    fieldValue = "";
                }

                parameters[dataSourceParameterNames[index].Name] = RemoveOddApostrophesFromFieldParameter(fieldValue);

                index++;
            }

            return parameters;
        }

        private Match GetConnectionStringRegexMatch(IEnumerable<DataSourceParameter> dataSourceParameters)
        {
            return Regex.Match(GetConnectionStringFromParameters(dataSourceParameters), CONNECTION_STRING_PATTERN);
        }

        protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string connectionString)
        {
            // A null connection string produces an empty builder rather than an exception.
            return connectionString != null ? new NpgsqlConnectionStringBuilder(connectionString) : new NpgsqlConnectionStringBuilder();
        }

        public override DbConnection CreateConnection(string connectionString)
        {
            return connectionString != null ?  new NpgsqlConnection(connectionString) : new NpgsqlConnection();
        }

        protected override ExceptionType GetExceptionType(Exception ex)
        {
            if (ex is PostgresException pgException)
            {
                // 42P01 is PostgreSQL's SQLSTATE for undefined_table; every other error maps to
                // None.
                if (pgException.SqlState == "42P01")
                {
                    return ExceptionType.UnknownTable;
                }
            }

            return ExceptionType.None;
        }

        protected override async Task<QueryResult> CalculateQueryResultAsync(string connectionString, QueryBuilder inputQuery, int? maxRows, bool kerberosFlow = false, string userName = null, CancellationToken cToken = default)
        {
            // It is used for getting the Service Data for Datasets. If the Input Query is ServiceData query, then it is calculated and returned.
            if (inputQuery is ServiceDataBuilder serviceData)
            {
                // Service-data queries carry a precomputed result, so no connection is opened.
                return serviceData.QueryResult;
            }

            // The inputQuery can contain columns with the same name. 
            // Therefore, we have to clone the query to apply the row number for pagination an retain the original query string 
            var query = inputQuery.Clone();

            // Null, zero or negative maxRows leaves the SQL without a limit.
            if (maxRows != null && maxRows > 0)
            {
                query.AddLimitOffset(maxRows, null, false);
            }

            // Rendered after the limit is applied, so the returned QueryResult carries the limited
            // SQL text.
            string queryString = query.ToString();
            var logger = LoggerFactory.CreateLogger<PostgreSQLDataConnectionHandler>();

            // Add parameter "CommandTimeout"
            if (!connectionString.Contains("CommandTimeout"))
            {
                connectionString = connectionString.TrimEnd(';');
                // Npgsql reads CommandTimeout in seconds.
                connectionString += ";CommandTimeout=300;"; // The commands can be executed in 5 minutes at most
            }

            QueryData queryData;
            using (var queryLogger = new QueryLogger(logger, queryString))
            {
                try
                {
                    // Suppress keeps the connection from enlisting in any ambient transaction, and
                    // async flow lets the scope survive across the awaits.
                    using (var scope = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                    await using (var connection = new NpgsqlConnection(connectionString))
                    {
                        await connection.OpenAsync(cToken);
                        queryLogger.DatabaseName = connection.Database;
                        // The transaction is never committed; disposing it ends it with a
                        // rollback.
                        await using (var transaction = await connection.BeginTransactionAsync(cToken))
                        {
                            queryData = await GetQueryData(connection, transaction, queryString, maxRows, cToken);
                        }

                        await connection.CloseAsync();

                        scope.Complete();
                    }
                }
                catch (Exception ex) when (ex.InnerException is TimeoutException e)
                {
                    // This filter runs first, so timeouts are rethrown as a plain TimeoutException
                    // and queryLogger.Exception is not set for them.
                    throw new TimeoutException("Timeout error", ex.InnerException);
                }
                catch (Exception ex)
                {
                    queryLogger.Exception = ex;
                    throw;
                }
            }

            return new QueryResult(queryData, queryString);
        }

        /// <summary>
        /// Unlike CalculateQueryResultAsync, the SQL is run as given; maxRows is enforced only by
        /// the row loop in GetQueryData.
        /// </summary>
        public override async Task<QueryResult> GetQueryResultAsync(string connectionString, string inputQueryString, int? maxRows, bool kerberosFlow = false, string userName = null, CancellationToken cToken = default)
        {

            var logger = LoggerFactory.CreateLogger<PostgreSQLDataConnectionHandler>();

            // Same CommandTimeout default of 300 as the builder-based path.
            if (!connectionString.Contains("CommandTimeout"))
            {
                connectionString = connectionString.TrimEnd(';');
                connectionString += ";CommandTimeout=300;";
            }

            QueryData queryData;
            using (var queryLogger = new QueryLogger(logger, inputQueryString))
            {
                try
                {
                    using (var scope = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                    await using (var connection = new NpgsqlConnection(connectionString))
                    {
                        await connection.OpenAsync(cToken);
                        queryLogger.DatabaseName = connection.Database;
                        await using (var transaction = await connection.BeginTransactionAsync(cToken))
                        {
                            queryData = await GetQueryData(connection, transaction, inputQueryString, maxRows, cToken);
                        }

                        await connection.CloseAsync();

                        scope.Complete();
                    }
                }
                catch (Exception ex) when (ex.InnerException is TimeoutException e)
                {
                    // Timeout errors skip the logger's exception field here as well.
                    throw new TimeoutException("Timeout error", ex.InnerException);
                }
                catch (Exception ex)
                {
                    queryLogger.Exception = ex;
                    throw;
                }
            }

            return new QueryResult(queryData, inputQueryString);
        }

        /// <summary>
        /// Shared by both query entry points; the reader is disposed before the caller disposes the
        /// transaction.
        /// </summary>
        private async Task<QueryData> GetQueryData(NpgsqlConnection connection, NpgsqlTransaction transaction, string executedQueryString, int? maxRows, CancellationToken cToken = default) 
        {
            var queryData = new QueryData();
            // AllResultTypesAreUnknown makes Npgsql return every column in text form, which is why
            // booleans are matched below as PostgreSQL's "t"/"f" text.
            var cmd = new NpgsqlCommand(executedQueryString, connection, transaction)
            {
                AllResultTypesAreUnknown = true
            };

            // KeyInfo asks the server for extra column metadata used by the schema call below.
            var dr = cmd.ExecuteReader(CommandBehavior.KeyInfo);

            await using (dr)
            {
                // Built before reading rows; FieldData[i] must line up with reader ordinal i in
                // the loop.
                queryData.FieldData = await GetReaderFieldsDataAsync(dr, cToken);
                var rowCount = 0;

                // ReadAsync runs before the count check, so with maxRows = 2 a third row is
                // fetched from the reader but not stored.
                while (await dr.ReadAsync(cToken) && (!maxRows.HasValue || maxRows == 0 || rowCount < maxRows))
                {
                    var record = new List<string>();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        var value = dr.GetValue(i);

                        string recordStringValue = null;

                        if (value != null)
                        {   // Datatime format
                            // SQL NULL comes back as DBNull and is stored as a null string.
                            if (value is System.DBNull)
                            {
                                recordStringValue = null;
                            }
                            else if (queryData.FieldData[i].DataType == DataSetFieldDataType.DateTime)
                            {
                                recordStringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                            }
                            else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Date)
                            {
                                recordStringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                            }
                            else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Time)
                            {
                                recordStringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                            } // Boolean format
                            else if ((value.ToString() == "t" || value.ToString() == "f") && queryData.FieldData[i].DataType == DataSetFieldDataType.Boolean)
                            {
                                recordStringValue = (value.ToString() == "t") ? "true" : "false";
                            }
                            else if (value is double)
                            {
                                var doubleValue = (double)value;
                                var doubleValueStringRepresentation = doubleValue.GetDoubleValueStringRepresentation();
                                recordStringValue = doubleValueStringRepresentation;
                            }
                            else
                            {
                                recordStringValue = value.ToString();
                            }
                        }
                        record.Add(recordStringValue);
                    }
                    // Rows are keyed by their zero-based position.
                    queryData.QueryResult.Add(rowCount, record.ToArray());
                    rowCount++;
                }
                return queryData;
            }
        }

        /// <summary>
        /// Every branch assigns a value, so the nullable result is never null in practice.
        /// </summary>
        private DataSetFieldDataType? ConvertNpgsqlColumnDataType(NpgsqlDbColumn columnData)
        {
            DataSetFieldDataType? result = null;
            var dataType = columnData.DataType;

            // Date and Time are tested on the PostgreSQL type first because their CLR types alone
            // would not give Date or Time; a date column would otherwise be classed as DateTime.
            if (columnData.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Date)
            {
                result = DataSetFieldDataType.Date;
            }
            else if (columnData.NpgsqlDbType == NpgsqlTypes.NpgsqlDbType.Time)
            {
                result = DataSetFieldDataType.Time;
            }
            else if (dataType == typeof(int) || dataType == typeof(long))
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
            else if (dataType == typeof(DateTime))
            {
                result = DataSetFieldDataType.DateTime;
            }
            else if (dataType == typeof(bool))
            {
                result = DataSetFieldDataType.Boolean;
            }
            else
            {
                result = DataSetFieldDataType.String; // Use the String type for unknown types
            }

            return result;
        }

        private async Task<List<QueryFieldData>> GetReaderFieldsDataAsync(NpgsqlDataReader reader, CancellationToken cToken = default)
        {
            // A reader that is closed cannot supply a column schema, so both states are rejected
            // up front.
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            if (reader.IsClosed)
            {
                throw new ArgumentException("Reader cannot be closed when try getting query fields information.");
            }


            ReadOnlyCollection<NpgsqlDbColumn> columnSet = await reader.GetColumnSchemaAsync(cToken);
            var queryFields = new List<QueryFieldData>(columnSet.Count);

            foreach (var columnData in columnSet)
            {
                var dataType = ConvertNpgsqlColumnDataType(columnData);

                // Always true with the current conversion, so every column gets an entry and
                // ordinals stay aligned.
                if (dataType.HasValue)
                {
                    queryFields.Add(new QueryFieldData
                    {
                        DataType = dataType.Value,
                        ColumnName = columnData.ColumnName,
                        ColumnAlias = columnData.ColumnName,
                        FieldType = columnData.IsExpression != null && columnData.IsExpression == true ? DataSetFieldType.Function : DataSetFieldType.Column,
                        Nullable = columnData.AllowDBNull ?? true
                    });
                }
            }
            return queryFields;
        }
    }
}

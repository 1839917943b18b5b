/*
 * Connects the application to Oracle databases, producing Oracle-dialect SQL fragments (filters,
 * casts, OFFSET/FETCH paging, string splitting, OUTER APPLY fill subqueries, inner-query aliases)
 * and running queries through Oracle.ManagedDataAccess. Connection settings are kept as one
 * encrypted "ConnectionString" parameter: six form fields are formatted into it with
 * CONNECTION_STRING_FORMAT, and CONNECTION_STRING_PATTERN parses them back out for editing, export
 * and password reuse. Query execution either fully reads rows into string arrays
 * (CalculateQueryResultAsync through GetQueryData) or returns a streaming result that takes over
 * the open connection, command and reader. The nested OdbcHandler reaches Oracle through ODBC and
 * forwards every dialect-specific decision to an OracleDataHandler instance.
 * GetConcreteDataSourceTypeAsync in both classes reads the server version to choose between the
 * regular and the legacy data source type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Oracle.ManagedDataAccess.Client;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.Implementation.ODBC;
using ZaldeTec.DataHandlers.QueryModifiers.Implementation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers.Implementation
{
    public class OracleDataHandler : AbstractDatabaseHandler, IOracleHandler
    {
        /// <summary>
        /// ODBC flavour of the Oracle handler: connection handling comes from OdbcDataHandler,
        /// while SQL text that depends on the Oracle dialect is delegated to DbHandler, so both
        /// paths produce the same fragments.
        /// </summary>
        public class OdbcHandler : OdbcDataHandler, IOracleHandler
        {
            public override DataSourceType Type => DataSourceType.OdbcOracle;

            /// <summary>
            /// The DBMS name is derived from the Oracle handler's "Oracle" value through the ODBC
            /// base's GetOdbcDbmsName.
            /// </summary>
            public override string DbmsName => GetOdbcDbmsName(DbHandler.DbmsName);
            public override int MaxNumberOfColumns => DbHandler.MaxNumberOfColumns;
            protected override string DefaultFromPart => DbHandler.DefaultFromPart;

            /// <summary>
            /// Each OdbcHandler builds its own OracleDataHandler, used only for SQL generation;
            /// being virtual, a subclass can supply a different instance.
            /// </summary>
            protected virtual OracleDataHandler DbHandler { get; } = new OracleDataHandler();

            public override string GetTableAliasPart(string alias) => DbHandler.GetTableAliasPart(alias);

            public override string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias, int position) =>
                DbHandler.SplitNewColumn(delimiter, splitFieldAlias, newFieldAlias, position);

            /// <summary>
            /// Replaces every case-insensitive " AS " with a single space before the query is used,
            /// so "t.x AS y" becomes "t.x y".
            /// </summary>
            protected override string FormatQuery(string query) => query.Replace(" AS ", " ", StringComparison.OrdinalIgnoreCase);

            public override string GetDefaultOffset() => DbHandler.GetDefaultOffset();

            public override string GetSubQueryForTransformationFill(
                string subqueryWherePart,
                string baseQueryName,
                string subQueryName,
                (bool IsReplaceEmpty, string TableToFillSelectArgs, string FillColumnName, string FillFieldName) arg) =>
                DbHandler.GetSubQueryForTransformationFill(subqueryWherePart, baseQueryName, subQueryName, arg);

            public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query) => DbHandler.ConstructLimitOffsetPart(limit, offset, query);

            public string GetTransformInnerQueryAlias(DataSetTransformationViewModel transformation) => DbHandler.GetTransformInnerQueryAlias(transformation);

            public override string GetTransformInnerQueryAlias(IEnumerable<DataSetTransformationViewModel> transformationsPack) => DbHandler.GetTransformInnerQueryAlias(transformationsPack);

            /// <summary>
            /// Same version check as the outer handler, but the answer is one of the ODBC types:
            /// version 12 or higher gives OdbcOracle, anything lower (for example 11) gives
            /// OdbcOracleLegacy.
            /// </summary>
            public override async Task<DataSourceType> GetConcreteDataSourceTypeAsync(DataSource dataSource, CancellationToken cToken = default)
            {
                string connectionString = await GetConnectionStringFromDataSourceAsync(dataSource, cToken);
                int oracleVersion = await DataHandlerHelper.GetOracleVersionAsync(this, connectionString, cToken);
                return oracleVersion >= 12 ? DataSourceType.OdbcOracle : DataSourceType.OdbcOracleLegacy;
            }
        }

        /// <summary>
        /// Capture groups, in order: 1 host, 2 port, 3 service name, 4 user id, 5 password, 6
        /// everything after the password. The password group is lazy, so it ends at the first
        /// semicolon after "Password=", and the rest of the string lands in group 6.
        /// </summary>
        private const string CONNECTION_STRING_PATTERN = @"Data Source=\(DESCRIPTION=\(ADDRESS=\(PROTOCOL=TCP\)\(HOST=(.+)\)\(PORT=(.+)\)\)\(CONNECT_DATA=\(SERVICE_NAME=(.+)\)\)\);User Id=(.+);Password=(.+?);(.*)";
        /// <summary>
        /// Placeholders {0} to {5} take host, port, SID, user id, password and other parameters;
        /// the SID is written as SERVICE_NAME, which is the group CONNECTION_STRING_PATTERN reads
        /// it back from.
        /// </summary>
        private const string CONNECTION_STRING_FORMAT = @"Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA=(SERVICE_NAME={2})));User Id={3};Password={4};{5}";

        private readonly OracleExpressionBuilder _construct = new OracleExpressionBuilder ();
        public override OracleExpressionBuilder ExpressionBuilder => _construct;

        public override int MaxNumberOfColumns => 1000;

        protected override string DefaultFromPart => "FROM dual";

        public override DataSourceType Type => DataSourceType.Oracle;
        public override string ServerParamName => "Host";
        public override string DbmsName => "Oracle";

        /// <summary>
        /// Lists the names of the data source parameters flagged Required, which here is every one
        /// except OtherParameters.
        /// </summary>
        protected override string[] GetRequiredParameters() => GetDataSourceParameters().Where(p => p.Required).Select(p => p.Name).ToArray();

        /// <summary>
        /// The order of this list matters: PrepareDataSourceFieldParameters pairs the regex groups
        /// 1 to 6 with these entries by index, so Host, Port, SID, UserId, Password,
        /// OtherParameters must stay aligned with the groups of CONNECTION_STRING_PATTERN.
        /// </summary>
        public override List<ParameterWithLocalization> GetDataSourceParameters() => new List<ParameterWithLocalization>
        {
            new ParameterWithLocalization
            {
                Name = "Host",
                LocalizedName = Localizer["Host"],
                Type = "text",
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = "Port",
                LocalizedName = Localizer["Port"],
                Type = "number",
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = "SID",
                LocalizedName = "SID",
                Type = "text",
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = "UserId",
                LocalizedName = Localizer["UserId"],
                Type = "text",
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = "Password",
                LocalizedName = Localizer["Password"],
                Type = "password",
                IsEncrypted = true,
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = "OtherParameters",
                LocalizedName = Localizer["OtherParameters"],
                Type = "text",
                Required = false
            }
        };

        /// <summary>
        /// A data set needs a query string and a schema name; both are required.
        /// </summary>
        public override List<ParameterWithLocalization> GetDataSetParameters() => new List<ParameterWithLocalization>
        {
            new ParameterWithLocalization
            {
                Name = "QueryString",
                LocalizedName = Localizer["QueryString"],
                Type = "text",
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = "SchemaName",
                LocalizedName = Localizer["SchemaName"],
                Type = "text",
                Required = true
            }
        };

        /// <summary>
        /// A null connection string produces an empty builder instead of passing null to the Oracle
        /// constructor.
        /// </summary>
        protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string connectionString) =>
            connectionString != null ? new OracleConnectionStringBuilder(connectionString) : new OracleConnectionStringBuilder();

        protected override DbConnection CreateConnection(string connectionString) =>
            connectionString != null ? new OracleConnection(connectionString) : new OracleConnection();

        /// <summary>
        /// Builds the exportable view of a data source without its password: either a cleaned copy
        /// of the stored connection string or the individual parameters minus any named "password".
        /// </summary>
        public override List<DataSourceParameterExportView> GetDataSourceParameterForExport(IEnumerable<DataSourceParameter> dataSourceParameters)
        {
            try
            {
                var connectionStringParameter = dataSourceParameters.FirstOrDefault(f => f.Name == "ConnectionString");
                if (connectionStringParameter != null)
                {
                    // The stored connection string is encrypted, so it is decrypted first and the
                    // password values are then cleared from the plain text.
                    var decryptedValue = CredentialsService.DecryptCredential(connectionStringParameter.Value);
                    var value = DataHandlerHelper.ClearPasswordValuesInConnectionString(decryptedValue);
                    return new List<DataSourceParameterExportView>
                    {
                        new DataSourceParameterExportView
                        {
                            Name = "ConnectionString",
                            Value = value == string.Empty ? GetEmptyConnectionString() : value
                        }
                    };
                }
                
                // Comparison is done on the lower-cased name, so "Password" and "PASSWORD" are
                // dropped as well.
                var notExportableParamKeys = new[] { "password" };
                return dataSourceParameters.Where(p => !notExportableParamKeys.Contains(p.Name.ToLower())).Select(p => new DataSourceParameterExportView
                {
                    Name = p.Name,
                    Value = p.Value
                }).ToList();
            }
            catch (Exception)
            {
                // Any failure, including a decryption error, produces only the blank template, so
                // no partially processed value is exported.
                return new List<DataSourceParameterExportView>
                {
                    new DataSourceParameterExportView { Name = "ConnectionString", Value = GetEmptyConnectionString() }
                };
            }
        }

        public override string GetEmptyConnectionString() => "SERVER=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=)(PORT=))(CONNECT_DATA=(SERVICE_NAME=)));User Id=;Password=;";

        /// <summary>
        /// Builds the plain connection string from form fields; the Host, Port, SID, UserId and
        /// Password keys must be present, since the dictionary indexer throws KeyNotFoundException
        /// for a missing key.
        /// </summary>
        private string GetConnectionStringFromFieldParameters(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null)
        {
            List<string> connectionStringParts = new List<string>()
            {
                fieldParameters["Host"],
                fieldParameters["Port"],
                fieldParameters["SID"],
                fieldParameters["UserId"]
            };

            // An empty password on an edit means "keep the current one": it is taken from the
            // stored connection string when previous parameters are available; otherwise the empty
            // value is written as is.
            if (String.IsNullOrEmpty(fieldParameters["Password"]) && previousParameters != null)
            {
                Match currentConnectionStringPatternMatch = GetConnectionStringRegexMatch(previousParameters);
                // Groups.Values starts with group 0, the whole match, so skipping five entries
                // lands on group 5, the password.
                connectionStringParts.Add(currentConnectionStringPatternMatch.Groups.Values.Skip(5).First().Value);
            }
            else
            {
                connectionStringParts.Add(fieldParameters["Password"]);
            }

            // OtherParameters is optional and becomes an empty string when absent, which leaves
            // the format ending in "Password=...;".
            connectionStringParts.Add(fieldParameters.TryGetValue("OtherParameters", out string otherParameters) ? otherParameters : "");

            return String.Format(CONNECTION_STRING_FORMAT, connectionStringParts.ToArray());
        }

        public override string GetFilterExpression(int fieldId, FilterType filterType, List<string> values, string columnAlias, DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode)
        {
            // In Model mode the filter targets the model's generated column name rather than the
            // given alias: dsId 3 and fieldId 17 give "ds3_17".
            if (filterMode == QueryConstructionMode.Model)
            {
                columnAlias = $"ds{dsId}_{fieldId}";
            }

            var sb = new OracleExpressionBuilder();

            var field = sb.Field(columnAlias);

            // Turns every raw value into an expression. The sequence is lazy, so it is rebuilt
            // each time it is enumerated below (FirstOrDefault, Skip and Tuple).
            var valuesAsExpr = values.Select(v =>
            {
                if (FilterTypeExtension.IsPatternFilter(filterType))
                {
                    // Pattern filters (contains, starts, ends and their negations) get the value
                    // wrapped into a LIKE pattern by BuildSqlLikePattern and are always emitted as
                    // string literals.
                    return sb.String(FilterTypeExtension.BuildSqlLikePattern(filterType, v));
                }

                // A null value or the text "null" in any letter case becomes the SQL NULL literal;
                // any other value becomes a literal of the field's data type.
                return v?.ToLower() is null or "null" ? sb.Null() : FilterTypeExtension.Literal(sb, dataType, v);
            });

            // Only the first two values are used as single operands; right matters only for
            // between, the rest only for the IN lists.
            var left = valuesAsExpr.FirstOrDefault();
            var right = valuesAsExpr.Skip(1).FirstOrDefault();

            // Counts every type except Boolean and String as comparable, so dates and times also
            // accept lt, gt, between and the like.
            Func<DataSetFieldDataType, bool> isNumber = type => type != DataSetFieldDataType.Boolean && type != DataSetFieldDataType.String;

            Expr expr;
            switch (filterType)
            {
                // Equals:
                case FilterType.eq:
                    expr = sb.Equal(field, left);
                    break;

                // Does Not Equal:
                case FilterType.neq:
                    expr = sb.NotEqual(field, left);
                    break;


                // Is Any Of:
                case FilterType.@in:
                    // An IN list never matches NULL, so when the selection includes an empty,
                    // "null" or null value an explicit IS NULL branch is OR-ed in.
                    expr = values.Contains("") || values.Contains("null") || values.Contains(null)
                        ? sb.Or(sb.In(field, sb.Tuple(valuesAsExpr)), sb.IsNull(field))
                        : sb.In(field, sb.Tuple(valuesAsExpr));
                    break;

                // Is Not Any Of:
                case FilterType.notin:
                    // Mirror of the IN case: when the excluded values include an empty or null
                    // entry, rows with NULL are also excluded by AND-ing IS NOT NULL.
                    expr = values.Contains("") || values.Contains("null") || values.Contains(null)
                        ? sb.And(sb.NotIn(field, sb.Tuple(valuesAsExpr)), sb.IsNotNull(field))
                        : sb.NotIn(field, sb.Tuple(valuesAsExpr));
                    break;

                // Comparison:
                case var _ when FilterTypeExtension.IsCompareFilter(filterType) && isNumber(dataType):
                    // Reached only for comparison filters on non-string, non-boolean fields;
                    // between uses the first two values as lower and upper bounds.
                    expr = filterType switch {
                        FilterType.between        => sb.Between(field, left, right),
                        FilterType.lt           => sb.LessThen(field, left),
                        FilterType.gt        => sb.GreaterThen(field, left),
                        FilterType.lteq    => sb.LessEqualThen(field, left),
                        FilterType.gteq => sb.GreaterEqualThen(field, left)
                    };
                    break;

                

                // Contains, Starts with, Ends with:
                case FilterType.like or FilterType.starts or FilterType.ends when dataType == DataSetFieldDataType.String:
                    // Pattern filters are accepted only on string fields; on any other type they
                    // fall through to the default and throw. The value already holds the LIKE
                    // pattern built above.
                    expr = sb.ILike(field, left);
                    break;

                // Does Not Contains, Does Not Start with, Does Not End with:
                case FilterType.notlike or FilterType.notstarts or FilterType.notends when dataType == DataSetFieldDataType.String:
                    expr = sb.NotILike(field, left);
                    break;

                // Is Not Empty:
                case FilterType.notnullstrict:
                    // "Not empty" excludes both NULL and values whose text form is the empty
                    // string.
                    expr = sb.And(sb.IsNotNull(field), sb.NotEqual(sb.ToString(field), sb.String("")));
                    break;

                // Is Empty:
                case FilterType.isnull:
                    // "Empty" is the reverse: NULL or a text form equal to the empty string.
                    expr = sb.Or(sb.IsNull(field), sb.Equal(sb.ToString(field), sb.String("")));
                    break;

                // Not Null:
                case FilterType.@notnull:
                    expr = sb.IsNotNull(field);
                    break;

                // Every filter and type combination not matched above is rejected here.
                default:
                    throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported");
            }

            // The result is wrapped in parentheses so it can be joined to other conditions with
            // AND or OR without changing its meaning.
            return $"({expr.Expression})";
        }

        /// <summary>
        /// Stores a data source as one parameter: the connection string composed from the form
        /// fields, then encrypted with CredentialsService.
        /// </summary>
        public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null)
        {
            var connectionString = GetConnectionStringFromFieldParameters(fieldParameters, previousParameters);

            connectionString = CredentialsService.EncryptCredential(connectionString);

            return new List<DataSourceParameter>
            {
                new DataSourceParameter
                {
                    Name = "ConnectionString",
                    Value = connectionString
                }
            };
        }

        private Match GetConnectionStringRegexMatch(IEnumerable<DataSourceParameter> dataSourceParameters)
        {
            // Matches against the connection string as returned by
            // GetConnectionStringFromParameters; the regex is built on each call.
            Regex csPattern = new Regex(CONNECTION_STRING_PATTERN);
            Match csPatternMatch = csPattern.Match(GetConnectionStringFromParameters(dataSourceParameters));
            return csPatternMatch;
        }

        /// <summary>
        /// Reverses PrepareDataSourceDatabaseParameters: splits the stored connection string back
        /// into form field values keyed by parameter name.
        /// </summary>
        public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false)
        {
            var parameters = new Dictionary<string, string> ();

            List<ParameterWithLocalization> dbTypeParams = GetDataSourceParameters();

            Match csPatternMatch = GetConnectionStringRegexMatch(dataSourceParameters);
            var i = 0;
            // Group 0, the whole match, is skipped, so the counter i starts at group 1 (host) and
            // follows the order of GetDataSourceParameters.
            foreach (System.Text.RegularExpressions.Group group in csPatternMatch.Groups.Values.Skip(1))
            {
                string tokenValue = group.Value;
                // Encrypted fields (only Password in this list) are blanked unless the caller asks
                // for the password, so forms are filled without the secret.
                if (dbTypeParams[i].IsEncrypted && !isNeedPassword)
                {
                    tokenValue = "";
                }

                parameters[dbTypeParams[i].Name] = tokenValue;
                i++;
            }

            return parameters;
        }

        /// <summary>
        /// Opens and closes a real connection and returns (true, null) on success or (false,
        /// exception) on any failure; the method does not throw for connection errors.
        /// </summary>
        public override async Task<KeyValuePair<bool, Exception>> CheckConnectivity(Dictionary<string, string> fieldParameters,
            IEnumerable<DataSourceParameter> previousParameters = null, CancellationToken cToken = default)
        {
            try
            {
                // Form fields take priority; when none are given, the stored parameters are
                // tested.
                var connectionString = fieldParameters != null ? GetConnectionStringFromFieldParameters(fieldParameters, previousParameters) : GetConnectionStringFromParameters(previousParameters);
                await using OracleConnection con = new OracleConnection(connectionString);
                con.UseHourOffsetForUnsupportedTimezone = true;
                await con.OpenAsync(cToken);
                await con.CloseAsync();

                return new KeyValuePair<bool, Exception>(true, null);
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, Exception>(false, ex);
            }
        }

        public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
        {
            // The offset clause is always emitted, with 0 when offset is null; for example, limit
            // 100 and offset null give the OFFSET word, 0 and the ROWS word, followed by
            // FETCH_NEXT 100 ROWS_ONLY.
            var limitOffsetPart = $@"{QueryPartWords.OFFSET} {offset ?? 0} {QueryPartWords.ROWS}";

            // A null or non-positive limit adds no fetch clause, so only the offset part is
            // returned.
            if (limit != null && limit > 0)
            {
                limitOffsetPart += $@" {QueryPartWords.FETCH_NEXT} {limit} {QueryPartWords.ROWS_ONLY}";
            }

            return limitOffsetPart;
        }

        protected override async Task<QueryResult> CalculateQueryResultAsync(string connectionString, QueryBuilder inputQuery, int? maxRows, bool kerberosFlow = false,
            string userName = null, CancellationToken cToken = default)
        {
            // A ServiceDataBuilder already carries its result, so no database call is made.
            if (inputQuery is ServiceDataBuilder serviceDataBuilder)
            {
                return serviceDataBuilder.QueryResult;
            }

            var query = inputQuery.Clone();
            // A row limit is appended only for a positive maxRows; null or 0 leave the query
            // unlimited. GetQueryData also stops reading at maxRows.
            if (maxRows != null)
            {
                if (maxRows > 0)
                {
                    query.AddLimitOffset(maxRows, null, false, false);
                }
            }

            await using OracleConnection connection = new OracleConnection (connectionString)
            {
                UseHourOffsetForUnsupportedTimezone = true
            };
            await connection.OpenAsync(cToken);
            // The query runs inside a transaction that is disposed in the finally block whether
            // reading succeeds or throws.
            OracleTransaction transaction = (OracleTransaction)await connection.BeginTransactionAsync(cToken);
            QueryData queryData;
            try
            {
                queryData = await GetQueryData(connection, transaction, query.ToString(), maxRows, cToken);
            }
            finally
            {
                await transaction.DisposeAsync();
            }
            await connection.CloseAsync();
            // The returned result carries the executed SQL text, including any added limit, and is
            // marked as Raw, not from cache.
            return new QueryResult(queryData, query.ToString(), FromCacheState.Raw);
        }

        /// <summary>
        /// Builds a select item that takes the n-th piece of a column split by a delimiter. Single
        /// quotes in the delimiter are doubled for the SQL literal, and double quotes in the
        /// aliases are doubled for the quoted identifiers.
        /// </summary>
        public override string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias, int position)
        {
            string delimiterLiteral = delimiter?.Replace("'", "''");
            string splitField = splitFieldAlias?.Replace("\"", "\"\"");
            string newField = newFieldAlias?.Replace("\"", "\"\"");
            // With delimiter ",", field "Name", new alias "Part" and position 2 this gives
            // regexp_substr("Name", '(^|,)([^,]*)', 1, 2, null, 2) AS "Part"; for the value
            // "a,b,c" the second match is ",b" and subexpression 2 returns "b". The delimiter also
            // sits inside a bracket expression, so each of its characters is excluded from the
            // piece.
            return $"regexp_substr(\"{splitField}\", '(^|{delimiterLiteral})([^{delimiterLiteral}]*)', 1, {position}, null, 2) AS \"{newField}\"";
        }

        /// <summary>
        /// Runs the query and reads the result: column metadata first, then each row turned into an
        /// array of strings (null for database NULL), keyed by row number starting at 0.
        /// </summary>
        private async Task<QueryData> GetQueryData(
            OracleConnection connection,
            OracleTransaction transaction,
            string inputQuery,
            int? maxRows,
            CancellationToken cToken = default)
        {
            QueryData queryData = new QueryData();

            await using OracleCommand command = new OracleCommand(inputQuery, connection);
            // KeyInfo asks the provider for key and schema details along with the rows, which
            // fills the column schema read below.
            await using OracleDataReader dr = await command.ExecuteReaderAsync(CommandBehavior.KeyInfo, cToken);

            // ConvertColumnDataType gives a type for every column, so FieldData[i] lines up with
            // reader ordinal i, which the row loop relies on.
            foreach (var columnData in await dr.GetColumnSchemaAsync(cToken))
            {
                var columnType = ConvertColumnDataType(columnData);
                if (columnType != null)
                {
                    // IsExpression true marks a computed column as Function; false or unknown
                    // means Column. Nullable is assumed when the provider does not say.
                    queryData.FieldData.Add(new QueryFieldData
                    {
                        DataType = columnType.Value,
                        ColumnName = columnData.ColumnName,
                        ColumnAlias = columnData.ColumnName,
                        FieldType = columnData.IsExpression == null
                                        ? DataSetFieldType.Column
                                        : columnData.IsExpression == true
                                        ? DataSetFieldType.Function
                                        : DataSetFieldType.Column,
                        Nullable = columnData.AllowDBNull ?? true
                    });
                }
            }

            var rowNumber = 0;
            // ReadAsync runs before the cap check, so with maxRows 2 a third row is fetched and
            // then the loop ends without storing it; null or 0 mean no cap.
            while (await dr.ReadAsync(cToken) && (maxRows == null || maxRows == 0 || rowNumber < maxRows))
            {
                List<string> values = new List<string>();
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    object o;
                    try
                    {
                        o = dr.GetValue(i);
                    }
                    catch (InvalidCastException)
                    {
                        // When the provider cannot convert a value to a .NET type, it is read as
                        // text and parsed according to the column's mapped type.
                        o = Parser.Parse(dr.GetString(i), queryData.FieldData[i].DataType);
                    }

                    string value = null;
                    if (o is not null)
                    {
                        // DBNull becomes a null string, so NULL stays distinct from an empty
                        // string in the result.
                        if (o is DBNull)
                        {
                            value = null;
                        }
                        else if (queryData.FieldData [i].DataType == DataSetFieldDataType.DateTime)
                        {
                            // Date, DateTime and Time values go through the shared formatter with
                            // their own type, so each kind gets its own text form instead of the
                            // default ToString.
                            value = QueryDataValueFormatter.FormatDateTimeValue(o, queryData.FieldData[i].DataType);
                        }
                        else if (queryData.FieldData [i].DataType == DataSetFieldDataType.Date)
                        {
                            value = QueryDataValueFormatter.FormatDateTimeValue (o, queryData.FieldData[i].DataType);
                        }
                        else if (queryData.FieldData [i].DataType == DataSetFieldDataType.Time)
                        {
                            value = QueryDataValueFormatter.FormatDateTimeValue (o, queryData.FieldData[i].DataType);
                        }
                        else if (o is byte[] binary)
                        {
                            // Binary columns are formatted by
                            // QueryDataValueFormatter.FormatBinaryValue rather than by the array's
                            // ToString.
                            value = QueryDataValueFormatter.FormatBinaryValue (binary);
                        }
                        else
                        {
                            value = o.ToString();
                        }
                    }
                    
                    values.Add(value);
                }

                // Rows are keyed by a zero-based counter, matching their order in the reader.
                queryData.QueryResult.Add(rowNumber, values.ToArray());
                rowNumber++;
            }

            return queryData;
        }

        /// <summary>
        /// Maps a column's .NET type to the data set type: integral types become Numeric, floating
        /// and decimal types become Decimal, and any type not listed (for example a byte array)
        /// falls back to String, so the result is never null.
        /// </summary>
        private DataSetFieldDataType? ConvertColumnDataType(DbColumn columnData)
        {
            DataSetFieldDataType? type = null;
            Type dataType = columnData.DataType;
            if (dataType == typeof(DateOnly) || dataType == typeof(DateOnly?))
            {
                type = DataSetFieldDataType.Date;
            }
            else if (dataType == typeof(TimeOnly) || dataType == typeof(TimeOnly?))
            {
                type = DataSetFieldDataType.Time;
            }
            else if (dataType == typeof(short) || dataType == typeof(int) || dataType == typeof(long))
            {
                type = DataSetFieldDataType.Numeric;
            }
            else if (dataType == typeof(float) || dataType == typeof(double) || dataType == typeof(decimal))
            {
                type = DataSetFieldDataType.Decimal;
            }
            else if (dataType == typeof(string))
            {
                type = DataSetFieldDataType.String;
            }
            else if (dataType == typeof(DateTime))
            {
                type = DataSetFieldDataType.DateTime;
            }
            else if (dataType == typeof(bool))
            {
                type = DataSetFieldDataType.Boolean;
            }
            else
            {
                type = DataSetFieldDataType.String;
            }

            return type;
        }

        public override async Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(
            DataSource dataSource,
            string tableName,
            CancellationToken cToken = default)
        {
            string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
            // Each dot-separated part is quoted, so "HR.EMPLOYEES" becomes "HR"."EMPLOYEES";
            // quoted Oracle identifiers match case-sensitively, so the name must be given in its
            // stored case.
            var queryFixedTablePath = string.Join(".", tableName.Split(".").Select(s => "\"" + s + "\""));
            string queryString = "SELECT * FROM " + queryFixedTablePath;
            var fieldData = new List<QueryFieldData>();
            await using OracleConnection connection = new OracleConnection(connectionString)
            {
                UseHourOffsetForUnsupportedTimezone = true
            };
            await connection.OpenAsync(cToken);
            OracleTransaction transaction = (OracleTransaction)await connection.BeginTransactionAsync(cToken);
            try
            {
                // ROWNUM <= 1 keeps the read to at most one row, since only the column schema is
                // used.
                await using OracleCommand command = new OracleCommand (queryString + " WHERE ROWNUM <= 1" , connection);
                await using OracleDataReader dr = await command.ExecuteReaderAsync(cToken);
                foreach (var columnData in await dr.GetColumnSchemaAsync(cToken))
                {
                    var columnType = ConvertColumnDataType(columnData);
                    if (columnType != null)
                    {
                        fieldData.Add(new QueryFieldData
                        {
                            DataType = columnType.Value,
                            ColumnName = columnData.ColumnName,
                            ColumnAlias = columnData.ColumnName,
                            FieldType = columnData.IsExpression == null
                                            ? DataSetFieldType.Column
                                            : columnData.IsExpression == true
                                            ? DataSetFieldType.Function
                                            : DataSetFieldType.Column
                        });
                    }
                }
            }
            finally
            {
                await transaction.DisposeAsync();
            }
            await connection.CloseAsync();
            // Returns the SELECT * text without the ROWNUM condition, together with the columns
            // found; unlike GetQueryData, Nullable is left unset.
            return new KeyValuePair<string, List<QueryFieldData>>(queryString, fieldData);
        }

        /// <summary>
        /// Reads column metadata from an open reader; a null or closed reader is rejected before
        /// the schema is read.
        /// </summary>
        private async Task<List<QueryFieldData>> GetReaderFieldsDataAsync(DbDataReader reader, CancellationToken cToken = default)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (reader.IsClosed)
            {
                throw new ArgumentException("Reader cannot be closed when try getting query fields information.");
            }

            ReadOnlyCollection<DbColumn> columnsInfo = await reader.GetColumnSchemaAsync(cToken);
            var outputFields = new List<QueryFieldData>(columnsInfo.Count);
            foreach (var columnInfo in columnsInfo)
            {
                var columnType = ConvertColumnDataType(columnInfo);
                if (columnType != null)
                {
                    outputFields.Add(new QueryFieldData
                    {
                        DataType = columnType.Value,
                        ColumnName = columnInfo.ColumnName,
                        ColumnAlias = columnInfo.ColumnName,
                        FieldType = columnInfo.IsExpression == null
                                  ? DataSetFieldType.Column
                                  : columnInfo.IsExpression == true ? DataSetFieldType.Function : DataSetFieldType.Column
                    });
                }
            }

            return outputFields;
        }

        public override string GetCastedStatementRepresentation(string arg, DataSetFieldDataType newDataType, DataSetFieldDataType oldDataType, DataSource dataSource,
            string culture = null, string pattern = null)
        {
            // An explicit culture wins; otherwise the data source's "culture" parameter is used,
            // if there is one.
            culture ??= dataSource?.Parameters?.FirstOrDefault(p => p.Name == "culture")?.Value;

            // For ru or es cultures, text converted to a number has its decimal comma turned into
            // a period first: '3,5' becomes '3.5' before TO_NUMBER.
            if (oldDataType == DataSetFieldDataType.String && (newDataType == DataSetFieldDataType.Decimal || newDataType == DataSetFieldDataType.Numeric)
                && (culture == "ru" || culture == "es"))
            {
                arg = "REPLACE(" + arg + ", ',' , '.')";
            }

            var castFunction = string.Empty;

            // Numeric means a whole number: the text is converted and truncated to zero decimal
            // places, so '7.9' becomes 7.
            if (newDataType == DataSetFieldDataType.Numeric)
            {
                return "TRUNC(TO_NUMBER(" + arg + "), 0)";
            }

            switch (newDataType)
            {
                case DataSetFieldDataType.String:
                    castFunction = "TO_NCHAR";
                    break;
                case DataSetFieldDataType.Decimal:
                    castFunction = "TO_NUMBER";
                    break;
                case DataSetFieldDataType.DateTime:
                    castFunction = "TO_TIMESTAMP";
                    break;
                case DataSetFieldDataType.Date:
                    castFunction = "TO_DATE";
                    break;
                case DataSetFieldDataType.Time:
                    // Time is produced with TO_TIMESTAMP, the same function as DateTime.
                    castFunction = "TO_TIMESTAMP";
                    break;
                case DataSetFieldDataType.Boolean:
                    castFunction = "TO_BOOLEAN";
                    break;
                default:
                    // Any other target type is converted to CLOB.
                    castFunction = "TO_CLOB";
                    break;
            }

            return castFunction + "(" + arg + ")";
        }

        /// <summary>
        /// The alias is only quoted, with no AS keyword, since Oracle does not accept AS before a
        /// table alias.
        /// </summary>
        public override string GetTableAliasPart (string alias) => QuoteIdentifier(alias);

        public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string readingQuery,
            string userName = null, CancellationToken cToken = default)
        {
            string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

            // Nothing here is disposed: the connection, command and reader stay open for lazy row
            // reading and are handed to the result through AttachDisposables, so disposing the
            // result closes them.
            OracleConnection connection = new OracleConnection(connectionString);
            await connection.OpenAsync(cToken);
            OracleCommand command = connection.CreateCommand();
            command.CommandText = readingQuery;
            OracleDataReader dr = await command.ExecuteReaderAsync(cToken);

            QueryResultStreaming result = new QueryResultStreaming(
                (await GetReaderFieldsDataAsync(dr, cToken)).ToArray(),
                dr.AsEnumerable()
            );
            result.AttachDisposables(dr, command, connection);

            return result;
        }

        public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource,
            string queryWithParameters,
            string userName = null,
            CancellationToken cToken = default,
            params QueryParameters.QueryParameter[] queryParameters)
        {
            string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

            OracleConnection connection = new OracleConnection(connectionString);
            // This overload opens the connection synchronously; otherwise it matches the overload
            // above apart from parameter binding.
            connection.Open();
            OracleCommand command = connection.CreateCommand();
            command.CommandText = queryWithParameters;
            // Each query parameter becomes an OracleParameter with the same name and value;
            // placeholders in the SQL use the ":" prefix from GetParameterString.
            command.Parameters.AddRange(queryParameters.Select(qp => new OracleParameter(qp.Name, qp.Value)).ToArray());
            OracleDataReader dr = await command.ExecuteReaderAsync(cToken);

            QueryResultStreaming result = new QueryResultStreaming(
                (await GetReaderFieldsDataAsync(dr, cToken)).ToArray(),
                dr.AsEnumerable()
            );
            result.AttachDisposables(dr, command, connection);

            return result;
        }

        public override Task<string> ModifyQueryForeStorableDotnetTypesAsync(DataSource dataSource, string query, CancellationToken cToken = default)
        {
            string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
            // Rewrites the query's columns to storable double values through OracleQueryModifier,
            // which is given this handler, the connection string and the connections factory.
            var modifier = new OracleQueryModifier(this, connectionString, DBConnectionsFactory);
            return modifier.ModifyQueryColumnsToStorableDoubleValuesAsync(query, cToken);
        }

        public string GetTransformInnerQueryAlias(DataSetTransformationViewModel transformation)
        {
            string sortOrder = transformation.SortOrder.ToString();
            // The alias is held to 30 characters: the sort order is kept whole and the type name
            // plus "Transformation" is cut by NamingHelper.SafeSubstring to the remaining length,
            // so sort order 3 leaves 29 characters for the prefix.
            int availableLength = 30 - sortOrder.Length;
            string prefix = NamingHelper.SafeSubstring(transformation.TransformationType.ToString() + "Transformation", availableLength, false);
            return prefix + sortOrder;
        }

        public override string GetTransformInnerQueryAlias(IEnumerable<DataSetTransformationViewModel> transformationsPack)
        {
            // Names a pack by its first and last sort order, e.g. "From2to5", which is 8
            // characters and leaves 22 for the prefix; an empty pack throws from First().
            var firstInPack = transformationsPack.First();

			string fromTo = $"From{firstInPack.SortOrder}to{transformationsPack.Last().SortOrder}";
            int availableLength = 30 - fromTo.Length;
            string prefix = NamingHelper.SafeSubstring(firstInPack.TransformationType.ToString() + "Transformation", availableLength, false);
            return prefix + fromTo;
        }

        public override string GetDefaultOffset()
        {
            // An empty string here means no default offset text.
            return string.Empty;
        }

        public override string GetSubQueryForTransformationFill(
            string subqueryWherePart,
            string baseQueryName,
            string subQueryName,
            (bool IsReplaceEmpty, string TableToFillSelectArgs, string FillColumnName, string FillFieldName) arg)
        {
            // Builds the lookup for a fill transformation: select the fill column from the base
            // query under the subquery alias, restricted by the given WHERE part.
            var subquery = new QueryBuilder(this)
            {
                SelectPart = QuoteIdentifier(arg.FillColumnName),
                FromPart = $"{QuoteIdentifier(baseQueryName)} " + GetTableAliasPart(subQueryName),
                WherePart = subqueryWherePart
            };
            // Limiting to one row keeps the applied subquery to at most one value for each outer
            // row.
            subquery.AddLimitOffset(1, null, false, true);
            // The subquery is joined with OUTER APPLY and named after the fill field, so outer
            // rows without a match are kept with NULL.
            return $"{QueryPartWords.OUTER_APPLY} {ExpressionBuilder.SubQuery(subquery.ToString(), arg.FillFieldName)}";
        }

        public override async Task<DataSourceType> GetConcreteDataSourceTypeAsync(DataSource dataSource, CancellationToken cToken = default)
        {
            string connectionString = await GetConnectionStringFromDataSourceAsync(dataSource, cToken);
            int oracleVersion = await DataHandlerHelper.GetOracleVersionAsync(this, connectionString, cToken);
            // Version 12 or higher gives Oracle and anything lower (for example 11) gives
            // OracleLegacy; the version is read over a connection built from the data source.
            return oracleVersion >= 12 ? DataSourceType.Oracle : DataSourceType.OracleLegacy;
        }

        /// <summary>
        /// Oracle bind variables use a colon prefix, so "id" becomes ":id".
        /// </summary>
        public override string GetParameterString(string parameterName) => ":" + parameterName;
    }
}

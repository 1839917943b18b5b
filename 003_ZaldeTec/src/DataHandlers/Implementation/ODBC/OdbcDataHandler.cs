/*
 * Connects the application to any database reached through an installed ODBC driver. It converts
 * between form fields and connection strings, runs queries into in-memory row tables or streamed
 * readers, reads column schemas, and writes filter and cast SQL in ODBC escape syntax. Limits and
 * offsets go through TryGetQueryWithLimit first. When that reports false, the same query is
 * rendered in the limit syntax of every registered database handler, and the variants are tried in
 * turn until one runs without an OdbcException. Buffered execution opens a connection, begins a
 * transaction and reads rows. On an OdbcException it retries once with FormatQuery's output, but
 * only if that text differs. Derived handlers can tailor this behaviour by overriding the virtual
 * members: FormatQuery, TryGetQueryWithLimit, FilterTypePatterns and
 * StreamingCommandTimeoutSeconds.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Data.Odbc;
using System.Dynamic;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.DataHandlers.Implementation.ODBC;

/// <summary>
/// Generic ODBC handler. Its defaults stand until a derived handler replaces one of the virtual
/// members.
/// </summary>
public class OdbcDataHandler : AbstractDatabaseHandler
{
    /// <summary>
    /// OR of the extra term that lets an empty list value match NULL rows as well.
    /// </summary>
    private const string _orOperator = "OR";

    /// <summary>
    /// Appended to the field text to make the IFNULL sentinel of that term, a value real data does not hold.
    /// </summary>
    private const string _emptyValueReplacement = "_zaldetec_empty_value_";

    /// <summary>
    /// Each name is used both as a connection-string key and as a form-field key.
    /// PrepareDataSourceFieldParameters depends on this to map stored keys back to form fields,
    /// matching them case-insensitively.
    /// </summary>
    private const string DRIVER_PARAM_NAME = "Driver";
    private const string DATABASE_PARAM_NAME = "Database";
    private const string UID_PARAM_NAME = "Uid";
    private const string PWD_PARAM_NAME = "Pwd";
    private const string PORT_PARAM_NAME = "Port";
    private const string TRUSTED_CONNECTION_PARAM_NAME = "Trusted_Connection";
    private const string TRUST_SERVER_CERTIFICATE_PARAM_NAME = "TrustServerCertificate";
    private const string OTHER_PARAMETERS_PARAM_NAME = "OtherParameters";

    private const string QUERY = "Query: {Query}";
    private const string ODBC_QUERY_ERROR = "ODBC Query Error.";
    /// <summary>
    /// Logging templates. The {Query} placeholder is filled from the argument passed to LogError,
    /// which is either a query string or a QueryBuilder, depending on the call site.
    /// </summary>
    private const string COMMON_QUERY_ERROR_MESSAGE = "ODBC Query Error. Query: {Query}";
    private const string TRYING_FORMATTED_QUERY = "ODBC Query Error. Trying formatted query. Query: {Query}";

    /// <summary>
    /// One instance per handler. The ExpressionBuilder override exposes it, so Field and
    /// CastToString in GetFilterExpression produce ODBC-style fragments.
    /// </summary>
    private readonly OdbcExpressionBuilder _expressionBuilder = new(); 
    
    /// <summary>
    /// Null keeps the driver's default CommandTimeout for streaming commands. A derived handler
    /// that returns a number of seconds has it applied in CreateStreamingCommand.
    /// </summary>
    protected virtual int? StreamingCommandTimeoutSeconds => null;
    public override OdbcExpressionBuilder ExpressionBuilder => _expressionBuilder;

    public override int MaxNumberOfColumns => 0;

    /// <summary>
    /// For example, GetOdbcDbmsName("Unknown") yields "Unknown (ODBC)", which is this handler's
    /// DbmsName.
    /// </summary>
    protected string GetOdbcDbmsName(string dbmsName) => $"{dbmsName} (ODBC)";
    public override string DbmsName => GetOdbcDbmsName("Unknown");

    public override string ServerParamName => "Server";

    /// <summary>
    /// Derived from GetDataSourceParameters, where only Driver is marked Required, so the result is
    /// a one-element array. Building that list also enumerates the installed drivers on every call.
    /// </summary>
    protected override string[] GetRequiredParameters() =>
        GetDataSourceParameters()
            .Where(p => p.Required)
            .Select(p => p.Name)
            .ToArray();

    /// <summary>
    /// Renders the same SQL with limit and offset in the dialect of each registered database
    /// handler. Variants whose rendered text is identical are collapsed by DistinctBy, which keeps
    /// the first one in AllDataHandlers order. For example, if two handlers both produce "... LIMIT
    /// 10 OFFSET 0", only one copy is kept. The callers then try the variants in the returned
    /// order.
    /// </summary>
    private static List<QueryBuilder> GetQueriesWithLimitInDifferentFormats(string query, int? limit, int? offset)
    {
        List<QueryBuilder> queries = new List<QueryBuilder>();
        // Only handlers that implement IDatabaseSource can act as a QueryBuilder dialect, so every
        // other kind of handler is skipped.
        foreach (var handler in DataHandlerHelper.AllDataHandlers.Where(h => h is IDatabaseSource).Select(h => (IDatabaseSource)h).ToList())
        {
            queries.Add(new QueryBuilder(handler, query).AddLimitOffset(limit, offset));
        }

        return queries.DistinctBy(q => q.ToString()).ToList();
    }

    /// <summary>
    /// Works on query.Clone() and never on the caller's builder. Any exception from AddLimitOffset
    /// is caught and reported as false with a null out value. Every caller treats that result as
    /// the signal to fall back to GetQueriesWithLimitInDifferentFormats.
    /// </summary>
    protected virtual bool TryGetQueryWithLimit(QueryBuilder query, int? limit, int? offset, out QueryBuilder queryWithLimit)
    {
        try
        {
            queryWithLimit = query.Clone().AddLimitOffset(limit, offset);

            return true;
        }
        catch
        {
            queryWithLimit = null;

            return false;
        }
    }

    /// <summary>
    /// Always reports the generic ODBC type. The driver-specific type is resolved separately, in
    /// GetConcreteDataSourceTypeAsync.
    /// </summary>
    public override DataSourceType Type
    {
        get { return DataSourceType.ODBC; }
    }

    public override List<ParameterWithLocalization> GetDataSourceParameters()
    {
        // The dropdown options are the driver names OdbcHelper reports for the current
        // DatabaseSettings. Each option uses the driver name as both its value and its title, so
        // the list reflects the host at call time.
        List<ParameterWithLocalization.ParameterOption> odbcDriverOptions = OdbcHelper.GetInstalledOdbcDriverNames(Settings.DatabaseSettings).Select(driver => new ParameterWithLocalization.ParameterOption
        {
            Value = driver,
            Title = driver
        }).ToList();

        // Parameter names match the connection-string keys built in
        // GetConnectionStringFromFieldParameters. The password entry is flagged IsEncrypted, so
        // PrepareDataSourceFieldParameters returns it blank when it rebuilds form fields from a
        // stored connection string.
        return new List<ParameterWithLocalization>()
        {
            new ParameterWithLocalization
            {
                // Driver is the only required field. GetConnectionStringFromFieldParameters reads
                // it by direct indexing, so a dictionary without this key throws
                // KeyNotFoundException.
                Name = DRIVER_PARAM_NAME,
                LocalizedName = Localizer[DRIVER_PARAM_NAME],
                Type = ParameterWithLocalization.ParamType.DROPDOWN,
                Required = true,
                Options = odbcDriverOptions
            },
            new ParameterWithLocalization
            {
                Name = ServerParamName,
                LocalizedName = Localizer[ServerParamName],
                Type = ParameterWithLocalization.ParamType.TEXT,
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = DATABASE_PARAM_NAME,
                LocalizedName = Localizer[DATABASE_PARAM_NAME],
                Type = ParameterWithLocalization.ParamType.TEXT,
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = UID_PARAM_NAME,
                LocalizedName = Localizer["UserId"],
                Type = ParameterWithLocalization.ParamType.TEXT,
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = PWD_PARAM_NAME,
                LocalizedName = Localizer["Password"],
                Type = ParameterWithLocalization.ParamType.PASSWORD,
                IsEncrypted = true,
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = PORT_PARAM_NAME,
                LocalizedName = Localizer[PORT_PARAM_NAME],
                Type = ParameterWithLocalization.ParamType.NUMBER,
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = TRUSTED_CONNECTION_PARAM_NAME,
                LocalizedName = Localizer["TrustedConnection"],
                Type = ParameterWithLocalization.ParamType.CHECKBOX,
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = TRUST_SERVER_CERTIFICATE_PARAM_NAME,
                LocalizedName = Localizer[TRUST_SERVER_CERTIFICATE_PARAM_NAME],
                Type = ParameterWithLocalization.ParamType.CHECKBOX,
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = OTHER_PARAMETERS_PARAM_NAME,
                LocalizedName = Localizer[OTHER_PARAMETERS_PARAM_NAME],
                Type = ParameterWithLocalization.ParamType.TEXT,
                Required = false
            }
        };
    }

    /// <summary>
    /// Produces "&lt;field&gt; &lt;pattern fragment&gt;", optionally followed by an OR term that
    /// also matches NULLs. In Model mode the field is the generated "ds{dsId}_{fieldId}" alias; in
    /// any other mode it is the caller's column alias. Values are first escaped or converted by
    /// GetPreparedFilterExpressionValues and then placed into the pattern stored for the filter
    /// type.
    /// </summary>
    public override string GetFilterExpression(int fieldId, FilterType filterType, List<string> values, string columnAlias,
        DataSetFieldDataType dataType, int dsId, QueryConstructionMode filterMode)
    {
        List<string> filterValues = GetPreparedFilterExpressionValues(dataType, filterType, values);

        string fieldData = ExpressionBuilder.Field(filterMode == QueryConstructionMode.Model
            ? $"ds{dsId}_{fieldId}"
            : columnAlias);

        // FilterTypePatterns is decoded as UTF-8 JSON on every call. Entries are keyed by the
        // lowercase name of the filter type, and each entry carries a valueCount and a pattern.
        JsonDocument document = JsonDocument.Parse(Encoding.UTF8.GetString(FilterTypePatterns));
        if (!document.RootElement.TryGetProperty(filterType.ToString().ToLower(), out JsonElement element))
        {
            // A filter type with no entry in the JSON throws, so adding a FilterType member needs
            // a matching pattern entry.
            throw new Exception("Filter type is not recognized");
        }

        // valueCount selects how the prepared values fill the pattern. Any value other than none,
        // multiple, single or title takes the final positional branch.
        string valueCount = element.GetProperty("valueCount").ToString();
        string pattern = element.GetProperty("pattern").ToString();
        string filterPart;

        if (valueCount == "none")
        {
            // The pattern is used verbatim; the values play no part.
            filterPart = pattern;
        }
        else if (valueCount == "multiple")
        {
            // All values go into {0}, joined by ", ". For example, with a hypothetical pattern "IN
            // ({0})" and prepared values 'a' and 'b', the fragment is "IN ('a', 'b')".
            filterPart = string.Format(pattern, string.Join(", ", filterValues));
        }
        else if (valueCount == "single")
        {
            // Only the first value is used. An empty list passes null, which string.Format renders
            // as an empty string.
            filterPart = string.Format(pattern, filterValues.FirstOrDefault());
        }
        else if (valueCount == "title")
        {
            // Here {0} stands for the field itself, wrapped in a CONVERT escape, and the values
            // are not used. The braces are doubled so string.Format emits them literally. For
            // example, a pattern "= {0}" becomes "= {fn CONVERT(<field>, SQL_WLONGVARCHAR)}".
            filterPart = string.Format(pattern.Replace("{0}", "{{fn CONVERT({0}, SQL_WLONGVARCHAR)}}"), fieldData);
        }
        else
        {
            // Each value fills {0}, {1} and so on, in list order. If the pattern has more
            // placeholders than there are values, string.Format throws FormatException.
            filterPart = string.Format(pattern, filterValues.ToArray());
        }

        var valuesForNull = string.Empty;
        // For an in filter whose raw values include an empty string, an OR term is added. IFNULL
        // maps NULL to a sentinel built from the field text plus _emptyValueReplacement, then
        // compares the result to that same sentinel, so NULL rows match as well. The check looks
        // at the raw values, before they are prepared.
        if (filterType == FilterType.@in && values.Contains(string.Empty))
        {
            var emptyValueReplacement = $"{fieldData}{_emptyValueReplacement}";
            valuesForNull =
                $" {_orOperator} {{fn IFNULL({ExpressionBuilder.CastToString(fieldData)}, '{emptyValueReplacement}')}} = '{emptyValueReplacement}'";
        }

        // Joined as field, a space, the pattern fragment, and then the optional OR term, which
        // already starts with a space.
        string filterExpression = fieldData + " " + filterPart + valuesForNull;

        return filterExpression;
    }

    /// <summary>
    /// A ServiceDataBuilder already holds its result, so it is returned without touching the
    /// database. A positive maxRows requests a limited query. When maxRows is null, zero or
    /// negative, the query runs unchanged, and GetQueryResultUtil still passes maxRows on to the
    /// row loop in GetQueryData.
    /// </summary>
    protected override async Task<QueryResult> CalculateQueryResultAsync(string connectionString, QueryBuilder query, int? maxRows, bool kerberosFlow = false,
        string userName = null, CancellationToken cToken = default)
    {
        if (query is ServiceDataBuilder serviceQuery)
        {
            return serviceQuery.QueryResult;
        }

        // The pattern is false for null as well as for zero and negative numbers.
        if (maxRows is > 0)
        {
            // When this handler's own limit syntax works, a failure is logged and rethrown with no
            // fallback to other dialects.
            if (TryGetQueryWithLimit(query, maxRows, 0, out QueryBuilder queryWithLimit))
            {
                try
                {
                    return new QueryResult(await GetQueryResultUtil(connectionString, queryWithLimit.ToString(), maxRows), queryWithLimit.ToString(),
                        FromCacheState.Raw);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryWithLimit);

                    throw;
                }
            }
            else
            {
                // Variants run in order. An OdbcException moves on to the next variant, while any
                // other exception is logged and rethrown. If every variant raises an
                // OdbcException, control falls through to the unlimited query below. In that case
                // the row cap comes only from GetQueryData, which reads at most maxRows rows.
                var variants = GetQueriesWithLimitInDifferentFormats(query.ToString(), maxRows, 0);
                foreach (QueryBuilder queryWithLimitVariant in variants)
                {
                    try
                    {
                        return new QueryResult(await GetQueryResultUtil(connectionString, queryWithLimitVariant.ToString(), maxRows), queryWithLimitVariant.ToString(),
                            FromCacheState.Raw);
                    }
                    catch (OdbcException)
                    {
                        //ignore and continue
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryWithLimitVariant);

                        throw;
                    }
                }
            }
        }

        try
        {
            // Reached when maxRows is not positive, or when every limit variant failed with an
            // OdbcException.
            return new QueryResult(await GetQueryResultUtil(connectionString, query.ToString(), maxRows), query.ToString(), FromCacheState.Raw);
        }
        catch (Exception e)
        {
            Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, query);

            throw;
        }
    }

    /// <summary>
    /// Opens a new connection for each call, with a 1200-second connection timeout. The QueryLogger
    /// covers the whole run and is given the database name and any exception raised.
    /// </summary>
    private async Task<QueryData> GetQueryResultUtil(string connectionString, string queryString, int? maxRows)
    {
        ILogger<OdbcDataHandler> logger = LoggerFactory.CreateLogger<OdbcDataHandler>();
        QueryData queryData;

        using (QueryLogger queryLogger = new QueryLogger(logger, queryString))
        {
            try
            {
                await using OdbcConnection connection = new OdbcConnection(connectionString)
                {
                    ConnectionTimeout = 1200
                };

                // Opened without a cancellation token, so the open cannot be cancelled from here.
                await connection.OpenAsync();

                queryLogger.DatabaseName = connection.Database;

                // The read runs inside a transaction that is not committed. Disposing it rolls it
                // back, which leaves a plain SELECT unaffected.
                await using (OdbcTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        queryData = await GetQueryData(connection, transaction, queryString, maxRows);
                    }
                    catch (OdbcException e)
                    {
                        // In this class FormatQuery returns its input unchanged, so the
                        // OdbcException is rethrown. An override that rewrites the text gets one
                        // retry on the same connection and transaction. If the retry also fails,
                        // that exception propagates to the outer catch.
                        string formattedQuery = FormatQuery(queryString);

                        if (formattedQuery != queryString)
                        {
                            Logger.LogError(e, TRYING_FORMATTED_QUERY, queryString);

                            queryData = await GetQueryData(connection, transaction, formattedQuery, maxRows);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception e)
                    {
                        // Non-ODBC failures are logged here and then recorded again on the
                        // QueryLogger by the outer catch.
                        Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryString);
                        
                        throw;
                    }
                }

                await connection.CloseAsync();
            }
            catch (Exception e)
            {
                // The exception is stored on the QueryLogger, which is disposed as the exception
                // leaves the using block.
                queryLogger.Exception = e;

                throw;
            }
        }

        return queryData;
    }

    /// <summary>
    /// Builds one QueryFieldData per schema column. ConvertOdbcColumnDataType never returns null,
    /// because its last branch maps unknown types to String. The list therefore stays aligned with
    /// reader ordinals, which GetQueryData depends on when it indexes FieldData[i].
    /// </summary>
    private async Task<List<QueryFieldData>> GetReaderFieldsDataAsync(DbDataReader reader, CancellationToken cToken = default)
    {
        if (reader is null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        if (reader.IsClosed)
        {
            // The schema can only be read from an open reader, so callers must pass one that has
            // just executed.
            throw new ArgumentException("Reader cannot be closed when try getting query fields information.");
        }

        ReadOnlyCollection<DbColumn> columns = await reader.GetColumnSchemaAsync(cToken);
        List<QueryFieldData> queryFields = new List<QueryFieldData>(columns.Count);
        foreach (DbColumn column in columns)
        {
            DataSetFieldDataType? dataType = ConvertOdbcColumnDataType(column);
            if (dataType != null)
            {
                // When the schema does not report IsExpression, the field is treated as a Column.
                // When it does not report AllowDBNull, the field is treated as nullable.
                queryFields.Add(new QueryFieldData
                {
                    DataType = dataType.Value,
                    ColumnName = column.ColumnName,
                    ColumnAlias = column.ColumnName,
                    FieldType = column.IsExpression == null || !column.IsExpression.Value ? DataSetFieldType.Column : DataSetFieldType.Function,
                    Nullable = column.AllowDBNull == null || column.AllowDBNull.Value
                });
            }
        }

        return queryFields;
    }

    /// <summary>
    /// Runs the command synchronously with a 1200-second timeout and converts each cell to a
    /// string. When maxRows is null or 0, every row is read; a positive value stops after that many
    /// rows. A negative maxRows yields no rows, because n &lt; maxRows is false from the start.
    /// </summary>
    private async Task<QueryData> GetQueryData(OdbcConnection connection, OdbcTransaction transaction, string executedQueryString, int? maxRows,
        CancellationToken cToken = default)
    {
        QueryData queryData = new QueryData();
        OdbcCommand cmd = new OdbcCommand(executedQueryString, connection, transaction)
        {
            CommandTimeout = 1200
        };
        // The reader is disposed when the method returns. The command object is not wrapped in a
        // using block.
        await using OdbcDataReader dr = cmd.ExecuteReader();

        queryData.FieldData = await GetReaderFieldsDataAsync(dr, cToken);
        int n = 0;
        // Read() is called before the cap is checked, so one extra row is fetched and then
        // discarded. For example, with maxRows 2, rows 0 and 1 are stored, and the third Read()
        // ends the loop.
        while (dr.Read() && (!maxRows.HasValue || maxRows == 0 || n < maxRows))
        {
            List<string> values = new List<string>();
            for (int i = 0; i < dr.FieldCount; i++)
            {
                object value = dr.GetValue(i);
                string printValue = null;
                if (value != null)
                {
                    // Database NULL becomes a null string, not the text "".
                    if (value is DBNull)
                    {
                        printValue = null;
                    }
                    else if (queryData.FieldData[i].DataType == DataSetFieldDataType.DateTime)
                    {
                        printValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                    }
                    else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Date)
                    {
                        printValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                    }
                    else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Time)
                    {
                        printValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                    }
                    else if (value is byte[] byteValue)
                    {
                        printValue = QueryDataValueFormatter.FormatBinaryValue(byteValue);
                    }
                    else
                    {
                        printValue = value.ToString();
                    }
                }

                values.Add(printValue);
            }

            // Rows are keyed by their zero-based read order, matching the counter n.
            queryData.QueryResult.Add(n, values.ToArray());
            n++;
        }

        return queryData;
    }

    /// <summary>
    /// Maps the .NET type the driver reports to an application data type, and never returns null.
    /// Checks run in order: DateOnly, TimeOnly, integer types (Numeric), float/double/decimal
    /// (Decimal), DateTime and DateTimeOffset, string, TimeSpan (Time), binary, bool and Guid.
    /// Anything else, including a null DataType, becomes String.
    /// </summary>
    private DataSetFieldDataType? ConvertOdbcColumnDataType(DbColumn columnData)
    {
        DataSetFieldDataType? result = null;
        var type = columnData.DataType;

        var integerTypes = new Type[] { typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong) };
        var nullableIntegerTypes = new Type[] { typeof(sbyte?), typeof(byte?), typeof(short?), typeof(ushort?), typeof(int?), typeof(uint?), typeof(long?), typeof(ulong?) };
        var floatingPointTypes = new Type[] { typeof(float), typeof(double), typeof(decimal) };
        var nullableFloatingPointTypes = new Type[] { typeof(float?), typeof(double?), typeof(decimal?) };
        
        if (type == typeof(DateOnly) || type == typeof(DateOnly?))
        {
            result = DataSetFieldDataType.Date;
        }
        else if (type == typeof(TimeOnly) || type == typeof(TimeOnly?))
        {
            result = DataSetFieldDataType.Time;
        }
        else if (integerTypes.Contains(type) || nullableIntegerTypes.Contains(type))
        {
            result = DataSetFieldDataType.Numeric;
        }
        else if (floatingPointTypes.Contains(type) || nullableFloatingPointTypes.Contains(type))
        {
            result = DataSetFieldDataType.Decimal;
        }
        else if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
        {
            result = DataSetFieldDataType.DateTime;
        }
        else if (type == typeof(DateTime?) || type == typeof(DateTimeOffset?))
        {
            result = DataSetFieldDataType.DateTime;
        }
        else if (type == typeof(string))
        {
            result = DataSetFieldDataType.String;
        }
        else if (type == typeof(TimeSpan))
        {
            result = DataSetFieldDataType.Time;
        }
        else if (type == typeof(byte[]) || type == typeof(byte))
        {
            result = DataSetFieldDataType.String;
        }
        else if (type == typeof(bool))
        {
            result = DataSetFieldDataType.Boolean;
        }
        else if (type == typeof(Guid))
        {
            result = DataSetFieldDataType.String;
        }
        else
        {
            result = DataSetFieldDataType.String;
        }

        return result;
    }

    /// <summary>
    /// Reads the column schema of a table by running a query limited to one row, without reading
    /// any rows. The returned key is the unlimited query text, whichever variant actually ran. If
    /// every attempt fails, the value is an empty list rather than an exception, except in the
    /// variant loop below.
    /// </summary>
    public override async
        Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(DataSource dataSource, string tableName, CancellationToken cToken = default)
    {
        string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

        // Each dot-separated part is quoted on its own. For example, "sales.Orders" becomes
        // QuoteIdentifier("sales") + "." + QuoteIdentifier("Orders"). A part whose name contains a
        // dot is therefore split as well.
        var escapedTableName = string.Join(".",
            tableName.Split(".")
                .Select(this.QuoteIdentifier));

        // Only the FROM part is set, so the rendered SELECT is the one QueryBuilder produces by
        // default.
        var query = new QueryBuilder(this)
            {
                FromPart = escapedTableName
            };

        List<QueryFieldData> fieldData = new List<QueryFieldData>();
        if (TryGetQueryWithLimit(query, 1, 0, out QueryBuilder queryWithLimit))
        {
            try
            {
                fieldData = await GetColumnNamesFromTableUtil(connectionString, queryWithLimit.ToString(), cToken);
            }
            catch (Exception e)
            {
                // On this path the error is logged but not rethrown, and fieldData stays empty.
                Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryWithLimit);
            }
        }
        else
        {
            var queryVariants = GetQueriesWithLimitInDifferentFormats(query.ToString(), 1, 0);
            for (int i = 0; i < queryVariants.Count; i++)
            {
                QueryBuilder queryWithLimitVariant = queryVariants[i];
                try
                {
                    fieldData = await GetColumnNamesFromTableUtil(connectionString, queryWithLimitVariant.ToString(), cToken);
                }
                catch (OdbcException)
                {
                    // An OdbcException on any variant except the last moves on to the next
                    // variant. On the last variant, the unlimited query is tried as a final
                    // fallback, and its failure is logged and swallowed.
                    if (i != queryVariants.Count - 1)
                    {
                        continue;
                    }

                    try
                    {
                        fieldData = await GetColumnNamesFromTableUtil(connectionString, query.ToString(), cToken);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, query);
                    }
                }
                catch (Exception e)
                {
                    // A non-ODBC failure on a variant is rethrown, unlike the dialect path above.
                    Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryWithLimitVariant);

                    throw;
                }

                // Reached after the first successful variant, or after the last variant's
                // fallback, so at most one variant succeeds.
                break;
            }
        }

        return new KeyValuePair<string, List<QueryFieldData>>(query.ToString(), fieldData);
    }

    /// <summary>
    /// Follows the same connection, transaction and FormatQuery retry pattern as
    /// GetQueryResultUtil. This version passes cToken to OpenAsync, has no QueryLogger and leaves
    /// the driver's default timeouts in place.
    /// </summary>
    private async Task<List<QueryFieldData>> GetColumnNamesFromTableUtil(string connectionString, string queryString, CancellationToken cToken = default)
    {
        await using OdbcConnection connection = new OdbcConnection(connectionString);

        await connection.OpenAsync(cToken);

        List<QueryFieldData> fieldData;

        await using (OdbcTransaction transaction = connection.BeginTransaction())
        {
            try
            {
                fieldData = await GetColumnNamesQueryData(connection, transaction, queryString);
            }
            catch (OdbcException oe)
            {
                string formattedQuery = FormatQuery(queryString);

                if (formattedQuery != queryString)
                {
                    Logger.LogError(oe, TRYING_FORMATTED_QUERY, queryString);

                    fieldData = await GetColumnNamesQueryData(connection, transaction, formattedQuery);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryString);

                throw;
            }
        }

        await connection.CloseAsync();

        return fieldData;
    }

    /// <summary>
    /// Executes the query only to get the reader's schema; no rows are read. A column is marked
    /// Function only when IsExpression is reported as true.
    /// </summary>
    private async Task<List<QueryFieldData>> GetColumnNamesQueryData(OdbcConnection connection, OdbcTransaction transaction, string queryString)
    {
        List<QueryFieldData> fieldData = new List<QueryFieldData>();
        OdbcCommand command = new OdbcCommand(queryString, connection, transaction);
        await using OdbcDataReader dr = command.ExecuteReader();
        ReadOnlyCollection<DbColumn> columns = await dr.GetColumnSchemaAsync();
        foreach (var col in columns)
        {
            DataSetFieldDataType? datatype = ConvertOdbcColumnDataType(col);
            if (datatype.HasValue)
            {
                fieldData.Add(new QueryFieldData
                {
                    DataType = datatype.Value,
                    ColumnName = col.ColumnName,
                    ColumnAlias = col.ColumnName,
                    FieldType = col.IsExpression.HasValue && col.IsExpression.Value ? DataSetFieldType.Function : DataSetFieldType.Column
                });
            }
        }

        return fieldData;
    }

    /// <summary>
    /// Both dataset parameters are required: the query text and the schema name.
    /// </summary>
    public override List<ParameterWithLocalization> GetDataSetParameters()
    {
        return new List<ParameterWithLocalization>
        {
            new()
            {
                Name = "QueryString",
                LocalizedName = Localizer["QueryString"],
                Type = ParameterWithLocalization.ParamType.TEXT,
                Required = true
            },
            new()
            {
                Name = "SchemaName",
                LocalizedName = Localizer["SchemaName"],
                Type = ParameterWithLocalization.ParamType.TEXT,
                Required = true
            }
        };
    }

    /// <summary>
    /// Returns (true, null) when a connection opens and closes, and returns (false, exception)
    /// instead of throwing. With form fields, the connection string is built from them, using
    /// previousParameters to fill in a blank password. Without form fields, the stored parameters
    /// are used.
    /// </summary>
    public override async Task<KeyValuePair<bool, Exception>> CheckConnectivity(Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter> previousParameters = null,
        CancellationToken cToken = default)
    {
        string connectionString = null;
        try
        {
            connectionString = fieldParameters != null
                ? GetConnectionStringFromFieldParameters(fieldParameters, previousParameters)
                : GetConnectionStringFromParameters(previousParameters);

            await using OdbcConnection con = new OdbcConnection(connectionString);
            await con.OpenAsync(cToken);
            await con.CloseAsync();

            return new KeyValuePair<bool, Exception>(true, null);
        }
        catch (OdbcException odbcEx)
        {
            if (fieldParameters != null)
            {
                // The Uid and Pwd fields are dropped before the connection string is rebuilt for
                // the log. previousParameters is not passed, so no stored password can come back
                // into the log text.
                var sanitizedOdbcParams = fieldParameters
                    .Where(w => w.Key is not (UID_PARAM_NAME or PWD_PARAM_NAME))
                    .ToDictionary(k => k.Key, v => v.Value);
                var sanitizedOdbcConnString = GetConnectionStringFromFieldParameters(sanitizedOdbcParams);
                Logger.LogWarning(
                    odbcEx,
                    "ODBC connection failed. Connection string: {ConnectionString}",
                    sanitizedOdbcConnString);
            }

            // Each driver error is logged separately, with its SQLState, native code and message.
            foreach (OdbcError err in odbcEx.Errors)
            {
                Logger.LogWarning(
                    "ODBC error details — SQLState: {SQLState}, NativeError: {NativeError}, Message: {Message}",
                    err.SQLState, err.NativeError, err.Message);
            }

            return new KeyValuePair<bool, Exception>(false, odbcEx);
        }
        catch (Exception e)
        {
            if (fieldParameters != null)
            {
                var sanitizedParams = fieldParameters
                    .Where(w => w.Key is not (UID_PARAM_NAME or PWD_PARAM_NAME))
                    .ToDictionary(k => k.Key, v => v.Value);
                var sanitizedConnString = GetConnectionStringFromFieldParameters(sanitizedParams);
                Logger.LogWarning(e, "Connection string: " + sanitizedConnString);
            }

            // Any non-ODBC failure is returned the same way, including one raised while the
            // connection string is being built.
            return new KeyValuePair<bool, Exception>(false, e);
        }
    }

    /// <summary>
    /// Builds an ODBC connection string from form fields. Driver must be present. Database, Uid and
    /// Port are added only when they are non-empty. Flag fields are written as yes or no, and only
    /// when their key is present. OtherParameters text is appended as-is, after everything else.
    /// </summary>
    private string GetConnectionStringFromFieldParameters(Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter> previousParameters = null)
    {
        OdbcConnectionStringBuilder connectionStringBuilder = new();
        connectionStringBuilder.Driver = fieldParameters[DRIVER_PARAM_NAME];

        if (fieldParameters.TryGetValue(ServerParamName, out string server))
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                // A blank or whitespace Server is removed, so the key does not appear at all.
                connectionStringBuilder.Remove(ServerParamName);
            }
            else
            {
                connectionStringBuilder[ServerParamName] = server;
            }
        }

        if (fieldParameters.ContainsKey(DATABASE_PARAM_NAME) && !string.IsNullOrEmpty(fieldParameters[DATABASE_PARAM_NAME]))
        {
            connectionStringBuilder[DATABASE_PARAM_NAME] = fieldParameters[DATABASE_PARAM_NAME];
        }

        if (fieldParameters.ContainsKey(UID_PARAM_NAME) && !string.IsNullOrEmpty(fieldParameters[UID_PARAM_NAME]))
        {
            connectionStringBuilder[UID_PARAM_NAME] = fieldParameters[UID_PARAM_NAME];
        }

        if (fieldParameters.ContainsKey(PWD_PARAM_NAME))
        {
            // A present but empty password, when stored parameters exist, means "keep the current
            // password". It is read from the stored connection string, and assigning null leaves
            // Pwd out if none was stored.
            if (string.IsNullOrEmpty(fieldParameters[PWD_PARAM_NAME]) && previousParameters is not null)
            {
                OdbcConnectionStringBuilder previousConnectionStringBuilder =
                    new(GetConnectionStringFromParameters(previousParameters));

                connectionStringBuilder[PWD_PARAM_NAME] =
                    previousConnectionStringBuilder.ContainsKey(PWD_PARAM_NAME)
                        ? previousConnectionStringBuilder[PWD_PARAM_NAME].ToString()
                        : null;
            }
            else
            {
                // Otherwise the given value is written, even an empty one when there are no stored
                // parameters.
                connectionStringBuilder[PWD_PARAM_NAME] = fieldParameters[PWD_PARAM_NAME];
            }
        }

        if (fieldParameters.ContainsKey(PORT_PARAM_NAME) && !string.IsNullOrEmpty(fieldParameters[PORT_PARAM_NAME]))
        {
            // Parsed as ushort. For example, "5000" is accepted, "70000" throws OverflowException
            // and "abc" throws FormatException.
            connectionStringBuilder[PORT_PARAM_NAME] = ushort.Parse(fieldParameters[PORT_PARAM_NAME]);
        }

        if (fieldParameters.TryGetValue(TRUSTED_CONNECTION_PARAM_NAME, out string isTrustedConnection))
        {
            // Case-insensitive "true" or "yes" becomes "yes". Any other value, including an empty
            // one, becomes "no".
            if (!string.IsNullOrEmpty(isTrustedConnection) && (isTrustedConnection.ToLower() == "true" || isTrustedConnection.ToLower() == "yes"))
            {
                connectionStringBuilder[TRUSTED_CONNECTION_PARAM_NAME] = "yes";
            }
            else
            {
                connectionStringBuilder[TRUSTED_CONNECTION_PARAM_NAME] = "no";
            }
        }

        if (fieldParameters.TryGetValue(TRUST_SERVER_CERTIFICATE_PARAM_NAME, out string trustServerCertificate))
        {
            if (!string.IsNullOrEmpty(trustServerCertificate) && (trustServerCertificate.ToLower() == "true" || trustServerCertificate.ToLower() == "yes"))
            {
                connectionStringBuilder[TRUST_SERVER_CERTIFICATE_PARAM_NAME] = "yes";
            }
            else
            {
                connectionStringBuilder[TRUST_SERVER_CERTIFICATE_PARAM_NAME] = "no";
            }
        }

        if (fieldParameters.ContainsKey(OTHER_PARAMETERS_PARAM_NAME) && !string.IsNullOrEmpty(fieldParameters[OTHER_PARAMETERS_PARAM_NAME]))
        {
            // Appended after a ";" and parsed again by the builder as a whole. For example,
            // "A=1;B=2" adds both keys, and badly formed text makes the setter throw.
            connectionStringBuilder.ConnectionString += ";" + fieldParameters[OTHER_PARAMETERS_PARAM_NAME];
        }

        return connectionStringBuilder.ConnectionString;
    }

    /// <summary>
    /// Wraps the argument in an ODBC CONVERT escape for the target type. oldDataType, dataSource,
    /// culture and pattern are not used. For example, ("price", Decimal) gives "{fn CONVERT(price,
    /// SQL_FLOAT)}". Any type outside the seven listed throws ArgumentOutOfRangeException.
    /// </summary>
    public override string GetCastedStatementRepresentation(string arg, DataSetFieldDataType newDataType,
        DataSetFieldDataType oldDataType, DataSource dataSource, string culture = null, string pattern = null)
    {
        string odbcType;

        switch (newDataType)
        {
            case DataSetFieldDataType.String:
                odbcType = "SQL_WLONGVARCHAR";
                break;

            case DataSetFieldDataType.Numeric:
                // Numeric is converted to SQL_INTEGER, so fractional parts are lost in the
                // conversion.
                odbcType = "SQL_INTEGER";
                break;

            case DataSetFieldDataType.DateTime:
                odbcType = "SQL_TYPE_TIMESTAMP";
                break;

            case DataSetFieldDataType.Date:
                odbcType = "SQL_TYPE_DATE";
                break;

            case DataSetFieldDataType.Time:
                odbcType = "SQL_TYPE_TIME";
                break;

            case DataSetFieldDataType.Decimal:
                odbcType = "SQL_FLOAT";
                break;

            case DataSetFieldDataType.Boolean:
                odbcType = "SQL_BIT";
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        return "{fn CONVERT(" + arg + ", " + odbcType + ")}";
    }

    /// <summary>
    /// Stores the whole connection string, password included, as a single encrypted
    /// ConnectionString parameter. PrepareDataSourceFieldParameters reverses this when the form is
    /// edited.
    /// </summary>
    public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter> previousParameters = null)
    {
        var connectionString = GetConnectionStringFromFieldParameters(fieldParameters, previousParameters);

        connectionString = CredentialsService.EncryptCredential(connectionString);

        return new List<DataSourceParameter>()
        {
            new DataSourceParameter
            {
                Name = "ConnectionString",
                Value = connectionString
            }
        };
    }

    /// <summary>
    /// UTF-8 JSON read by GetFilterExpression. A derived handler can supply its own patterns by
    /// overriding this property.
    /// </summary>
    protected virtual byte[] FilterTypePatterns => FileResources.odbcSQLfilterTypePatterns;

    /// <summary>
    /// Escapes values for the target data type before they go into a filter pattern. Strings always
    /// have single quotes doubled, and only filter types declared after ends in the enum also get
    /// surrounding quotes. For example, O'Neil becomes 'O''Neil' for those types and O''Neil for
    /// the others.
    /// </summary>
    public List<string> GetPreparedFilterExpressionValues(DataSetFieldDataType fieldDataType, FilterType filterType,
        List<string> filterValues)
    {
        if (fieldDataType == DataSetFieldDataType.String)
        {
            if (filterType > FilterType.ends)
            {
                filterValues = filterValues.Select(s => "'" + s.Replace("'", "''") + "'").ToList();
            }
            else
            {
                filterValues = filterValues.Select(s => s.Replace("'", "''")).ToList();
            }
        }
        else if (fieldDataType == DataSetFieldDataType.Numeric || fieldDataType == DataSetFieldDataType.Decimal)
        {
            // Commas become dots, and anything that is not a float in invariant culture becomes
            // null. For example, "1,5" gives "1.5", "abc" gives "null" and "1,000" gives "1.000",
            // read as one. Empty strings are kept here and converted in the final step.
            filterValues = filterValues.Select(s => s.Replace(",", "."))
                .Select(s => s == string.Empty || double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? s : "null")
                .ToList();
        }
        else if (filterType == default(FilterType))
        {
            if (fieldDataType == DataSetFieldDataType.DateTime)
            {
                filterValues = filterValues.Select(s => "{fn CONVERT('" + s.Replace("'", "''") + "', SQL_TYPE_TIMESTAMP)}").ToList();
            }
            else if (fieldDataType == DataSetFieldDataType.Date)
            {
                filterValues = filterValues.Select(s => "{fn CONVERT('" + s.Replace("'", "''") + "', SQL_TYPE_DATE)}").ToList();
            }
            else if (fieldDataType == DataSetFieldDataType.Time)
            {
                filterValues = filterValues.Select(s => "{fn CONVERT('" + s.Replace("'", "''") + "', SQL_TYPE_TIME)}").ToList();
            }
        }

        if (fieldDataType != DataSetFieldDataType.String)
        {
            // For any type other than String, an empty value becomes the SQL literal null. For
            // String, an empty value stays empty.
            filterValues = filterValues.Select(s => s == string.Empty ? "null" : s).ToList();
        }

        return filterValues;
    }

    /// <summary>
    /// Turns a stored connection string back into form fields. Keys are matched to parameter names
    /// case-insensitively, and fields flagged IsEncrypted come back empty, so the stored password
    /// is not sent to the form. Unknown keys other than Dsn are collected into OtherParameters.
    /// isNeedPassword is not read.
    /// </summary>
    public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters,
        bool isNeedPassword = false)
    {
        Dictionary<string, string> fieldParameters = new();
        var allowedConstructionParams = GetDataSourceParameters();

        OdbcConnectionStringBuilder connectionStringBuilder =
            new(GetConnectionStringFromParameters(dataSourceParameters));
        List<string> otherParameters = new List<string>();
        foreach (string key in connectionStringBuilder.Keys)
        {
            ParameterWithLocalization param =
                allowedConstructionParams.FirstOrDefault(f => f.Name.ToLower() == key.ToLower());
            if (param is not null)
            {
                // The builder's key lookup is case-insensitive, so indexing by param.Name finds
                // the value even when the stored key has different casing.
                fieldParameters[param.Name] =
                    param.IsEncrypted ? string.Empty : connectionStringBuilder[param.Name].ToString();
            }
            else if (key != "Dsn")
            {
                // Collected as "key = value" and joined with ";".
                // GetConnectionStringFromFieldParameters appends them back unchanged, so they
                // survive a round trip through the form.
                otherParameters.Add($"{key} = {connectionStringBuilder[key]}");
            }
        }

        if (otherParameters.Count > 0)
        {
            fieldParameters.Add(OTHER_PARAMETERS_PARAM_NAME, string.Join(";", otherParameters));
        }

        return fieldParameters;
    }

    /// <summary>
    /// Streams rows with a limit and offset, using the same dialect-then-variants order as the
    /// other limit paths. If every variant throws an OdbcException, the unlimited readingQuery is
    /// streamed instead.
    /// </summary>
    public override Task<QueryResultStreaming> GetDataBulkStreamedAsync(DataSource dataSource, string readingQuery, int limit, int? offset = null,
        string userName = null,
        CancellationToken cToken = default)
    {
        QueryBuilder query = new QueryBuilder(this, readingQuery);
        if (TryGetQueryWithLimit(query, limit, offset, out QueryBuilder queryWithLimit))
        {
            try
            {
                // Returns the task from GetQueryResultStreamedAsync directly, so the handler's own
                // limit syntax is used whenever TryGetQueryWithLimit succeeds.
                return GetQueryResultStreamedAsync(dataSource, queryWithLimit.ToString(), cToken: cToken);
            }
            catch (Exception e)
            {
                Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, readingQuery);

                throw;
            }
        }
        else
        {
            var variants = GetQueriesWithLimitInDifferentFormats(readingQuery, limit, offset);
            foreach (QueryBuilder queryWithLimitVariant in variants)
            {
                try
                {
                    return GetQueryResultStreamedAsync(dataSource, queryWithLimitVariant.ToString(), cToken: cToken);
                }
                catch (OdbcException)
                {
                    //ignore and continue
                }
                catch (Exception e)
                {
                    Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryWithLimitVariant);

                    throw;
                }
            }

            try
            {
                return GetQueryResultStreamedAsync(dataSource, readingQuery, cToken: cToken);
            }
            catch (Exception e)
            {
                Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, readingQuery);

                throw;
            }
        }
    }

    /// <summary>
    /// Fetches one page through GetQueryResult, passing no row cap, so the page size comes only
    /// from the limit written into the query. If every limit form fails with an OdbcException, the
    /// unlimited query runs and all of its rows are returned.
    /// </summary>
    public override async Task<QueryData> ExtractDataBulkAsync(DataSource dataSource, QueryBuilder query, int offset, int limit,
        CancellationToken cToken = default)
    {
        string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);

        if (TryGetQueryWithLimit(query, limit, offset, out QueryBuilder queryWithLimit))
        {
            try
            {
                return (await GetQueryResult(connectionString, queryWithLimit, null, false, kerberosFlow: true, cToken: cToken)).QueryData;
            }
            catch (Exception e)
            {
                Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryWithLimit);

                throw;
            }
        }
        else
        {
            var variants = GetQueriesWithLimitInDifferentFormats(query.ToString(), limit, offset);
            foreach (QueryBuilder queryWithLimitVariant in variants)
            {
                try
                {
                    return (await GetQueryResult(connectionString, queryWithLimitVariant, null, false, kerberosFlow: true, cToken: cToken)).QueryData;
                }
                catch (OdbcException)
                {
                    //ignore and continue
                }
                catch (Exception e)
                {
                    Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, queryWithLimitVariant);

                    throw;
                }
            }

            try
            {
                return (await GetQueryResult(connectionString, query, null, false, kerberosFlow: true, cToken: cToken)).QueryData;
            }
            catch (Exception e)
            {
                Logger.LogError(e, COMMON_QUERY_ERROR_MESSAGE, query);

                throw;
            }
        }
    }

    /// <summary>
    /// Produces export values with no password in them. A stored ConnectionString is decrypted and
    /// cleared of passwords, and an empty result is replaced by the blank template. Otherwise every
    /// parameter except Pwd (matched case-insensitively) is exported. Any exception gives the blank
    /// template.
    /// </summary>
    public override List<DataSourceParameterExportView> GetDataSourceParameterForExport(IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        try
        {
            var connectionString = dataSourceParameters.FirstOrDefault(f => f.Name == "ConnectionString");
            if (connectionString is not null)
            {
                var decryptedConnectionString = CredentialsService.DecryptCredential(connectionString.Value);
                decryptedConnectionString = DataHandlerHelper.ClearPasswordValuesInConnectionString(decryptedConnectionString);

                return new List<DataSourceParameterExportView>()
                {
                    new()
                    {
                        Name = "ConnectionString",
                        Value = decryptedConnectionString == string.Empty ? GetEmptyConnectionString() : decryptedConnectionString
                    }
                };
            }

            string[] notExportableParamKeys = new[] { PWD_PARAM_NAME.ToLower() };

            return dataSourceParameters.Where(p => !notExportableParamKeys.Contains(p.Name.ToLower()))
                .Select(p => new DataSourceParameterExportView()
                {
                    Name = p.Name,
                    Value = p.Value
                }).ToList();
        }
        catch (Exception)
        {
            return new List<DataSourceParameterExportView>()
            {
                new()
                {
                    Name = "ConnectionString",
                    Value = GetEmptyConnectionString()
                }
            };
        }
    }

    /// <summary>
    /// For example, the template is "Driver=;Server=;Database=;Uid=;Pwd=;", with keys taken from
    /// the constants and ServerParamName.
    /// </summary>
    public override string GetEmptyConnectionString() => $"{DRIVER_PARAM_NAME}=;" +
                                                         $"{ServerParamName}=;" +
                                                         $"{DATABASE_PARAM_NAME}=;" +
                                                         $"{UID_PARAM_NAME}=;" +
                                                         $"{PWD_PARAM_NAME}=;"; 

    /// <summary>
    /// This generic handler has no limit or offset syntax, so this throws for every input.
    /// </summary>
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query) =>
        throw new NotImplementedException("Limit and offset syntax for this DBMS is not defined.");

    public override string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias, int position) =>
        throw new NotImplementedException("The implementation of the SPLIT function for this DBMS is not defined.");

    /// <summary>
    /// Returns its input unchanged by default. The retry paths in GetQueryResultUtil and
    /// GetColumnNamesFromTableUtil run only when an override returns different text.
    /// </summary>
    protected virtual string FormatQuery(string query) => query;

    /// <summary>
    /// A null connection string yields an empty builder instead of an exception, and
    /// CreateConnection below does the same.
    /// </summary>
    protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string connectionString) =>
        connectionString is not null
            ? new OdbcConnectionStringBuilder(connectionString)
            : new OdbcConnectionStringBuilder();

    protected override DbConnection CreateConnection(string connectionString) =>
        connectionString is not null
            ? new OdbcConnection(connectionString)
            : new OdbcConnection();

    /// <summary>
    /// Creates a command on the given connection with no transaction. The timeout is set only when
    /// StreamingCommandTimeoutSeconds is not null.
    /// </summary>
    internal OdbcCommand CreateStreamingCommand(OdbcConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var command = connection.CreateCommand();
        if (StreamingCommandTimeoutSeconds is not null)
        {
            command.CommandTimeout = StreamingCommandTimeoutSeconds.Value;
        }

        return command;
    }

    /// <summary>
    /// Opens the connection synchronously and returns a streaming result over a live reader. Rows
    /// are enumerated lazily through AsEnumerable. The reader, command and connection are attached
    /// to the result, so they stay open until the caller disposes it.
    /// </summary>
    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string readingQuery, string userName = null,
        CancellationToken cToken = default)
    {
        var dataSourceConnectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        OdbcConnection dataSourceOdbcConnection = new OdbcConnection(dataSourceConnectionString);
        dataSourceOdbcConnection.Open();
        OdbcCommand dataSourceCommand = CreateStreamingCommand(dataSourceOdbcConnection);
        dataSourceCommand.CommandText = readingQuery;
        DbDataReader dataSourceReader = await dataSourceCommand.ExecuteReaderAsync(cToken);

        var streamedQueryResult = new QueryResultStreaming((await GetReaderFieldsDataAsync(dataSourceReader, cToken)).ToArray(),
            dataSourceReader.AsEnumerable());
        streamedQueryResult.AttachDisposables(dataSourceReader, dataSourceCommand, dataSourceOdbcConnection);

        return streamedQueryResult;
    }

    /// <summary>
    /// Adds each query parameter under its placeholder name, then replaces every occurrence of that
    /// placeholder in the text with "?". ODBC binds "?" markers by position, so the queryParameters
    /// order must match the order of the placeholders in the SQL, with each one appearing once.
    /// Null dataSource, dataSource.Parameters or queryParameters throw ArgumentNullException before
    /// any connection is opened.
    /// </summary>
    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string queryWithParameters, string userName = null,
        CancellationToken cToken = default, params QueryParameter[] queryParameters)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        ArgumentNullException.ThrowIfNull(dataSource.Parameters);
        ArgumentNullException.ThrowIfNull(queryParameters);

        var dataSourceConnectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        OdbcConnection dataSourceOdbcConnection = new OdbcConnection(dataSourceConnectionString);
        await dataSourceOdbcConnection.OpenAsync(cToken);

        OdbcCommand dataSourceCommand = CreateStreamingCommand(dataSourceOdbcConnection);

        foreach (var queryParameter in queryParameters)
        {
            string parameterString = GetParameterString(queryParameter.Name);
            dataSourceCommand.Parameters.AddWithValue(parameterString, queryParameter.Value);
            queryWithParameters = queryWithParameters.Replace(parameterString, "?");
        }

        dataSourceCommand.CommandText = queryWithParameters;
        DbDataReader dataSourceReader = await dataSourceCommand.ExecuteReaderAsync(cToken);

        var streamedQueryResult = new QueryResultStreaming((await GetReaderFieldsDataAsync(dataSourceReader, cToken)).ToArray(),
            dataSourceReader.AsEnumerable());
        streamedQueryResult.AttachDisposables(dataSourceReader, dataSourceCommand, dataSourceOdbcConnection);

        return streamedQueryResult;
    }

    /// <summary>
    /// Maps the driver name, lowercased, to a more specific ODBC source type by substring checks in
    /// a fixed order, where the first match wins. An Oracle driver is handed to the handler
    /// registered for OdbcOracle, which makes the final decision. An unmatched driver stays generic
    /// ODBC.
    /// </summary>
    public override async Task<DataSourceType> GetConcreteDataSourceTypeAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        var connectionString = await GetConnectionStringFromDataSourceAsync(dataSource, cToken);
        var connectionBuilder = new OdbcConnectionStringBuilder(connectionString);

        var driver = connectionBuilder.Driver.ToLower();
        if (driver.Contains("postgresql")) 
        {
            return DataSourceType.OdbcPostgres;
        }
        else if (driver.Contains("sql server"))
        {
            return DataSourceType.OdbcMsSqlServer;
        }
        else if (driver.Contains("clickhouse"))
        {
            return DataSourceType.OdbcClickHouse;
        }
        else if (driver.Contains("mysql") || driver.Contains("mariadb"))
        {
            return DataSourceType.OdbcMySql;
        }
        else if (driver.Contains("hive"))
        {
            return DataSourceType.OdbcHive;
        }
        else if (driver.Contains("trino"))
        {
            return DataSourceType.OdbcTrino;
        }
        else if (driver.Contains("firebird"))
        {
            return DataSourceType.OdbcFirebird;
        }
        else if (driver.Contains("hana") || driver.Contains("hdbodbc") || driver.Contains("sap hana"))
        {
            return DataSourceType.OdbcSapHana;
        }
        else if (driver.Contains("oracle"))
        {
            var oracleDataHandler = DataHandlersService.GetDataHandler(DataSourceType.OdbcOracle);
            return await oracleDataHandler.GetConcreteDataSourceTypeAsync(dataSource, cToken);
        }

        return DataSourceType.ODBC;
    }
}

/*
 * Adapts the shared data-warehouse handler to Microsoft SQL Server: it turns user-entered
 * connection fields into an encrypted connection string and parses them back, renders T-SQL
 * fragments for filters, paging, casts, column splitting and warehouse maintenance, and runs
 * queries through SqlClient, either buffered into string rows or streamed. The layout written by
 * CONNECTION_STRING_FORMAT is read back by a positional regex, so that format, the regex and the
 * order of GetDataSourceParameters must change together. Reader column types are mapped to
 * DataSetFieldDataType by one converter that buffered, streamed and schema-only reads share. The
 * nested OdbcHandler reuses this dialect by delegating to a private instance of this class.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Collections.Immutable;
using Cronos;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.POCO;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.DataHandlers.QueryModifiers.Implementation;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.DataHandlers.QueryParameters.Mappers.Implementation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.Application.AppExportModels;
using System.Text.RegularExpressions;
using System.Transactions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using Convert = System.Convert;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// Handler for working with a data of MS SQL Server type.
/// </summary>
public sealed partial class MSSQLDataHandler : AbstractDataWarehouseHandler
{
    #region Fields

    /// <summary>
    /// Expression builder exposed through ExpressionBuilder; GetFilterExpression builds its own
    /// local instance instead of using this one.
    /// </summary>
    private readonly MsSqlExpressionBuilder exprBuilder = new ();

    #endregion

    #region Constants

    /// <summary>
    /// Field-parameter keys used by the form and by PrepareDataSourceFieldParameters;
    /// USER_ID_PARAM_NAME is "UserId" without a space, unlike the "User Id" keyword inside the
    /// stored connection string.
    /// </summary>
    private const string PORT_PARAM_NAME = "Port";
    private const string USER_ID_PARAM_NAME = "UserId";
    private const string PASSWORD_PARAM_NAME = "Password";

    /// <summary>
    /// Placeholders 0 to 5 are filled in order with server (with optional ",port"), database,
    /// escaped user id, escaped password, True/False and the raw extra parameters;
    /// GetConnectionStringRegexMatch parses this exact shape back, so any change here must be
    /// mirrored there.
    /// </summary>
    private const string CONNECTION_STRING_FORMAT = "Server={0};Database={1};User Id={2};Password={3};" +
                                                    "TrustServerCertificate={4};{5}";

    /// <summary>
    /// SqlClient reports tinyint columns with the CLR type byte, so ConvertMSSQLColumnDataType
    /// compares this type name to tell them apart from binary columns.
    /// </summary>
    private const string TINYINT_MSSQL_TYPE_NAME = "tinyint";

    #endregion

    #region Expression builder

    /// <summary>
    /// Gets expression formatter for this data handler.
    /// </summary>
    public override MsSqlExpressionBuilder ExpressionBuilder => this.exprBuilder;

    #endregion

    #region Properties

    /// <summary>
    /// Maximum allowed number of columns (fields) in a MS SQL db table.
    /// </summary>
    public override int MaxNumberOfColumns => 1024;

    /// <summary>
    /// Returns a DBMS name.
    /// </summary>
    public override string DbmsName => "MS SQL Server";

    #endregion

    #region AbstractDataWarehouseHandler Methods

    /// <summary>
    /// Gets data warehouse connection key.
    /// </summary>
    protected override string DataWarehouseConnectionKey => "MsSqlServerConnection";

    /// <summary>
    ///  Gets the key that is need to find user data source with correct connection string to MS SQL Server Database.
    /// </summary>
    public override string ServerParamName => "Server";

    /// <summary>
    /// Gets required parameters for creating a connection to an MS SQL Server Database.
    /// </summary>
    /// <returns>List of connection parameter's names.</returns>
    protected override string[] GetRequiredParameters() => [
        ServerParamName,
        "Database",
        "User Id",
        PASSWORD_PARAM_NAME,
        "TrustServerCertificate"
    ];

    #endregion

    /// <summary>
    /// Gets type of a db handler.
    /// </summary>
    public override DataSourceType Type => DataSourceType.MSSQL;

    #region IDatabaseConnection Interface

    /// <summary> Gets list of connection string parameters for an MS SQL Server Database. </summary>
    /// <returns>List of connection parameters: name, localized name, type and required flag.</returns>
    public override List<ParameterWithLocalization> GetDataSourceParameters() =>
        new()
        {
            new ParameterWithLocalization
            {
                // The order of this list is relied on: PrepareDataSourceFieldParameters walks it
                // by position against the regex groups and skips the Port entry, so inserting or
                // reordering entries shifts every parsed value.
                Name = ServerParamName,
                LocalizedName = this.Localizer[ServerParamName],
                Type = "text",
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = PORT_PARAM_NAME,
                LocalizedName = this.Localizer[PORT_PARAM_NAME],
                Type = "text",
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = "Database",
                LocalizedName = this.Localizer["Database"],
                Type = "text",
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = USER_ID_PARAM_NAME,
                LocalizedName = this.Localizer[USER_ID_PARAM_NAME],
                Type = "text",
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = PASSWORD_PARAM_NAME,
                LocalizedName = this.Localizer[PASSWORD_PARAM_NAME],
                Type = "password",
                IsEncrypted = true,
                Required = true
            },
            new ParameterWithLocalization
            {
                Name = "TrustServerCertificate",
                LocalizedName = this.Localizer["TrustServerCertificate"],
                Type = "checkbox",
                Required = false
            },
            new ParameterWithLocalization
            {
                Name = "OtherParameters",
                LocalizedName = this.Localizer["OtherParameters"],
                Type = "text",
                Required = false
            }
        };

    /// <summary>
    /// Gets list of query dialog modal parameters for an MS SQL Server Database.
    /// </summary>
    /// <returns>List of query dialog modal parameters: name, localized name, type and required flag.</returns>
    public override List<ParameterWithLocalization> GetDataSetParameters() => new()
    {
        new ParameterWithLocalization
        {
            // Both entries are required, so the query dialog cannot be submitted without a query
            // text and a schema name.
            Name = "QueryString",
            LocalizedName = this.Localizer["QueryString"],
            Type = "text",
            Required = true
        },
        new ParameterWithLocalization
        {
            Name = "SchemaName",
            LocalizedName = this.Localizer["SchemaName"],
            Type = "text",
            Required = true
        }
    };

    #endregion

    /// <summary>
    /// Constructs the connection string from field parameters dictionary.
    /// </summary>
    /// <param name="fieldParameters">Dictionary of field parameters.</param>
    /// <param name="previousParameters">Previous data source parameters to retain password.</param>
    /// <returns>Connection string.</returns>
    private string GetConnectionStringFromFieldParameters(
        Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter>? previousParameters = null)
    {
        // The indexer throws KeyNotFoundException if the dictionary lacks the Server or Port key,
        // so callers must send Port even when it is empty.
        string server = fieldParameters[ServerParamName];
        string portNumber = fieldParameters[PORT_PARAM_NAME];
        if (!string.IsNullOrEmpty(portNumber))
        {
            // SQL Server expects the port after a comma in the Server keyword, for example "db01"
            // with port "1433" becomes "db01,1433"; PrepareDataSourceFieldParameters splits it
            // back on that comma.
            server += $",{portNumber}";
        }

        // Only a value equal to "true" in any letter case turns the flag on; a missing, empty or
        // other value such as "yes" yields False in the connection string.
        var trustServerCertificate = fieldParameters.TryGetValue("TrustServerCertificate", out var value)
                                      && !string.IsNullOrEmpty(value)
                                      && string.Equals(fieldParameters["TrustServerCertificate"], "true",
                                          StringComparison.OrdinalIgnoreCase);
        // User id and password go through EscapeString so quotes and semicolons inside them stay
        // part of the value; OtherParameters is appended verbatim after the last semicolon and
        // becomes empty when the key is absent.
        var parameters = new List<string>
        {
            server,
            fieldParameters["Database"],
            EscapeString(fieldParameters[USER_ID_PARAM_NAME]),
            EscapeString(ResolvePassword(fieldParameters, previousParameters)),
            trustServerCertificate ? "True" : "False",
            fieldParameters.GetValueOrDefault("OtherParameters", "")
        };
        // Example: server "db01,1433", database "Sales", user "app", password "p;w" and trust off
        // give Server=db01,1433;Database=Sales;User
        // Id='app';Password='p;w';TrustServerCertificate=False; followed by nothing.
        return string.Format(CONNECTION_STRING_FORMAT, parameters.ToArray());
    }

    /// <summary>
    /// Resolves password from field parameters or previous data source parameters.
    /// </summary>
    private string ResolvePassword(Dictionary<string, string> fieldParameters, 
        IEnumerable<DataSourceParameter>? previousParameters)
    {
        string password;
        // An empty password on an edit form means keep the stored one, so it is taken from the
        // previously saved connection string; with no previous parameters the empty value is used
        // as is.
        if (string.IsNullOrEmpty(fieldParameters[PASSWORD_PARAM_NAME]) && previousParameters != null)
        {
            // The match parses the decrypted stored connection string produced earlier by
            // GetConnectionStringFromFieldParameters.
            var match = GetConnectionStringRegexMatch(previousParameters);
            // Groups.Values starts with group 0, the whole match, so skipping four entries (whole
            // match, Server, Database, User Id) lands on the Password group.
            var groups = match.Groups.Values.Skip(4); // Starts at Password group
            // The stored password is still in its quoted, escaped form; EscapeString later
            // recognises the surrounding quotes and leaves it unchanged instead of quoting it
            // twice.
            password = groups.First().Value;
        }
        else
        {
            password = fieldParameters[PASSWORD_PARAM_NAME];
        }
        
        return password;
    }

    /// <summary>
    /// Escapes string value for database connection string.
    /// </summary>
    /// <param name="srcString">Source string to escape.</param>
    /// <returns>Escaped string.</returns>
    private static string EscapeString(string srcString)
    {
        // Null, empty or whitespace-only values are returned untouched, so an empty password stays
        // empty rather than becoming a pair of quotes.
        if (string.IsNullOrWhiteSpace(srcString))
        {
            return srcString;
        }

        // A value already wrapped in single quotes is treated as escaped; this keeps a password
        // reused from a stored connection string from gaining a second layer of quotes.
        if (srcString.Length >= 2 && srcString.StartsWith('\'') && srcString.EndsWith('\''))
        {
            return srcString;
        }

        // Embedded quotes are doubled before wrapping, for example ab'c becomes 'ab''c', which the
        // connection-string parser reads back as ab'c.
        var replacedString = srcString.Replace("'", "''", StringComparison.Ordinal);

        return $"'{replacedString}'";
    }

    #region Get Filter Expression

    /// <summary>
    /// Builds a conditioning expression to filter by certain field of certain data type.
    /// </summary>
    /// <param name="fieldId">Id of data set field and appropriate filter value.</param>
    /// <param name="filterType">Type of filter (eq, gt, lt, contain, etc).</param>
    /// <param name="values">List of filter values.</param>
    /// <param name="columnAlias">Name of column with alias.</param>
    /// <param name="dataType">Data type of data set field.</param>
    /// <param name="dsId">DataSet id with alias.</param>
    /// <param name="filterMode">The mode of query construction filter.</param>
    /// <returns>Conditioning expression to filter certain field of certain data type.</returns>
    public override string GetFilterExpression(int fieldId, FilterType filterType, List<string> values,
        string columnAlias, DataSetFieldDataType dataType, int dsId, 
        QueryConstructionMode filterMode)
    {
        // In Model mode the filter targets the generated model column alias instead of the passed
        // one, for example dsId 3 and fieldId 12 give ds3_12.
        if (filterMode == QueryConstructionMode.Model)
        {
            columnAlias = $"ds{dsId}_{fieldId}";
        }

        var typeToFormat = new Dictionary<DataSetFieldDataType, Func<DataSourceType, string>>
        {
            { DataSetFieldDataType.DateTime, CultureService.GetDateTimePattern },
            { DataSetFieldDataType.Time, CultureService.GetTimePattern },
            { DataSetFieldDataType.Date, CultureService.GetDatePattern }
        };
        var msSql = new MsSqlExpressionBuilder();
        var fieldFilter = msSql.Field(columnAlias);
        // The projection is lazy and is enumerated again by each use below (first value, second
        // value, IN tuple), so every use rebuilds the value expressions.
        var valuesExpr = values.Select(v =>
        {
            Expr valueExpr;
            if (filterType.IsPatternFilter())
            {
                // Pattern filters lowercase the value before building the LIKE pattern; the
                // matching LIKE branches compare against Lower(field), so these filters ignore
                // letter case.
                valueExpr = msSql.String(filterType.BuildSqlLikePattern(v.ToLower()));
            }
            else
            {
                var lowerEndValue = v?.ToLower();
                // A null value or the text "null" in any case becomes SQL NULL; anything else,
                // including an empty string, is rendered as a literal of the field's data type by
                // FilterTypeExtension.Literal.
                valueExpr = lowerEndValue is null or "null" ? msSql.Null() : FilterTypeExtension.Literal(msSql, dataType, v!);
            }

            return valueExpr;
        });

        // Single-value operators use only the first value; between also uses the second, and
        // filter2 is null when fewer than two values were passed.
        var filter = valuesExpr.FirstOrDefault();
        var filter2 = valuesExpr.Skip(1).FirstOrDefault();

        // Range comparisons are offered only for types other than Boolean and String; for those
        // two types a compare filter falls through to the second switch, which throws
        // NotSupportedException.
        bool isShouldPatternFilter(DataSetFieldDataType type) =>
            type is not (DataSetFieldDataType.Boolean or DataSetFieldDataType.String);

        Expr? expr;
        // The first switch covers equality, set membership and range comparisons; it yields null
        // for the remaining filter types so the second switch below handles null checks and
        // LIKE-style filters.
        if ((expr = filterType switch
            {
                FilterType.eq => msSql.Equal(fieldFilter, filter),
                FilterType.neq => msSql.NotEqual(fieldFilter, filter),
                FilterType.@in => !(values.Contains("") || values.Contains("null") || values.Contains(null))
                    ? msSql.In(fieldFilter, msSql.Tuple(valuesExpr))
                    : msSql.Or(msSql.In(fieldFilter, msSql.Tuple(valuesExpr)), msSql.IsNull(fieldFilter)),
                FilterType.notin => !(values.Contains("")
                                      || values.Contains("null")
                                      || values.Contains(null))
                    ? msSql.NotIn(fieldFilter, msSql.Tuple(valuesExpr))
                    : msSql.And(msSql.NotIn(fieldFilter, msSql.Tuple(valuesExpr)), msSql.IsNotNull(fieldFilter)),
                _ when filterType.IsCompareFilter() && isShouldPatternFilter(dataType) => filterType switch
                {
                    FilterType.between => msSql.Between(fieldFilter, filter, filter2),
                    FilterType.lt => msSql.LessThen(fieldFilter, filter),
                    FilterType.gt => msSql.GreaterThen(fieldFilter, filter),
                    FilterType.lteq => msSql.LessEqualThen(fieldFilter, filter),
                    FilterType.gteq => msSql.GreaterEqualThen(fieldFilter, filter)
                },
                _ => null
            }) is not null)
        {
            // The result is wrapped in parentheses so the caller can join it with other conditions
            // by AND or OR without operator precedence changing its meaning.
            return $"({expr.Expression})";
        }

        // isnull treats both SQL NULL and an empty text value as empty, notnullstrict is its exact
        // negation, and notnull checks SQL NULL only; LIKE variants apply only to String fields,
        // and any other pairing throws.
        expr = (filterType, dataType) switch
        {
            (FilterType.isnull, _) => msSql.Or(msSql.IsNull(fieldFilter), msSql.Equal(msSql.ToString(fieldFilter), msSql.String(""))),
            (FilterType.notnullstrict, _) => msSql.And(msSql.IsNotNull(fieldFilter), msSql.NotEqual(msSql.ToString(fieldFilter), msSql.String(""))),
            (FilterType.@notnull, _) => msSql.IsNotNull(fieldFilter),
            (
            FilterType.like or FilterType.starts or FilterType.ends, 
            DataSetFieldDataType.String
            ) 
            => msSql.Like(msSql.Lower(fieldFilter), filter),
            (
            FilterType.notlike or FilterType.notstarts or FilterType.notends, 
            DataSetFieldDataType.String 
            ) 
            => msSql.NotLike(msSql.Lower(fieldFilter), filter),
            _ => throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported")
        };
        
        return $"({expr.Expression})";
    }

    #endregion

    #region Get Connection Parameters For Database Work

    /// <summary>
    /// Prepares database connection parameters for data source.
    /// </summary>
    /// <param name="fieldParameters">Parameters from data source window as dictionary. </param>
    /// <param name="previousParameters">Previous data source parameters.</param>
    /// <returns>List of data source parameters.</returns>
    public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(
        Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter>? previousParameters = null)
    {
        // The connection string is built first and then encrypted, so the stored parameter never
        // holds the plain password; the result is a single ConnectionString parameter.
        var connectionString = GetConnectionStringFromFieldParameters(fieldParameters, previousParameters);
        
        connectionString = CredentialsService.EncryptCredential(connectionString);
        
        return new List<DataSourceParameter>
        {
            new ()
            {
                Name = "ConnectionString",
                Value = connectionString
            }
        };
    }

    /// <returns>Connection string match.</returns>
    private Match GetConnectionStringRegexMatch(IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        // The decryption and lookup of the stored value happen in
        // GetConnectionStringFromParameters in the base handler.
        var connectionString = GetConnectionStringFromParameters(dataSourceParameters);

        // Six capture groups in CONNECTION_STRING_FORMAT order: Server, Database, User Id,
        // Password, TrustServerCertificate and the remaining extra parameters; Password uses (.*)
        // so an empty password still matches.
        var pattern = @"Server=(.+);Database=(.+);User Id=(.+);Password=(.*);TrustServerCertificate=(.+);(.*)";

        return Regex.Match(connectionString, pattern);
    }

    /// <summary>
    /// Prepares data source parameters from dictionary.
    /// </summary>
    /// <param name="dataSourceParameters">Data source parameters list.</param>
    /// <param name="isNeedPassword"> Depending on whether we need a password or not, we form the field parameters.</param>
    /// <returns>Dictionary of parameters. </returns>
    public override Dictionary<string, string> PrepareDataSourceFieldParameters(
        List<DataSourceParameter> dataSourceParameters,
        bool isNeedPassword = false)
    {
        var fieldParameters = new Dictionary<string, string>();

        var parameters = GetDataSourceParameters();
        // Skipping group 0, the whole match, leaves six groups in connection-string order that are
        // paired with the seven form parameters by position.
        var groupColl = GetConnectionStringRegexMatch(dataSourceParameters)
            .Groups.Values.Skip(1).ToArray();
        
        // Two indexes run together because the form list has a Port entry with no group of its
        // own; paramIndex jumps over Port, so group 1 (Database) pairs with form entry 2, group 3
        // (Password) with entry 4, and so on.
        for (int groupIndex = 0, paramIndex = 0; groupIndex < groupColl.Length; groupIndex++, paramIndex++)
        {
            var fieldValue = groupColl[groupIndex].Value;
            // The encryption check runs before the Port skip, which is harmless because only the
            // Password entry is encrypted and it never sits right after Port; without
            // isNeedPassword the password comes back empty so forms do not show it.
            if (parameters[paramIndex].IsEncrypted && !isNeedPassword)
            {
                fieldValue = "";
            }
            
            var fieldName = parameters[paramIndex].Name;
            if (fieldName == PORT_PARAM_NAME)
            {
                paramIndex++;
                fieldName = parameters[paramIndex].Name;
            }
            
            if (fieldName == ServerParamName)
            {
                // A server stored as "db01,1433" is split back into Server "db01" and Port "1433";
                // without a comma Port is set to an empty string so the form always gets both
                // keys.
                if (fieldValue.Contains(','))
                {
                    fieldParameters[ServerParamName] =
                        fieldValue.Split(',')[0];
                    fieldParameters[PORT_PARAM_NAME] =
                        fieldValue.Split(',')[1];
                }
                else
                {
                    fieldParameters[ServerParamName] = fieldValue;
                    fieldParameters[PORT_PARAM_NAME] = string.Empty;
                }
            }
            else
            {
                // User id and password are the two values that
                // GetConnectionStringFromFieldParameters passed through EscapeString, so only they
                // go through RemoveOddApostrophesFromFieldParameter before being shown in the
                // form.
                fieldParameters[fieldName] = fieldName is USER_ID_PARAM_NAME or PASSWORD_PARAM_NAME
                    ? RemoveOddApostrophesFromFieldParameter(fieldValue) : fieldValue;
            }
        }
        
        return fieldParameters;
    }

    #endregion

    #region GetReaderFieldsData
    
    /// <summary>
    /// Gets data about results fields of a reader: data type and name.
    /// </summary>
    /// <param name="reader">Reader to get fields data from.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>Dictionary: key - Index of a reader column, value - ZaldeTecField.</returns>
    /// <exception cref="ArgumentNullException">Passed argument is null reference.</exception>
    /// <exception cref="ArgumentException">The reader is closed.</exception>
    private async Task<List<QueryFieldData>> GetReaderFieldsDataAsync(SqlDataReader reader,
        CancellationToken cToken = default)
    {
        // Both checks run before GetColumnSchemaAsync, which needs an open reader positioned on a
        // result set.
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        if (reader.IsClosed)
        {
            throw new ArgumentException("Reader cannot be closed when try getting query fields information.");
        }

        var columnSchema = await reader.GetColumnSchemaAsync(cToken);
        var fieldsData = new List<QueryFieldData>(columnSchema.Count);

        foreach (var column in columnSchema)
        {
            // Every branch of ConvertMSSQLColumnDataType assigns a type, so one entry is added per
            // reader column and the list index matches the reader ordinal that
            // CalculateQueryResultAsync uses for formatting.
            var type = ConvertMSSQLColumnDataType(column);

            if (type.HasValue)
            {
                // Columns the schema marks as computed expressions become Function fields;
                // Nullable is true when the schema does not report AllowDBNull, so unknown
                // nullability counts as nullable.
                fieldsData.Add(new QueryFieldData
                {
                    DataType = type.Value,
                    ColumnName = column.ColumnName,
                    ColumnAlias = column.ColumnName,
                    FieldType = column.IsExpression is not null && column.IsExpression.Value
                        ? DataSetFieldType.Function
                        : DataSetFieldType.Column,
                    Nullable = !column.AllowDBNull.HasValue || column.AllowDBNull.Value
                });
            }
        }

        return fieldsData;
    }

    #endregion

    #region Build query

    /// <summary>
    /// Constructs limit and offset parts of SQL query. The concrete parts syntax depends on an SQL dialect.
    /// </summary>
    /// <param name="limit">Result rows count limit.</param>
    /// <param name="offset">Offset for result rows.</param>
    /// <param name="query">Query for end result construction.</param>
    /// <returns>Limit and offset parts of SQL query.</returns>
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
    {
        
        var limitOffset = string.Empty;
        // SQL Server accepts OFFSET/FETCH only after ORDER BY, so the default ordering is added
        // when the query has none.
        if (string.IsNullOrEmpty(query.OrderByPart))
        {
            limitOffset += DefaultOrderByPart;
        }
        // OFFSET is always emitted, with 0 when no offset is given; FETCH NEXT is added only for a
        // positive limit, so a null or zero limit returns every row after the offset.
        limitOffset += $" {Keywords.Offset} {offset ?? 0} {Keywords.Rows}";
        if (limit != null && limit > 0)
        {
            limitOffset += $" {Keywords.Fetch} {Keywords.Next} {limit} {Keywords.Rows} {Keywords.Only}";
        }

        // When the default ordering was not prepended the text starts with a space, which
        // TrimStart removes; for example limit 10 with offset null and an existing ORDER BY yields
        // the offset-0 clause followed by a fetch of 10 rows.
        return limitOffset.TrimStart();
    }

    #endregion

    #region Execute query
    
    protected override async Task<QueryResult> CalculateQueryResultAsync(string connectionString,
        QueryBuilder inputQuery,
        int? maxRows, 
        bool kerberosFlow = false,
        string? userName = null,
        CancellationToken cToken = default)
    {
        // Service data builders carry a result computed elsewhere, which is returned as is without
        // touching the database.
        if (inputQuery is ServiceDataBuilder inputseDataSourceQuery)
        {
            return inputseDataSourceQuery.QueryResult;
        }

        var queryData = new QueryData();
        // The builder is cloned so adding the row limit does not change the caller's query object.
        var query = inputQuery.Clone();
        if (maxRows is > 0)
        {
            query.AddLimitOffset(maxRows);
        }

        var queryString = query.ToString();
        var logger = LoggerFactory.CreateLogger<MSSQLDataHandler>();
        using (var queryLogger = new QueryLogger(logger, queryString))
        {
            try
            {
                // Suppress keeps the read out of any ambient transaction of the caller, and the
                // async flow option is needed for the scope to work across the awaits inside it.
                using (var scope = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                {
                    await using (var connection = new SqlConnection(connectionString))
                    {
                        await connection.OpenAsync(cToken);
                        queryLogger.DatabaseName = connection.Database;
                        // The query runs inside a local transaction that is never committed;
                        // disposing it rolls back any changes the query text might make.
                        await using (var transaction = connection.BeginTransaction())
                        {
                            await using (var cmd = new SqlCommand(queryString, connection, transaction))
                            {
                                await using (var dr = await cmd.ExecuteReaderAsync(cToken))
                                {
                                    queryData.FieldData = await GetReaderFieldsDataAsync(dr, cToken);
                                    // The loop ends when the reader runs out of rows or the
                                    // counter reaches maxRows; a null or zero maxRows means no cap
                                    // here.
                                    for (var rowCounter = 0; await dr.ReadAsync(cToken)
                                                             && (maxRows == null || maxRows == 0 ||
                                                                 rowCounter < maxRows); rowCounter++)
                                    {
                                        var rowResult = new List<string>();
                                        for (var columnIndex = 0; columnIndex < dr.FieldCount; columnIndex++)
                                        {
                                            var value = dr.GetValue(columnIndex);
                                            string stringValue = null;
                                            if (value != null)
                                            {
                                                // DBNull becomes a null string, which consumers can
                                                // tell apart from an empty text value.
                                                if (value is DBNull)
                                                {
                                                    stringValue = null;
                                                }
                                                else if (queryData.FieldData[columnIndex].DataType ==
                                                         DataSetFieldDataType.DateTime)
                                                {
                                                    stringValue = QueryDataValueFormatter.FormatDateTimeValue(value,
                                                        queryData.FieldData[columnIndex].DataType);
                                                }
                                                else if (queryData.FieldData[columnIndex].DataType ==
                                                         DataSetFieldDataType.Date)
                                                {
                                                    stringValue = QueryDataValueFormatter.FormatDateTimeValue(value,
                                                        queryData.FieldData[columnIndex].DataType);
                                                }
                                                else if (queryData.FieldData[columnIndex].DataType ==
                                                         DataSetFieldDataType.Time)
                                                {
                                                    stringValue = QueryDataValueFormatter.FormatDateTimeValue(value,
                                                        queryData.FieldData[columnIndex].DataType);
                                                }
                                                else if (value.ToString() == "System.Byte[]")
                                                {
                                                    stringValue = "0x" + Convert.ToHexString(
                                                        dr.GetValue(columnIndex) as byte[] ?? Array.Empty<byte>());
                                                }
                                                else if (value is byte[] bytesValue)
                                                {
                                                    stringValue = QueryDataValueFormatter.FormatBinaryValue(bytesValue);
                                                }
                                                else
                                                {
                                                    stringValue = value.ToString();
                                                }
                                            }

                                            rowResult.Add(stringValue);
                                        }

                                        // Rows are keyed by their zero-based position in the
                                        // result.
                                        queryData.QueryResult.Add(rowCounter, rowResult.ToArray());
                                    }
                                }
                            }

                            await connection.CloseAsync();
                            scope.Complete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is recorded on the query logger for the logged entry and then
                // rethrown unchanged to the caller.
                queryLogger.Exception = ex;
                throw;
            }
        }

        // Results read from the database are marked Raw, meaning they did not come from a cache.
        return new QueryResult(queryData, queryString, FromCacheState.Raw);
    }

    #endregion

    #region Get Column Names From Table

    /// <summary>
    /// Converts a MS SQL column data type to ZaldeTecType.
    /// </summary>
    /// <param name="columnData">Column properties from reader's schema.</param>
    /// <returns>Data set field data type of the column.</returns>
    private DataSetFieldDataType? ConvertMSSQLColumnDataType(DbColumn columnData)
    {
        DataSetFieldDataType? type = null;

        var typeName = columnData.DataType;
        // The date type is matched by its SQL name first because SqlClient reports date columns
        // with the DateTime CLR type, which would otherwise map them to DateTime.
        if (columnData.DataTypeName == "date")
        {
            type = DataSetFieldDataType.Date;
        }
        else if (typeName == typeof(TimeSpan))
        {
            type = DataSetFieldDataType.Time;
        }
        else if (typeName == typeof(int) || typeName == typeof(long) || typeName == typeof(short))
        {
            type = DataSetFieldDataType.Numeric;
        }
        else if (typeName == typeof(float) || typeName == typeof(double) || typeName == typeof(decimal))
        {
            type = DataSetFieldDataType.Decimal;
        }
        else if (typeName == typeof(string))
        {
            type = DataSetFieldDataType.String;
        }
        else if (typeName == typeof(DateTime) || typeName == typeof(DateTimeOffset))
        {
            type = DataSetFieldDataType.DateTime;
        }
        else if (typeName == typeof(byte[]) || typeName == typeof(byte))
        {
            // tinyint arrives as byte and becomes Numeric; binary types arrive as byte[] and
            // become String, matching the hex rendering used when rows are read.
            type = columnData.DataTypeName == TINYINT_MSSQL_TYPE_NAME 
                ? DataSetFieldDataType.Numeric
                : DataSetFieldDataType.String;
        }
        else if (typeName == typeof(bool))
        {
            type = DataSetFieldDataType.Boolean;
        }
        else if (typeName == typeof(Guid))
        {
            // Unique identifiers and every unmatched CLR type fall back to String, so this method
            // never returns null.
            type = DataSetFieldDataType.String;
        }
        else
        {
            type = DataSetFieldDataType.String;
        }

        return type;
    }

    /// <summary>
    /// Gets all field names and real query string of MSSQL connection. 
    /// </summary>
    /// <param name="dataSource">The data source with connect string.</param>
    /// <param name="tableName">The name of table.</param>
    /// <returns>The query with real data source name and columns list.</returns>
    public override async Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(
        DataSource dataSource, string tableName, CancellationToken cToken = default)
    {
        var connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        // Each dot-separated part is wrapped in double quotes with inner double quotes doubled,
        // for example dbo.my"t becomes "dbo"."my""t".
        var table = string.Join(".", tableName.Split(".").Select(s => "\"" + s.Replace("\"", "\"\"") + "\""));
        var queryString = "SELECT * FROM " + table;
        // The returned query selects all rows, but only TOP 1 is executed because just the column
        // schema is needed here.
        var executedQueryString = "SELECT TOP 1 * FROM " + table;
        var fieldData = new List<QueryFieldData>();
        await using (var connection = new SqlConnection(connectionString))
        {
            await connection.OpenAsync(cToken);
            await using (var transaction = connection.BeginTransaction())
            {
                await using (var cmd = new SqlCommand(executedQueryString, connection, transaction))
                {
                    await using (var dr = await cmd.ExecuteReaderAsync(cToken))
                    {
                        var schema = await dr.GetColumnSchemaAsync(cToken);
                        foreach (var column in schema)
                        {
                            var type = ConvertMSSQLColumnDataType(column);
                            if (type.HasValue)
                            {
                                // Unlike GetReaderFieldsDataAsync, Nullable is not set for these
                                // fields.
                                fieldData.Add(new QueryFieldData
                                {
                                    DataType = type.Value,
                                    ColumnName = column.ColumnName,
                                    ColumnAlias = column.ColumnName,
                                    FieldType = column.IsExpression ?? false
                                        ? DataSetFieldType.Function
                                        : DataSetFieldType.Column
                                });
                            }
                        }
                    }
                }
            }

            await connection.CloseAsync();
        }

        return new KeyValuePair<string, List<QueryFieldData>>(queryString, fieldData);
    }
    
    #endregion

    #region Connectivity

    /// <summary>
    /// Checks connectivity with MS SQL Server database.
    /// </summary>
    /// <param name="fieldParameters">Field parameters to form connection string.</param>
    /// <param name="previousParameters">Data source parameters.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>Boolean result: true if connectivity is OK, false otherwise.</returns>
    public override async Task<KeyValuePair<bool, Exception?>> CheckConnectivity(
        Dictionary<string, string>? fieldParameters, IEnumerable<DataSourceParameter>? previousParameters = null,
        CancellationToken cToken = default)
    {
        try
        {
            // When no form fields are given the stored parameters are used, so callers must then
            // pass non-null previousParameters.
            string connectionString = fieldParameters != null
                ? GetConnectionStringFromFieldParameters(fieldParameters, previousParameters)
                : GetConnectionStringFromParameters(previousParameters!);
            await using (var con = new SqlConnection(connectionString))
            {
                // Opening and closing the connection is the whole test; any failure, including
                // cancellation, is returned with false instead of thrown.
                await con.OpenAsync(cToken);
                await con.CloseAsync();
            }

            return new KeyValuePair<bool, Exception?>(true, null);
        }
        catch (Exception e)
        {
            return new KeyValuePair<bool, Exception?>(false, e);
        }
    }

    #endregion
    
    /// <summary>
    /// Hook for complimenting query inner part. Overriden for handling bad sql syntax of internal part
    /// </summary>
    /// <param name="selectPart">Completing select part. Cannot by null or empty</param>
    /// <param name="fromPart">Completing from part. Cannot by null or empty</param>
    /// <param name="constructionMode">Defines the mode of inner query construction</param>
    /// <returns>Completed query part</returns>
    protected override string GetInnerQuerySelectPart(string selectPart, string fromPart, QueryConstructionMode constructionMode)
    {
        // Only Table uses the base construction; every other mode gets a plain "select
        // FROM from" concatenation.
        return constructionMode switch
        {
            QueryConstructionMode.Table => base.GetInnerQuerySelectPart(selectPart, fromPart,
                constructionMode),
            _ => $"{selectPart} {Keywords.From} {fromPart}",
        };
    }

    #region DataWarehouse methods

    /// <summary>
    /// Checks connectivity with data warehouse MS SQL Server database.
    /// </summary>
    /// <param name="dataSource">The source with connection.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>Boolean result: true if connectivity is OK, false otherwise.</returns>
    public override async Task<KeyValuePair<bool, Exception?>> CheckDataWarehouseConnectivity(DataSource dataSource,
        CancellationToken cToken = default)
    {
        try
        {
            // Uses the data source's stored, encrypted parameters rather than form fields.
            string connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
            await using (var con = new SqlConnection(connectionString))
            {
                await con.OpenAsync(cToken);
                await con.CloseAsync();
            }

            return new KeyValuePair<bool, Exception?>(true, null);
        }
        catch (Exception e)
        {
            return new KeyValuePair<bool, Exception?>(false, e);
        }
    }

    /// <summary>
    /// Gets ENFORCE CASE SENSITIVITY part of the query for making MS SQL not case sensitive
    /// </summary>
    /// <param name="connectionString">Connection string to retrieve table names</param>
    /// <param name="cToken">The cancellation token.</param>
    /// <returns>ENFORCE CASE SENSITIVITY part of the query</returns>
    public override async Task<string> GetEnforceCaseSensitivityPartAsync(string connectionString, CancellationToken cToken = default)
    {
        string collation;
        try
        {
            // Every CI in the collation name becomes CS, for example SQL_Latin1_General_CP1_CI_AS
            // becomes SQL_Latin1_General_CP1_CS_AS, which makes comparisons case sensitive.
            collation = (await GetDatabaseCollationAsync(connectionString)).Replace("CI", "CS");
        }
        catch
        {
            //TRICKY Default value
            collation = "SQL_Latin1_General_CP1_CS_AS";
        }
        
        // The leading space lets the result be appended straight after an expression.
        return " COLLATE " + collation;
    }

    private async Task<string> GetDatabaseCollationAsync(string connectionString)
    {
        // The database name comes from the connection string's initial catalog, and single quotes
        // in it are doubled for the N'...' literal.
        var databaseName = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        var queryText = 
            $"SELECT CONVERT (varchar(256), DATABASEPROPERTYEX(N'{databaseName.Replace("'", "''")}', 'collation'));";
        var query = new QueryBuilder(this, queryText);
        // Single is used twice, so anything other than exactly one row with one column throws;
        // GetEnforceCaseSensitivityPartAsync catches this and uses its fixed collation.
        var collation = (await GetQueryResult(connectionString, query, null, false)).QueryData.QueryResult.Single().Value.Single();
        return collation;
    }

    public override string GetCastedStatementRepresentation(string arg,
        DataSetFieldDataType newDataType, DataSetFieldDataType oldDataType, DataSource dataSource, string culture = null, string pattern = null)
    {
        // Text converted to a non-text, non-boolean type has leading and trailing spaces and tabs
        // trimmed first, since those would make the conversion fail.
        if (oldDataType == DataSetFieldDataType.String && newDataType is not (DataSetFieldDataType.Boolean or DataSetFieldDataType.String))
        {
            arg = $"TRIM(' ' + CHAR(9) FROM {arg})";
        }
        var castType = GetCastType(newDataType);
        if (newDataType is DataSetFieldDataType.DateTime or DataSetFieldDataType.Date or DataSetFieldDataType.Time)
        {
            return GetSafeDateTimeCast(arg, newDataType, castType);
        }
        // TRY_CONVERT yields NULL instead of an error for unconvertible values, for example String
        // to Numeric on column c gives TRY_CONVERT(int, TRIM(' ' + CHAR(9) FROM c)).
        return $"TRY_CONVERT({castType}, {arg})";
    }

    private static string GetCastType(DataSetFieldDataType newDataType)
    {
        // Numeric maps to int and Decimal to float; any other data type throws
        // ArgumentOutOfRangeException.
        return newDataType switch
        {
            DataSetFieldDataType.String => "nvarchar(max)",
            DataSetFieldDataType.Numeric => "int",
            DataSetFieldDataType.DateTime => "datetime2",
            DataSetFieldDataType.Date => "date",
            DataSetFieldDataType.Time => "time(0)",
            DataSetFieldDataType.Decimal => "float",
            DataSetFieldDataType.Boolean => "bit",
            _ => throw new ArgumentOutOfRangeException(nameof(newDataType))
        };
    }

    private static string GetSafeDateTimeCast(string arg, DataSetFieldDataType newDataType, string castType)
    {
        // Time values and date values get separate lists of CONVERT style codes; the order matters
        // because the first style that parses a value decides how ambiguous text is read.
        int[] styles = newDataType == DataSetFieldDataType.Time ? [108, 114, 120, 121, 126]: [104, 103, 112, 120, 121, 126, 23];
        var supportedFormats = styles
            .Select(style => $"TRY_CONVERT({castType}, {arg}, {style})")
            .ToArray();
        // COALESCE returns the first non-null attempt, so a value is NULL only when no listed
        // style can convert it.
        return $"COALESCE({string.Join(", ", supportedFormats)})";
    }

    #endregion

    #region Export

    /// <summary>
    /// Get parameters for export.
    /// </summary>
    /// <param name="dataSourceParameters">Collection of data source parameters.</param>
    /// <returns>Export parameters.</returns>
    public override List<DataSourceParameterExportView> GetDataSourceParameterForExport(
        IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        try
        {
            // Data sources stored as a single encrypted ConnectionString are exported decrypted
            // with password values cleared; an empty result is replaced by the empty template.
            var connectionString = dataSourceParameters.FirstOrDefault(f => f.Name == "ConnectionString");
            if (connectionString != null)
            {
                var connectionStringDecrypted = CredentialsService.DecryptCredential(connectionString.Value);
                connectionStringDecrypted = DataHandlerHelper.ClearPasswordValuesInConnectionString(
                    connectionStringDecrypted);

                return
                [
                    new DataSourceParameterExportView
                    {
                        Name = connectionString.Name,
                        Value = connectionStringDecrypted == string.Empty
                            ? GetEmptyConnectionString()
                            : connectionStringDecrypted
                    }
                ];
            }

            // Without a ConnectionString parameter the parameters are exported one by one, leaving
            // out any named password in any letter case.
            string[] notExportableParamKeys = ["password"];
            return dataSourceParameters
                .Where(p => !notExportableParamKeys.Contains(p.Name.ToLower()))
                .Select(p => new DataSourceParameterExportView { Name = p.Name, Value = p.Value })
                .ToList();
        }
        catch (Exception)
        {
            // Any failure, such as a decryption error, yields the empty template instead of an
            // exception, so export continues.
            return
            [
                new()
                {
                    Name = "ConnectionString",
                    Value = GetEmptyConnectionString()
                }
            ];
        }
    }

    /// <summary>
    /// Gets empty connection string for export.
    /// </summary>
    /// <returns>Connection string to MSSQL Server without data.</returns>
    public override string GetEmptyConnectionString()
    {
        return "Server=;Database=;UserId=;Password;";
    }

    #endregion

    #region Split Methods

    /// <summary>
    /// Adding a new field to the request.
    /// </summary>
    /// <param name="delimiter">Delimiter</param>
    /// <param name="splitFieldAlias">The field of which we divide the new</param>
    /// <param name="newFieldAlias">New field alias</param>
    /// <param name="position"> New field position</param>
    /// <returns>Request containing a new field</returns>
    public override string SplitNewColumn(string delimiter, string splitFieldAlias,
        string newFieldAlias, int position)
    {
        // The text is turned into a JSON array by replacing each delimiter with "," and the
        // one-based position is read as a zero-based JSON index; for "a;b;c" with ";" and position
        // 2 this gives '["a","b","c"]' and $[1], which is b, and a position past the end yields
        // NULL.
        return $"JSON_VALUE('[\"' + REPLACE({QuoteIdentifier(splitFieldAlias)}, N'{delimiter?.Replace("'", "''")}', '\",\"') + '\"]', '$[{position - 1}]') {Keywords.As} {QuoteIdentifier(newFieldAlias)}";
    }

    #endregion

    #region Data warehouse queries

    protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string connectionString)
    {
        // A null connection string gives an empty builder or connection instead of an exception
        // from the constructor.
        return connectionString != null
            ? new SqlConnectionStringBuilder(connectionString)
            : new SqlConnectionStringBuilder();
    }

    protected override DbConnection CreateConnection(string connectionString)
    {
        return connectionString != null
            ? new SqlConnection(connectionString)
            : new SqlConnection();
    }

    protected override DbConnection GetDataWarehouseConnection()
    {
        return CreateConnection(GetDataWarehouseConnectionString());
    }

    protected override string GetDuplicateTableWithoutDataQuery(string source, string target, bool checkExistence,
        string engine)
    {
        // SELECT TOP 0 INTO creates the target with the source's columns but copies no rows.
        return $"SELECT TOP 0 * INTO {QuoteIdentifier(target)} FROM {QuoteIdentifier(source)}";
    }

    protected override string GetRenameTableQuery(string oldName, string newName, string schema = "dbo")
    {
        // sp_rename takes the old name qualified with the schema and the new name without a
        // schema; every part has single quotes doubled for the string literals.
        return $"EXEC sp_rename '{schema?.Replace("'", "''")}.{oldName?.Replace("'", "''")}', '{newName?.Replace("'", "''")}'";
    }

    protected override string GetSelectDatabaseQuery(string databaseName)
    {
        return $"SELECT * FROM sys.databases WHERE name = N'{databaseName?.Replace("'", "''")}'";
    }

    protected override Task CreateSchemaAsync(DbConnection connection, string schemaName, bool checkExistence)
    {
        // CREATE SCHEMA must be the only statement in its batch, so the existence-checked form
        // runs it through EXEC inside IF NOT EXISTS, with its quotes doubled for the EXEC string.
        var createSchemaQuery = $"CREATE SCHEMA {QuoteIdentifier(schemaName)}";
        if (checkExistence)
        {
            return ExecuteNonQueryAsync(connection,
                $"IF NOT EXISTS (SELECT * FROM sys.schemas WHERE name = N'{schemaName?.Replace("'", "''")}') EXEC ('{createSchemaQuery.Replace("'", "''")}')",
                CancellationToken.None);
        }

        return ExecuteNonQueryAsync(connection, createSchemaQuery, CancellationToken.None);
    }

    public override string GetSubQueryForTransformationFill(string subqueryWherePart, string baseQueryName,
        string subQueryName, (bool IsReplaceEmpty, string TableToFillSelectArgs, string FillColumnName, string FillFieldName) arg)
    {
        // OUTER APPLY keeps every outer row even when the subquery finds nothing, in which case
        // the fill column is NULL; TOP(1) keeps at most one matching value per row.
        return $"OUTER APPLY (SELECT TOP(1) {QuoteIdentifier(arg.FillColumnName)} FROM {baseQueryName} AS {subQueryName} {subqueryWherePart}) AS {QuoteIdentifier(arg.FillFieldName)}";
    }

    #endregion

    #region Primary ODBC hadler 

    /// <summary>
    /// Db handler type class for MS SQL Server database with ODBC.
    /// </summary>
    public sealed class OdbcHandler : ODBC.OdbcDataHandler
    {
        /// <summary>
        /// Gets type of a db handler.
        /// </summary>
        public override DataSourceType Type => DataSourceType.OdbcMsSqlServer;

        /// <summary>
        /// Dialect-specific members of the ODBC handler forward to a private native handler
        /// instance, so both produce the same SQL Server syntax.
        /// </summary>
        public override string DbmsName => GetOdbcDbmsName(DbHandler.DbmsName);

        public override int MaxNumberOfColumns => DbHandler.MaxNumberOfColumns;

        private MSSQLDataHandler DbHandler { get; } = new ();

        public override string SplitNewColumn(string delimiter, string splitFieldAlias, 
            string newFieldAlias, int position)
        {
            return DbHandler.SplitNewColumn(delimiter, splitFieldAlias, newFieldAlias, position);
        }
        
        /// <summary>
        /// Constructs limit and offset parts of SQL query. The concrete parts syntax depends on an SQL dialect.
        /// </summary>
        /// <param name="limit">Result rows count limit.</param>
        /// <param name="offset">Offset for result rows.</param>
        /// <param name="query">Query for end result construction.</param>
        /// <returns>Limit and offset parts of SQL query.</returns>
        public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
        {
            return DbHandler.ConstructLimitOffsetPart(limit, offset, query);
        }
        
        public override string GetSubQueryForTransformationFill(string subqueryWherePart, string baseQueryName,
            string subQueryName, (bool IsReplaceEmpty, string TableToFillSelectArgs, string FillColumnName, string FillFieldName) arg)
        {
            return DbHandler.GetSubQueryForTransformationFill(subqueryWherePart, baseQueryName, subQueryName, arg);
        }
        
        /// <summary>
        /// Data type filter patterns for MS SQL Server database.
        /// </summary>
        protected override byte[] FilterTypePatterns => FileResources.msSQLfilterTypePatterns;
    }

    #endregion

    #region Streaming query results

    public override Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string readingQuery,
        string? userName = null, CancellationToken cToken = default)
    {
        var dataSourceConnectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        return GetQueryResultStreamedInternalAsync(dataSourceConnectionString, readingQuery, cToken);
    }

    private async Task<QueryResultStreaming> GetQueryResultStreamedInternalAsync(
        string? dataSourceConnectionString, string readingQuery, CancellationToken cToken = default)
    {
        // Connection, command and reader are not disposed here; the reader must stay open while
        // the caller enumerates rows, so all three are handed to the result through
        // AttachDisposables.
        var dataSourceConnection = new SqlConnection(dataSourceConnectionString);
        await dataSourceConnection.OpenAsync(cToken);
        var dataSourceCommand = dataSourceConnection.CreateCommand();
        dataSourceCommand.CommandText = readingQuery;
        var dataSourceReader = await dataSourceCommand.ExecuteReaderAsync(cToken);

        // Field data is read from the reader schema before any row is enumerated; rows are then
        // pulled lazily through the reader's enumeration.
        var result =
            new QueryResultStreaming((await GetReaderFieldsDataAsync(dataSourceReader, cToken)).ToArray(),
                dataSourceReader.AsEnumerable());
        
        result.AttachDisposables([dataSourceReader, dataSourceCommand, dataSourceConnection]);

        return result;
    }

    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string queryWithParameters,
        string? userName = null,
        CancellationToken cToken = default, params QueryParameter[] queryParameters)
    {
        var dataSourceConnectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        var dataSourceConnection = new SqlConnection(dataSourceConnectionString);
        // This overload opens the connection synchronously and binds the given query parameters
        // through MsSqlQueryParameterMapper before executing the command.
        dataSourceConnection.Open();
        var dataSourceCommand = dataSourceConnection.CreateCommand();
        dataSourceCommand.CommandText = queryWithParameters;
        
        var paramMapper = new MsSqlQueryParameterMapper();
        dataSourceCommand.Parameters.AddRange(paramMapper.CreateMap(queryParameters));
        
        var dataSourceReader = await dataSourceCommand.ExecuteReaderAsync(cToken);

        var result = new QueryResultStreaming((await GetReaderFieldsDataAsync(dataSourceReader, cToken)).ToArray(),
            dataSourceReader.AsEnumerable());
        
        result.AttachDisposables([dataSourceReader, dataSourceCommand, dataSourceConnection]);

        return result;
    }
    
    public override Task<QueryResultStreaming> GetQueryResultStreamedAsync(string readingQuery, string? userName = null,
        CancellationToken cToken = default)
    {
        // Without a data source the query runs against the data warehouse connection string.
        var dataSourceConnectionString = GetDataWarehouseConnectionString();
        
        return GetQueryResultStreamedInternalAsync(dataSourceConnectionString, readingQuery, cToken);
    }

    #endregion Streaming query results

    #region Modify Queries

    public override Task<string> ModifyQueryForeStorableDotnetTypesAsync(DataSource dataSource, string query,
        CancellationToken cToken = default)
    {
        // The modifier gets this handler, the data source's connection string and the connection
        // factory, and rewrites the query columns into values that can be stored as doubles.
        return new MSSQLQueryModifier(this, GetConnectionStringFromParameters(dataSource.Parameters), DBConnectionsFactory)
            .ModifyQueryColumnsToStorableDoubleValuesAsync(query, cToken);
    }

    #endregion
}

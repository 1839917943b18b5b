using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using System.Data.Odbc;
using Microsoft.AspNetCore.Http;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// Apache Hive data source handler.
/// Provides connection creation, querying and expression building tools for Apache Hive.
/// </summary>
public class ApacheHiveDataHandler : AbstractDatabaseHandler
{
    /// <summary>
    /// Apache Hive command builder.
    /// </summary>
    public override ApacheExpressionBuilder ExpressionBuilder => _expressionBuilder;
    private readonly ApacheExpressionBuilder _expressionBuilder = new();

    /// <summary>
    /// Type of data source handled by the handler.
    /// </summary>
    public override DataSourceType Type => DataSourceType.ApacheHive;

    /// <summary>
    /// Maximum number of columns in Apache Hive table.
    /// </summary>
    public override int MaxNumberOfColumns => 0;

    /// <summary>
    /// Paramater name of external Apache Hive server.
    /// </summary>
    public override string ServerParamName => "Host";

    /// <summary>
    /// Name of db handled by handler.
    /// </summary>
    public override string DbmsName => "ApacheHive";

    /// <summary>
    /// Symbol used for quoting SQL identifiers (such as column and table names) for Apache Hive database.
    /// </summary>
    public override char QuoteSymbol => '`';
    
    /// <summary>
    /// Name of parameter database.
    /// </summary>
    private const string DATABASE_PARAM_NAME = "Database";
    
    /// <summary>
    /// Name of parameter USER ID.
    /// </summary>
    private const string UID_PARAM_NAME = "Uid";
    
    /// <summary>
    /// Name of parameter password.
    /// </summary>
    private const string PWD_PARAM_NAME = "Pwd";
    
    /// <summary>
    /// Name of port parameter.
    /// </summary>
    private const string PORT_PARAM_NAME = "Port";

    /// <summary>
    /// Name of timeout parameter.
    /// </summary>
    private const string TIMEOUT_PARAM_NAME = "QueryTimeoutOverride";

    /// <summary>
    /// Name of trusted connection parameter.
    /// </summary>
    private const string TRUSTED_CONNECTION_PARAM_NAME = "Trusted_Connection";
    
    /// <summary>
    /// Name of trusted server certificate parameter.
    /// </summary>
    private const string TRUST_SERVER_CERTIFICATE_PARAM_NAME = "TrustServerCertificate";
    
    /// <summary>
    /// Name of other connection parameters.
    /// </summary>
    private const string OTHER_PARAMETERS_PARAM_NAME = "OtherParameters";
    
    /// <summary>
    /// Name of Kerberos FQDN parameter.
    /// </summary>
    private const string KERBEROS_FQDN_PARAM_NAME = "KrbHostFQDN";
    
    /// <summary>
    /// Name of Kerberos realm parameter.
    /// </summary>
    private const string KERBEROS_REALM_PARAM_NAME = "KrbRealm";
    
    /// <summary>
    /// Name of query.
    /// </summary>
    private const string QUERY = "Query: {Query}";
    
    /// <summary>
    /// Common error message for ODBC query.
    /// </summary>
    private const string ODBC_QUERY_ERROR = "ODBC Query Error.";
    
    /// <summary>
    /// Common error message for ODBC query.
    /// </summary>
    private const string COMMON_QUERY_ERROR_MESSAGE = "ODBC Query Error. Query: {Query}";
    
    /// <summary>
    /// Name of Kerberos service name parameter.
    /// </summary>
    private const string KERBEROS_SERVICE_NAME_PARAM_NAME = "KrbServiceName";
    
    /// <summary>
    /// Driver name.
    /// </summary>
    private const string DRIVER_NAME = "Cloudera ODBC Driver for Apache Hive";

    /// <summary>
    /// Retrieves the list of required parameter names for the data source.
    /// Required parameters are determined by filtering the available data source parameters
    /// to only those marked as required, then extracting their names into an array.
    /// Used during validation and parameter completeness checks.
    /// </summary>
    /// <returns>Array of parameter names that must be provided for a successful connection.</returns>
    protected override string[] GetRequiredParameters() =>
        GetDataSourceParameters()
            .Where(p => p.Required)
            .Select(p => p.Name)
            .ToArray();

    /// <summary>
    /// Creates a connection string with empty values for all parameters.
    /// This method is primarily used for initializing new data source configurations
    /// where credentials and specific database settings need to be filled in later.
    /// </summary>
    /// <returns>Base connection string template for Apache Hive.</returns>
    public override string GetEmptyConnectionString()
    {
        var driverName = GetActualDriverName();

        // The doubled braces emit literal braces, giving "Driver={name};Host=;Port=;UID=;PWD=;".
        // With no matching driver installed this becomes "Driver={};".
        return $"Driver={{{driverName}}};Host=;{PORT_PARAM_NAME}=;UID=;PWD=;";
    }

    /// <summary>
    /// Get actual driver name.
    /// </summary>
    /// <returns>Actual driver name.</returns>
    protected virtual string GetActualDriverName()
    {
        // Matching is by substring, so any installed name containing DRIVER_NAME qualifies and the
        // first one in the returned order wins. The result is null when none matches.
        var driverName = OdbcHelper
            .GetInstalledOdbcDriverNames(Settings.DatabaseSettings)
            .FirstOrDefault(f => f != null && f.Contains(DRIVER_NAME));
        return driverName;
    }

    /// <summary>
    /// Retrieves the available data source parameters for Apache Hive connections.
    /// </summary>
    /// <returns>List of available parameters each containing the name and description</returns>
    public override List<ParameterWithLocalization> GetDataSourceParameters() =>
    [
        new()
        {
            Name = ServerParamName,
            LocalizedName = Localizer[ServerParamName],
            Type = "text",
            Required = true
        },
        new()
        {
            Name = DATABASE_PARAM_NAME,
            LocalizedName = Localizer[DATABASE_PARAM_NAME],
            Type = "text",
            Required = false
        },
        new()
        {
            Name = UID_PARAM_NAME,
            LocalizedName = Localizer["UserId"],
            Type = "text",
            Required = false
        },
        new()
        {
            Name = PWD_PARAM_NAME,
            LocalizedName = Localizer["Password"],
            Type = "password",
            IsEncrypted = true,
            Required = false
        },
        new()
        {
            Name = PORT_PARAM_NAME,
            LocalizedName = Localizer[PORT_PARAM_NAME],
            Type = "number",
            Required = false
        },
        new()
        {
            Name = TIMEOUT_PARAM_NAME,
            LocalizedName = Localizer["Timeout"],
            Type = "number",
            Required = false
        },
        new()
        {
            Name = TRUSTED_CONNECTION_PARAM_NAME,
            LocalizedName = Localizer["TrustedConnection"],
            Type = "checkbox",
            Required = false
        },
        new()
        {
            Name = KERBEROS_FQDN_PARAM_NAME,
            LocalizedName = Localizer["KerberosFQDN"],
            Type = "text",
            Required = false
        },
        new()
        {
            Name = KERBEROS_REALM_PARAM_NAME,
            LocalizedName = Localizer["KerberosRealm"],
            Type = "text",
            Required = false
        },
        new()
        {
            Name = KERBEROS_SERVICE_NAME_PARAM_NAME,
            LocalizedName = Localizer["KerberosServiceName"],
            Type = "text",
            Required = false
        },
        new()
        {
            Name = TRUST_SERVER_CERTIFICATE_PARAM_NAME,
            LocalizedName = Localizer[TRUST_SERVER_CERTIFICATE_PARAM_NAME],
            Type = "checkbox",
            Required = false
        },
        new()
        {
            Name = OTHER_PARAMETERS_PARAM_NAME,
            LocalizedName = Localizer[OTHER_PARAMETERS_PARAM_NAME],
            Type = "text",
            Required = false
        }
    ];

    /// <summary>
    /// Retrieves the available query parameters for Apache Hive data sets.
    /// Returns a collection of parameter definitions that can be used when creating
    /// or configuring data sets that connect to Apache Hive data source.
    /// </summary>
    /// <returns>
    /// List of parameter definitions containing information about available
    /// query parameters, their types, and localized display names.
    /// </returns>
    public override List<ParameterWithLocalization> GetDataSetParameters()
    {
        // A data set needs both a query string and a schema name.
        return
        [
            new ParameterWithLocalization()
            {
                Name = "QueryString",
                LocalizedName = Localizer["QueryString"],
                Type = "text",
                Required = true
            },
            new ParameterWithLocalization()
            {
                Name = "SchemaName",
                LocalizedName = Localizer["SchemaName"],
                Type = "text",
                Required = true
            }
        ];
    }

    /// <summary>
    /// Constructs a connection string for Apache Hive using the provided field parameters. 
    /// </summary>
    private string GetConnectionStringFromFieldParameters(
        Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter>? previousParameters = null)
    {
        // The driver name may be null when none is installed. CheckConnectivity tests for this
        // before connecting.
        var builder = new OdbcConnectionStringBuilder();
        var driverName = GetActualDriverName();

        builder.Driver = driverName;
        // Host is the only required parameter and is indexed directly, so an absent key throws
        // KeyNotFoundException.
        builder[ServerParamName] = fieldParameters[ServerParamName];
        if (fieldParameters.TryGetValue(DATABASE_PARAM_NAME, out var databaseName))
        {
            builder[DATABASE_PARAM_NAME] = databaseName;
        }
        if (fieldParameters.TryGetValue(UID_PARAM_NAME, out var userName))
        {
            builder[UID_PARAM_NAME] = userName;
        }
        if (fieldParameters.TryGetValue(PWD_PARAM_NAME, out var pwd))
        {
            // The edit form always receives an empty password (see
            // PrepareDataSourceFieldParameters), so an empty value here means "keep the stored
            // one". The password is read back from the previous connection string, or null is
            // assigned when that string has none.
            if (string.IsNullOrEmpty(pwd) && previousParameters != null)
            {
                var previousParametersConnection = new OdbcConnectionStringBuilder(GetConnectionStringFromParameters(previousParameters));
                builder[PWD_PARAM_NAME] = previousParametersConnection.ContainsKey(PWD_PARAM_NAME)
                    ? previousParametersConnection[PWD_PARAM_NAME].ToString()
                    : null;
            } else
            {
                builder[PWD_PARAM_NAME] = pwd;
            }
        }
        if (fieldParameters.TryGetValue(PORT_PARAM_NAME, out var portStr))
        {
            // A present Port must parse as 0 to 65535. An empty or non-numeric value throws
            // FormatException, and a larger one throws OverflowException, so the whole save fails.
            builder[PORT_PARAM_NAME] = ushort.Parse(portStr);
        }
        // Unlike the port, a timeout that does not parse as 0 to 65535 is silently left out of the
        // connection string.
        if (fieldParameters.TryGetValue(TIMEOUT_PARAM_NAME, out var timeoutStr) && ushort.TryParse(timeoutStr, out var timeout))
        {
            builder[TIMEOUT_PARAM_NAME] = timeout;
        }
        if (fieldParameters.TryGetValue(TRUSTED_CONNECTION_PARAM_NAME, out var trustedConnection))
        {
            // Only "true" or "yes", in any case, enable it, and any other value, including empty,
            // writes "no". The stored "yes" is handed back to the form and parses the same way on
            // the next save.
            if (!string.IsNullOrEmpty(trustedConnection) &&
                (trustedConnection.ToLower() == "true" || trustedConnection.ToLower() == "yes"))
            {
                builder[TRUSTED_CONNECTION_PARAM_NAME] = "yes";
                // DelegateKrbCreds is the marker the query and streaming paths look for before
                // adding DelegationUID. Without it, queries do not run as the calling user.
                builder["AuthMech"] = "1";
                builder["DelegateKrbCreds"] = "1";
                // Enabling trusted connection requires the KrbHostFQDN, KrbRealm and
                // KrbServiceName keys in fieldParameters. A missing key throws
                // KeyNotFoundException, while an empty value is written as is.
                builder[KERBEROS_FQDN_PARAM_NAME] = fieldParameters[KERBEROS_FQDN_PARAM_NAME];
                builder[KERBEROS_REALM_PARAM_NAME] = fieldParameters[KERBEROS_REALM_PARAM_NAME];
                builder[KERBEROS_SERVICE_NAME_PARAM_NAME] = fieldParameters[KERBEROS_SERVICE_NAME_PARAM_NAME];
            }
            else
            {
                builder[TRUSTED_CONNECTION_PARAM_NAME] = "no";
            }
        }
        
        if (fieldParameters.TryGetValue(TRUST_SERVER_CERTIFICATE_PARAM_NAME, out var trustServerCertificate))
        {
            if (!string.IsNullOrEmpty(trustServerCertificate) &&
                (trustServerCertificate.ToLower() == "true" || trustServerCertificate.ToLower() == "yes"))
            {
                builder[TRUST_SERVER_CERTIFICATE_PARAM_NAME] = "yes";
            }
            else
            {
                builder[TRUST_SERVER_CERTIFICATE_PARAM_NAME] = "no";
            }
        }
        
        if (fieldParameters.TryGetValue(OTHER_PARAMETERS_PARAM_NAME, out var otherParametersStr))
        {
            // The text is appended raw and the builder reparses the whole string, so it must be
            // semicolon-separated key=value pairs. A malformed fragment makes this assignment
            // throw.
            builder.ConnectionString += ";" + otherParametersStr;
        }
        

        return builder.ConnectionString;
    }

    /// <summary>
    /// Prepares database connection parameters for Hive data source based on user-provided field values.
    /// This method constructs the connection string from the individual field parameters and encrypts it for secure storage.
    /// </summary>
    public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter>? previousParameters = null)
    {
        var connectionString = GetConnectionStringFromFieldParameters(fieldParameters, previousParameters);
        
        // The whole connection string, password included, is stored encrypted as one
        // ConnectionString parameter, and every individual field lives inside it.
        connectionString = CredentialsService.EncryptCredential(connectionString);
        
        return
        [
            new()
            {
                // This name must match the "ConnectionString" lookup used by export.
                Name = "ConnectionString",
                Value = connectionString,
            }
        ];
    }

    /// <summary>
    /// Generates a query construct to split a string into a new column.
    /// </summary>
    /// <remarks>
    /// Usage in partial query:
    /// SELECT split(csv_string, ',')[0] AS part1 FROM my_table;
    /// </remarks>
    public override string SplitNewColumn(
        string delimiter,
        string splitFieldAlias,
        string newFieldAlias,
        int position)
        => $"split({this.QuoteIdentifier(splitFieldAlias)}, '{delimiter?.Replace("\\", "\\\\").Replace("'", "\\'")}')[{position - 1}] AS {this.QuoteIdentifier(newFieldAlias)}";

    /// <summary>
    /// Constructs a database filter expression based on the specified filter type, values, and data type.
    /// </summary>
    /// <param name="fieldId">Id of filter cell.</param>
    /// <param name="filterType">The filter operation type.</param>
    /// <param name="values">Collection of comparison values used in the filter.</param>
    /// <param name="columnAlias">The field or column name to construct a filter for.</param>
    /// <param name="dataType">Data type of the field.</param>
    /// <param name="dsId">Id of filtering dataset.</param>
    /// <param name="filterMode">Mode of filtering.</param>
    public override string GetFilterExpression(
        int fieldId,
        FilterType filterType,
        List<string> values,
        string columnAlias,
        DataSetFieldDataType dataType,
        int dsId,
        QueryConstructionMode filterMode)
    {
        Expr result;
        if (filterMode == QueryConstructionMode.Model)
        {
            // In model mode the column is addressed by its generated alias; for example, dsId 7
            // and fieldId 12 give ds7_12.
            columnAlias = $"ds{dsId}_{fieldId}";
        }
        var formats = new Dictionary<DataSetFieldDataType, Func<DataSourceType, string>>
        {
            { DataSetFieldDataType.DateTime, CultureService.GetDateTimePattern },
            { DataSetFieldDataType.Time, CultureService.GetTimePattern },
            { DataSetFieldDataType.Date, CultureService.GetDatePattern }
        };
        var ms = new ApacheExpressionBuilder();
        var field = ms.Field(columnAlias);
        // Select is lazy. FirstOrDefault, Skip and every Tuple call rerun the projection, so it
        // must stay free of side effects.
        var exprValues = values.Select(v =>
        {
            if (FilterTypeExtension.IsPatternFilter(filterType))
            {
                return ms.String(FilterTypeExtension.BuildSqlLikePattern(filterType, v));
            }

            // A null value or the text "null" in any case becomes SQL NULL, and anything else
            // becomes a literal of the field's data type. Pattern filters bypass this and always
            // get a string.
            var nv = v?.ToLower();
            return nv is null or "null"
                ? ms.Null()
                : FilterTypeExtension.Literal(ms, dataType, v);
        });
        
        // Both are null when values is too short. secondValue is used only by InRange.
        var firstValue = exprValues.FirstOrDefault();
        var secondValue = exprValues.Skip(1).FirstOrDefault();
        // True for every type except Boolean and String. Range comparisons therefore apply only to
        // number, decimal and date/time fields, and on String they fall through to
        // NotSupportedException.
        Func<DataSetFieldDataType, bool> noConversionTypes = type =>
            type switch {
                DataSetFieldDataType.Boolean => false,
                DataSetFieldDataType.String => false,
                _ => true
            };
        
        // Arms are tried in order. The compare arm's inner switch covers only five filter types,
        // so IsCompareFilter must admit no others or a SwitchExpressionException is thrown.
        // NonNull and IsNull treat an empty string like NULL, while NotNull tests only for NULL.
        result = (filterType, dataType) switch
        {
            (FilterType.eq, _) => ms.Equal(field, firstValue),
            (FilterType.neq, _) => ms.NotEqual(field, firstValue),
            (FilterType.@in, _) => values.Contains("")
                ? ms.Or(ms.In(field, ms.Tuple(exprValues)), ms.Equal(ms.Coalesce(ms.ToString(field), ms.String($"{field}__NULL")), ms.String($"{field}__NULL")))
                : values.Contains("null") || values.Contains(null)
                    ? ms.Or(ms.In(field, ms.Tuple(exprValues)), ms.IsNull(field))
                    : ms.In(field, ms.Tuple(exprValues)),
            (FilterType.notin, _) => values.Contains("")
                ? ms.And(ms.NotIn(field, ms.Tuple(exprValues)), ms.NotEqual(ms.Coalesce(ms.ToString(field), ms.String($"{field}__NULL")), ms.String($"{field}__NULL")))
                : values.Contains("null") || values.Contains(null)
                    ? ms.And(ms.NotIn(field, ms.Tuple(exprValues)), ms.IsNotNull(field))
                    : ms.NotIn(field, ms.Tuple(exprValues)),
            (_, not DataSetFieldDataType.Boolean) when 
                FilterTypeExtension.IsCompareFilter(filterType)
                && noConversionTypes.Invoke(dataType) => filterType switch
            {
                FilterType.between => ms.Between(field, firstValue, secondValue),
                FilterType.lt => ms.LessThen(field, firstValue),
                FilterType.gt => ms.GreaterThen(field, firstValue),
                FilterType.lteq => ms.LessEqualThen(field, firstValue),
                FilterType.gteq => ms.GreaterEqualThen(field, firstValue),
            },
            (FilterType.like, _) or
            (FilterType.starts, _) or
            (FilterType.ends, _) when dataType == DataSetFieldDataType.String => ms.Like(
                ms.Lowercase(field),
                firstValue),
            (FilterType.notlike, _) or
            (FilterType.notstarts, _) or
            (FilterType.notends, _) when dataType == DataSetFieldDataType.String => ms.NotLike(
                ms.Lowercase(field),
                firstValue),
            (FilterType.notnullstrict, _) => ms.And(ms.IsNotNull(field), ms.NotEqual(ms.ToString(field), ms.String(""))),
            (FilterType.isnull, _) => ms.Or(ms.IsNull(field), ms.Equal(ms.ToString(field), ms.String(""))),
            (FilterType.@notnull, _) => ms.IsNotNull(field),
            _ => throw new NotSupportedException($"Condition {filterType} on type {dataType} is not supported"),
        };

        // Parenthesised so the caller can join several filters with AND/OR without precedence
        // changes.
        return $"({result.Expression})";
    }

    /// <summary>
    /// Converts database connection parameters from dta source into field parameters for user input.
    /// </summary>
    public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false)
    {
        var result = new Dictionary<string, string>();
        var availableParams = GetDataSourceParameters();
        var connectionStringParser = new OdbcConnectionStringBuilder(GetConnectionStringFromParameters(dataSourceParameters));
        var otherParameters = new List<string>();
        foreach (string key in connectionStringParser.Keys)
        {
            var matchedParam = availableParams.FirstOrDefault(f => f.Name.ToLower() == key.ToLower());
            if (matchedParam != null)
            {
                // Keys are matched case-insensitively and stored under the declared parameter
                // name. Encrypted parameters such as the password are never sent back to the form.
                result[matchedParam.Name] = matchedParam.IsEncrypted ? string.Empty : connectionStringParser[matchedParam.Name].ToString();
                continue;
            }

            // Keys this handler writes itself are kept out of OtherParameters so they are not
            // appended twice when the form is saved again. This comparison is case-sensitive
            // against the parsed key.
            var predefinedParams = new[] { "Dsn", "Driver", "authmech", "delegationuid", "delegatekrbcreds" };
            if (!predefinedParams.Contains(key))
            {
                // Entries are joined with ';', as in "a = 1;b = 2", and return through
                // OtherParameters as raw text on the next save.
                otherParameters.Add($"{key} = {connectionStringParser[key]}");
            }
        }

        if (otherParameters.Count > 0)
        {
            result.Add(OTHER_PARAMETERS_PARAM_NAME, string.Join(';', otherParameters));
        }

        return result;
    }

    /// <summary>
    /// Gets data source parameter information for export based on the isEncrypted flag.
    /// </summary>
    /// <param name="dataSourceParameters">Parameters of data source</param>
    public override List<DataSourceParameterExportView> GetDataSourceParameterForExport(IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        try
        {
            var connectionStringParameter = dataSourceParameters.FirstOrDefault(f => f.Name == "ConnectionString");
        
            if (connectionStringParameter is not null)
            {
                // Passwords are cleared after decrypting, and if nothing remains the empty
                // template is exported instead.
                var connectionString = CredentialsService.DecryptCredential(connectionStringParameter.Value);
                connectionString = DataHandlerHelper.ClearPasswordValuesInConnectionString(connectionString); 
                return
                [
                    new()
                    {
                        Name = "ConnectionString", 
                        Value = string.IsNullOrEmpty(connectionString) ? GetEmptyConnectionString() : connectionString
                    }
                ];
            }

            // Fallback for parameter sets without a ConnectionString entry: every parameter except
            // Pwd, matched case-insensitively, is exported as stored.
            var notExportableParamKeys = new[]
            {
                PWD_PARAM_NAME.ToLower()
            };
            return dataSourceParameters
                .Where(p => !notExportableParamKeys.Contains(p.Name.ToLower()))
                .Select(p => new DataSourceParameterExportView() { Name = p.Name, Value = p.Value })
                .ToList();
        }
        catch (Exception)
        {
            // Any failure, decryption included, yields the empty template, so export still
            // completes.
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
    /// Checks connection asynchronously.
    /// </summary>
    /// <param name="fieldParameters">Parameters from UI.</param>
    /// <param name="previousParameters">Previous data source parameters.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>Pair of success flag and the exception raised, if any.</returns>
    /// <exception cref="DriverNotFoundException">Exception when driver is not found.</exception>
    public override async Task<KeyValuePair<bool, Exception?>> CheckConnectivity(
        Dictionary<string, string>? fieldParameters,
        IEnumerable<DataSourceParameter>? previousParameters = null,
        CancellationToken cToken = default)
    {
        try
        {
            // Tested first so that a missing driver is reported as DriverNotFoundException rather
            // than as a driver manager error.
            if (string.IsNullOrEmpty(GetActualDriverName()))
            {
                throw new DriverNotFoundException(Localizer["DriverIsNotFound", DRIVER_NAME]);
            }
            // Without form fields, the stored parameters are tested instead.
            var connectionString = fieldParameters != null 
                ? GetConnectionStringFromFieldParameters(fieldParameters, previousParameters)
                : GetConnectionStringFromParameters(previousParameters);
            await using var con = new OdbcConnection(connectionString);
            await con.OpenAsync(cToken);
            await con.CloseAsync();
            return new KeyValuePair<bool, Exception?>(true, null);
        }
        catch (Exception exception)
        {
            // Every failure, including cancellation, comes back as a false result carrying the
            // exception, and nothing is thrown to the caller.
            return new KeyValuePair<bool, Exception?>(false, exception);
        }
    }

    /// <summary>
    /// Runs a built query and returns the whole result in memory.
    /// </summary>
    protected override async Task<QueryResult> CalculateQueryResultAsync(
        string connectionString,
        QueryBuilder query,
        int? maxRows,
        bool kerberosFlow = false,
        string? userName = null,
        CancellationToken cToken = default)
    {
        // Service data already carries its result, so no connection is opened.
        if (query is ServiceDataBuilder sdb)
        {
            return sdb.QueryResult;
        }
        var executedQuery = query;
        if (maxRows is > 0)
        {
            // The limit is applied to a clone, so the caller's builder is untouched and the result
            // is labelled with the original query text.
            executedQuery = query.Clone().AddLimitOffset(limit: maxRows, wrapQuery: true);
        }

        try
        {
            using var _ = TraceEventsLogger.DeriveTraceEventsLogScope("Getting Hive ODBC query result", $"Query: {executedQuery}");
            
            var builder = new OdbcConnectionStringBuilder(connectionString);
            // Only connections saved with trusted connection carry DelegateKrbCreds. The current
            // user's name takes precedence, and the userName argument is used only when it is
            // empty.
            if (builder.ContainsKey("DelegateKrbCreds"))
            {
                var username = UsersService.GetCurrentUserName();
                builder["DelegationUID"] = !string.IsNullOrEmpty(username) ? username : userName;
                connectionString = builder.ToString();
            }
            
            // maxRows is also passed to the reader loop, which caps rows independently of the SQL
            // limit.
            return new QueryResult(await GetQueryResultUtil(connectionString, executedQuery.ToString(), maxRows), query.ToString(), FromCacheState.Raw);
        }
        catch (Exception ex)
        {
            // Logs the original query rather than the limited one, then rethrows.
            Logger.LogError(ex, COMMON_QUERY_ERROR_MESSAGE, query);
            throw;
        }
    }
    
    /// <summary>
    /// Get result of query.
    /// </summary>
    /// <param name="connectionString">Connection string.</param>
    /// <param name="queryString">Query string.</param>
    /// <param name="maxRows">Maximum number of rows.</param>
    public async Task<QueryData> GetQueryResultUtil(string connectionString, string queryString, int? maxRows)
    {
        try
        {
            await using OdbcConnection connection = new(connectionString);
            // No cancellation token reaches this path, so opening and reading run to completion.
            await connection.OpenAsync();
            var queryData = await GetQueryData(connection, queryString, maxRows);
            await connection.CloseAsync();
            return queryData;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, COMMON_QUERY_ERROR_MESSAGE, queryString);
            throw;
        }
    }
    
    /// <summary>
    /// Extracts field metadata from a data reader.
    /// </summary>
    /// <param name="reader">Data reader.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>List of query field data.</returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    private async Task<List<QueryFieldData>> GetReaderFieldsDataAsync(
        DbDataReader reader,
        CancellationToken cToken = default)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        // The column schema can only be read from an open reader.
        if (reader.IsClosed)
        {
            throw new ArgumentException("Reader was closed when trying to get query fields information.");
        }

        var columnsSchema = await reader.GetColumnSchemaAsync(cToken);
        var fieldsData = new List<QueryFieldData>(columnsSchema.Count);
        foreach (var column in columnsSchema)
        {
            var dataType = ConvertOdbcColumnDataType(column);
            var fieldName = column.ColumnName;
            // Qualified names keep only their last segment; for example, "orders.amount" becomes
            // "amount".
            if (fieldName.Contains('.'))
            {
                fieldName = fieldName.Split(".").Last();
            }

            if (dataType != null)
            {
                // Nullable is true unless the schema explicitly reports false.
                fieldsData.Add(new QueryFieldData()
                {
                    DataType = dataType.Value,
                    ColumnName = fieldName,
                    ColumnAlias = fieldName,
                    FieldType = column.IsExpression is true
                        ? DataSetFieldType.Function
                        : DataSetFieldType.Column,
                    Nullable = column.AllowDBNull is null or true
                });
            }
        }
        
        return fieldsData;
    }
    
    /// <summary>
    /// Gets query data from the reader using synchronous methods.
    /// Processes rows from the reader into a QueryData object containing headers and row data.
    /// </summary>
    /// <param name="connection">Opened connection.</param>
    /// <param name="executedQueryString">Query string.</param>
    /// <param name="maxRows">Max rows to fetch.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>Object with query result data.</returns>
    private async Task<QueryData> GetQueryData(OdbcConnection connection, string executedQueryString, int? maxRows, CancellationToken cToken = default)
    {
        var queryData = new QueryData();
        OdbcCommand command = new OdbcCommand(executedQueryString, connection);
        await using OdbcDataReader dr = command.ExecuteReader();

        queryData.FieldData = await GetReaderFieldsDataAsync(dr, cToken);
        var rowCount = 0; 
        // Read runs before the count test, so when the limit is reached one more row is fetched
        // and dropped. A maxRows of null or 0 means no limit.
        while (dr.Read() && (maxRows == null || maxRows == 0 || rowCount < maxRows))
        {
            var row = new List<string>();
            for (int i = 0; i < dr.FieldCount; i++)
            {
                // A database NULL arrives as DBNull.Value, not null. It still passes the null
                // check below and goes through the formatting branches.
                var value = dr.GetValue(i);
                string stringValue = null;

                if (value != null)
                {
                    // FieldData is indexed by column ordinal. This lines up with the reader only
                    // because ConvertOdbcColumnDataType never returns null, so
                    // GetReaderFieldsDataAsync adds exactly one entry per column.
                    if (queryData.FieldData[i].DataType == DataSetFieldDataType.DateTime)
                    {
                        stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                    }
                    else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Date)
                    {
                        stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                    }
                    else if (queryData.FieldData[i].DataType == DataSetFieldDataType.Time)
                    {
                        stringValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                    }
                    else if (value is byte[] binaryValue)
                    {
                        stringValue = QueryDataValueFormatter.FormatBinaryValue(binaryValue);
                    }
                    else
                    {
                        stringValue = value.ToString();
                    }
                }

                row.Add(stringValue);
            }

            // The key is the zero-based row number.
            queryData.QueryResult.Add(rowCount, row.ToArray());
            rowCount++;
        }

        return queryData;
    }

    /// <summary>
    /// Converts the .NET type of an ODBC result column to the corresponding ZaldeTec DataSetFieldDataType enum.
    /// Maps numeric, date/time, boolean, binary and other types to their
    /// equivalent ZaldeTec data types for proper data handling and display.
    /// </summary>
    /// <param name="columnData">Data types of db column in column schema.</param>
    /// <returns>The corresponding ZaldeTec data type, or null if no mapping exists.</returns>
    private DataSetFieldDataType? ConvertOdbcColumnDataType(DbColumn columnData)
    {
        DataSetFieldDataType? dataType = null;
        var type = columnData.DataType;
        Type[] numberTypes = [
            typeof(sbyte),
            typeof(byte),
            typeof(short),
            typeof(ushort),
            typeof(int),
            typeof(uint),
            typeof(long),
            typeof(ulong)];
        Type[] numberNullableTypes =[
            typeof(sbyte?),
            typeof(byte?),
            typeof(short?),
            typeof(ushort?),
            typeof(int?),
            typeof(uint?),
            typeof(long?),
            typeof(ulong?)];
        Type[] floatNumberTypes =[
            typeof(float),
            typeof(double),
            typeof(decimal)];
        Type[] floatNumberNullableTypes = [
            typeof(float?),
            typeof(double?),
            typeof(decimal?)];
        // Date and time types are tested before the numeric ones, and nullable forms are accepted
        // throughout.
        if (type == typeof(DateOnly) ||
            type == typeof(DateOnly?))
        {
            dataType = DataSetFieldDataType.Date;
        } else if (type == typeof(TimeOnly) ||
                   type == typeof(TimeOnly?))
        {
            dataType = DataSetFieldDataType.Time;
            
        } else if (numberTypes.Contains(type) ||
            numberNullableTypes.Contains(type))
        {
            dataType = DataSetFieldDataType.Numeric;
        } else if (floatNumberTypes.Contains(type) ||
                   floatNumberNullableTypes.Contains(type))
        {
            dataType = DataSetFieldDataType.Decimal; 
        } else if (type == typeof(DateTime) ||
                   type == typeof(DateTimeOffset))
        {
            dataType = DataSetFieldDataType.DateTime;
        } else if (type == typeof(DateTime?) ||
                   type == typeof(DateTimeOffset?))
        {
            dataType = DataSetFieldDataType.DateTime;
        } else if (type == typeof(string))
        {
            dataType = DataSetFieldDataType.String;
        } else if (type == typeof(TimeSpan))
        {
            dataType = DataSetFieldDataType.Time;
        } else if (type == typeof(byte[]) ||
                   type == typeof(byte))
        {
            dataType = DataSetFieldDataType.String;
        } else if (type == typeof(bool))
        {
            dataType = DataSetFieldDataType.Boolean;
        } else if (type == typeof(Guid))
        {
            dataType = DataSetFieldDataType.String;
        } else
        {
            // Anything unmatched maps to String, so this method never returns null.
            dataType = DataSetFieldDataType.String;
        }
        return dataType;
    }
    
    /// <summary>
    /// Retrieves column names and metadata from a specified table in Apache Hive.
    /// </summary>
    /// <param name="dataSource">Apache Hive data source configuration.</param>
    /// <param name="tableName">Name of table from which to retrieve column information.</param>
    /// <param name="cToken">Cancellation token.</param>
    public override async Task<KeyValuePair<string, List<QueryFieldData>>> GetColumnNamesFromTable(DataSource dataSource, string tableName, CancellationToken cToken = default)
    {
        var connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        // Each dot-separated part is quoted on its own; for example, sales.orders becomes
        // `sales`.`orders`.
        var encodedTableName = string.Join('.', tableName.Split(".").Select(QuoteIdentifier));
        string queryString = $"SELECT * FROM {encodedTableName}";
        var fieldData = new List<QueryFieldData>();
        var query = new QueryBuilder(this, queryString);
        // One row is enough, because only the column schema is read.
        query.AddLimitOffset(limit: 1);
        try
        {
            fieldData = await GetColumnNamesFromTableUtil(connectionString, query.ToString(), cToken);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed. The caller gets an empty field list together with
            // the unlimited query text.
            Logger.LogError(ex, COMMON_QUERY_ERROR_MESSAGE, query);
        }

        return new KeyValuePair<string, List<QueryFieldData>>(queryString, fieldData);
    }
    
    private async Task<List<QueryFieldData>> GetColumnNamesFromTableUtil(
        string connectionString,
        string queryString,
        CancellationToken cToken = default)
    {
        await using OdbcConnection connection = new(connectionString);
        await connection.OpenAsync(cToken);
        List<QueryFieldData> fieldData;

        try
        {
            fieldData = await GetColumnNamesQueryData(connection, queryString);
        }
        catch (OdbcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, COMMON_QUERY_ERROR_MESSAGE, queryString);
            throw;
        }

        // Skipped on failure, but await using still disposes the connection.
        await connection.CloseAsync();
        return fieldData;
    }
    
    /// <summary>
    /// Unlike GetReaderFieldsDataAsync, names keep any dotted prefix and Nullable is left unset.
    /// </summary>
    private async Task<List<QueryFieldData>> GetColumnNamesQueryData(OdbcConnection connection, string queryString)
    {
        var fieldData = new List<QueryFieldData>();
        OdbcCommand command = new OdbcCommand(queryString, connection);
        await using OdbcDataReader dr = command.ExecuteReader();
        var columnSchema = await dr.GetColumnSchemaAsync();
        foreach (var column in columnSchema)
        {
            var dataType = ConvertOdbcColumnDataType(column);
            if (dataType != null)
            {
                fieldData.Add(new QueryFieldData()
                {
                    DataType = dataType.Value,
                    ColumnName = column.ColumnName,
                    ColumnAlias = column.ColumnName,
                    FieldType = column.IsExpression == true
                        ? DataSetFieldType.Function
                        : DataSetFieldType.Column
                });
            }
        }
        
        return fieldData;
    }

    /// <summary>
    /// Retrieves query results as a streamed operation from the Apache Hive data source.
    /// This method establishes a connection to the specified Apache Hive data source, executes the provided SQL query,
    /// and returns the results in a streaming format suitable for handling large datasets efficiently.
    /// The returned QueryResultStreaming object manages the underlying database connection, command execution,
    /// and data reader resources to ensure proper resource disposal when the operation is complete.
    /// </summary>
    /// <param name="dataSource">Data source containing connection parameters and Apache Hive configuration.</param>
    /// <param name="readingQuery">SQL query string to execute against the Apache Hive data source.</param>
    /// <param name="userName">Optional user name for delegation in Kerberos flow.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>QueryResultStreaming containing the query results in a streaming format with proper resource management.</returns>
    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(DataSource dataSource, string readingQuery, string? userName = null, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));
        ArgumentNullException.ThrowIfNull(dataSource.Parameters, nameof(dataSource.Parameters));
        var connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        var builder = new OdbcConnectionStringBuilder(connectionString);
        if (builder.ContainsKey("DelegateKrbCreds"))
        {
            var username = UsersService.GetCurrentUserName();
            builder["DelegationUID"] = !string.IsNullOrEmpty(username) ? username : userName;
            connectionString = builder.ToString();
        }

        // Not disposed here; ownership is handed to the streaming result below.
        var dataSourceOdbcConnection = new OdbcConnection(connectionString);
        await dataSourceOdbcConnection.OpenAsync(cToken);

        var dataSourceCommand = dataSourceOdbcConnection.CreateCommand();
        dataSourceCommand.CommandText = readingQuery;

        var dataSourceReader = await dataSourceCommand.ExecuteReaderAsync(cToken);

        // Field metadata is read before any row is consumed, and rows are read only as the result
        // is enumerated.
        var queryResultStreaming = new QueryResultStreaming((await GetReaderFieldsDataAsync(dataSourceReader, cToken)).ToArray(),
            dataSourceReader.AsEnumerable());
        // Reader, command and connection stay open until the streaming result is disposed, which
        // disposes them.
        queryResultStreaming.AttachDisposables([dataSourceReader, dataSourceCommand, dataSourceOdbcConnection]);

        return queryResultStreaming;

    }

    /// <summary>
    /// Retrieves query results as a streamed operation from the Apache Hive data source with parameterized queries.
    /// This method establishes a connection to the specified Apache Hive data source, processes query parameters,
    /// executes the provided SQL query with parameter substitution, and returns results in a streaming format
    /// suitable for handling large datasets efficiently.
    /// </summary>
    /// <param name="dataSource">Data source containing connection parameters and Apache Hive configuration.</param>
    /// <param name="queryWithParameters">SQL query string with parameter placeholders to be replaced with actual values.</param>
    /// <param name="userName">Optional user name for delegation in Kerberos flow.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <param name="queryParameters">Collection of parameter name-value pairs to substitute in the query string.</param>
    /// <returns>QueryResultStreaming containing the query results in a streaming format with proper resource management.</returns>
    public override async Task<QueryResultStreaming> GetQueryResultStreamedAsync(
        DataSource dataSource,
        string queryWithParameters,
        string? userName = null,
        CancellationToken cToken = default,
        params QueryParameter[] queryParameters)
    {
        ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));
        ArgumentNullException.ThrowIfNull(dataSource.Parameters, nameof(dataSource.Parameters));
        ArgumentNullException.ThrowIfNull(queryParameters, nameof(queryParameters));

        var connectionString = GetConnectionStringFromParameters(dataSource.Parameters);
        var builder = new OdbcConnectionStringBuilder(connectionString);
        if (builder.ContainsKey("DelegateKrbCreds"))
        {
            var username = UsersService.GetCurrentUserName();
            builder["DelegationUID"] = !string.IsNullOrEmpty(username) ? username : userName;
            connectionString = builder.ToString();
        }

        var dataSourceOdbcConnection = new OdbcConnection(connectionString);

        await dataSourceOdbcConnection.OpenAsync(cToken);

        var dataSourceCommand = dataSourceOdbcConnection.CreateCommand();
        foreach (var queryParameter in queryParameters)
        {
            // Placeholders are replaced by rendered literals in parameter order. Each Replace
            // scans the whole text, including literals inserted by earlier parameters.
            var parameterString = GetParameterString(queryParameter.Name);
            ApacheExpressionBuilder handler = new();
            // Every numeric type is rendered through double, and null becomes SQL NULL.
            var expr = queryParameter.Value switch
            {
                null => handler.Null(),
                DateTime i => handler.DateTime(i),
                DateOnly i => handler.Date(i),
                ushort or uint or ulong or short or int or long or byte or sbyte or float or double or decimal =>
                    handler.Number(double.Parse(queryParameter.Value.ToString())),
                string s => handler.String(s),
                bool b => handler.Boolean(b),
                _ => throw new ArgumentException($"Unsupported query value parameter type '{queryParameter.Value.GetType().Name}'")
            };
            queryWithParameters = queryWithParameters.Replace(parameterString, expr.ToString());
        }
        
        dataSourceCommand.CommandText = queryWithParameters;

        var dataSourceReader = await dataSourceCommand.ExecuteReaderAsync(cToken);

        var queryResultStreaming = new QueryResultStreaming((await GetReaderFieldsDataAsync(dataSourceReader, cToken)).ToArray(), dataSourceReader.AsEnumerable());
        queryResultStreaming.AttachDisposables([dataSourceReader, dataSourceCommand, dataSourceOdbcConnection]);

        return queryResultStreaming;
    }

    protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string? connectionString)
    {
        // A null string yields an empty builder to be filled in later.
        return connectionString != null
            ? new OdbcConnectionStringBuilder(connectionString)
            : new OdbcConnectionStringBuilder();
    }

    protected override DbConnection CreateConnection(string? connectionString)
    {
        return connectionString != null
            ? new OdbcConnection(connectionString)
            : new OdbcConnection();
    }

    /// <summary>
    /// Retrieves the default LIMIT/OFFSET suffix for Apache Hive database.
    /// </summary>
    public override string GetDefaultOffset()
    {
        // Hive gets no default LIMIT/OFFSET suffix; row limits come from AddLimitOffset calls.
        return string.Empty;
    }
    
    /// <inheritdoc />
    public override string GetCastedStatementRepresentation(string arg, DataSetFieldDataType newDataType,
        DataSetFieldDataType oldDataType, DataSource? dataSource = null,
        string? culture = null, string? pattern = null)
    {
        // Time is cast to TIMESTAMP and Number to INT. Any type outside this map throws
        // ArgumentOutOfRangeException.
        var dataType = newDataType switch
        {
            DataSetFieldDataType.String => "STRING",
            DataSetFieldDataType.Numeric => "INT",
            DataSetFieldDataType.DateTime => "TIMESTAMP",
            DataSetFieldDataType.Date => "DATE",
            DataSetFieldDataType.Time => "TIMESTAMP",
            DataSetFieldDataType.Decimal => "DOUBLE",
            DataSetFieldDataType.Boolean => "BOOLEAN",
            _ => throw new ArgumentOutOfRangeException()
        };
        return $"CAST({arg} AS {dataType})";
    }

    /// <summary>
    /// Handler for Apache Hive that provides query execution capabilities through ODBC
    /// connections. Implements the ODBC-based database handler interface for executing
    /// queries and managing data retrieval operations on Apache Hive servers.
    /// </summary>
    public sealed class OdbcHandler : ODBC.OdbcDataHandler
    {
        /// <summary>
        /// Database handler instance for Apache Hive operations. This read-only property provides
        /// access to the ApacheHiveDataHandler used for executing queries and managing data
        /// operations against Apache Hive servers through ODBC connections.
        /// </summary>
        private ApacheHiveDataHandler DbHandler { get; } = new();
        
        /// <inheritdoc />
        public override DataSourceType Type => DataSourceType.OdbcHive;

        /// <inheritdoc />
        public override string DbmsName => GetOdbcDbmsName(DbHandler.DbmsName);
        
        /// <inheritdoc />
        public override int MaxNumberOfColumns => DbHandler.MaxNumberOfColumns;
        
        /// <inheritdoc />
        public override string SplitNewColumn(
            string delimiter,
            string splitFieldAlias,
            string newFieldAlias,
            int position)
            => DbHandler.SplitNewColumn(delimiter, splitFieldAlias, newFieldAlias, position);
        
        /// <summary>
        /// Delegating keeps the SQL for HiveOdbc identical to the Hive handler's.
        /// </summary>
        public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
        {
            return DbHandler.ConstructLimitOffsetPart(limit, offset, query);
        }
        
        /// <inheritdoc />
        public override string GetDefaultOffset()
        {
            return DbHandler.GetDefaultOffset();
        }
        
        protected override Task<QueryResult> CalculateQueryResultAsync(
            string connectionString,
            QueryBuilder query,
            int? maxRows,
            bool kerberosFlow = false,
            string? userName = null,
            CancellationToken cToken = default)
        {
            // Routes execution through the Hive handler, so Kerberos delegation and row capping
            // apply to HiveOdbc too.
            return DbHandler.CalculateQueryResultAsync(connectionString, query, maxRows, kerberosFlow, userName, cToken);
        }
    }
}

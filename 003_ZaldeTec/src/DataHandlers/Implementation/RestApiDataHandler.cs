/*
 * Connects a REST endpoint as a tabular data source. It declares the connection settings a user
 * fills in, stores them with the Password and Token values encrypted and the timeout clamped, and
 * turns them into a single HTTP GET or POST through GetHttpResponse. CheckConnectivity,
 * GetTableName and GetQueryDataFromAPI each first rebuild a plain-text name-to-value dictionary,
 * restoring or decrypting stored secrets, before calling it. A response is parsed as XML when its
 * Content-Type says so and as JSON otherwise. The resulting DataTable becomes field metadata plus
 * string rows, paged in memory by an optional offset and row limit.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.Entities;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// The parameter-name constants below serve three roles: keys of every parameter dictionary handled
/// here, form field names, and localization keys.
/// </summary>
public sealed class RestApiDataHandler : AbstractDataHandler, IRestAPIDataSource
{
    private const string URL_PARAMETER_NAME = "Url";
    private const string TIMEOUT_PARAMETER_NAME = "Timeout";
    private const string METHOD_PARAMETER_NAME = "Method";
    private const string AUTHORIZATION_SCHEME_PARAMETER_NAME = "AuthorizationScheme";
    private const string LOGIN_PARAMETER_NAME = "Login";
    private const string PASSWORD_PARAMETER_NAME = "Password";
    private const string TOKEN_PARAMETER_NAME = "Token";
    private const string REQUEST_PARAMETERS_PARAMETER_NAME = "RequestParameters";
    private const string HEADER_PARAMETERS_PARAMETER_NAME = "HeaderParameters";
    private const string TABLENAME_PARAMETER_NAME = "TableName";
    /// <summary>
    /// The body named by this parameter is sent only for POST requests.
    /// </summary>
    private const string REQUEST_BODY_PARAMETR_NAME = "RequestBody";

    public override DataSourceType Type => DataSourceType.RestAPI;
    public override DataSourceCategory DataSourceCategory => DataSourceCategory.API;

    /// <summary>
    /// Builds the form descriptors for a REST source. Password and Token are the only entries
    /// flagged IsEncrypted, and that flag drives the blanking, encryption, decryption and export
    /// filtering elsewhere in the class.
    /// </summary>
    public override List<ParameterWithLocalization> GetDataSourceParameters()
    {
        var parameters = new List<ParameterWithLocalization>
        {
            new ()
            {
                Name = URL_PARAMETER_NAME,
                LocalizedName = Localizer[URL_PARAMETER_NAME],
                Required = true,
                Type = "text"
            },
            new ()
            {
                Name = TIMEOUT_PARAMETER_NAME,
                LocalizedName = Localizer[TIMEOUT_PARAMETER_NAME],
                Required = true,
                Type = "number"
            },
            new ()
            {
                Name = METHOD_PARAMETER_NAME,
                LocalizedName = Localizer[METHOD_PARAMETER_NAME],
                Type = "dropdown",
                Required = true,
                Options = new List<ParameterWithLocalization.ParameterOption>
                {
                    new ()
                    {
                        // These option values must match the case labels in GetHttpResponse
                        // exactly; any other method string makes it throw.
                        Value = "GET",
                        Title = "GET"
                    },
                    new ()
                    {
                        Value = "POST",
                        Title = "POST"
                    }
                }
            },
            new ()
            {
                Name = AUTHORIZATION_SCHEME_PARAMETER_NAME,
                LocalizedName = Localizer[AUTHORIZATION_SCHEME_PARAMETER_NAME],
                Type = "dropdown",
                Required = true,
                Options = new List<ParameterWithLocalization.ParameterOption>
                {
                    new ()
                    {
                        // "Anonymous" has no case in GetHttpResponse, so it sends no Authorization
                        // header. The Token option reuses the Token constant so that its value
                        // matches that switch's case label.
                        Value = "Anonymous",
                        Title = Localizer["Anonymous"]
                    },
                    new ()
                    {
                        Value = "Base",
                        Title = Localizer["Base"]
                    },
                    new ()
                    {
                        Value = TOKEN_PARAMETER_NAME,
                        Title = Localizer[TOKEN_PARAMETER_NAME]
                    }
                }
            },
            new ()
            {
                Name = LOGIN_PARAMETER_NAME,
                LocalizedName = Localizer[LOGIN_PARAMETER_NAME],
                Required = false,
                Type = "text"
            },
            new ()
            {
                Name = PASSWORD_PARAMETER_NAME,
                LocalizedName = Localizer[PASSWORD_PARAMETER_NAME],
                Required = false,
                Type = "password",
                IsEncrypted = true
            },
            new ()
            {
                Name = TOKEN_PARAMETER_NAME,
                LocalizedName = Localizer[TOKEN_PARAMETER_NAME],
                Required = false,
                Type = "password",
                IsEncrypted = true
            },
            new ()
            {
                Name = REQUEST_BODY_PARAMETR_NAME,
                LocalizedName = Localizer[REQUEST_BODY_PARAMETR_NAME],
                Required = false,
                Type = "textarea"
            },
            new ()
            {
                Name = REQUEST_PARAMETERS_PARAMETER_NAME,
                LocalizedName = Localizer[REQUEST_PARAMETERS_PARAMETER_NAME],
                Required = false,
                Type = "text"
            },
            new ()
            {
                Name = HEADER_PARAMETERS_PARAMETER_NAME,
                LocalizedName = Localizer[HEADER_PARAMETERS_PARAMETER_NAME],
                Required = false,
                Type = "text"
            },
            new ()
            {
                Name = TABLENAME_PARAMETER_NAME,
                LocalizedName = Localizer[TABLENAME_PARAMETER_NAME],
                Type = "text",
                Required = false
            }
        };

        return parameters;
    }

    /// <summary>
    /// A REST source has no dataset-level settings, so the list is empty.
    /// </summary>
    public override List<ParameterWithLocalization> GetDataSetParameters()
    {
        return new List<ParameterWithLocalization>();
    }

    /// <summary>
    /// Rebuilds and localizes the full descriptor list on each call, then keeps only the Password
    /// and Token entries.
    /// </summary>
    private List<ParameterWithLocalization> GetEncryptedDataSourceParameters()
    {
        var parameters = GetDataSourceParameters().Where(w => w.IsEncrypted).ToList();
        return parameters;
    }

    /// <summary>
    /// Produces values for the edit form. Each secret is overwritten with an empty string, and the
    /// indexer adds the key if it was absent, so ciphertext never reaches the form. A blank secret
    /// coming back from the form then means "keep the stored value". ToDictionary throws if two
    /// stored parameters share a name.
    /// </summary>
    public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters,
        bool isNeedPassword = false)
    {
        var fieldParameters = dataSourceParameters.ToDictionary(k => k.Name, v => v.Value);

        foreach (var parameter in GetEncryptedDataSourceParameters())
        {
            fieldParameters[parameter.Name] = "";
        }

        return fieldParameters;
    }

    /// <summary>
    /// The inverse of the form preparation: it turns submitted values into stored rows. Non-empty
    /// secrets are encrypted, while blank ones are copied from the stored rows, which are already
    /// encrypted and so are not encrypted again.
    /// </summary>
    public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null)
    {
        var dbParameters = fieldParameters != null ? fieldParameters.Select(s => new DataSourceParameter { Name = s.Key, Value = s.Value }).ToList() : new List<DataSourceParameter>();

        foreach (var parameter in GetEncryptedDataSourceParameters().Where(w => dbParameters.Any(a => a.Name == w.Name)))
        {
            var dbParameter = dbParameters.First(f => f.Name == parameter.Name);
            if (string.IsNullOrEmpty(dbParameter.Value))
            {
                // When a secret arrives blank, previousParameters must contain a row with that
                // name; First throws otherwise.
                var previousDbParameter = previousParameters.First(f => f.Name == parameter.Name);
                dbParameter.Value = previousDbParameter.Value;
            }
            else
            {
                dbParameter.Value = CredentialsService.EncryptCredential(dbParameter.Value);
            }
        }

        // Clamps the timeout in seconds. For example, "1500" becomes "1000", "-5" and "abc" both
        // become "30", and "0" is kept, which GetHttpResponse treats as no timeout. If no Timeout
        // row exists, none is added.
        var timeout = dbParameters.FirstOrDefault(f => f.Name == TIMEOUT_PARAMETER_NAME);

        if (timeout is not null)
        {
            if (int.TryParse(timeout.Value, out var timeoutInt))
            {
                if (timeoutInt > 1000)
                {
                    timeout.Value = "1000";
                }
                else if (timeoutInt < 0)
                {
                    timeout.Value = "30";
                }
            }
            else
            {
                timeout.Value = "30";
            }
        }

        return dbParameters;
    }

    /// <summary>
    /// Sends one request built from a plain-text dictionary. The Timeout, AuthorizationScheme, Url
    /// and Method keys must be present, because the indexer throws KeyNotFoundException otherwise.
    /// The response is returned whatever its status, so callers call EnsureSuccessStatusCode
    /// themselves.
    /// </summary>
    private async Task<HttpResponseMessage> GetHttpResponse(
        Dictionary<string, string> parametersDictionary,
        CancellationToken cToken = default)
    {
        // int.Parse throws on a non-numeric value. Stored values have already been normalized by
        // the clamp in PrepareDataSourceDatabaseParameters.
        var timeout = int.Parse(parametersDictionary[TIMEOUT_PARAMETER_NAME]);

        var timeoutTime = timeout == 0 ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(timeout);

        var client = new HttpClient
        {
            Timeout = timeoutTime
        };

        // HeaderParameters must be a JSON object with string values, for example
        // {"X-Api-Key":"abc"}. Deserialize throws on nested or numeric values.
        if (parametersDictionary.TryGetValue(HEADER_PARAMETERS_PARAMETER_NAME, out var headersJsonData) &&
            !string.IsNullOrEmpty(headersJsonData))
        {
            var headerParameters = JsonSerializer.Deserialize<Dictionary<string, string>>(parametersDictionary[HEADER_PARAMETERS_PARAMETER_NAME]);

            foreach (var header in headerParameters)
            {
                client.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        // This runs after the custom headers are added, so setting the typed Authorization
        // property replaces any Authorization header given there.
        switch (parametersDictionary[AUTHORIZATION_SCHEME_PARAMETER_NAME])
        {
            case "Base":
                var login = parametersDictionary[LOGIN_PARAMETER_NAME];
                var password = parametersDictionary[PASSWORD_PARAMETER_NAME];
                // For Basic auth, login "a" and password "b" become "a:b", whose ASCII bytes
                // base64-encode to "YTpi".
                var targetBytes = Encoding.ASCII.GetBytes(login + ":" + password);

                var authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(targetBytes));
                client.DefaultRequestHeaders.Authorization = authorization;
                break;
            case TOKEN_PARAMETER_NAME:
                var token = parametersDictionary[TOKEN_PARAMETER_NAME];
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                break;
        }

        var url = parametersDictionary[URL_PARAMETER_NAME];
        var method = parametersDictionary[METHOD_PARAMETER_NAME];

        // RequestParameters is a JSON object of string pairs that becomes the whole query string,
        // replacing any query already in Url. For example, {"page":"2","q":"a b"} yields the query
        // "page=2&q=a+b".
        if (parametersDictionary.TryGetValue(REQUEST_PARAMETERS_PARAMETER_NAME, out var requestParametersJsonData) &&
            !string.IsNullOrEmpty(requestParametersJsonData))
        {
            var updateParameters = JsonSerializer.Deserialize<Dictionary<string, string>>(parametersDictionary[REQUEST_PARAMETERS_PARAMETER_NAME]);

            var uriBuilder = new UriBuilder(url);

            // Starting from an empty parsed collection gives a NameValueCollection whose ToString
            // URL-encodes keys and values.
            var query = HttpUtility.ParseQueryString(string.Empty);
            foreach (var pair in updateParameters)
            {
                query[pair.Key] = pair.Value;
            }

            uriBuilder.Query = query.ToString();
            url = uriBuilder.ToString();
        }

        HttpResponseMessage response = null;

        // The comparison is case-sensitive, so "get" reaches the default branch and throws.
        switch (method)
        {
            case "GET":
                response = await client.GetAsync(url, cToken);
                break;
            case "POST":
                // POST defaults to an empty JSON object as its body.
                var content = new StringContent("{}", Encoding.UTF8, "application/json");

                // Если в запросе передали json то заменим его
                if (parametersDictionary.TryGetValue(REQUEST_BODY_PARAMETR_NAME, out var json))
                {
                    // The key only has to be present: an empty RequestBody still replaces "{}" and
                    // sends an empty body.
                    content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                response = await client.PostAsync(url, content, cToken);
                break;
            default:
                throw new Exception($"Method '{method}' is not supported");
        }

        return response;
    }

    /// <summary>
    /// Lists candidate table names for the TableName field. If stored parameters are given, they
    /// fill in missing form values and blank secrets, with the blank secrets decrypted. It then
    /// fetches the endpoint and returns the names found in the response under the TableName key.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> GetTableName(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null)
    {
        // Any exception while restoring values is swallowed, so the request proceeds with whatever
        // the dictionary holds at that point.
        try
        {
            if (previousParameters != null)
            {
                // With no form values at all, the stored rows are used as they are. The loop below
                // then fills in only the secrets that are blank.
                if (fieldParameters == null)
                {
                    fieldParameters = previousParameters.ToDictionary(k => k.Name, v => v.Value);
                }

                foreach (var parameter in GetEncryptedDataSourceParameters())
                {
                    if (fieldParameters.TryGetValue(parameter.Name, out var fieldParameter) && string.IsNullOrEmpty(fieldParameter))
                    {
                        var previousParameter = previousParameters.FirstOrDefault(f => f.Name == parameter.Name);
                        if (previousParameter != null)
                        {
                            fieldParameters[parameter.Name] = CredentialsService.DecryptCredential(previousParameter.Value);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        var response = await GetHttpResponse(fieldParameters);
        response.EnsureSuccessStatusCode();

        // The Content-Type value may carry parameters such as "application/xml; charset=utf-8", so
        // the checks below use Contains. A response without the header is treated as JSON.
        string contentType = "application/json";
        // Extract the Content-Type header
        if (response.Content.Headers.TryGetValues("Content-Type", out var contentTypes))
        {
            contentType = contentTypes.First();
        }

        // Reads the entire response body into memory before parsing.
        var content = await new StreamReader(await response.Content.ReadAsStreamAsync()).ReadToEndAsync();

        var tableNamesList = new Dictionary<string, List<string>>();
        if (contentType.Contains("application/xml") || contentType.Contains("text/xml"))
        {
            tableNamesList[TABLENAME_PARAMETER_NAME] = XMLHelper.GetTableNamesFromXML(content);
        }
        else
        {
            tableNamesList[TABLENAME_PARAMETER_NAME] = JsonElementHelper.GetTableNamesFromJson(content);
        }

        return tableNamesList;
    }

    /// <summary>
    /// Reports whether the endpoint answers with a 2xx status. Every exception is caught and
    /// returned as (false, exception), including missing keys, parse errors, timeouts and a
    /// non-success status raised by EnsureSuccessStatusCode. Success returns (true, null).
    /// </summary>
    public override async Task<KeyValuePair<bool, Exception>> CheckConnectivity(
        Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter> previousParameters = null,
        CancellationToken cToken = default)
    {
        try
        {
            var encryptedParams = GetEncryptedDataSourceParameters();
            
            // When only stored rows are given, they become the working values, and their non-empty
            // encrypted secrets are decrypted.
            if (fieldParameters == null && previousParameters != null)
            {
                fieldParameters = previousParameters.ToDictionary(k => k.Name, v => v.Value);

                foreach (var parameter in encryptedParams)
                {
                    if (fieldParameters.TryGetValue(parameter.Name, out var fieldParameter) && !string.IsNullOrEmpty(fieldParameter))
                    {
                        fieldParameters[parameter.Name] = CredentialsService.DecryptCredential(fieldParameter);
                    }
                }
            }

            // When both sets are given, secrets left blank on the form are taken from the stored
            // rows and decrypted. Secrets the user typed are used as plain text.
            if (previousParameters != null)
            {
                foreach (var parameter in encryptedParams)
                {
                    if (fieldParameters.TryGetValue(parameter.Name, out var fieldParameter) && string.IsNullOrEmpty(fieldParameter))
                    {
                        var previousParameter = previousParameters.FirstOrDefault(f => f.Name == parameter.Name);
                        if (previousParameter != null)
                        {
                            fieldParameters[parameter.Name] = CredentialsService.DecryptCredential(previousParameter.Value);
                        }
                    }
                }
            }

            var response = await GetHttpResponse(fieldParameters, cToken);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            return new KeyValuePair<bool, Exception>(false, ex);
        }

        return new KeyValuePair<bool, Exception>(true, null);
    }

    /// <summary>
    /// The parameters are passed as (limit, offset) to match GetQueryDataFromAPI's (maxRows,
    /// offset) order. Each call fetches the whole response and pages it in memory.
    /// </summary>
    public Task<QueryData> ExtractDataBulk(DataSource dataSource, int offset, int limit)
    {
        return GetQueryDataFromAPI(dataSource, limit, offset);
    }

    /// <summary>
    /// Fetches the endpoint and returns at most maxRows rows from the start, with no offset, marked
    /// as raw rather than cached.
    /// </summary>
    public override async Task<QueryResult> GetDataSourceQueryResult(
        DataSource dataSource,
        bool isDirect,
        QueryBuilder query,
        int? maxRows,
        bool noCache = false,
        bool etl = false,
        string userName = null,
        CancellationToken cToken = default)
    {
        var queryData = await GetQueryDataFromAPI(dataSource, maxRows);

        return new QueryResult(queryData, null, FromCacheState.Raw);
    }

    /// <summary>
    /// Loads rows from the endpoint configured in the source's stored parameters. It decrypts
    /// secrets, sends the request, parses XML or JSON into a DataTable, then maps its columns and
    /// rows into QueryData.
    /// </summary>
    private async Task<QueryData> GetQueryDataFromAPI(DataSource dataSource, int? maxRows, int? offset = null)
    {
        var parametersDictionary = dataSource.Parameters.ToDictionary(k => k.Name, v => v.Value);

        // Stored secrets are decrypted in place. If decryption fails, the stored string is sent
        // unchanged.
        foreach (var parameter in GetEncryptedDataSourceParameters())
        {
            if (parametersDictionary.ContainsKey(parameter.Name) && !string.IsNullOrEmpty(parametersDictionary[parameter.Name]))
            {
                try
                {
                    parametersDictionary[parameter.Name] = CredentialsService.DecryptCredential(parametersDictionary[parameter.Name]);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        var response = await GetHttpResponse(parametersDictionary);
        response.EnsureSuccessStatusCode();

        string contentType = "application/json";
        // Extract the Content-Type header
        if (response.Content.Headers.TryGetValues("Content-Type", out var contentTypes))
        {
            contentType = contentTypes.First();
        }

        var content = await new StreamReader(await response.Content.ReadAsStreamAsync()).ReadToEndAsync();

        DataTable dataTable = null;
        var queryData = new QueryData();

        // TableName is optional. For JSON a missing name is passed to the helper as null.
        string tableName = parametersDictionary.TryGetValue(TABLENAME_PARAMETER_NAME, out var value) ? value : null;

        if (contentType.Contains("application/xml") || contentType.Contains("text/xml"))
        {
            // Without a configured name, the first table found in the XML is used, and indexing
            // [0] throws if none is found.
            if (string.IsNullOrEmpty(tableName))
            {
                tableName = XMLHelper.GetTableNamesFromXML(content)[0];
            }
            dataTable = XMLHelper.ReadDataTableFromXML(content, tableName);
        }
        else
        {
            dataTable = JsonElementHelper.ReadDataTableFromJSON(content, tableName);
        }

        // Each DataTable column becomes a plain column field whose alias equals its name, with the
        // type mapped by ConvertTypeToDataSetFieldDataType.
        foreach (DataColumn column in dataTable.Columns)
        {
            var fieldData = new QueryFieldData()
            {
                ColumnName = column.ColumnName,
                ColumnAlias = column.ColumnName,
                FieldType = DataSetFieldType.Column,
                DataType = ConvertTypeToDataSetFieldDataType(column.DataType)
            };

            queryData.FieldData.Add(fieldData);
        }

        // Paging happens in memory. With offset 10 and maxRows 5 over 30 rows, rows 0–9 are
        // skipped and rows 10–14 are stored under keys 0–4, then the loop stops. The limit check
        // runs after a row is added, so maxRows 0 never matches and every remaining row is
        // returned.
        var skipped = 0;
        var offsetCounter = 0;

        foreach (DataRow row in dataTable.Rows)
        {
            if (offset.HasValue && skipped < offset.Value)
            {
                skipped = skipped + 1;
                continue;
            }

            // Each cell is converted with ToString, so DBNull values become empty strings.
            queryData.QueryResult.Add(offsetCounter, row.ItemArray.Select(x => x.ToString()).ToArray());
            offsetCounter = offsetCounter + 1;

            if (maxRows.HasValue && queryData.QueryResult.Count == maxRows.Value)
            {
                break;
            }
        }

        return queryData;
    }

    /// <summary>
    /// Builds the export list with Password and Token dropped entirely, so exported sources carry
    /// no secrets, even encrypted ones.
    /// </summary>
    public override List<DataSourceParameterExportView> GetDataSourceParameterForExport(IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        var encryptedParameters = GetDataSourceParameters().Where(w => w.IsEncrypted).Select(s => s.Name);

        var parameters = dataSourceParameters.Where(w => !encryptedParameters.Contains(w.Name)).Select(s => new DataSourceParameterExportView()
        {
            Name = s.Name,
            Value = s.Value
        }).ToList();

        return parameters;
    }

    /// <summary>
    /// Maps a column's CLR type by its full name. For example, Int32 maps to Numeric and Decimal to
    /// Decimal, while unlisted types such as Single or Guid fall back to String.
    /// </summary>
    private DataSetFieldDataType ConvertTypeToDataSetFieldDataType(Type type)
    {
        switch (type.ToString())
        {
            case "System.String":
                return DataSetFieldDataType.String;
            case "System.Int16":
            case "System.Int32":
            case "System.Int64":
                return DataSetFieldDataType.Numeric;
            case "System.DateTime":
                return DataSetFieldDataType.DateTime;
            case "System.DateOnly":
                return DataSetFieldDataType.Date;
            case "System.Boolean":
                return DataSetFieldDataType.Boolean;
            case "System.Double":
            case "System.Decimal":
                return DataSetFieldDataType.Decimal;
            default:
                return DataSetFieldDataType.String;
        }
    }
    
    /// <summary>
    /// The base query is returned unchanged and no transformations are applied.
    /// </summary>
    public override Task<QueryBuilder> ConstructQueryByTransformations(QueryBuilder baseQuery, DataSource dataSource, List<DataSetFieldViewModel> fields,
        List<DataSetTransformationViewModel> transformations, string connectionString = null,
        bool needCheck = true, CancellationToken cToken = default) =>
        Task.FromResult(baseQuery);
}

/*
 * Connects the application's query pipeline to ClickHouse: it describes and parses the connection
 * settings behind the data source form, rewrites connection strings, and runs queries, turning
 * each result set into string rows plus per-column type metadata. CalculateQueryResultAsync
 * optimizes a QueryBuilder and adds a row limit and a SETTINGS clause, while GetQueryResultAsync
 * runs a raw string as given. Both open a connection through ClickhouseConnectionFactory in
 * Kerberos or default mode and pass it to GetQueryData. GetQueryData takes column types from
 * GetReaderFieldsData and ConvertClickhouseColumnDataType, then formats each cell according to
 * that type. Failures other than TokenMissingException are recorded on the QueryLogger and
 * converted by GetBusinessException.
 */
using ClickHouse.Client;
using ClickHouse.Client.ADO;
using Microsoft.Extensions.Localization;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Clickhouse;
using System.Collections;
using System.Data;
using System.Data.Common;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DataConnectionHandlersDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Infrastructure.Optimizers;
using ClickHouse.Client.Numerics;

namespace ZaldeTec.DataConnectionHandlers.Implementation;

/// <summary>
/// Overrides the base handler's hooks with ClickHouse-specific parameter handling, connection
/// creation, result reading, type mapping and error mapping.
/// </summary>
public sealed class ClickhouseDataConnectionHandler: AbstractDatabaseConnectionHandler
{
    /// <summary>
    /// One builder instance serves two roles: it is the ExpressionBuilder for SQL generation, and
    /// GetQueryData uses its CastToDoubleRepresentation to format double and ClickHouseDecimal
    /// cells.
    /// </summary>
    private ClickHouseExpressionBuilder ClickhouseExpressionBuilder = new();
    
    public ClickhouseDataConnectionHandler(DataConnectionHandlerConfig values) : base(values)
    {
    }

    public override DataSourceType Type => DataSourceType.Clickhouse;

    public override string ServerParamName => "Host";
    
    protected override SqlExpressionBuilder ExpressionBuilder => ClickhouseExpressionBuilder;

    public override string[] GetRequiredParameters()
    {
        // These are connection-string keys, so the user appears here as Username. The form fields
        // from GetDataSourceParameters call it UserId, and PrepareDataSourceFieldParameters maps
        // one name to the other.
        return ["Host", "Port", "Username", "Password", "Database"];
    }

    public override List<ParameterWithLocalization> GetDataSourceParameters()
    {
        // Defines the form fields for the data source editor. Each Name matches a key that
        // PrepareDataSourceFieldParameters fills, so the form can be populated from that
        // dictionary. Password is the only field flagged IsEncrypted.
        return [
            new()
            {
                Name = "UserId",
                LocalizedName = Localizer["UserId"],
                Type = "text",
                Required = true
            },
            new()
            {
                Name = "Password",
                LocalizedName = Localizer["Password"],
                Type = "password",
                IsEncrypted = true,
                Required = true
            },
            new()
            {
                Name = "Host",
                LocalizedName = Localizer["Host"],
                Type = "text",
                Required = true
            },
            new()
            {
                Name = "Port",
                LocalizedName = Localizer["Port"],
                Type = "number",
                Required = true
            },
            new()
            {
                Name = "Database",
                LocalizedName = Localizer["Database"],
                Type = "text",
                Required = true
            },
            new()
            {
                Name = "UseKerberos",
                LocalizedName = Localizer["UseKerberos"],
                Type = "checkbox",
                Required = false
            },
            new()
            {
                Name = "SPN",
                LocalizedName = Localizer["SPN"],
                Type = "text",
                Required = false
            },
            new()
            {
                Name = "OtherParameters",
                LocalizedName = Localizer["OtherParameters"],
                Type = "text",
                Required = false
            }
        ];
    }
    
    /// <summary>
    /// Turns saved parameters back into form values keyed by the names from
    /// GetDataSourceParameters. The five core values are found by substring match on keys of the
    /// parsed connection string. A missing key yields a default KeyValuePair whose null Value
    /// becomes an empty string. The password is returned only when isNeedPassword is true;
    /// otherwise it is blank.
    /// </summary>
    public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false)
    {
        var StringToAdd = new Dictionary<string, string>();
        var parameters = GetConnectionStringDict(dataSourceParameters);
        
        var userId = parameters.FirstOrDefault(x => x.Key.Contains("Username")).Value ?? "";
        StringToAdd.Add("UserId", userId);
        
        var password = parameters.FirstOrDefault(x => x.Key.Contains("Password")).Value ?? "";
        StringToAdd.Add("Password", isNeedPassword ? password : "");
        
        var host = parameters.FirstOrDefault(x => x.Key.Contains("Host")).Value ?? "";
        StringToAdd.Add("Host", host);
        
        var port = parameters.FirstOrDefault(x => x.Key.Contains("Port")).Value ?? "";
        StringToAdd.Add("Port", port);
        
        var database = parameters.FirstOrDefault(x => x.Key.Contains("Database")).Value ?? "";
        StringToAdd.Add("Database", database);
        
        // When the connection string had no extra segments, TryGetValue leaves otherParameters
        // null, and that null is stored as the value.
        parameters.TryGetValue("OtherParameters", out var otherParameters);
        StringToAdd.Add("OtherParameters", otherParameters);
        
        // Kerberos settings come straight from the parameter list by exact name, not from the
        // connection string. UseKerberos defaults to the text "false" and SPN to an empty string.
        StringToAdd.Add("UseKerberos", dataSourceParameters.FirstOrDefault(f => f.Name == "UseKerberos")?.Value ?? "false");
        StringToAdd.Add("SPN", dataSourceParameters.FirstOrDefault(f => f.Name == "SPN")?.Value ?? "");
        
        return StringToAdd;
    }
    
    /// <summary>
    /// Splits the connection string from GetConnectionStringFromParameters on ';'. Segments that
    /// mention any of the five core keys become key/value entries; all other segments are rejoined
    /// with ';' under OtherParameters. Example: "Host=h;Port=8123;Compression=true;" gives Host=h,
    /// Port=8123 and OtherParameters="Compression=true". A repeated core key makes Dictionary.Add
    /// throw.
    /// </summary>
    private Dictionary<string, string> GetConnectionStringDict(IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        var connectionStringDict = new Dictionary<string, string>();
        var parameters = GetConnectionStringFromParameters(dataSourceParameters);
        var splitParameters = parameters
            .Split(";");

        var otherParameters = new List<string>();

        foreach (var param in splitParameters)
        {
            // skip the last empty element if exists in split array
            if (param == "")
            {
                continue;
            }
            // The test is a substring match on the whole segment, key and value together, not just
            // on the key.
            if(!param.Contains("Username") && !param.Contains("Password") && !param.Contains("Host") && !param.Contains("Port") && !param.Contains("Database"))
            {
                otherParameters.Add(param);
                continue;
            }
            var pair = param.Split("=");
            
            // The key is the text before the first '=' and the value is the text after it, up to
            // any next '='.
            connectionStringDict.Add(pair[0], pair[1]);
        }
        
        if(otherParameters.Count > 0)
            connectionStringDict.Add("OtherParameters", string.Join(";", otherParameters));

        return connectionStringDict;
    }

    /// <summary>
    /// A non-null string gets a connection from ClickhouseConnectionFactory in default
    /// (non-Kerberos) mode, blocking on the async call via GetSynchronousResult. A null string
    /// yields a new, unconfigured ClickHouseConnection.
    /// </summary>
    public override DbConnection CreateConnection(string? connectionString) => connectionString is not null
        ? ClickhouseConnectionFactory.GetConnectionAsync(connectionString, ClickhouseConnectionMod.Default).GetSynchronousResult()
        : new ClickHouseConnection();

    /// <summary>
    /// Both branches produce a ClickHouseConnectionStringBuilder, so GetUpdatedConnectionString can
    /// set ClickHouse keys by name.
    /// </summary>
    protected override DbConnectionStringBuilder CreateConnectionStringBuilder(string? connectionString) =>
        connectionString is not null ? new ClickHouseConnectionStringBuilder(connectionString) : new ClickHouseConnectionStringBuilder();

    /// <summary>
    /// Casts the server ErrorCode to ClickhouseErrorCodes and maps four known codes to
    /// ExceptionType. Any other code, and any exception that is not a ClickHouseServerException,
    /// gives ExceptionType.None.
    /// </summary>
    protected override ExceptionType GetExceptionType(Exception ex)
    {
        switch (ex)
        {
            case ClickHouseServerException clickhouseEx:
                switch ((ClickhouseErrorCodes)clickhouseEx.ErrorCode)
                {
                    case ClickhouseErrorCodes.UnknownDatabase:
                        return ExceptionType.UnknownDatabase;
                    case ClickhouseErrorCodes.UnknownTable:
                        return ExceptionType.UnknownTable;
                    case ClickhouseErrorCodes.NoCommonType:
                        return ExceptionType.NoCommonType;
                    case ClickhouseErrorCodes.TypeMismatch:
                        return ExceptionType.TypeMismatch;
                    default: break;
                }
                break;                
        }
        return ExceptionType.None;
    }
    /// <summary>
    /// Replaces the database only when a non-empty name is given. A timeout in seconds is stored as
    /// a TimeSpan string, so 30 becomes "00:00:30". A fresh GUID SessionId is set on every call, so
    /// each returned string names a new session.
    /// </summary>
    public override string GetUpdatedConnectionString(string connectionString, ConnectionStringParametersDTO parameters)
    {
        var connectionStringBuilder = CreateConnectionStringBuilder(connectionString);

        if(!string.IsNullOrEmpty(parameters.DatabaseName))
            connectionStringBuilder["Database"] = parameters.DatabaseName;

        if (parameters.Timeout is not null)
            connectionStringBuilder["Timeout"] =
                TimeSpan.FromSeconds((int)parameters.Timeout).ToString();
        
        connectionStringBuilder["SessionId"] = Guid.NewGuid().ToString();

        return connectionStringBuilder.ConnectionString;
    }

    /// <summary>
    /// A ServiceDataBuilder already carries its result and is returned without touching the
    /// database. Any other query goes through SqlOptimizerChain, gets a LIMIT only when maxRows is
    /// above zero (null and 0 mean no limit), and gets a SETTINGS clause before it runs.
    /// </summary>
    protected override async Task<QueryResult> CalculateQueryResultAsync(string connectionString, QueryBuilder inputQuery, int? maxRows, bool kerberosFlow = false, string? userName = null,
        CancellationToken cToken = new())
    {
        if (inputQuery is ServiceDataBuilder serviceDataBuilder)
            return serviceDataBuilder.QueryResult;
        
        var query = SqlOptimizerChain.GetOptimizedQuery(inputQuery);
        
        
        if(maxRows is > 0)
            query.AddLimitOffset(maxRows);

        // join_use_nulls and group_by_use_nulls make unmatched outer-join columns and rolled-up
        // grouping keys come back as NULL instead of type defaults. prefer_column_name_to_alias =
        // 0 keeps aliases taking precedence over same-named columns.
        query.Options = "SETTINGS join_use_nulls = 1, group_by_use_nulls = 1, prefer_column_name_to_alias = 0";
        
        var _logger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();
        using (var queryLogger = new QueryLogger(_logger, query.ToString()))
        {
            try
            {
                var connectionMod = kerberosFlow is true ? ClickhouseConnectionMod.Kerberos : ClickhouseConnectionMod.Default;
                await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, connectionMod, cToken: cToken);
                await connection.OpenAsync(cToken);

                queryLogger.DatabaseName = connection.Database;

                var queryData = await GetQueryData(connection, query.ToString()!, maxRows, cToken);

                await connection.CloseAsync();

                // The result carries the final query text, after optimization, limit and settings,
                // marked FromCacheState.Raw.
                return new QueryResult(queryData, query.ToString()!, FromCacheState.Raw);
            }
            catch (TokenMissingException)
            {
                // TokenMissingException propagates with its original type and is not recorded on
                // the logger. Every other exception is logged and wrapped by GetBusinessException.
                throw;
            }
            catch (Exception e)
            {
                queryLogger.Exception = e;
                throw GetBusinessException(e);
            }
        }
    }
    
    /// <summary>
    /// Runs a raw SQL string as given, with no optimizer, LIMIT or SETTINGS clause, so maxRows
    /// takes effect only through the row cap in GetQueryData.
    /// </summary>
    public override async Task<QueryResult> GetQueryResultAsync(string connectionString, string inputQueryString, int? maxRows,
    bool kerberosFlow = false, string? userName = null, CancellationToken cToken = new())
    {
        // Every catch branch throws, so reaching the return means GetQueryData has assigned this.
        QueryData? queryData = null!;
        
        var _logger = LoggerFactory.CreateLogger<ClickhouseDataConnectionHandler>();
        using (var queryLogger = new QueryLogger(_logger, inputQueryString))
        {
            try
            {
                var connectionMod = kerberosFlow is true ? ClickhouseConnectionMod.Kerberos : ClickhouseConnectionMod.Default;
                
                await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, connectionMod, cToken: cToken);
                
                await connection.OpenAsync(cToken);

                queryLogger.DatabaseName = connection.Database;
                
                queryData = await GetQueryData(connection, inputQueryString, maxRows, cToken);

                await connection.CloseAsync();
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception e)
            {
                queryLogger.Exception = e;
                throw GetBusinessException(e);
            }
        }

        return new QueryResult(queryData, inputQueryString, FromCacheState.Raw);
    }

    /// <summary>
    /// Executes the query through a command from CancellableClickHouseCommandRegistrationHelper,
    /// using a token linked to cToken. It builds a QueryData whose FieldData describes the columns
    /// and whose QueryResult maps row index to string cells. The reader is disposed in finally,
    /// whether reading succeeds or throws.
    /// </summary>
    private async Task<QueryData> GetQueryData(ClickHouseConnection connection, string executedQueryString, int? maxRows, CancellationToken cToken = new())
    {
        var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken);
            
        var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedTokenSource.Token);
        command.CommandText = executedQueryString;
            
        var dr = await command.ExecuteCancellableReaderAsync(linkedTokenSource);
        
        try
        {
            var queryData = new QueryData(maxRows ?? 500, dr.FieldCount);
            queryData.FieldData = GetReaderFieldsData(dr);
                
            var index = 0;
            // Reading stops at the end of the data or once index reaches maxRows; null or 0 means
            // no cap. With maxRows 3, rows 0, 1 and 2 are kept.
            while (await dr.ReadAsync(cToken) && (maxRows is null || maxRows == 0 || index < maxRows))
            {
                var row = new string[dr.FieldCount];

                for (int i = 0; i < dr.FieldCount; i++)
                {
                    var value = dr[i];
                    string? rowValue = null;
                        
                    // Null and DBNull cells keep rowValue null. Any other value is formatted first
                    // by its column's mapped type, then by its runtime shape.
                    if (value is not null && value is not DBNull)
                    {
                        switch (queryData.FieldData[i].DataType)
                        {
                            case DataSetFieldDataType.Date:
                            case DataSetFieldDataType.DateTime:
                            case DataSetFieldDataType.Time:
                                rowValue = QueryDataValueFormatter.FormatDateTimeValue(value, queryData.FieldData[i].DataType);
                                break;
                            // Because && binds tighter than ||, this matches either an IEnumerable
                            // whose ToString reads like a .NET array type name, such as
                            // "System.Double[]", or any ClickHouseDecimal[].
                            case {}
                                when value.ToString()!.Contains("System") && value.ToString()!.Contains("[]") && value is IEnumerable || value is ClickHouseDecimal[]:
                                var type = value.GetType().GetElementType();
                                // Double and ClickHouseDecimal elements go through
                                // CastToDoubleRepresentation one by one. Other element types use
                                // their own ToString, so an int array holding 1 and 2 renders as
                                // "[1, 2]".
                                if (type == typeof(double) || type == typeof(ClickHouseDecimal))
                                {
                                    var stringArr = new List<string>();
                                    foreach (var obj in (IEnumerable)dr.GetValue(i))
                                        stringArr.Add(ClickhouseExpressionBuilder.CastToDoubleRepresentation(obj));
                                    
                                    rowValue = "[" + string.Join(", ", stringArr) + "]";
                                }
                                else
                                    rowValue = "[" + string.Join(", ",((IEnumerable)dr.GetValue(i))!.Cast<object>()) + "]";
                                break;
                            // Scalar double and ClickHouseDecimal values use the same
                            // CastToDoubleRepresentation as array elements, so a number reads the
                            // same alone or inside an array.
                            case {} when value is double || value is ClickHouseDecimal:
                                rowValue = ClickhouseExpressionBuilder.CastToDoubleRepresentation(value);
                                break;
                            default:
                                rowValue = value!.ToString()!;
                                break;
                        }
                    }
                    
                    // RemoveZeroBytes is applied to every cell before it is stored.
                    row[i] = rowValue.RemoveZeroBytes();
                }
                    
                queryData.QueryResult.Add(index, row);

                index++;
            }
            return queryData;
        }
        finally
        {
            if (dr != null) await ((IAsyncDisposable)dr).DisposeAsync();
        }
    }
    /// <summary>
    /// Builds column metadata from the reader's schema. ConvertClickhouseColumnDataType assigns a
    /// value on every path, so each column gets an entry and FieldData[i] lines up with reader
    /// ordinal i, which GetQueryData's indexing relies on. The column name doubles as its alias.
    /// </summary>
    private List<QueryFieldData> GetReaderFieldsData(IDataReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }
        if (reader.IsClosed)
        {
            throw new ArgumentException("Reader cannot be closed when try getting query fields information.");
        }

        var queryFieldsData = new List<QueryFieldData>(reader.FieldCount);
            
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var fieldType = reader.GetFieldType(i);
            var fieldTypeStr = reader.GetDataTypeName(i);
            var fieldName = reader.GetName(i);
            
            var dataType = ConvertClickhouseColumnDataType(fieldType, fieldTypeStr);

            if (dataType is null) continue;
            
            queryFieldsData.Add(new QueryFieldData
            {
                DataType = (DataSetFieldDataType) dataType,
                ColumnName = fieldName,
                ColumnAlias = fieldName,
                FieldType = DataSetFieldType.Column,
                Nullable = reader.IsDBNull(i)
            });
        }

        return queryFieldsData;
    }
    
    /// <summary>
    /// Checks the ClickHouse type name first, so Date, Date32 and DateTime names, bare or wrapped
    /// in Nullable or LowCardinality, decide the result whatever the CLR type. Any other name falls
    /// through to the CLR type: integers, nullable or not, become Numeric; float, double, decimal
    /// and ClickHouseDecimal become Decimal; DateOnly becomes Date and TimeOnly becomes Time;
    /// DateTime and DateTimeOffset become DateTime; bool becomes Boolean. Everything else, arrays
    /// included, becomes String.
    /// </summary>
    private DataSetFieldDataType? ConvertClickhouseColumnDataType(Type columnData, string? fieldTypeStr = null)
    {
        DataSetFieldDataType? fieldType;
        
        var valueTypes = new[]
        {
            typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int),
            typeof(uint), typeof(long), typeof(ulong)
        };
        var nullableValueTypes = new[]
        {
            typeof(sbyte?), typeof(byte?), typeof(short?), typeof(ushort?), typeof(int?),
            typeof(uint?), typeof(long?), typeof(ulong?)
        };
        
        var floatTypes = new[] { typeof(float), typeof(double), typeof(decimal), typeof(ClickHouseDecimal) };
        var float_nullableTypes = new[] { typeof(float?), typeof(double?), typeof(decimal?), typeof(ClickHouseDecimal?) };
            
        switch (fieldTypeStr)
        {
            case "Date32":
            case "Nullable(Date32)":
            case "LowCardinality(Nullable(Date32))":
            case "LowCardinality(Date32)":
            case "Date":
            case "Nullable(Date)":
            case "LowCardinality(Nullable(Date))":
            case "LowCardinality(Date)":
                return DataSetFieldDataType.Date;
            case "Nullable(DateTime)":
            case "LowCardinality(Nullable(DateTime))":
            case "LowCardinality(DateTime)":
            case "DateTime":
                return DataSetFieldDataType.DateTime;
        }

        if (columnData == typeof(DateOnly) || columnData == typeof(DateOnly?))
        {
            fieldType = DataSetFieldDataType.Date;
        }
        else if (columnData == typeof(TimeOnly) || columnData == typeof(TimeOnly?))
        {
            fieldType = DataSetFieldDataType.Time;
        }
        else if (valueTypes.Contains(columnData) || nullableValueTypes.Contains(columnData))
        {
            fieldType = DataSetFieldDataType.Numeric;
        }
        else if (floatTypes.Contains(columnData) || float_nullableTypes.Contains(columnData))
        {
            fieldType = DataSetFieldDataType.Decimal;
        }
        else if (columnData == typeof(DateTime) || columnData == typeof(DateTimeOffset))
        {
            fieldType = DataSetFieldDataType.DateTime;
        }
        else if (columnData == typeof(DateTime?) || columnData == typeof(DateTimeOffset?))
        {
            fieldType = DataSetFieldDataType.DateTime;
        }
        else if (columnData == typeof(string))
        {
            fieldType = DataSetFieldDataType.String;
        }
        else if (columnData == typeof(bool))
        {
            fieldType = DataSetFieldDataType.Boolean;
        }
        else
        {
            fieldType = DataSetFieldDataType.String;
        }
        
        return fieldType;
    }
}

/*
 * Adapts the shared data-warehouse handler to ClickHouse. It turns form fields into an encrypted
 * connection string and splits it back into fields, and it exports parameters with passwords
 * removed. For queries, it optimizes the builder, adds a row limit and ClickHouse SETTINGS, and
 * opens a connection from the factory in Kerberos or default mode. Storage cleanup drops
 * per-dataset tables, temp tables or a whole warehouse database, depending on the source kind. An
 * empty schema is dropped only after system.tables shows it holds no tables.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Types;
using Dapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Data;
using System.Data.Common;
using System.Numerics;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Optimizers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryBuilders.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler : AbstractDataWarehouseHandler, IStorable
{
    private readonly ClickHouseExpressionBuilder _expressionBuilder;
    public override ClickHouseExpressionBuilder ExpressionBuilder => _expressionBuilder;

    public override int MaxNumberOfColumns => 0; //0 == without limits

    public override string DbmsName => "ClickHouse";

    protected override string DataWarehouseConnectionKey => "ClickhouseConnection";

    protected override string[] GetRequiredParameters() =>
        [
            "Host", "Port", "Username", "Password", "Database"
        ];

    public override string ServerParamName => "Host";

    public override DataSourceType Type => DataSourceType.Clickhouse;

    /// <summary>
    /// These are the fields the data-source form asks for. UserId, Password, Host, Port, Database
    /// and OtherParameters are folded into one connection string by
    /// PrepareDataSourceDatabaseParameters. UseKerberos and SPN are stored as separate plain
    /// parameters.
    /// </summary>
    public override List<ParameterWithLocalization> GetDataSourceParameters()
    {
        return new()
        {
            new ParameterWithLocalization { Name = "UserId", LocalizedName = Localizer["UserId"], Type = "text", Required = true },
            new ParameterWithLocalization { Name = "Password", LocalizedName = Localizer["Password"], Type = "password", IsEncrypted = true, Required = true },
            new ParameterWithLocalization { Name = "Host", LocalizedName = Localizer["Host"], Type = "text", Required = true },
            new ParameterWithLocalization { Name = "Port", LocalizedName = Localizer["Port"], Type = "number", Required = true },
            new ParameterWithLocalization { Name = "Database", LocalizedName = Localizer["Database"], Type = "text", Required = true },
            new ParameterWithLocalization { Name = "UseKerberos", LocalizedName = Localizer["UseKerberos"], Type = "checkbox", Required = false },
            new ParameterWithLocalization { Name = "SPN", LocalizedName = Localizer["SPN"], Type = "text", Required = false },
            new ParameterWithLocalization { Name = "OtherParameters", LocalizedName = Localizer["OtherParameters"], Type = "text", Required = false }
        };
    }

    public override List<ParameterWithLocalization> GetDataSetParameters() =>
        new()
        {
            new ParameterWithLocalization { Name = "QueryString", LocalizedName = Localizer["QueryString"], Type = "text", Required = true },
            new ParameterWithLocalization { Name = "SchemaName", LocalizedName = Localizer["SchemaName"], Type = "text", Required = true }
        };

    /// <summary>
    /// The export has two shapes. If a ConnectionString parameter exists, it is decrypted and its
    /// password values are cleared, then it is exported alone; an empty result becomes the blank
    /// template. Otherwise every parameter is exported except those whose name is "password" in any
    /// letter case. Any exception, such as a failed decryption, returns only the blank template
    /// instead of throwing.
    /// </summary>
    public override List<DataSourceParameterExportView> GetDataSourceParameterForExport(IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        try
        {
            DataSourceParameter settings = dataSourceParameters.FirstOrDefault(f => f.Name == "ConnectionString");
            if (settings != null)
            {
                string connectionString = CredentialsService.DecryptCredential(settings!.Value);
                connectionString = DataHandlerHelper.ClearPasswordValuesInConnectionString(connectionString);
                return new List<DataSourceParameterExportView>()
                {
                    new DataSourceParameterExportView
                    {
                        Name = "ConnectionString",
                        Value = connectionString == string.Empty ? GetEmptyConnectionString() : connectionString
                    }
                };
            }
            else
            {
                // The match is on the whole lowercased name. "Password" and "PASSWORD" are
                // dropped, but a name such as "UserPassword" is kept.
                string[] notExportableParamKeys = ["password"];

                return dataSourceParameters.
                       Where(p => !notExportableParamKeys.Contains(p.Name.ToLower())).
                       Select(p => new DataSourceParameterExportView { Name = p.Name, Value = p.Value }).ToList();
            }
        }
        catch (Exception)
        {
            return new List<DataSourceParameterExportView>
            {
                new DataSourceParameterExportView
                {
                    Name = "ConnectionString",
                    Value = GetEmptyConnectionString()
                }
            };
        }
    }

    public override string GetEmptyConnectionString()
    {
        return "Username=;Password=;Host=;Port=;Database=;";
    }

    /// <summary>
    /// All of Host, Port, Database, UserId and Password must be present in fieldParameters, or the
    /// dictionary indexer throws. A blank password falls back to the one stored in
    /// previousParameters, so editing a source without retyping the password keeps it. Port goes
    /// through Convert.ToUInt16, so a non-numeric value or one above 65535 throws.
    /// </summary>
    private string GetConnectionStringFromFieldParameters(Dictionary<string, string> fieldParameters, IEnumerable<DataSourceParameter> previousParameters = null)
    {
        string password = fieldParameters["Password"];
        if (string.IsNullOrEmpty(password) && previousParameters != null)
        {
            GetConnectionStringDict(previousParameters).TryGetValue("Password", out password);
        }

        var connectionStringBuilder = new ClickHouseConnectionStringBuilder
        {
            Host = fieldParameters["Host"],
            Port = Convert.ToUInt16(fieldParameters["Port"]),
            Database = fieldParameters["Database"],
            Username = fieldParameters["UserId"],
            Password = password
        };

        if (fieldParameters.TryGetValue("OtherParameters", out string otherParameters) && !string.IsNullOrEmpty(otherParameters))
        {
            // OtherParameters is appended after a single semicolon with its leading semicolons
            // trimmed. For example, ";a=1;b=2" yields "...;a=1;b=2" with no empty segment between
            // them.
            return connectionStringBuilder.ConnectionString + ";" + otherParameters.TrimStart(';');
        }

        return connectionStringBuilder.ConnectionString;
    }

    /// <summary>
    /// The connection string is built first, then encrypted, then stored next to UseKerberos and
    /// SPN. Those two keys must exist in fieldParameters or the indexer throws.
    /// </summary>
    public override List<DataSourceParameter> PrepareDataSourceDatabaseParameters(Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter> previousParameters = null)
    {
        string connectionString = GetConnectionStringFromFieldParameters(fieldParameters, previousParameters);
        connectionString = CredentialsService.EncryptCredential(connectionString);

        return new List<DataSourceParameter>()
        {
            new DataSourceParameter { Name = "ConnectionString", Value = connectionString },
            new DataSourceParameter { Name = "UseKerberos", Value = fieldParameters["UseKerberos"] },
            new DataSourceParameter { Name = "SPN", Value = fieldParameters["SPN"] }
        };
    }

    /// <summary>
    /// A limit is substituted only when there is an offset without a usable limit (offset &gt; 0
    /// and limit null or ≤ 0). For example, limit null with offset 100 becomes limit 5000, offset
    /// 100. A positive limit, or an offset of 0 or null, passes through unchanged.
    /// </summary>
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
    {
        var useTemporaryQueryLimit = offset.HasValue && offset > 0 && (!limit.HasValue || limit <= 0);
        if (useTemporaryQueryLimit)
        {
            limit = 5000;
        }

        return base.ConstructLimitOffsetPart(limit, offset, query);
    }

    /// <summary>
    /// This reverses GetConnectionStringFromFieldParameters: stored Username maps back to the
    /// form's UserId. The password is filled in only when isNeedPassword is true, otherwise it is
    /// an empty string. Missing values become "", and UseKerberos defaults to "false".
    /// </summary>
    public override Dictionary<string, string> PrepareDataSourceFieldParameters(List<DataSourceParameter> dataSourceParameters, bool isNeedPassword = false)
    {
        var fieldParameters = new Dictionary<string, string>();
        var connectionStringDict = GetConnectionStringDict(dataSourceParameters);

        // GetConnectionStringDict only ever holds the keys Username, Password, Host, Port,
        // Database and OtherParameters. Each Contains lookup here therefore finds exactly its own
        // key, or yields null when that key was absent.
        string userId = connectionStringDict.FirstOrDefault(x => x.Key.Contains("Username")).Value ?? "";
        fieldParameters.Add("UserId", userId);

        string password = connectionStringDict.FirstOrDefault(x => x.Key.Contains("Password")).Value ?? "";
        fieldParameters.Add("Password", isNeedPassword ? password : "");

        string host = connectionStringDict.FirstOrDefault(x => x.Key.Contains("Host")).Value ?? "";
        fieldParameters.Add("Host", host);
        string port = connectionStringDict.FirstOrDefault(x => x.Key.Contains("Port")).Value ?? "";
        fieldParameters.Add("Port", port);
        string database = connectionStringDict.FirstOrDefault(x => x.Key.Contains("Database")).Value ?? "";
        fieldParameters.Add("Database", database);
        connectionStringDict.TryGetValue("OtherParameters", out string otherParameters);
        // Unlike the other fields, OtherParameters is not defaulted and stays null when the stored
        // string had no extra keys.
        fieldParameters.Add("OtherParameters", otherParameters);

        fieldParameters.Add("UseKerberos", dataSourceParameters.FirstOrDefault(f => f.Name == "UseKerberos")?.Value ?? "false");
        fieldParameters.Add("SPN", dataSourceParameters.FirstOrDefault(f => f.Name == "SPN")?.Value ?? "");

        return fieldParameters;
    }

    /// <summary>
    /// The builder parses the stored connection string. A known value is copied only when
    /// non-empty, and Port only when non-zero, so missing settings are absent from the result
    /// rather than empty. Every remaining key is rebuilt as "key=value" and joined with ";" into
    /// OtherParameters, so "a=1" and "b=2" become "a=1;b=2". The known-key set ignores case, so
    /// "host" is treated the same as "Host".
    /// </summary>
    private Dictionary<string, string> GetConnectionStringDict(IEnumerable<DataSourceParameter> dataSourceParameters)
    {
        var dict = new Dictionary<string, string>();
        string connectionString = GetConnectionStringFromParameters(dataSourceParameters);

        ClickHouseConnectionStringBuilder builder = new(connectionString);

        if (!string.IsNullOrEmpty(builder.Username))
            dict["Username"] = builder.Username;
        if (!string.IsNullOrEmpty(builder.Password))
            dict["Password"] = builder.Password;
        if (!string.IsNullOrEmpty(builder.Host))
            dict["Host"] = builder.Host;
        if (builder.Port != 0)
            dict["Port"] = builder.Port.ToString();
        if (!string.IsNullOrEmpty(builder.Database))
            dict["Database"] = builder.Database;

        var knownKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Username", "Password", "Host", "Port", "Database"
        };

        var otherParts = builder.Keys?.Cast<string>()
                                     .Where(k => !knownKeys.Contains(k))
                                     .Select(k => $"{k}={builder[k]}")
                                     .ToArray();

        if (otherParts?.Length > 0)
        {
            dict["OtherParameters"] = string.Join(";", otherParts);
        }

        return dict;
    }

    /// <summary>
    /// The cleanup path depends on the source kind. A file source with a DWHSchemeName has each
    /// dataset_{Id} table dropped in that schema, followed by three temp tables: the base name, the
    /// base name with "_new", and the GetDwhTableName(id, true) name. Folder sources are delegated.
    /// Every other source has its whole warehouse database dropped, and then each dataset's ETL
    /// table storage is removed. Every statement uses IF EXISTS, so running it again after a
    /// partial failure goes past objects that are already gone.
    /// </summary>
    public async Task DeleteDataWarehouseDataSourceStorageAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        string dwhConnectionString = GetDataWarehouseConnectionString();
        await using var connection = await ClickhouseConnectionFactory.GetConnectionAsync(dwhConnectionString, ClickhouseConnectionMod.Default, cToken: cToken);
        await connection.OpenAsync(cToken);
        var schemeParam = dataSource.Parameters.FirstOrDefault(f => f.Name == "DWHSchemeName");
        if (dataSource.Category == DataSourceCategory.File && schemeParam != null)
        {
            var schemeName = schemeParam.Value;
            // These are declared outside the try so the catch can log the last table and statement
            // that were attempted before rethrowing.
            string tableName = "";
            string dropTableQuery = "";
            try
            {
                foreach (Database.Entities.DataSet dataSet in dataSource.DataSets)
                {
                    tableName = QuoteIdentifier(schemeName) + "." + QuoteIdentifier($"dataset_{dataSet.Id}");
                    dropTableQuery = $"DROP TABLE IF EXISTS {tableName}";
                    await InitAndExecuteCancellableCommandAsync(linkedCts, connection, dropTableQuery);
                }
                // The temp-table drops run only after every dataset table drop has succeeded.
                // Their schema comes from DwhSchemasProvider rather than from DWHSchemeName.
                string datasourceTempSchema = QuoteIdentifier(await DwhSchemasProvider.GetTempTableSchemaNameAsync(dataSource, cToken));
                string datasourceName = DwhTableNameHelper.GetDwhTableName(dataSource.Id);
                dropTableQuery = $"DROP TABLE IF EXISTS {datasourceTempSchema}.{QuoteIdentifier(datasourceName)}";
                await InitAndExecuteCancellableCommandAsync(linkedCts, connection, dropTableQuery);
                dropTableQuery = $"DROP TABLE IF EXISTS {datasourceTempSchema}.{QuoteIdentifier(datasourceName + "_new")}";
                await InitAndExecuteCancellableCommandAsync(linkedCts, connection, dropTableQuery);
                dropTableQuery = $"DROP TABLE IF EXISTS {datasourceTempSchema}.{QuoteIdentifier(DwhTableNameHelper.GetDwhTableName(dataSource.Id, true))}";
                await InitAndExecuteCancellableCommandAsync(linkedCts, connection, dropTableQuery);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error while dropping table \"{TableName}\". Query: {DropTableQuery}", tableName, dropTableQuery);
                throw;
            }
        }
        else if (dataSource.DataSourceType == DataSourceType.Folder)
        {
            await DeleteDataWarehouseFolderDataSourceStorageAsync(connection, dataSource, cToken);
        }
        else
        {
            // The database name is the warehouse UID, an underscore, and the per-source name from
            // GetDwhTableName.
            string dropDatabaseQuery = DwhTableNameHelper.GetDwhTableName(dataSource.Id);
            string dwhDatabaseUid = await DataBaseUidHelper.GetDatabaseUid(this.DatabaseContext, cToken);
            string databaseName = dwhDatabaseUid + "_" + dropDatabaseQuery;
            string dropQuery = "DROP DATABASE IF EXISTS  \"" + databaseName + "\"";
            try
            {
                await InitAndExecuteCancellableCommandAsync(linkedCts, connection, dropQuery);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error while dropping database \"{DatabaseName}\". Query: {DropDatabaseQuery}", databaseName, dropQuery);
                throw;
            }
            // ETL table storage is removed only after the database drop succeeds. A failed drop is
            // logged and rethrown, so no dataset storage is touched.
            foreach (var dataSet in dataSource.DataSets)
            {
                await DeleteDataWarehouseEtlTableStorageAsync(dataSet, cToken);
            }
        }
    }

    /// <summary>
    /// Boolean to String is handled directly: NULL stays NULL, 1 becomes 'true', and any other
    /// value becomes 'false'. Every other conversion first renders the value as text and turns an
    /// empty string into NULL, so '' reaches the base cast as NULL.
    /// </summary>
    public override string GetCastedStatementRepresentation(string arg, DataSetFieldDataType newDataType, DataSetFieldDataType oldDataType, DataSource dataSource = null, string culture = null, string pattern = null)
    {
        if (oldDataType == DataSetFieldDataType.Boolean && newDataType == DataSetFieldDataType.String)
        {
            return $"IF(isNull({arg}), toString(null), IF({arg}=1,'true', 'false'))";
        }

        var arg1 = "nullif(toString(" + arg + "), '')";

        return GetCastedColumnNameSelectArgumentBase(arg1, newDataType, oldDataType, dataSource);
    }

    /// <summary>
    /// This returns true, and drops the database, only when system.tables lists no table for it.
    /// The name is unquoted and sent as a typed {database:String} parameter, while the DROP uses
    /// the quoted identifier. Any failure is wrapped in a QueryHandleException carrying dropQuery,
    /// which is null if the failure came before the drop. The connection is closed in finally on
    /// every path.
    /// </summary>
    protected override async Task<bool> CheckAndDeleteEmptyStorageSchemaAsync(string databaseSchema, CancellationToken cToken = default)
    {
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);

        string dwhConnectionString = GetDataWarehouseConnectionString();
        await using var dwhConnection = await ClickhouseConnectionFactory.GetConnectionAsync(dwhConnectionString, ClickhouseConnectionMod.Default, cToken: cToken);
        await dwhConnection.OpenAsync();

        string dropQuery = null!;
        try
        {
            await using var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(dwhConnection, ClickhouseConnectionFactory, linkedCts.Token);
            command.CommandText = "SELECT count(*) > 0 FROM system.tables WHERE database = {database:String}";
            var databaseParameter = command.CreateParameter();
            databaseParameter.ParameterName = "database";
            databaseParameter.Value = ExpressionBuilder.UnquoteIdentifier(databaseSchema);
            command.Parameters.Add(databaseParameter);

            // count(*) > 0 comes back as a UInt8, read here as a byte: 0 means no tables, 1 means
            // at least one.
            byte result = (byte)await command.ExecuteCancellableScalarAsync(linkedCts);
            bool isEmptyDatasetLocationSchema = result == 0;
            if (isEmptyDatasetLocationSchema)
            {
                dropQuery = "DROP DATABASE IF EXISTS " + QuoteIdentifier(databaseSchema);
                await InitAndExecuteCancellableCommandAsync(linkedCts, dwhConnection, dropQuery);
            }
            return isEmptyDatasetLocationSchema;
        }
        catch (Exception ex)
        {
            throw new QueryHandleException("Error when dropping empty database", dropQuery, ex);
        }
        finally
        {
            await dwhConnection.CloseAsync();
        }
    }

    /// <summary>
    /// A ServiceDataBuilder already carries its result and is returned without touching the
    /// database. Any other query is optimized, limited to maxRows only when that is positive, and
    /// given SETTINGS. join_use_nulls fills unmatched join cells with NULL instead of type
    /// defaults, and group_by_use_nulls yields NULL for grouping keys left out of a grouping set.
    /// </summary>
    protected override async Task<QueryResult> CalculateQueryResultAsync(string connectionString, QueryBuilder inputQuery, int? maxRows, bool kerberosFlow = false, string userName = null,
        CancellationToken cToken = default)
    {
        if (inputQuery is ServiceDataBuilder serviceDataBuilder)
        {
            return serviceDataBuilder.QueryResult;
        }

        QueryBuilder query = SqlOptimizerChain.GetOptimizedQuery(inputQuery);
        if (maxRows != null && maxRows > 0)
        {
            query.AddLimitOffset(maxRows);
        }
        query.Options = "SETTINGS join_use_nulls = 1, group_by_use_nulls = 1, prefer_column_name_to_alias = 0";
        var logger = LoggerFactory.CreateLogger<ClickhouseDataHandler>();
        // The disposable QueryLogger wraps the whole execution. The connection's database name and
        // any failure are recorded on it before it is disposed.
        using var queryLogger = new QueryLogger(logger, query.ToString());
        try
        {
            var connectionMod = kerberosFlow ? ClickhouseConnectionMod.Kerberos : ClickhouseConnectionMod.Default;
            await using ClickHouseConnection connection = await ClickhouseConnectionFactory.GetConnectionAsync(connectionString, connectionMod, cToken: cToken);
            await connection.OpenAsync(cToken);
            queryLogger.DatabaseName = connection.Database;
            QueryData queryData = await GetQueryData(connection, query.ToString(), maxRows, cToken);
            await connection.CloseAsync();
            return new QueryResult(queryData, query.ToString(), FromCacheState.Raw);
        }
        catch (TokenMissingException)
        {
            throw;
        }
        catch (Exception ex)
        {
            queryLogger.Exception = ex;
            throw GetBusinessException(ex);
        }
    }

    /// <summary>
    /// One QueryFieldData is built per reader column, typed by ConvertClickhouseColumnDataType from
    /// the CLR type and the ClickHouse type name. Columns for which that returns null are skipped,
    /// so the list can be shorter than FieldCount. The alias is always the column name. A null
    /// reader or a closed reader throws.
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

        var fieldsData = new List<QueryFieldData>(reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var clrFieldType = reader.GetFieldType(i);
            string dataBaseType = reader.GetDataTypeName(i);
            var columnName = reader.GetName(i);
            var dataSetFieldDataType = ConvertClickhouseColumnDataType(clrFieldType, dataBaseType);

            if (dataSetFieldDataType != null)
            {
                fieldsData.Add(new QueryFieldData
                {
                    DataType = dataSetFieldDataType.Value,
                    ColumnName = columnName,
                    ColumnAlias = columnName,
                    FieldType = DataSetFieldType.Column,
                    Nullable = reader.IsDBNull(i)
                });
            }
        }

        return fieldsData;
    }

    /// <summary>
    /// The query runs with CommandBehavior.SchemaOnly through a cancellable command registered with
    /// the connection factory, so only column metadata is read. The command and reader are disposed
    /// when the method returns.
    /// </summary>
    private async Task<List<QueryFieldData>> GetQueryFieldsDataAsync(ClickHouseConnection connection, IReadOnlyQuery query, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection, nameof(connection));
        ArgumentNullException.ThrowIfNull(query, nameof(query));

        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cToken);
        await using var command = CancellableClickHouseCommandRegistrationHelper.CreateCancellableCommand(connection, ClickhouseConnectionFactory, linkedCts.Token);
        command.CommandText = query.ToString();

        await using DbDataReader reader = await command.ExecuteCancellableReaderAsync(linkedCts, CommandBehavior.SchemaOnly);
        return GetReaderFieldsData(reader);
    }

}

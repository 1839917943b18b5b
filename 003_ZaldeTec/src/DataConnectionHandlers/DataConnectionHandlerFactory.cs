/*
 * Builds database, data-source and data-warehouse connection handlers for a given DataSourceType,
 * all from one shared DataConnectionHandlerConfig. The constructor stores the injected services,
 * reads each options value once and opens the "DwhQueryResults" cache. Each public Create method
 * then builds a fresh config through GetDataConnectionHandlerConfig and passes it to a switch that
 * picks the concrete handler class. The async warehouse method first asks the DWH service for the
 * read/write data source and then uses its type.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DataConnectionHandlers.Implementation;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DatabaseQueryHandlers;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.DataWarehouseConnectionHandlers.Implementation;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.DataConnectionHandlers;

public class DataConnectionHandlerFactory : IDataConnectionHandlerFactory
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IDwhService _dwhService;
    private readonly ICredentialsService _credentialsService;
    private readonly IUsersService _usersService;
    private readonly IDatabaseQueryHandlerFactory _databaseQueryHandlerFactory;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<DataSetsService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private readonly IClickhouseConnectionFactory _clickhouseConnectionFactory;
    private readonly MemoryCacheSettings _memoryCacheSettings;
    private readonly DatabaseSettings _databaseSettings;
    private readonly QueryConstructionSettings _queryConstructionSettings;
    private readonly DataSourceSettings _dataSourceSettings;
    private readonly FeatureFlagsSettings _featureFlagsSettings;
    private readonly IRequestId _requestId;
    /// <summary>
    /// Cache opened once in the constructor, so every handler config this factory builds shares the
    /// same cache instance.
    /// </summary>
    private readonly ICacheService _memoryCache;
    private readonly IDwhSchemasProvider _dwhSchemasProvider;

    public DataConnectionHandlerFactory(
        ZaldeTecDatabaseContext db,
        IDwhService dwhService,
        ICredentialsService credentialsService,
        IUsersService usersService,
        IDatabaseQueryHandlerFactory databaseQueryHandlerFactory,
        IStringLocalizer<SharedResource> localizer,
        ILogger<DataSetsService> logger,
        ILoggerFactory loggerFactory,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        IClickhouseConnectionFactory clickhouseConnectionFactory,
        IOptions<MemoryCacheSettings> memoryCacheSettings,
        IOptions<DatabaseSettings> databaseSettings,
        IOptions<QueryConstructionSettings> queryConstructionSettings,
        IOptions<DataSourceSettings> dataSourceSettings,
        IOptions<FeatureFlagsSettings> featureFlagsSettings,
        IRequestId requestId,
        ICacheProvider cacheProvider,
        IDwhSchemasProvider dwhSchemasProvider
    )
    {
        _db = db;
        _dwhService = dwhService;
        _credentialsService = credentialsService;
        _usersService = usersService;
        _databaseQueryHandlerFactory = databaseQueryHandlerFactory;
        _localizer = localizer;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _traceEventsLogger = traceEventsLogger;
        _clickhouseConnectionFactory = clickhouseConnectionFactory;
        // Each options Value is read once here, and every later config refers to these same
        // settings objects.
        _memoryCacheSettings = memoryCacheSettings.Value;
        _databaseSettings = databaseSettings.Value;
        _queryConstructionSettings = queryConstructionSettings.Value;
        _dataSourceSettings = dataSourceSettings.Value;
        _featureFlagsSettings = featureFlagsSettings.Value;
        _requestId = requestId;
        // Cache name passed to the provider; handlers built by this factory read and write under
        // this cache.
        _memoryCache = cacheProvider.GetCache("DwhQueryResults");
        _dwhSchemasProvider = dwhSchemasProvider;
    }

    /// <summary>
    /// PostgreSQL, Clickhouse, MSSQL, Oracle and OracleLegacy are handled, with both Oracle kinds
    /// sharing one handler class; any other type throws NotImplementedException with no message.
    /// </summary>
    private IDataConnectionHandler GetDataConnectionHandler(DataSourceType dataSourceType, DataConnectionHandlerConfig handlerConfig)
    {
        return dataSourceType switch
        {
            DataSourceType.PostgreSQL => new PostgreSQLDataConnectionHandler(handlerConfig),
            DataSourceType.Clickhouse => new ClickhouseDataConnectionHandler(handlerConfig),
            DataSourceType.MSSQL => new MSSQLDataConnectionHandler(handlerConfig),
            DataSourceType.Oracle or DataSourceType.OracleLegacy => new OracleDataConnectionHandler(handlerConfig),
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// Same type-to-class mapping as GetDataConnectionHandler, returned as
    /// IDatabaseConnectionHandler, so each listed class serves both interfaces; the error message
    /// here names the unsupported type.
    /// </summary>
    private IDatabaseConnectionHandler GetDatabaseConnectionHandler(DataSourceType dataSourceType, DataConnectionHandlerConfig handlerConfig)
    {
        return dataSourceType switch
        {
            DataSourceType.PostgreSQL => new PostgreSQLDataConnectionHandler(handlerConfig),
            DataSourceType.Clickhouse => new ClickhouseDataConnectionHandler(handlerConfig),
            DataSourceType.MSSQL => new MSSQLDataConnectionHandler(handlerConfig),
            DataSourceType.Oracle or DataSourceType.OracleLegacy => new OracleDataConnectionHandler(handlerConfig),
            _ => throw new NotImplementedException($"There is no Connection Handler for {dataSourceType}")
        };
    }

    /// <summary>
    /// The one config object is shared by the inner connection handler and the outer warehouse
    /// handler. Only PostgreSQL and Clickhouse reach a warehouse handler. For MSSQL or Oracle, the
    /// connection handler and query handler are built first and the switch then throws. A type with
    /// no connection handler at all throws in GetDatabaseConnectionHandler, before the query
    /// handler factory is called.
    /// </summary>
    public IDataWarehouseConnectionHandler CreateDataWarehouseConnectionHandler(DataSourceType dataSourceType)
    {
        var handlerConfig = GetDataConnectionHandlerConfig();
        var databaseConnectionHandler = GetDatabaseConnectionHandler(dataSourceType, handlerConfig);
        // The query handler comes from the injected factory for the same type, so dialect and
        // connection match.
        var queryHandler = _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(dataSourceType);

        return dataSourceType switch
        {
            DataSourceType.PostgreSQL => new PostgreSQLDataWarehouseConnectionHandler(handlerConfig, databaseConnectionHandler, queryHandler),
            DataSourceType.Clickhouse => new ClickhouseDataWarehouseConnectionHandler(handlerConfig, databaseConnectionHandler, queryHandler),
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// A new config on every call; the services and settings in it are references to the factory's
    /// fields, not copies.
    /// </summary>
    private DataConnectionHandlerConfig GetDataConnectionHandlerConfig()
    {
        return new DataConnectionHandlerConfig
        {
            DatabaseContext = _db,
            CredentialsService = _credentialsService,
            UsersService = _usersService,
            LoggerFactory = _loggerFactory,
            Localizer = _localizer,
            Logger = _logger,
            Settings = this.GetDataHandlerSettings(),
            TraceEventsLogger = _traceEventsLogger,
            ClickhouseConnectionFactory = _clickhouseConnectionFactory,
            RequestId = _requestId.Value,
            MemoryCache = _memoryCache,
            DwhSchemasProvider = _dwhSchemasProvider,
        };
    }

    /// <summary>
    /// Wraps the five settings objects held by the factory into a new DataHandlerSettings on each
    /// call.
    /// </summary>
    private DataHandlerSettings GetDataHandlerSettings()
    {
        return new DataHandlerSettings
        {
            MemoryCache = _memoryCacheSettings,
            DatabaseSettings = _databaseSettings,
            QueryConstructionSettings = _queryConstructionSettings,
            DataSourceSettings = _dataSourceSettings,
            FeatureFlags = _featureFlagsSettings,
        };
    }

    /// <summary>
    /// The data source type comes from the DWH read/write definition, so callers need not know it;
    /// any exception from the service reaches the caller.
    /// </summary>
    public async Task<IDataWarehouseConnectionHandler> CreateDataWarehouseConnectionHandlerAsync()
    {
        var dataSourceDefinition = await this._dwhService.GetDwhReadAndWriteAsync();
        return CreateDataWarehouseConnectionHandler(dataSourceDefinition.DataSourceType);
    }

    /// <summary>
    /// Each call returns a new handler with a new config; nothing is cached between calls.
    /// </summary>
    public IDatabaseConnectionHandler CreateDatabaseConnectionHandler(DataSourceType dataSourceType)
    {
        var handlerConfig = GetDataConnectionHandlerConfig();
        return GetDatabaseConnectionHandler(dataSourceType, handlerConfig);
    }

    /// <summary>
    /// Same as CreateDatabaseConnectionHandler, but typed as IDataConnectionHandler, so an
    /// unsupported type throws an exception with no message.
    /// </summary>
    public IDataConnectionHandler CreateDataConnectionHandler(DataSourceType dataSourceType)
    {
        var handlerConfig = GetDataConnectionHandlerConfig();
        return GetDataConnectionHandler(dataSourceType, handlerConfig);
    }
}

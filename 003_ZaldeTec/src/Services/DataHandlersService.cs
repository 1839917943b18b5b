/*
 * Builds and configures data handlers for data sources and returns them through typed views such
 * as IDataSource, IFileDataSource, IDatabaseSource, IDataWarehouse and IStorable. Every request
 * ends in GetDataHandler(DataSourceType), which creates a new handler and new formula,
 * dashboard-query and query-data services, then initializes the handler with them, with this
 * instance and with the shared fields. ODBC sources are first resolved to a concrete source type.
 * Non-direct datasets, and section access tables where checked, are routed to the default
 * warehouse read/write source that IDwhService reports.
 */
using AutoMapper;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.Database.DbContext;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Transformations;
using ZaldeTec.Database.Models;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Services.SubDatasets;
using ZaldeTec.Core.Infrastructure.Extensions;

namespace ZaldeTec.Services;

/// <summary>
/// Holds no per-call state apart from the shared fields, so each handler it returns is independent,
/// though all of them share the same database context, query cache and sub-dataset service.
/// </summary>
public sealed class DataHandlersService : IDataHandlersService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ICredentialsService _credentialsService;
    private readonly FilesService _filesService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<DataSetsService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Named cache "DwhQueryResults", taken from the provider once and passed to every handler as
    /// its MemoryCache.
    /// </summary>
    private readonly ICacheService _queryCache;
    private readonly IUsersService _usersService;
    private readonly IMapper _mapper;
    private readonly ICultureService _cultureService;
    private readonly IStringLocalizer<FormulasApiController> _formulasApiLocalizer;
    /// <summary>
    /// Settings held as unwrapped snapshots read once in the constructor; they are rewrapped with
    /// Options.Create wherever a service expects IOptions.
    /// </summary>
    private readonly MemoryCacheSettings _memoryCacheSettings;
    private readonly DatabaseSettings _databaseSettings;
    private readonly QueryConstructionSettings _queryConstructionSettings;
    private readonly DataSourceSettings _dataSourceSettings;
    private readonly IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> _dataSourceAuthenticationTypeExtractor;
    private readonly ISettingsService _settingsService;
    private readonly IRequestId _requestId;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private readonly IClickhouseConnectionFactory _clickhouseConnectionFactory;
    private readonly IDbConnectionsFactory _dBConnectionsFactory;
    private readonly IZaldeTecContextSequenceService _sequenceService;
    private readonly IApplicationDataContainer _applicationDataContainer;
    private readonly IMetaInformationService<List<LowCardinalityMetaInformationDTO>> _lowCardinalityMetaInformationService;
    private readonly IDwhService _dwhService;
    private readonly ITransformationFactory _transformationFactory;
    private readonly IDataSetLoadCheckable _dataSetLoadChecker;
    private readonly IPersistentDataService _persistentDataService;
    private readonly IDwhSchemasProvider _dwhSchemasProvider;
    private readonly IFormulaFieldsService _formulaFieldsService;
    private readonly ICacheProvider _cacheProvider;
    private readonly IDataConfigService _dataConfigService;
    private readonly FeatureFlagsSettings _featureFlagsSettings;
    private readonly IDataConnectionHandlerFactory _dataConnectionHandlerFactory;
    private readonly IDatabaseQueryHandlerFactory _databaseQueryHandlerFactory;
    private readonly IFormulaExpressionsService _formulaExpressionsService;
    private readonly IEtlTransformationsService _transformationsService;
    /// <summary>
    /// Kept as IOptions, unlike the other settings, and passed on unchanged to QueryDataService.
    /// </summary>
    private readonly IOptions<AppSettings> _appSettings;
    private readonly IOptions<VisualizationSettings> _visualizationSettings;
    /// <summary>
    /// Created in the constructor rather than injected, so one instance serves every handler this
    /// service builds.
    /// </summary>
    private readonly ISubDatasetsService _subDatasetsService;

    public DataHandlersService(ZaldeTecDatabaseContext db, ICredentialsService credentialsService, FilesService filesService,
        IStringLocalizer<SharedResource> localizer, ILogger<DataSetsService> logger, ILoggerFactory loggerFactory,
        ICacheProvider cacheProvider, IUsersService usersService, IMapper mapper,
        ICultureService cultureService, IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> dataSourceAuthenticationTypeExtractor,
        IStringLocalizer<FormulasApiController> formulasApiLocalizer,
        IOptions<MemoryCacheSettings> memoryCacheSettings, IOptions<DatabaseSettings> databaseSettings,
        IOptions<QueryConstructionSettings> queryConstructionSettings, IOptions<DataSourceSettings> dataSourceSettings,
        ISettingsService settingsService, IRequestId requestId, ITraceEventsLogger<TraceEventsLog> traceEventsLogger, 
        IClickhouseConnectionFactory clickhouseConnectionFactory,
        IDbConnectionsFactory dBConnectionsFactory, IZaldeTecContextSequenceService sequenceService,
        IApplicationDataContainer applicationDataContainer,
        IMetaInformationService<List<LowCardinalityMetaInformationDTO>> lowCardinalityMetaInformationService, 
        IDwhService dwhService, ITransformationFactory transformationFactory, IDataSetLoadCheckable dataSetLoadChecker,
        IPersistentDataService persistentDataService, IDwhSchemasProvider dwhSchemasProvider,
        IFormulaFieldsService formulaFieldsService, IDataConfigService dataConfigService, 
        IOptions<FeatureFlagsSettings> featureFlagsSettings, IDataConnectionHandlerFactory dataConnectionHandlerFactory,
        IDatabaseQueryHandlerFactory databaseQueryHandlerFactory, IFormulaExpressionsService formulaExpressionsService,
        IEtlTransformationsService transformationsService, IOptions<AppSettings> appSettings,
        IOptions<VisualizationSettings> visualizationSettings)
    {
        _db = db;
        _credentialsService = credentialsService;
        _filesService = filesService;
        _localizer = localizer;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _cacheProvider = cacheProvider;
        // The cache name selects which cache the provider returns; handlers read and write query
        // results through this instance.
        _queryCache = cacheProvider.GetCache("DwhQueryResults");
        _usersService = usersService;
        _mapper = mapper;
        _cultureService = cultureService;
        _dataSourceAuthenticationTypeExtractor = dataSourceAuthenticationTypeExtractor;
        _formulasApiLocalizer = formulasApiLocalizer;
        // The Value properties are read here once, so later changes to the options are not seen by
        // handlers built from these snapshots.
        _memoryCacheSettings = memoryCacheSettings.Value;
        _databaseSettings = databaseSettings.Value;
        _queryConstructionSettings = queryConstructionSettings.Value;
        _dataSourceSettings = dataSourceSettings.Value;
        _settingsService = settingsService;
        _requestId = requestId;
        _traceEventsLogger = traceEventsLogger;
        _clickhouseConnectionFactory = clickhouseConnectionFactory;
        _dBConnectionsFactory = dBConnectionsFactory;
        _sequenceService = sequenceService;
        _applicationDataContainer = applicationDataContainer;
        _lowCardinalityMetaInformationService = lowCardinalityMetaInformationService;
        _dwhService = dwhService;
        _transformationFactory = transformationFactory;
        _dataSetLoadChecker = dataSetLoadChecker;
        _persistentDataService = persistentDataService;
        _dwhSchemasProvider = dwhSchemasProvider;
        _formulaFieldsService = formulaFieldsService;
        _dataConfigService = dataConfigService;
        _featureFlagsSettings = featureFlagsSettings.Value;
        _dataConnectionHandlerFactory = dataConnectionHandlerFactory;
        _databaseQueryHandlerFactory = databaseQueryHandlerFactory;
        _formulaExpressionsService = formulaExpressionsService;
        _transformationsService = transformationsService;
        _appSettings = appSettings;
        _visualizationSettings = visualizationSettings;
        // Runs last, after every field is assigned, so the locator receives this instance with its
        // dependencies already set and can call back into it.
        _subDatasetsService = new SubDatasetsService(_db, new BasicSubDatasetLocatorService(_db, this, _dwhService, _dwhSchemasProvider), _mapper, _sequenceService);
    }

    #region IDataHandlers methods
    /// <summary>
    /// Each call builds a new handler and new helper services; nothing is cached, so two calls with
    /// the same type return different, separately initialized objects.
    /// </summary>
    public AbstractDataHandler GetDataHandler(DataSourceType dataSourceType)
    {
        // The helper picks the handler class for the type; all dependencies come afterwards
        // through InitializeHandler.
        var dataHandler = DataHandlerHelper.GetDataHandlerByType(dataSourceType);
        // FormulasService is given this service, so formula evaluation can request further
        // handlers from it.
        var formularsService = new FormulasService(_db, _formulasApiLocalizer, _traceEventsLogger, _cacheProvider, Options.Create(_memoryCacheSettings),
            _applicationDataContainer, _dataConfigService, _formulaFieldsService, this);
        // One dashboard query service is created per handler and given both to the config and to
        // QueryDataService below, so both share the same instance.
        var dashboardQueryService = new DashboardQueryService(_db, _applicationDataContainer, this, _formulaExpressionsService,
            _formulaFieldsService, _databaseQueryHandlerFactory, _dataConfigService, _dwhSchemasProvider, Options.Create(_databaseSettings), Options.Create(_featureFlagsSettings), _traceEventsLogger,
            _loggerFactory.CreateLogger<DashboardQueryService>());
        // The handler receives its dependencies only through this config, so it is initialized
        // before being returned. RequestId is copied as a value at this point, so the handler
        // keeps the request id current when it was built.
        dataHandler.InitializeHandler(new DataHandlerConfig
        {
            Database = _db,
            DataConnectionHandlerFactory = _dataConnectionHandlerFactory,
            DatabaseQueryHandlerFactory = _databaseQueryHandlerFactory,
            FormulaExpressionsService = _formulaExpressionsService,
            DashboardQueryService = dashboardQueryService,
            DataHandlersService = this,
            QueryDataService = new QueryDataService(_db, this, _persistentDataService, _applicationDataContainer, _dataConfigService, _filesService, formularsService, _dwhService, dashboardQueryService, _appSettings, _visualizationSettings, _mapper,
                _loggerFactory.CreateLogger<QueryDataService>(), _traceEventsLogger, _localizer, _transformationsService, _dwhSchemasProvider, _dataConnectionHandlerFactory, _databaseQueryHandlerFactory, _dataSourceAuthenticationTypeExtractor),
            FormulaFieldsService = _formulaFieldsService,
            CredentialsService = _credentialsService,
            FilesService = _filesService,
            Localizer = _localizer,
            Logger = _logger,
            LoggerFactory = _loggerFactory,
            MemoryCache = _queryCache,
            CultureService = _cultureService,
            SettingsService = _settingsService,
            UsersService = _usersService,
            DataSourceAuthenticationTypeExtractor = _dataSourceAuthenticationTypeExtractor,
            RequestId = _requestId.Value,
            DataConfigService = _dataConfigService,
            Settings = new DataHandlerConfig.DataHandlerSettings
            {
                MemoryCache = _memoryCacheSettings,
                DatabaseSettings = _databaseSettings,
                QueryConstructionSettings = _queryConstructionSettings,
                DataSourceSettings = _dataSourceSettings,
                FeatureFlags = _featureFlagsSettings
            },
            TraceEventsLogger = _traceEventsLogger,
            ClickhouseConnectionFactory = _clickhouseConnectionFactory,
            DBConnectionsFactory = _dBConnectionsFactory,
            ApplicationDataContainer = _applicationDataContainer,
            LowCardinalityMetaInformationService = _lowCardinalityMetaInformationService,
            SubDatasetsService = _subDatasetsService,
            DwhService = _dwhService,
            TransformationFactory = _transformationFactory,
            DataSetLoadChecker = _dataSetLoadChecker,
            DwhSchemasProvider = _dwhSchemasProvider
        });
        // Callers cast this result with the To... extensions or an as cast, depending on the view
        // they need.
        return dataHandler;
    }

    /// <summary>
    /// For an ODBC source, an ODBC handler is built first and asked for the concrete source type,
    /// then a second handler is built for that result; the first one is discarded. Other types go
    /// straight to the type overload.
    /// </summary>
    public AbstractDataHandler GetDataHandler(DataSource dataSource)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        if (RequiresConcreteTypeResolution(dataSource.DataSourceType))
        {
            // Blocks on the async lookup; the direct cast throws if the handler does not implement
            // IDataSource.
            var concreteData = ((IDataSource)GetDataHandler(dataSource.DataSourceType)).GetConcreteDataSourceTypeAsync(dataSource).GetSynchronousResult();
            return GetDataHandler(concreteData);
        }

        return GetDataHandler(dataSource.DataSourceType);
    }

    /// <summary>
    /// Same resolution as the synchronous overload, but awaits the concrete type lookup and passes
    /// the cancellation token through to it.
    /// </summary>
    public async Task<AbstractDataHandler> GetDataHandlerAsync(DataSource dataSource, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        if (RequiresConcreteTypeResolution(dataSource.DataSourceType))
        {
            var concreteData = await ((IDataSource)GetDataHandler(dataSource.DataSourceType)).GetConcreteDataSourceTypeAsync(dataSource, cToken);
            return GetDataHandler(concreteData);
        }

        return GetDataHandler(dataSource.DataSourceType);
    }


    /// <summary>
    /// Resolves the table's source and delegates to the DataSource overload, so ODBC resolution
    /// applies here as well.
    /// </summary>
    public AbstractDataHandler GetDataHandler(EtlTable etlTable)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        // The id is obtained from the table itself through the helper, so the navigation property
        // need not be loaded.
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        // Loads the source only when the navigation property is null and stores it on the caller's
        // entity; Find checks tracked entities before querying. If no row is found, the DataSource
        // overload throws ArgumentNullException.
        etlTable.DataSource ??= _db.DataSources.Find(dataSourceId);

        return GetDataHandler(etlTable.DataSource);
    }
    #endregion

    #region IDataSource methods

    /// <summary>
    /// Builds a full handler for the type and returns its IDataSource view.
    /// </summary>
    public IDataSource GetDataSourceHandler(DataSourceType dataSourceType)
    {
        return GetDataHandler(dataSourceType).ToIDataSource();
    }

    /// <summary>
    /// Unless etl is true, only a direct DataSet is read from its own source. For example, a
    /// DataSet with IsDirect false and etl false goes to the default warehouse, and with etl true
    /// to its own source. Any table that is not a DataSet also goes to the warehouse when etl is
    /// false.
    /// </summary>
    public IDataSource GetDataSourceHandler(EtlTable etlTable, bool etl = false)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        // Checked even when the default warehouse path is taken, so a table without a loaded
        // DataSource always throws here.
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        if (!etl)
        {
            if (etlTable is not DataSet dataSet || dataSet.IsDirect is false)
            {
                var dataSource = GetDefaultDataWarehouse();
                return dataSource;
            }
        }

        // Uses the DataSource overload, so an ODBC source is resolved to its concrete type first.
        return GetDataHandler(etlTable.DataSource).ToIDataSource();
    }

    /// <summary>
    /// A null source is rejected by GetDataHandler(DataSource), which throws ArgumentNullException.
    /// </summary>
    public IDataSource GetEtlDatasourceHandler(DataSource datasource)
    {
        return GetDataHandler(datasource).ToIDataSource();
    }

    #endregion

    #region IFileDataSource

    /// <summary>
    /// Builds a handler for the type and returns its file data source view.
    /// </summary>
    public IFileDataSource GetFileDataSourceHandler(DataSourceType dataSourceType)
    {
        return GetDataHandler(dataSourceType).ToIFileDataSource();
    }

    /// <summary>
    /// Goes through the DataSource overload, so ODBC resolution applies before the file view is
    /// taken.
    /// </summary>
    public IFileDataSource GetFileDataSourceHandler(DataSource dataSource)
    {
        return GetDataHandler(dataSource).ToIFileDataSource();
    }
    #endregion

    #region IRestAPIDataSource

    /// <summary>
    /// Builds a handler for the type and returns its REST API view.
    /// </summary>
    public IRestAPIDataSource GetRestAPIDataSourceHandler(DataSourceType dataSourceType)
    {
        return GetDataHandler(dataSourceType).ToIRestAPIDataSource();
    }

    /// <summary>
    /// Resolves ODBC sources first, then returns the REST API view of the handler.
    /// </summary>
    public IRestAPIDataSource GetRestAPIDataSourceHandler(DataSource dataSource)
    {
        return GetDataHandler(dataSource).ToIRestAPIDataSource();
    }
    #endregion

    #region IDatabaseSource methods
    /// <summary>
    /// Builds a handler for the type and returns its database source view.
    /// </summary>
    public IDatabaseSource GetDatabaseSourceHandler(DataSourceType dataSourceType)
    {
        return GetDataHandler(dataSourceType).ToIDatabaseSource();
    }

    /// <summary>
    /// Delegates to GetDataHandler(DataSource), so an ODBC source is resolved to its concrete type
    /// before the database view is taken.
    /// </summary>
    public IDatabaseSource GetEtlDatabaseSourceHandler(DataSource datasource)
    {
        ArgumentNullException.ThrowIfNull(datasource);
        return GetDataHandler(datasource).ToIDatabaseSource();
    }

    /// <summary>
    /// Unlike GetDataSourceHandler, the table kind is checked explicitly: only DataSet and
    /// SectionAccessTable are handled, and any other kind throws NotSupportedException.
    /// </summary>
    public IDatabaseSource GetDatabaseSourceHandler(EtlTable etlTable, bool etl = false)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        // For a DataSet, etl or IsDirect selects its own source through the EtlTable overload;
        // otherwise the default warehouse is used. Section access tables always use the default
        // warehouse, whatever etl is.
        return etlTable switch
        {
            DataSet dataSet
                => etl || dataSet.IsDirect
                    ? GetDataHandler(dataSet).ToIDatabaseSource()
                    : GetDefaultDataWarehouse(),
            Database.Entities.SectionAccess.SectionAccessTable
                => GetDefaultDataWarehouse(),
            _
                => throw new NotSupportedException($"{nameof(GetDatabaseSourceHandler)} is not implemented for class {etlTable.GetType()}")
        };
    }
    #endregion

    #region IDataWarehouse methods
    /// <summary>
    /// Builds a handler for the type and returns its data warehouse view.
    /// </summary>
    public IDataWarehouse GetDataWarehouseHandler(DataSourceType dataSourceType)
    {
        return GetDataHandler(dataSourceType).ToIDataWarehouse();
    }

    /// <summary>
    /// Only Clickhouse and PostgreSQL sources are accepted; any other type throws
    /// ArgumentOutOfRangeException before a handler is built.
    /// </summary>
    public IDataWarehouse GetCastedDataWarehouseHandler(DataSource datasource)
    {
        ArgumentNullException.ThrowIfNull(datasource);

        if (datasource.DataSourceType is not (DataSourceType.Clickhouse or DataSourceType.PostgreSQL))
            throw new ArgumentOutOfRangeException(
                nameof(datasource),
                $"Datasource must be " +
                $"'{DataSourceType.Clickhouse}', '{DataSourceType.PostgreSQL}' " +
                $"but got '{datasource.DataSourceType}'");

        return GetDataHandler(datasource).ToIDataWarehouse();
    }

    /// <summary>
    /// A non-direct dataset is served by the default warehouse; a direct one by a handler for its
    /// own source, found through the EtlTable overload.
    /// </summary>
    public IDataWarehouse GetDataWarehouseHandler(DataSet dataset)
    {
        if (!dataset.IsDirect)
        {
            return GetDefaultDataWarehouse();
        }
        else
        {
            return GetDataHandler(dataset).ToIDataWarehouse();
        }
    }

    /// <summary>
    /// Asks the DWH service for the read/write source on every call and builds a new handler for
    /// it, so a change of warehouse source is picked up on the next call.
    /// </summary>
    public IDataWarehouse GetDefaultDataWarehouse()
    {
        return GetDataHandler(_dwhService.GetDwhReadAndWrite()).ToIDataWarehouse();
    }
    /// <summary>
    /// Async counterpart that awaits both the source lookup and the handler resolution with the
    /// same token.
    /// </summary>
    public async Task<IDataWarehouse> GetDefaultDataWarehouseAsync(CancellationToken cToken = default)
    {
        var dwhReadWrite = await _dwhService.GetDwhReadAndWriteAsync(cToken);        
        return (await GetDataHandlerAsync(dwhReadWrite, cToken)).ToIDataWarehouse();
    }

    /// <summary>
    /// Same warehouse source as GetDefaultDataWarehouse, returned as its IStorable view.
    /// </summary>
    public IStorable GetDefaultStorableHandler()
    {
        return GetDataHandler(_dwhService.GetDwhReadAndWrite()).ToIStorable();
    }

    /// <summary>
    /// Awaits the read/write source lookup, then builds the handler asynchronously before taking
    /// its IStorable view.
    /// </summary>
    public async Task<IStorable> GetDefaultStorableHandlerAsync(CancellationToken cToken = default)
    {
        var dwhReadWrite = await _dwhService.GetDwhReadAndWriteAsync(cToken);
        var dataHandler = await GetDataHandlerAsync(dwhReadWrite, cToken);

        return dataHandler.ToIStorable();
    }


    /// <summary>
    /// Each call creates a new QueryBuilder bound to a newly built default warehouse handler.
    /// </summary>
    public QueryBuilder GetEmptyQueryBuilderDefaultDataWarehouse()
    {
        var dataWarehouseHandler = GetDefaultDataWarehouse();
        return new QueryBuilder(dataWarehouseHandler);
    }

    /// <summary>
    /// The as cast returns null rather than throwing if the warehouse handler is not an
    /// AbstractDataWarehouseHandler.
    /// </summary>
    public AbstractDataWarehouseHandler GetDefaultDataWarehouseHandler()
    {
        return GetDataHandler(_dwhService.GetDwhReadAndWrite()) as AbstractDataWarehouseHandler;
    }

    /// <summary>
    /// Async counterpart; the as cast returns null in the same case.
    /// </summary>
    public async Task<AbstractDataWarehouseHandler> GetDefaultDataWarehouseHandlerAsync(CancellationToken cToken = default)
    {
        var dwhReadWrite = await _dwhService.GetDwhReadAndWriteAsync(cToken);
        var dataHandler = await GetDataHandlerAsync(dwhReadWrite, cToken);

        return dataHandler as AbstractDataWarehouseHandler;
    }
    #endregion

    #region IDatabaseHandler methods

    /// <summary>
    /// A DataSet uses its own source when etl is true or it is direct; any other case, including
    /// every table that is not a DataSet, falls back to the default warehouse handler. The as cast
    /// returns null if the handler is not an AbstractDatabaseHandler.
    /// </summary>
    public AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable, bool etl = false)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        if (etlTable is DataSet dataSet)
        {
            if (etl || dataSet.IsDirect)
                return GetDataHandler(etlTable) as AbstractDatabaseHandler;
        }

        return GetDefaultDataWarehouseHandler();
    }

    #endregion

    #region IDataSource methods

    /// <summary>
    /// Builds a full handler only to read its category; any exception, such as an unsupported type
    /// or a failed cast, is caught and reported as false with the default category.
    /// </summary>
    public bool TryGetDataSourceCategory(DataSourceType type, out DataSourceCategory dataSourceCategory)
    {
        try
        {
            var handler = GetDataSourceHandler(type);
            dataSourceCategory = handler.DataSourceCategory;
            return true;
        }
        catch
        {
            dataSourceCategory = default;
            return false;
        }
    }

    #endregion

    /// <summary>
    /// Only ODBC sources need this extra step, because their handler must be asked for the concrete
    /// type before the real handler is built.
    /// </summary>
    private static bool RequiresConcreteTypeResolution(DataSourceType dataSourceType)
    {
        return dataSourceType is DataSourceType.ODBC;
    }
}

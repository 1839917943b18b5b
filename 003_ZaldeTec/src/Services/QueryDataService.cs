/*
 * Runs queries for ETL tables, datasets, dashboard items and filter controls, and turns their rows
 * into query results, graph results and filter option lists. The central step is
 * GetDatabaseQueryResultAsync. It picks a connection string from the source's own parameters or
 * from the warehouse, validates required parameters, works out the authentication type and maps
 * failures to the handler's business exceptions. File, API and DWH sources are read from the
 * warehouse, and an empty query falls back to a stored temp-table query. Direct datasets query
 * their own source. Dashboard and filter methods build queries through the dashboard query
 * service, may first run a conditional-display check through GetIsEnabledValuesAsync, and wrap
 * each stage in trace-event scopes.
 */
using AutoMapper;
using ClickHouse.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Paginator;
using System.Collections.Immutable;
using TransformationData = ZaldeTec.ViewModels.DataSet.DataSetTransformationViewModel;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;


namespace ZaldeTec.Services;

/// <summary>
/// All fields are readonly and are assigned once in the constructor. Per-call data travels through
/// parameters, so calls share only the injected services, including the database context.
/// </summary>
public sealed class QueryDataService : IQueryDataService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IApplicationDataContainer _applicationDataContainer;
    private readonly IDataConfigService _dataConfigService;
    private readonly IFilesService _filesService;
    private readonly IFormulasService _formulasService;
    private readonly IDwhService _dwhService;
    private readonly IDashboardQueryService _dashboardQueryService;
    private readonly IOptions<AppSettings> _appSettings;
    private readonly IOptions<VisualizationSettings> _visualizationSettings;
    private readonly IMapper _mapper;
    /// <summary>
    /// PrepareDashboardItemResultAsync finds the schema for a graph type in this list with First,
    /// so a graph type that has no schema here throws InvalidOperationException.
    /// </summary>
    private readonly List<SerializationTypes.GraphTypeSchema> _graphSchemas;
    private readonly ILogger<QueryDataService> _logger;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IEtlTransformationsService _transformationsService;
    private readonly ETL.Providers.IDwhSchemasProvider _dwhSchemasProvider;
    private readonly IDataConnectionHandlerFactory _dataConnectionHandlerFactory;
    private readonly IDatabaseQueryHandlerFactory _databaseQueryHandlerFactory;
    /// <summary>
    /// Used before each database query to work out the authentication type of the source or
    /// warehouse. Only a Kerberos result turns on the flag that is passed to the connection
    /// handler.
    /// </summary>
    private readonly IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> _dataSourceAuthenticationTypeExtractor;

    /// <summary>
    /// persistentDataService is read once for its graph schema list and is not kept. Every other
    /// dependency is stored as given.
    /// </summary>
    public QueryDataService(ZaldeTecDatabaseContext db, IDataHandlersService dataHandlersService,
        IPersistentDataService persistentDataService, IApplicationDataContainer applicationDataContainer,
        IDataConfigService dataConfigService, IFilesService filesService, IFormulasService formulasService, IDwhService dwhService,
        IDashboardQueryService dashboardQueryService, IOptions<AppSettings> appSettings, IOptions<VisualizationSettings> visualizationSettings,
        IMapper mapper, ILogger<QueryDataService> logger, ITraceEventsLogger<TraceEventsLog> traceEventsLogger, IStringLocalizer<SharedResource> localizer, IEtlTransformationsService transformationsService, ETL.Providers.IDwhSchemasProvider dwhSchemasProvider, IDataConnectionHandlerFactory dataConnectionHandlerFactory, IDatabaseQueryHandlerFactory databaseQueryHandlerFactory, IExternalServicesAuthenticationTypeExtractor<DataSourceExternalServicesOptionsDto> dataSourceAuthenticationTypeExtractor)
    {
        _db = db;
        _dataHandlersService = dataHandlersService;
        _applicationDataContainer = applicationDataContainer;
        _dataConfigService = dataConfigService;
        _filesService = filesService;
        _formulasService = formulasService;
        _dwhService = dwhService;
        _dashboardQueryService = dashboardQueryService;
        _mapper = mapper;
        _appSettings = appSettings;
        _visualizationSettings = visualizationSettings;
        _graphSchemas = persistentDataService.GraphTypeSchemaOptions.Graphs;
        _logger = logger;
        _traceEventsLogger = traceEventsLogger;
        _localizer = localizer;
        _transformationsService = transformationsService;
        _dwhSchemasProvider = dwhSchemasProvider;
        _dataConnectionHandlerFactory = dataConnectionHandlerFactory;
        _databaseQueryHandlerFactory = databaseQueryHandlerFactory;
        _dataSourceAuthenticationTypeExtractor = dataSourceAuthenticationTypeExtractor;
    }

    /// <summary>
    /// Public entry for running a built query against a DB or DWH source. Direct mode defaults to
    /// true, so unless a caller passes false the query runs with the source's own parameters and
    /// not through the warehouse.
    /// </summary>
    public Task<QueryResult> GetDataSourceQueryResultAsync(DataSource dataSource,
        QueryBuilder query, int? maxRows, bool isDirectMode = true, bool noCache = false, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSource);

        // A category that the extension rejects throws here, before any connection handler is
        // created or any parameter is read.
        if (!dataSource.IsValidDataSourceForQueryResult())
        {
            throw new ArgumentOutOfRangeException(nameof(dataSource), $"Datasource category '{dataSource.Category}' is disallowed. It must be '{nameof(DataSourceCategory.DB)}' or '{nameof(DataSourceCategory.DWH)}'");
        }

        return GetDatabaseQueryResultAsync(dataSource,
            isDirectMode, query, maxRows, noCache, cToken: cToken);
    }

    /// <summary>
    /// Resolves a connection handler by source type, picks the connection string, checks required
    /// parameters, determines the authentication type and runs the query. Any failure other than a
    /// missing token is logged with host and database and rethrown as the handler's business
    /// exception.
    /// </summary>
    private async Task<QueryResult> GetDatabaseQueryResultAsync(DataSource dataSource, bool isDirect,
        QueryBuilder query, int? maxRows, bool noCache = false, bool etl = false, string? userName = null, CancellationToken cToken = default)
    {
        using var mScope = _traceEventsLogger.DeriveTraceEventsLogScope("Preparing getting query result",
            $"Query: {query}");

        // A ServiceDataBuilder already carries its result, so it is returned as is. The type check
        // and all connection steps are skipped.
        if (query is ServiceDataBuilder sdb)
        {
            mScope.Log("Query calculated on service side, no datasource call has been performed");

            return sdb.QueryResult;
        }

        // The query's handler type must equal the source type. OdbcFirebird sources skip this
        // check, so a query built by a handler of another type is accepted for them.
        if (query.DbHandler.Type != dataSource.DataSourceType && dataSource.DataSourceType != DataSourceType.OdbcFirebird)
        {
            throw new ArgumentException("Query must be linked to the same handler.", nameof(query));
        }

        // Cancellation is checked once here, before any database read for parameters or for the
        // warehouse.
        cToken.ThrowIfCancellationRequested();

        if (maxRows != null)
        {
            mScope.Log($"Max rows: {maxRows}");
        }

        mScope.Log($"Cache: {!noCache}");

        DataSource? dwh = null;
        List<DataSourceParameter> parameters;

        IDatabaseConnectionHandler dataSourceConnectionHandler;
        try
        {
            dataSourceConnectionHandler = _dataConnectionHandlerFactory.CreateDatabaseConnectionHandler(dataSource.DataSourceType);
        }
        catch (NotImplementedException e)
        {
            // A source type the factory does not implement surfaces as an ArgumentException that
            // names dataSource and keeps the original exception as its inner exception.
            throw new ArgumentException("This method is not implemented for this type of dataSource", nameof(dataSource), e);
        }

        string connectionString;
        // The condition groups as (DB and etl) or isDirect. Example: a DWH source with isDirect
        // true takes this branch and uses its own parameters, and so does a DB source with
        // isDirect false and etl true. A DB source with both flags false goes to the warehouse
        // branch.
        if (dataSource.Category == DataSourceCategory.DB && etl || isDirect)
        {
            // Parameters already attached to the source are used as they are. Only when the
            // property is null are they read from the database by source id.
            parameters = dataSource.Parameters ?? await _db.DataSourceParameters
                .Where(p => p.DataSourceId == dataSource.Id)
                .ToListAsync(cToken);

            connectionString = dataSourceConnectionHandler.GetConnectionStringFromParameters(parameters);
            mScope.Log($"Datasource type: {dataSource.DataSourceType}");
        }
        else
        {
            // A DWH source with loaded parameters acts as its own warehouse entry, and otherwise
            // the read-write warehouse is fetched. In both cases the connection string comes from
            // the warehouse connection handler. The parameters taken here are used when host and
            // database are logged on failure.
            dwh = (dataSource.Category == DataSourceCategory.DWH && dataSource.Parameters != null)
                ? dataSource
                : await _dwhService.GetDwhReadAndWriteAsync(cToken);

            mScope.Log($"Datasource type: {dwh.DataSourceType}");
            parameters = dwh.Parameters!;

            IDataWarehouseConnectionHandler dataWarehouseConnectionHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();
            connectionString = dataWarehouseConnectionHandler.GetDataWarehouseConnectionString();
        }

        // For File, API, DWH and non-direct DB sources, validation checks the source's own
        // parameters, not the warehouse parameters the connection uses. For those categories
        // Parameters is assumed loaded.
        var parametersToCheck = dataSource.Category == DataSourceCategory.File
                                || dataSource.Category == DataSourceCategory.API
                                || dataSource.Category == DataSourceCategory.DWH
                                || (dataSource.Category == DataSourceCategory.DB && !isDirect)
            ? dataSource.Parameters
            : parameters;


        // Validation runs after the connection string is built but before the authentication
        // lookup and the query. A missing required field therefore stops the call with the
        // localized error before the source is contacted.
        CheckDataSourceParameters(dataSource, parametersToCheck!);

        try
        {
            // The authentication options describe the warehouse when one was chosen, and the
            // source itself otherwise, always as an ordinary process. Only a Kerberos result sets
            // the flag that the handler receives as oauthIsUsed.
            var dataSourceExternalServicesOptions = new DataSourceExternalServicesOptionsDto(dwh ?? dataSource, ProcessType.Ordinary);
            var authType = await _dataSourceAuthenticationTypeExtractor.GetAuthenticationType(dataSourceExternalServicesOptions, cToken);
            var oauthIsUsed = authType is ExternalServiceAuthenticationType.Kerberos;

            return await dataSourceConnectionHandler.GetQueryResultAsync(connectionString,
                query, maxRows, etl, oauthIsUsed, noCache, userName, cToken);
        }
        catch (TokenMissingException)
        {
            // A missing token passes through unchanged, so callers see it and not a business
            // exception.
            throw;
        }
        catch (Exception e)
        {
            // Host and database are read only for the log. A failure while preparing the
            // parameters is logged on its own and leaves both null, so the original error is still
            // the one rethrown.
            string? database = null, host = null;

            try
            {
                var parametersToDictionary = dataSourceConnectionHandler.PrepareDataSourceFieldParameters(parameters, false);
                // The database name is looked up under the literal key Database. The host key is
                // whatever name the handler reports in ServerParamName.
                database = parametersToDictionary.TryGetValue("Database", out string? value) ? value : null;
                parametersToDictionary.TryGetValue(dataSourceConnectionHandler.ServerParamName, out host);
            }
            catch (Exception inner)
            {
                _logger.LogError(inner, inner.Message);
            }

            _logger.LogError(e, "Data source ID: {DataSourceId}, host: {ConnectionStringParameter}, database: {Database}, query string: {Query}",
                dataSource.Id, host, database, query);

            // useShared is true only when a warehouse was used and its access type is Read. On the
            // direct branch dwh stays null, so the flag is false.
            bool useShared = dwh?.AccessDataType == AccessDataType.Read;

            throw dataSourceConnectionHandler.GetBusinessException(e, useShared);
        }
    }

    /// <summary>
    /// Throws the localized RequiredFieldsAreNotSpecified error when a required parameter of the
    /// source type is missing or empty. Parameters are prepared with the flag set to true, unlike
    /// the false used for error logging in GetDatabaseQueryResultAsync.
    /// </summary>
    private void CheckDataSourceParameters(DataSource dataSource, List<DataSourceParameter> parameters)
    {
        var dataSourceConnectionHandler = _dataConnectionHandlerFactory.CreateDataConnectionHandler(dataSource.DataSourceType);
        var dataSourceParameters = new Dictionary<string, string>();

        try
        {
            dataSourceParameters = dataSourceConnectionHandler.PrepareDataSourceFieldParameters(parameters, true);
        }
        catch (ConnectionStringDecryptionException)
        {
            // ignore
        }

        // When decryption fails, the dictionary stays empty, so the check returns here without
        // validating anything.
        if (!dataSourceParameters.Any())
        {
            // всегда будут как минимум два параметра в подключении
            return;
        }

        // Only parameters that the handler marks Required are checked. Example: if these were
        // Server, Database, UserId and Password, a DWH source drops Database and an Oracle source
        // drops UserId and Password, and the rest must be present and non-empty.
        string[] parameterNames = dataSourceConnectionHandler.GetDataSourceParameters()
            .Where(w => w.Required)
            .Select(s => s.Name)
            .ToArray();

        if (dataSource.Category == DataSourceCategory.DWH)
        {
            parameterNames = parameterNames.ToList().Where(p => p != "Database").ToArray();
        }

        if (dataSource.DataSourceType is DataSourceType.Oracle or DataSourceType.PostgreSQL
            or DataSourceType.WebJson or DataSourceType.FirebirdLocal)
        {
            // не требуют ввода логина и пароля
            parameterNames = parameterNames
                .Where(p => p != ParameterName.UserId && p != ParameterName.Password)
                .ToArray();
        }

        // Presence is tested first, so the indexer in the second test only meets keys that are
        // known to exist. An empty string counts as missing, the same as an absent key.
        if (!parameterNames.All(a => dataSourceParameters.ContainsKey(a))
            || parameterNames.Any(a => string.IsNullOrEmpty(dataSourceParameters[a])))
        {
            _logger.LogError($"Required fields are not specified, DataSourceId: {dataSource.Id}");

            throw new Exception(_localizer["RequiredFieldsAreNotSpecified"]);
        }
    }

    /// <summary>
    /// Runs a raw query string for an ETL table in ETL mode. The source's parameters are linked
    /// first, so branches that read Parameters directly find them loaded. The string is wrapped in
    /// a QueryBuilder whose handler matches the source category.
    /// </summary>
    public async Task<QueryResult> GetEtlQueryResultAsync(EtlTable etlTable, string queryString,
        int? maxRows = 100, bool noCache = false, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        await etlTable.DataSource.EnsureParametersLinkedAsync(_db, cToken);

        return await GetEtlQueryResultInternalAsync(etlTable, CreateEtlQB(etlTable, queryString), maxRows, noCache, etl: true, cToken);
    }

    /// <summary>
    /// Routes an ETL table query. File, API and DWH sources go to the default warehouse handler,
    /// and all other sources go to the database handler chosen for the table in the given mode.
    /// </summary>
    private async Task<QueryResult> GetEtlQueryResultInternalAsync(EtlTable etlTable, QueryBuilder query,
        int? maxRows = 100, bool noCache = false, bool etl = false, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        DataSource ds = etlTable.DataSource;

        // For File, API and DWH, a non-empty query runs on the warehouse as given. An empty
        // query falls back to the stored table query. That is tried first with orderBy true,
        // then, after any failure, with false. A second failure propagates.
        if (ds.Category == DataSourceCategory.File || ds.Category == DataSourceCategory.API || ds.Category == DataSourceCategory.DWH)
        {
            var dataWarehouseHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
            if (!string.IsNullOrEmpty(query.ToString()))
            {
                return await dataWarehouseHandler.GetDataWarehouseQueryResult(query, maxRows, noCache, cToken);
            }

            // The table id is passed only for DWH sources. The other categories are looked up by
            // source id alone.
            int? etlTableId = ds.Category == DataSourceCategory.DWH ? etlTable.Id : null;
            try
            {
                query = await dataWarehouseHandler.GetTempTableQuery(ds.Id, etlTableId, true, false, cToken);
                return await dataWarehouseHandler.GetDataWarehouseQueryResult(query, maxRows, noCache, cToken);
            }
            catch
            {
                query = await dataWarehouseHandler.GetTempTableQuery(ds.Id, etlTableId, false, false, cToken);
                return await dataWarehouseHandler.GetDataWarehouseQueryResult(query, maxRows, noCache, cToken);
            }
        }

        try
        {
            // Only a DataSet flagged IsDirect passes isDirect true. Every other table type passes
            // false.
            bool isDirect = etlTable is DataSet dataSet && dataSet.IsDirect;
            return await _dataHandlersService.GetDatabaseHandler(etlTable, etl)
                .GetDataSourceQueryResult(ds, isDirect, query, maxRows, noCache, etl, cToken: cToken);
        }
        catch (DataSetIsNotLoadedException ex)
        {
            // A not-loaded error for a Dataset-type table is rethrown with the localized
            // ParentDatasetWasDeleted message. The new exception keeps the original's inner
            // exception, not the original itself. For other table types the error propagates
            // unchanged.
            if (etlTable.Type == EtlTableType.Dataset)
            {
                throw new DataSetIsNotLoadedException(_localizer.GetString("ParentDatasetWasDeleted"), ex.InnerException);
            }

            throw;
        }
    }

    /// <summary>
    /// DB sources get the ETL-mode database handler, while DWH, File and API share the default
    /// warehouse handler. Any other category throws ArgumentOutOfRangeException, so
    /// GetEtlQueryResultAsync fails before anything runs.
    /// </summary>
    private QueryBuilder CreateEtlQB(EtlTable etlTable, string query)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        AbstractDatabaseHandler dh = etlTable.DataSource.Category switch
        {
            DataSourceCategory.DB => _dataHandlersService.GetDatabaseHandler(etlTable, true),
            DataSourceCategory.DWH or DataSourceCategory.File or DataSourceCategory.API 
                => _dataHandlersService.GetDefaultDataWarehouseHandler(),
            _ => throw new ArgumentOutOfRangeException(nameof(etlTable.DataSource), $"Datasource category of dataset '{etlTable.DataSource.Category}' is not supported.")
        };

        return new QueryBuilder(dh, query);
    }

    /// <summary>
    /// Runs a query on the read-write warehouse. Passing isDirect true sends
    /// GetDatabaseQueryResultAsync into its first branch, where the warehouse's own connection
    /// handler builds the connection string from the warehouse's parameters.
    /// </summary>
    private async Task<QueryResult> GetDataWarehouseQueryResultAsync(QueryBuilder query, int? maxRows,
        bool noCache = false, CancellationToken cToken = default)
    {
        var dwh = await _dwhService.GetDwhReadAndWriteAsync(cToken);

        return await GetDatabaseQueryResultAsync(dwh, isDirect: true, query, maxRows, noCache, cToken: cToken);
    }

    /// <summary>
    /// Public counterpart of GetEtlQueryResultInternalAsync. Warehouse queries go through
    /// GetDataWarehouseQueryResultAsync, and the temp-table query comes from a connection handler
    /// created by the factory. Several source types also bypass the data handlers.
    /// </summary>
    public async Task<QueryResult> GetQueryResultAsync(EtlTable etlTable, QueryBuilder query,
        int? maxRows = 100, bool noCache = false, bool etl = false, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        DataSource ds = etlTable.DataSource;

        if (ds.Category == DataSourceCategory.File || ds.Category == DataSourceCategory.API || ds.Category == DataSourceCategory.DWH)
        {
            // A non-empty query runs on the warehouse as given. Only an empty query falls back to
            // the stored temp-table query below.
            if (!string.IsNullOrEmpty(query.ToString()))
            {
                return await GetDataWarehouseQueryResultAsync(query, maxRows, noCache, cToken);
            }

            // The table id is passed only for DWH sources. File and API sources are looked up by
            // source id alone.
            int? etlTableId = ds.Category == DataSourceCategory.DWH ? etlTable.Id : null;
            var dataWarehouseHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();

            try
            {
                // The first attempt passes true as the third argument. If building or running it
                // throws anything, the catch retries once with false, and a second failure
                // propagates.
                query = await dataWarehouseHandler.GetTempTableQuery(ds.Id, etlTableId, true, false, cToken);
                return await GetDataWarehouseQueryResultAsync(query, maxRows, noCache, cToken);
            }
            catch
            {
                query = await dataWarehouseHandler.GetTempTableQuery(ds.Id, etlTableId, false, false, cToken);
                return await GetDataWarehouseQueryResultAsync(query, maxRows, noCache, cToken);
            }
        }

        try
        {
            bool isDirect = etlTable is DataSet dataSet && dataSet.IsDirect;
            // These source types run through this class's GetDatabaseQueryResultAsync and not
            // through a data handler. That method still requires the query's handler type to equal
            // the source type.
            if (ds.DataSourceType is DataSourceType.Oracle or DataSourceType.PostgreSQL
                or DataSourceType.WebJson or DataSourceType.FirebirdLocal or DataSourceType.SuperSet)
            {
                // место для project dependent дата-провайдеров
                return await GetDatabaseQueryResultAsync(ds, isDirect, query, maxRows, noCache, etl, cToken: cToken);
            }
            // Every other source type goes to the handler resolved for the table and mode.
            return await _dataHandlersService.GetDatabaseHandler(etlTable, etl)
                .GetDataSourceQueryResult(ds, isDirect, query, maxRows, noCache, etl, cToken: cToken);
        }
        catch (DataSetIsNotLoadedException ex)
        {
            // Same mapping as in the ETL routing. Dataset tables get the localized
            // ParentDatasetWasDeleted message with the original inner exception, and other types
            // rethrow unchanged. This covers both branches above.
            if (etlTable.Type == EtlTableType.Dataset)
            {
                throw new DataSetIsNotLoadedException(_localizer.GetString("ParentDatasetWasDeleted"), ex.InnerException);
            }

            throw;
        }
    }

    /// <summary>
    /// Produces what a dashboard item shows. It prepares data configs through the graph type
    /// handler and optionally checks conditional display. It then builds and runs one query when
    /// the graph has fields. Finally it either returns raw data for export or lets the graph type
    /// handler shape the final result.
    /// </summary>
    public async Task<BaseGraphResult> PrepareDashboardItemResultAsync(
        Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        DashboardItemViewOptionsViewModel? viewOptions,
        int applicationId,
        DataSource dataSource,
        GraphType graphType,
        Dictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem> flatDataConfigs,
        bool exportMode = false, CancellationToken cToken = default)
    {
        QueryResult? queryResult = null;
        int? queryLimit;

        GraphTypeHandlers.AbstractGraphTypeHandler graphTypeHandler;
        IDatabaseQueryHandler databaseQueryHandler;
        bool containsMetaFieldForDirectQueryResult;
        List<SerializationTypes.GraphTypeSchemaDataConfig> graphTypeSchemaDataConfigs;
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Initialize graph&data handlers"))
        {
            // First throws InvalidOperationException when no schema exists for the graph type,
            // before any handler is created.
            graphTypeSchemaDataConfigs = _graphSchemas.First(x => x.Type.Graph == graphType).DataConfigSchema;

            graphTypeHandler =
                GraphTypeHandlerHelper.GetGraphTypeHandlerByType(graphType);

            // The handler receives the schema, the flat configs mapped to DataConfigItem, the
            // export flag and the application container. It returns the data configs used from
            // here on, and these replace the incoming dictionary.
            dataConfigs = graphTypeHandler.InitializeDataConfigs(dataConfigs, dataConfigAdditional,
                viewOptions,
                graphTypeSchemaDataConfigs,
                _mapper.Map<Dictionary<string,
                    Core.SerializationTypes.DashboardItem.DataConfigItem>>(flatDataConfigs),
                exportMode,
                _applicationDataContainer);

            queryResult = null;
            // The pager size takes precedence over the handler's default limit. Example: a pager
            // of 25 gives a limit of 25, and no pager gives the handler's QueryLimit.
            queryLimit = viewOptions?.Pager?.Size ?? graphTypeHandler.QueryLimit;

            // Tree types, heatmap and base graph types with series drop the limit, so their query
            // is uncapped even when a pager is set. The limit-reached check below still compares
            // against the pager size.
            if (graphType is GraphType.Tree or GraphType.TreeLeaf or GraphType.TreeNode or GraphType.TreeLeafNode
                or GraphType.heatmap ||
                dataConfigs.IsBaseGraphTypeWithSeries(graphType))
            {
                queryLimit = null;
            }

            databaseQueryHandler = _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(dataSource.DataSourceType);

        }

        //conditional display
        if (!string.IsNullOrEmpty(dataConfigAdditional.ConditionalDisplayViewModel?.Source))
        {

            // The conditional check needs the flat configs in the TypeProperties shape, so they
            // are mapped again here. When the rule fails, the item returns the handler's empty
            // graph data with IsEnabledByCondition false, and the main query never runs.
            var mappedDataConfigs = _mapper.Map<Dictionary<string, Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.TypeProperties>>(flatDataConfigs);

            var isMeetedToTheCondition = await GetIsEnabledValuesAsync(mappedDataConfigs, dataConfigAdditional, viewOptions, applicationId, dataSource, graphType, queryLimit, dataConfigAdditional.ConditionalDataConfigItem, cToken: cToken);
            if (!isMeetedToTheCondition)
            {
                return new BaseGraphResult
                {
                    IsEnabledByCondition = false,
                    Data = graphTypeHandler.GetEmptyGraphData()
                };
            }
        }

        QueryBuilder query = new(databaseQueryHandler);


        // A main query is needed when any measures or dimensions config holds at least one item,
        // or when extra hints are present. Otherwise queryResult stays null.
        containsMetaFieldForDirectQueryResult = dataConfigs
                                                    .Where(x => x.Value.Type is GraphDataConfigSchemaType.measures or GraphDataConfigSchemaType.dimensions)
                                                    .SelectMany(s => s.Value.Data)
                                                    .Any()
                                                || dataConfigAdditional.ExtraHints != null;

        bool isLimitReached = false;
        // Pictogram, ImageNext, Gradient and pivot_table never run the main query here, even with
        // fields. Their handler receives a null query result and a null query string.
        if (
                graphType != GraphType.Pictogram
                && graphType != GraphType.ImageNext
                && graphType != GraphType.Gradient
                && graphType != GraphType.pivot_table
                && containsMetaFieldForDirectQueryResult
            )
        {
            try
            {
                var doc = new DashboardQueryDTO
                {
                    ApplicationId = applicationId,
                    DataSourceType = dataSource.DataSourceType,
                    DataConfigs = dataConfigs,
                    DataConfigAdditional = dataConfigAdditional,
                    Options = viewOptions,
                    Limit = queryLimit,
                    GraphType = graphType,
                    CancellationToken = cToken
                };

                // The listed exception types pass through unchanged. Any other construction
                // failure becomes a QueryConstructionException carrying the original message and
                // exception.
                query = await _dashboardQueryService.ConstructDashboardItemQueryAsync(doc);
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (FormulaMeasureException)
            {
                throw;
            }
            catch (UnsupportedNestingGardeBexException)
            {
                throw;
            }
            catch (SpecifiedFieldsCouldNotBeConnected)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new QueryConstructionException(e.Message, e);
            }

            try
            {
                // The item always runs in direct mode against its data source. Caching is turned
                // off when the configs use non-deterministic functions or in export mode.
                queryResult = await GetDatabaseQueryResultAsync(
                    dataSource,
                    isDirect: true,
                    query, queryLimit,
                    noCache: dataConfigs.HasNonDeterministicFunctions(dataConfigAdditional) || exportMode,
                    cToken: cToken);

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Query result post processing"))
                {
                    // Hash-code column titles are replaced by their formulas for the main configs
                    // and for the extra hints' flat configs. Long string values are then trimmed,
                    // before the result reaches export or the handler.
                    queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(dataConfigs);
                    queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(dataConfigAdditional.ExtraHints?.FlatDataConfigs?.Values!);

                    queryResult.QueryData.TrimStringValuesByMaxLength(_traceEventsLogger);
                }
            }
            catch (ClickHouseServerException) // no such table
            {
                // ClickHouse server errors, HTTP errors, missing tokens and not-loaded datasets
                // propagate as they are. Any other failure is logged and rethrown as a
                // QueryHandleException that carries the query text.
                throw;
            }
            catch (HttpRequestException) // file download error
            {
                throw;
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (DataSetIsNotLoadedException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occured while getting query result");

                throw new QueryHandleException(e.Message, query.ToString(), e);
            }
        }

        // Limit detection needs a pager size above zero and a result. Example: with a page size of
        // 50, exactly 50 rows sets the flag and 49 rows leaves it false. When no query ran, the
        // flag stays false.
        if (viewOptions?.Pager != null
            && viewOptions.Pager.Size > 0
            && queryResult?.QueryData?.QueryResult != null)
        {
            isLimitReached = queryResult.QueryData.QueryResult.Count >= viewOptions.Pager.Size;
        }

        // Export returns the raw query data without the graph handler for every graph type except
        // the four tree types, Formula and Pictogram. QueryStrings holds the executed query only
        // when ReturnQueryWithData is on. FromCache is empty when no query ran.
        if (exportMode && graphType != GraphType.Tree && graphType != GraphType.TreeLeaf && graphType != GraphType.TreeNode && graphType != GraphType.TreeLeafNode &&
            graphType != GraphType.Formula && graphType != GraphType.Pictogram)
        {
            return new BaseGraphResult
            {
                Data = queryResult?.QueryData,

                QueryStrings = _appSettings.Value.ReturnQueryWithData
                    ? new[] { queryResult?.ExecutedQueryString }
                    : null,
                FromCache = queryResult == null ? string.Empty : Enum.GetName(queryResult.FromCache),
                IsEnabledByCondition = true,
                IsDataRowsLimitReached = isLimitReached
            };
        }


        using (_traceEventsLogger.DeriveTraceEventsLogScope("Getting graph type handler result"))
        {
            // The handler is initialized with this service, the database context, the query result
            // and its executed string. This must happen before GetResultAsync is called.
            graphTypeHandler.InitializeHandler(
                _db, this,
                _dashboardQueryService,
                _dataConfigService,
                _filesService,
                _visualizationSettings,
                queryResult, applicationId,
                dataSource,
                queryResult?.ExecutedQueryString,
                _traceEventsLogger,
                exportMode);

            var result = await graphTypeHandler.GetResultAsync();

            // Matrix, Gradient, pivot_table and ImageNext keep whatever FromCache their handler
            // set. Other types take it from the main query, or get an empty string when none ran.
            if (graphType != GraphType.Matrix &&
                graphType != GraphType.Gradient &&
                graphType != GraphType.pivot_table &&
                graphType != GraphType.ImageNext)
            {
                result.FromCache = queryResult == null ? string.Empty : Enum.GetName(queryResult.FromCache);
            }

            result.IsEnabledByCondition = true;

            // Unless the setting is on, query strings set by the handler are cleared. The
            // condition flag and the limit flag are set on every result returned from this path.
            result.QueryStrings = _appSettings.Value.ReturnQueryWithData
                ? result.QueryStrings
                : null;

            result.IsDataRowsLimitReached = isLimitReached;

            return result;
        }
    }

    /// <summary>
    /// Decides whether a conditional-display rule passes. It runs a one-measure query built from
    /// the rule's source item under the current filters. The single returned cell goes to
    /// ConditionalService.CheckRuleResult, and any row count other than one passes null instead.
    /// </summary>
    public async Task<bool> GetIsEnabledValuesAsync(
            Dictionary<string, Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.TypeProperties> flatDataConfigs,
            DataConfigAdditional dataConfigAdditional,
            DashboardItemViewOptionsViewModel? viewOptions,
            int applicationId,
            DataSource dataSource,
            GraphType graphType,
            int? queryLimit,
            Core.SerializationTypes.DashboardItem.DataConfigItem? conditionalDisplayDataConfigItem = null,
            DataSetFieldDTO filterField = default,
            FilterType? filterType = null,
            List<string>? values = null,
            CancellationToken cToken = default
        )
    {
        using var graphHandlerScope = _traceEventsLogger.DeriveTraceEventsLogScope("Checking dashboard item enabled status (conditional display)");

        // The checked item is the explicit one when given, and otherwise the item named by the
        // rule's Source in the flat configs. It becomes the only measure of the query.
        var dataConfigForDisplay = new DataConfig(GraphDataConfigSchemaType.measures, new()
        {
            conditionalDisplayDataConfigItem ?? GetDataConfigItemFromConditionalDisplay(dataConfigAdditional.ConditionalDisplayViewModel, flatDataConfigs)
        });


        // The copy strips sorting, extra hints, conditional formatting and top-N, and rebuilds
        // each filter group without the filters whose NotNullSwitch is true. The rebuilt group
        // list is new even when the original was null, which lets the filter field's group be
        // added below.
        var newDataConfigAdditional = dataConfigAdditional with
        {
            DataSort = null,
            ExtraHints = null,
            ConditionalFormatViewModels = null,
            ConditionalFormatSourceFields = null,
            DataTop = null,
            DataFilterGroups = dataConfigAdditional.DataFilterGroups?.Select(x =>
                    new DataFilterGroup
                    {
                        DataFilters = x.DataFilters.Where(y => y.Properties.NotNullSwitch != true).ToList(),
                        JoinType = x.JoinType
                    }
                ).ToList() ?? new List<DataFilterGroup>()
        };

        DataFilterGroup? filterFieldDataFilterGroup = null;
        // An extra AND group for the caller's filter field is built only when the field, the
        // filter type and at least one value are all given. It is added to both the working and
        // the original filter group lists.
        if (filterField != default && filterType != null && values != null && values.Count > 0)
        {
            filterFieldDataFilterGroup = new DataFilterGroup
            {
                DataFilters = new List<Core.SerializationTypes.DashboardItem.DataConfigItem>
                {
                    new(ConfigValueType.filter,
                        new Core.SerializationTypes.DashboardItem.DataConfigItemProperties()
                        {
                            Id = filterField.Id,
                            FilterType = filterType,
                            Title = filterField.ColumnAlias,
                            Values = values,
                            FilterCategory = FilterCategory.DashboardItem
                        })
                },
                JoinType = JoinType.AND
            };
            newDataConfigAdditional.DataFilterGroups!.Add(filterFieldDataFilterGroup);
        }

        if (filterFieldDataFilterGroup is not null)
        {
            newDataConfigAdditional.OriginalDataFilterGroups ??= [];
            newDataConfigAdditional.OriginalDataFilterGroups.Add(filterFieldDataFilterGroup);
        }

        // The measure sits under the key values, as the single measures config of the query.
        var graphTypeDataConfigs = new Dictionary<string, DataConfig>
        {
            { "values", dataConfigForDisplay }
        };

        // Formula items that have no OriginalFormula yet go through the formulas service before
        // the query is built. Items that already have one are left as they are.
        foreach (var x in dataConfigForDisplay
            .Data
            .Where(item => item is { Type: ConfigValueType.formula, Properties.OriginalFormula: null }))
        {
            _formulasService.HandleFormula(x, dataConfigAdditional, applicationId, false);
        }

        QueryBuilder query;
        var doc = new DashboardQueryDTO
        {
            ApplicationId = applicationId,
            DataSourceType = dataSource.DataSourceType,
            DataConfigs = graphTypeDataConfigs,
            DataConfigAdditional = newDataConfigAdditional,
            Options = viewOptions,
            Limit = queryLimit,
            CancellationToken = cToken
        };

        // Unlike the dashboard item path, this uses ConstructDashboardQueryAsync and sets no graph
        // type in the DTO.
        query = await _dashboardQueryService.ConstructDashboardQueryAsync(doc);

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Execute conditional showing query"))
        {
            QueryData queryData;
            try
            {
                // Runs in direct mode with the same limit as the item. A missing token propagates.
                // Any other failure becomes a QueryHandleException whose message names the graph
                // type and the original error.
                queryData = (await GetDataSourceQueryResultAsync(dataSource, query, queryLimit, isDirectMode: true, cToken: cToken)).QueryData;
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new QueryHandleException($"{graphType} graph error. Query: {ex.Message}", query.ToString());
            }

            // Example: one row whose first cell is 1 passes that cell to the rule check, while
            // zero rows or two rows pass null.
            return ConditionalService.CheckRuleResult(queryData.QueryResult.Count == 1 ? queryData.QueryResult[0][0] : null);
        }
    }

    /// <summary>
    /// Returns null when the rule has no Source. Otherwise the Source, stripped of its prefix, is
    /// used as a key, and a key missing from the flat configs throws KeyNotFoundException.
    /// </summary>
    private Core.SerializationTypes.DashboardItem.DataConfigItem? GetDataConfigItemFromConditionalDisplay(Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalDisplayViewModel displayViewModel, Dictionary<string, Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.TypeProperties> flatDataConfigs)
    {
        if (!string.IsNullOrEmpty(displayViewModel?.Source))
        {
            return flatDataConfigs[ConditionalService.GetFlatDataKeyWithoutPrefix(displayViewModel.Source)].Properties.MapToDataConfigItem();
        }
        return null;
    }

    /// <summary>
    /// Lists the distinct values of a field with fixed arguments: application id -1, an empty RLS
    /// list, a limit of int.MaxValue, offset 0 and no sort.
    /// </summary>
    public Task<string[]> GetDistinctTableValuesByFieldId(int fieldId, CancellationToken cToken = default)
        => GetDistinctTableValuesByFieldIdAsync(fieldId, -1,
            new List<DataFilterGroup>(), int.MaxValue, 0, null,
            cToken: cToken);

    public async Task<string[]> GetDistinctTableValuesByFieldIdAsync(int fieldId, int applicationId,
        List<DataFilterGroup>? rlsFilters, int limit, int offset,
        IEnumerable<Core.SerializationTypes.DashboardItem.DataConfigItem>? sortConfig = null,
        bool trimStringValues = false,
        CancellationToken cToken = default)
    {
        // FirstAsync throws when the field, or its dataset's source below, does not exist. The
        // field is loaded with its dataset and parameters, and the source with its parameters.
        var field = await _db.DataSetFields
            .Include(i => i.DataSet)
            .ThenInclude(t => t.Parameters)
            .FirstAsync(f => f.Id == fieldId, cToken);

        var tempDataSource = await _db.DataSources.Include(i => i.Parameters)
           .FirstAsync(f => f.Id == field.DataSet.DataSourceId, cToken);

        // Data filters are always empty here. Only the RLS filters, limit, offset and sort shape
        // the distinct-values query.
        var queryResult = await GetDistinctValuesByFieldIdAsync(tempDataSource, field, applicationId, new List<DataFilterGroup>(),
            rlsFilters, limit, offset, sortConfig, cToken);

        if (trimStringValues)
        {
            queryResult.QueryData.TrimStringValuesByMaxLength(_traceEventsLogger);
        }

        // The first column of each row becomes one string in the returned array, in the order of
        // the result's values.
        return queryResult.QueryData.QueryResult.Values.Select(s => s[0]).ToArray();
    }

    /// <summary>
    /// Builds the distinct-values query through the dashboard query service. It runs on the field's
    /// own source when the dataset is direct, and on the read-write warehouse otherwise. maxRows is
    /// null because limit and offset are passed to query construction instead.
    /// </summary>
    private async Task<QueryResult> GetDistinctValuesByFieldIdAsync(DataSource dataSource,
        DataSetField targetDataSetField,
        int applicationId,
        List<DataFilterGroup> dataFilters, List<DataFilterGroup>? rlsFilters,
        int limit, int offset,
        IEnumerable<Core.SerializationTypes.DashboardItem.DataConfigItem>? sortConfigData = null,
        CancellationToken cToken = default)
    {
        QueryBuilder query = await _dashboardQueryService.ConstructDistinctValuesByFieldIdQueryAsync(
            dataSource, targetDataSetField, applicationId,
            dataFilters, rlsFilters, limit, offset,
            sortConfigData, cToken: cToken);

        using var traceEventsScope = _traceEventsLogger.DeriveTraceEventsLogScope("Execute GetDistinctValuesByFieldIdAsync query");

        return await (targetDataSetField.DataSet.IsDirect
            ? GetDataSourceQueryResultAsync(dataSource, query, null, cToken: cToken)
            : GetDataWarehouseQueryResultAsync(query, null, cToken: cToken));
    }

    /// <summary>
    /// Produces the option list for a filter control. The steps are: an optional
    /// conditional-display check, a Min/Max shortcut for boundary filters, search-text and
    /// hide-empty filters, the option query, and then found and total counts for select-list and
    /// multi-select filters. Failures other than a missing token come back as an error
    /// OperationResult.
    /// </summary>
    public async Task<IOperationResult<FilterResultWithCount>> GetDistinctTableValuesByFieldId(int applicationId, FilterOptionsInputPaginator filterOptionsInputPaginator,
        List<DataFilterGroup> dataFilters, List<DataFilterGroup> origDataFilters, List<DataFilterGroup>? rlsFilters, CancellationToken cToken = default)
    {
        // The field comes from the application container, and First throws when the id is absent.
        // This lookup sits outside the try, so that exception propagates and is not turned into an
        // error result.
        DataSetFieldDTO field = _applicationDataContainer.DataSetFields.First(x =>
            x.Id == filterOptionsInputPaginator.FilterOptionsInput.FieldId);

        FilterType? filterType = filterOptionsInputPaginator.FilterOptionsInput.FilterType;

        using (var globalScope =_traceEventsLogger.DeriveTraceEventsLogScope("Getting distinct table values",
            $"Distinct field id: {field.Id}"))
        {
            globalScope.Log($"Data filters count: {dataFilters?.Count}");
            globalScope.Log($"Rls filters count: {rlsFilters?.Count}");

            try
            {
                // The handler is chosen by the application's data source type, and it runs the
                // option and count queries below.
                IDataWarehouse dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(_applicationDataContainer.DataSource.DataSourceType);

                var dataConfigAdditional = new DataConfigAdditional
                {
                    DataSort = filterOptionsInputPaginator.FilterOptionsInput.DataSort,
                    ConditionalDisplayViewModel = filterOptionsInputPaginator.ConditionalDisplayViewModel,
                    DataFilterGroups = dataFilters,
                    OriginalDataFilterGroups = origDataFilters,
                    RlsFilters = rlsFilters,
                    VariableOverrides = filterOptionsInputPaginator.FilterOptionsInput.VariableOverrides
                };

                //conditional display
                if (!string.IsNullOrEmpty(filterOptionsInputPaginator.ConditionalDisplayViewModel?.Source))
                {
                    // The check receives the field, the filter type and the currently selected
                    // values, so the rule is evaluated with this filter's own selection added as
                    // an AND group. A failed rule returns an empty list with IsEnabledByCondition
                    // false.
                    var isMeetedToTheCondition = await GetIsEnabledValuesAsync(
                          filterOptionsInputPaginator.FlatDataConfig,
                          dataConfigAdditional,
                          null,
                          applicationId,
                          _applicationDataContainer.DataSource,
                          GraphType.filter,
                          null,
                          filterField: field,
                          filterType: filterType,
                          values: filterOptionsInputPaginator.FilterOptionsInput.Values,
                          cToken: cToken);
                    if (!isMeetedToTheCondition)
                    {
                        return OperationResult.Success(new FilterResultWithCount
                        {
                            FilterResults = new(),
                            IsEnabledByCondition = false
                        });
                    }
                }

                // Boundary filters need only the lowest and highest value. One query with MIN and
                // MAX formulas runs under the data and RLS filters, and its first row becomes the
                // results. Example: values 3, 7 and 12 give results 3 and 12.
                if (filterType.HasValue && filterType.Value == FilterType.Boundaries)
                {
                    var boundariesDataConfigAdditional = new DataConfigAdditional
                    {
                        RlsFilters = rlsFilters,
                        DataFilterGroups = dataFilters
                    };

                    var dataConfigs = new Dictionary<string, DataConfig>
                    {
                        {
                            "values",
                            new DataConfig(GraphDataConfigSchemaType.measures, new List<Core.SerializationTypes.DashboardItem.DataConfigItem>
                            {
                                _formulasService.HandleFormula(CreateAggregateFunctionDataConfigItem("Min"),
                                    boundariesDataConfigAdditional, applicationId, false),
                                _formulasService.HandleFormula(CreateAggregateFunctionDataConfigItem("Max"),
                                    boundariesDataConfigAdditional, applicationId, false)
                            })
                        }
                    };

                    QueryBuilder query;
                    using (var queryConstructionScope = _traceEventsLogger.DeriveTraceEventsLogScope("Construct min max values query"))
                    {
                        var doc = new DashboardQueryDTO
                        {
                            ApplicationId = applicationId,
                            DataSourceType = _applicationDataContainer.DataSource.DataSourceType,
                            DataConfigs = dataConfigs,
                            DataConfigAdditional = boundariesDataConfigAdditional,
                            CancellationToken = cToken
                        };
                        query = await _dashboardQueryService.ConstructDashboardQueryAsync(doc);

                        queryConstructionScope.Log($"Result query: {query}");
                    }

                    QueryResult values;
                    string[] minMaxAvg;
                    using (var queryConstructionScope = _traceEventsLogger.DeriveTraceEventsLogScope("Execute min max values query"))
                    {
                        // Runs in the default direct mode against the application's data source,
                        // with no row cap.
                        values = await GetDataSourceQueryResultAsync(
                            _applicationDataContainer.DataSource,
                            query, maxRows: null, cToken: cToken);
                    }
                    // First throws when no row comes back. Null cells become empty strings, and
                    // every boundary result is marked inactive.
                    minMaxAvg = values.QueryData.QueryResult.Values.First();
                    return OperationResult.Success(new FilterResultWithCount
                    {
                        IsEnabledByCondition = true,
                        FilterResults = minMaxAvg.Select(s => new FilterResult
                        {
                            Value = s ?? string.Empty,
                            Active = false
                        }).ToList(),
                        FromCache = Enum.GetName(values.FromCache)
                    });
                }

                // When search text is given, a filter on the field is added whose type follows the
                // field's data type, for example Period for dates. Its group is appended to the
                // caller's data filter list and is removed again before the total count is taken.
                string searchText = filterOptionsInputPaginator.SearchText;
                DataFilterGroup? dataFiltersForSearchText = null;

                dataFilters ??= new List<DataFilterGroup>();

                var searchTextFilterConfig = new List<Core.SerializationTypes.DashboardItem.DataConfigItem>();

                if (!string.IsNullOrEmpty(searchText))
                {
                    Core.SerializationTypes.DashboardItem.DataConfigItem searchTextFilterConfigItem =
                        new(ConfigValueType.filter,
                            new Core.SerializationTypes.DashboardItem.DataConfigItemProperties()
                            {
                                Id = field.Id,
                                Title = NamingHelper
                                    .GetTitleDataConfigPropertyForSearchByText(field
                                        .Id),
                                FilterType = DataTypeToFilterType(field.DataType),
                                Values = new List<string> { searchText }
                            });
                    searchTextFilterConfig.Add(searchTextFilterConfigItem);

                    dataFiltersForSearchText = new DataFilterGroup
                    {
                        DataFilters = searchTextFilterConfig,
                        JoinType = JoinType.AND
                    };
                    //need to add filters based on search text only if search text is set
                    dataFilters!.Add(dataFiltersForSearchText);
                }


                var listDataFilters = new List<Core.SerializationTypes.DashboardItem.DataConfigItem>();

                // If several groups hold a DateTree filter, the last one supplies the list. With
                // none, the list starts empty.
                foreach (var dataFilter in dataFilters)
                {
                    if (dataFilter.DataFilters.FirstOrDefault(f =>
                            f.Properties.FilterType == FilterType.DateTree) != null)
                    {
                        listDataFilters = dataFilter.DataFilters;
                    }
                }

                // Hiding empty dimensions adds a not-null filter on the field. It is joined with
                // AND when date-tree filters are already in the list.
                if (filterOptionsInputPaginator.FilterOptionsInput.HideEmptyDimensions == true)
                {
                    var dataFilter = DataConfigItemHelper.GetDimensionNotNullFilter(
                        field.Id, field.ColumnAlias);
                    if (listDataFilters.Count > 0)
                    {
                        dataFilter.Properties.Join = JoinType.AND;
                    }

                    listDataFilters.Add(dataFilter);
                }

                // The search-text group always comes first, even with an empty filter list when no
                // search text was given. The date-tree and not-null group comes second, and
                // application-level groups may be appended later.
                var origDataFiltersForSearchText = new DataFilterGroup
                {
                    DataFilters = searchTextFilterConfig
                };

                var origSearchTextDataFilters = new List<DataFilterGroup>(2) { origDataFiltersForSearchText };

                origSearchTextDataFilters.Add(new()
                {
                    DataFilters = listDataFilters,
                    JoinType = JoinType.AND
                });

                // The pager is copied only when present. Without one, the option query gets no
                // page size or page number.
                var viewOptions = new DashboardItemViewOptionsViewModel
                {
                    HideEmptyDimensions = filterOptionsInputPaginator.FilterOptionsInput
                        .HideEmptyDimensions
                };

                if (filterOptionsInputPaginator.Pager != null)
                {
                    viewOptions.Pager = new DataItemViewPager
                    {
                        Size = filterOptionsInputPaginator.Pager.CountOnPage,
                        Page = filterOptionsInputPaginator.Pager.CurrentPage
                    };
                }

                var checkedValues = filterOptionsInputPaginator.FilterOptionsInput.Values;

                FilterResultWithCount filterResultWithCount;
                // When data filters exist, each option's active flag is read from the query. With
                // no data filters, every option is returned active.
                if (dataFilters is { Count: > 0 })
                {
                    //первый список фильтров - фильтры, установленные для ячейки
                    //второй список - остальные фильтры, установленные на ячейки из категории фильтров данных с последующей 
                    //матч оператором
                    var dataFiltersWithoutConditional = dataFilters
                        .Where(x => x.DataFilters.TrueForAll(a => a.Properties.FilterCategory == FilterCategory.Application))
                        .Select(x =>
                            new DataFilterGroup
                            {
                                DataFilters = x.DataFilters,
                                JoinType = x.JoinType.GetValueOrDefault()
                            }).ToList();

                    // Only groups whose filters all belong to the Application category are added.
                    // A group with no filters also qualifies, because TrueForAll is true on an
                    // empty list, and a null join type becomes the enum default.
                    origSearchTextDataFilters.AddRange(dataFiltersWithoutConditional);

                    // The checked values become an extra DashboardItem filter only for select-list
                    // or multi-select filters that have at least one value and at least one
                    // application-level group.
                    if (filterType != null && checkedValues != null && checkedValues.Count > 0
                        && dataFiltersWithoutConditional is { Count: > 0 }
                        && filterType.Value is FilterType.SelectList or FilterType.MultiSelect)
                    {
                        dataFilters.Add(new DataFilterGroup
                        {
                            DataFilters = new List<Core.SerializationTypes.DashboardItem.DataConfigItem>(1)
                            {
                                new(ConfigValueType.filter,
                                    new Core.SerializationTypes.DashboardItem.DataConfigItemProperties
                                    {
                                        Id = field.Id,
                                        FilterType = filterType.Value,
                                        Values = checkedValues,
                                        FilterCategory = FilterCategory.DashboardItem
                                    })
                            },
                            JoinType = JoinType.AND
                        });
                    }

                    var queryResult1 = await dataWarehouseHandler.GetFilterOptionValuesByFieldIdAsync(
                        _applicationDataContainer.DataSource, field,
                        applicationId, origSearchTextDataFilters, dataFilters,
                        rlsFilters, viewOptions, dataConfigAdditional.DataSort, cToken);

                    var ids = queryResult1.QueryData.QueryResult.Values;

                    var results = new List<FilterResult>();

                    foreach (var values in ids)
                    {
                        var filterResult = new FilterResult
                        {
                            Value = values[0] ?? string.Empty,
                            Active = false
                        };

                        // When a row has more than the value column, its active flag comes from
                        // the column aliased active and is true only for the string 1. Example:
                        // row [Paris, 1] gives Paris active, and [Rome, 0] gives Rome inactive.
                        if (values.Length > 1)
                        {
                            var indexActive =
                                queryResult1.QueryData.FieldData.FindIndex(f => f.ColumnAlias == "active");
                            filterResult.Active = values[indexActive].Equals("1");
                        }

                        results.Add(filterResult);
                    }

                    filterResultWithCount = new FilterResultWithCount
                    {
                        FilterResults = results,
                        FromCache = Enum.GetName(queryResult1.FromCache),
                        IsEnabledByCondition = true
                    };
                }
                else
                {
                    var queryResult = await dataWarehouseHandler.GetFilterOptionValuesByFieldIdAsync(
                    _applicationDataContainer.DataSource, field,
                    applicationId, origSearchTextDataFilters, dataFilters,
                    rlsFilters, viewOptions, dataConfigAdditional.DataSort, cToken);

                    // Only the first column is read, and null values become empty strings.
                    filterResultWithCount = new FilterResultWithCount()
                    {
                        FilterResults = queryResult.QueryData.QueryResult.Values
                            .Select(s => s[0])
                            .Select(value => new FilterResult
                            {
                                Value = value ?? string.Empty,
                                Active = true
                            }).ToList(),
                        FromCache = Enum.GetName(queryResult.FromCache),
                        IsEnabledByCondition = true
                    };
                }

                // An absent selection is treated as an empty list for the count queries below.
                checkedValues ??= new List<string>();

                // Counts are computed only for select-list and multi-select filters. The found
                // count includes the search text. The total count repeats the query after the
                // search-text groups are taken out of both lists. Without search text, the total
                // equals the found count.
                if (filterType != null && (filterType.Value == FilterType.SelectList ||
                                           filterType.Value == FilterType.MultiSelect))
                {
                    FilterItemCount foundItemCount;
                    using (var countValuesQueryExecutionScope = _traceEventsLogger.DeriveTraceEventsLogScope("Execute count values query"))
                    {
                        foundItemCount = await GetFilterItemCountAsync(dataWarehouseHandler, _applicationDataContainer.DataSource,
                            field, applicationId, origSearchTextDataFilters, dataFilters!, rlsFilters,
                            filterType, checkedValues, cToken);
                    }

                    FilterItemCount totalItemCount = foundItemCount;
                    if (dataFiltersForSearchText != null)
                    {
                        using (var countValuesQueryExecutionScope2 = _traceEventsLogger.DeriveTraceEventsLogScope("Execute count values query without search text filter"))
                        {
                            dataFilters!.Remove(dataFiltersForSearchText);
                            origSearchTextDataFilters!.Remove(origDataFiltersForSearchText);

                            totalItemCount = await GetFilterItemCountAsync(dataWarehouseHandler, _applicationDataContainer.DataSource,
                                field, applicationId, origSearchTextDataFilters, dataFilters!, rlsFilters,
                                filterType, checkedValues, cToken);
                        }
                    }

                    filterResultWithCount.TotalItemCount = totalItemCount;
                    filterResultWithCount.FoundItemCount = foundItemCount;

                    // For multi-select filters with a selection, FilteredValues keeps the selected
                    // values that appear among the returned options. Example: options A, B and C
                    // with selection B and D give B.
                    if (checkedValues.Any() && filterType.Value == FilterType.MultiSelect)
                    {
                        filterResultWithCount.FilteredValues = filterResultWithCount.FilterResults.Select(x => x.Value)
                            .Intersect(checkedValues).ToList();
                    }
                }

                return OperationResult.Success(filterResultWithCount);
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including a query error, is returned as an error
                // OperationResult instead of being thrown.
                return OperationResult.Error<FilterResultWithCount>(ex);
            }
        }

        // Creates a data config item for an SQL aggregate function such as Min or Max.
        Core.SerializationTypes.DashboardItem.DataConfigItem CreateAggregateFunctionDataConfigItem(string aggregateFunction)
        {
            // Example: aggregate Min on dataset Sales and column Amount yields
            // MIN('Sales'[Amount]) with the title Min. The field is captured from the enclosing
            // method.
            string formula = $@"{aggregateFunction.ToUpper()}('{field.DataSetName}'[{field.ColumnAlias}])";
            return new Core.SerializationTypes.DashboardItem.DataConfigItem(ConfigValueType.formula, new()
            {
                Formula = formula,
                Title = aggregateFunction,
            });
        }
    }

    /// <summary>
    /// Runs the distinct-count query and reads four numbers from the first row, with null cells set
    /// to 0 before parsing. Columns 0 and 1 always fill the first two constructor arguments.
    /// Columns 2 and 3 are read only when values are selected or the filter is a select list.
    /// </summary>
    private static async Task<FilterItemCount> GetFilterItemCountAsync(IDataWarehouse dataWarehouseHandler, DataSource relatedDataSource,
        DataSetFieldDTO targetDataSetField, int applicationId, List<DataFilterGroup> allDataFilters,
        List<DataFilterGroup> dataFilters,
        List<DataFilterGroup>? rlsFilters, FilterType? filterType, List<string> values, CancellationToken cToken)
    {
        QueryResult countValuesQueryResult1 = await dataWarehouseHandler.GetDistinctValuesCountByFieldIdAsync(relatedDataSource, targetDataSetField,
            applicationId, allDataFilters, dataFilters, rlsFilters,
            filterType, values, cToken);

        countValuesQueryResult1.QueryData.QueryResult[0][0] ??= "0";
        countValuesQueryResult1.QueryData.QueryResult[0][1] ??= "0";
        countValuesQueryResult1.QueryData.QueryResult[0][2] ??= "0";
        countValuesQueryResult1.QueryData.QueryResult[0][3] ??= "0";

        uint totalFilteredValuesMatch = 0;
        uint totalFoundValuesMatch = 0;

        // Column 3 becomes the third argument and column 2 the fourth. Example: row [10, 8, 2, 1]
        // with two selected values gives FilterItemCount(10, 8, 1, 2), and a multi-select with no
        // selection gives (10, 8, 0, 0). uint.Parse throws on non-numeric or negative text.
        if (values.Count > 0 || (filterType.Value == FilterType.SelectList && values.Count == 0))
        {
            totalFilteredValuesMatch = uint.Parse(countValuesQueryResult1.QueryData.QueryResult[0][2]);
            totalFoundValuesMatch =
                uint.Parse(countValuesQueryResult1.QueryData.QueryResult[0][3]);
        }

        return new FilterItemCount(uint.Parse(countValuesQueryResult1.QueryData.QueryResult[0][0]),
                uint.Parse(countValuesQueryResult1.QueryData.QueryResult[0][1]),
                totalFoundValuesMatch,
                totalFilteredValuesMatch
            );
    }

    /// <summary>
    /// Loads the field and its source without change tracking. It then asks the warehouse handler
    /// chosen for the field's dataset for the possible filter values, given the checked values and
    /// RLS filters. The first column of each row is returned.
    /// </summary>
    public async Task<List<string>> GetPossibleFilterValuesAsync(int applicationId, int fieldId,
        List<string> checkedValues, List<DataFilterGroup>? rlsFilters, CancellationToken cToken = default)
    {
        var field = await _db.DataSetFields
            .AsNoTracking()
            .Include(i => i.DataSet)
            .ThenInclude(t => t.Parameters)
            .FirstAsync(f => f.Id == fieldId, cToken);

        var tempDataSource = await _db.DataSources.AsNoTracking()
            .Include(i => i.Parameters)
            .FirstAsync(f => f.Id == field.DataSet.DataSourceId, cToken);

        var queryResult = await _dataHandlersService.GetDataWarehouseHandler(field.DataSet)
            .GetPossibleFilterValuesByFieldIdAsync(
                tempDataSource, field, applicationId, rlsFilters, checkedValues, cToken);

        return queryResult.QueryData.QueryResult.Select(s => s.Value[0]).ToList();
    }

    /// <summary>
    /// Returns up to 20 preview rows of an ETL table along one of three paths. Aggregate tables run
    /// their stored query. Direct datasets query their own source, with optional transformations.
    /// All other tables read their table from the default warehouse. The last two paths drop
    /// columns listed in omitColumnNames and wrap RLS filters around the query.
    /// </summary>
    public async Task<QueryData> GetModelTablePreviewQueryDataAsync(EtlTable etlTable,
        List<DataFilterGroup>? rlsFilters,
        IEnumerable<string> omitColumnNames, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(omitColumnNames);
        if (etlTable is not SectionAccessTable)
        {
            ArgumentNullException.ThrowIfNull(etlTable.DataSource); // for SectionAccessTable datasource could be null
        }
        var ds = etlTable.DataSource!;

        var etlTableParameters = await _db.EtlTableParameters
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken);

        var etlTableFields = await _db.EtlTableFields
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken);

        // Only a DataSet with IsDirect set takes the direct path. darabaseHandler is resolved in
        // non-ETL mode and serves the aggregate query and the field probe on the transformed path.
        var isDirect = etlTable is DataSet directDataSet && directDataSet.IsDirect;
        var darabaseHandler = _dataHandlersService.GetDatabaseHandler(etlTable, etl: false);

        if (etlTable.Type == EtlTableType.Aggregate)
        {
            using var traceEventsScope = _traceEventsLogger.DeriveTraceEventsLogScope("Construct and execute model table preview query");

            // Single throws unless exactly one QueryString parameter exists. The stored query runs
            // unchanged, with no column omission or RLS filters, and is limited to 20 rows without
            // cache.
            string queryString = etlTableParameters.Single(p => p.Name == "QueryString").Value!;
            traceEventsScope.Log("Resulting query: " + queryString);

            // Sources that are neither DB nor DWH run the aggregate query on the read-write
            // warehouse instead.
            if (ds.Category is not DataSourceCategory.DB and not DataSourceCategory.DWH)
            {
                ds = await _dwhService.GetDwhReadAndWriteAsync(cToken);
            }

            var dataSetFieldDataView = await GetDataSourceQueryResultAsync(
                ds,
                new QueryBuilder(darabaseHandler, queryString),
                maxRows: 20, isDirectMode: isDirect,
                noCache: true, cToken: cToken);

            traceEventsScope.Log($"Executed with max row count: {20}");

            return dataSetFieldDataView.QueryData;
        }

        if (isDirect)
        {
            var dataSet = (DataSet)etlTable;

            using var globalScope = _traceEventsLogger.DeriveTraceEventsLogScope("Construct model table preview query");

            // With no transformations, the stored query is narrowed to the kept columns. With
            // transformations, the field list is probed first and the transformations are built on
            // top.
            var transformations = await _transformationsService.GetTransformationsAsync(etlTable.Id, cToken);

            var databaseSourceHandler = _dataHandlersService
                .GetDatabaseSourceHandler(dataSet, false);

            var databaseQueryHandler = _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(ds.DataSourceType);

            var queryStringParameter = etlTableParameters.First(f => f.Name == "QueryString");

            if (transformations.Count == 0)
            {
                // The kept columns are the table's field aliases minus the omitted ones. Example:
                // fields A, B and C with B omitted give A and C. Except also drops duplicate
                // aliases.
                var oomitColumnNames = new List<string>();
                oomitColumnNames.AddRange(etlTableFields.Select(s => s.ColumnAlias).Except(omitColumnNames));

                var fieldAliases = oomitColumnNames.ToArray();

                string resultQuery = databaseQueryHandler.ConstructQueryWithColumnNames(queryStringParameter.Value!, fieldAliases);

                var querySpecialPart = databaseQueryHandler.GetQueryFilterPart(null, rlsFilters, etlTableFields,
                    QueryConstructionMode.ModelTablePreview);

                // A non-empty filter part from the RLS filters is applied by wrapping the query as
                // innerModelQuery. The same wrapping is used on both non-aggregate paths.
                if (!string.IsNullOrEmpty(querySpecialPart))
                {
                    resultQuery = $@"SELECT * FROM ({resultQuery}) AS innerModelQuery {querySpecialPart}";
                }

                globalScope.Log($"Result query: {resultQuery}");
                globalScope.Complete();

                using var executeQueryScope = _traceEventsLogger.DeriveTraceEventsLogScope("Execute model table preview query");

                return (await databaseSourceHandler.GetDataSourceQueryResult(
                    ds, isDirect: true,
                    new QueryBuilder(databaseSourceHandler, resultQuery),
                    maxRows: 20, noCache: true,
                    cToken: cToken)).QueryData;
            }
            else
            {
                //get all fields
                var dataSetFieldDataView = await GetQueryResultAsync(dataSet,
                    new QueryBuilder(darabaseHandler, queryStringParameter.Value!),
                    maxRows: 1, cToken: cToken);

                // One row is read only to learn the field names, aliases and types that the
                // transformations are given.
                var dataSetFields = dataSetFieldDataView.QueryData.FieldData
                    .Select(s =>
                new DataSetFieldViewModel()
                {
                    FieldType = s.FieldType,
                    ColumnName = s.ColumnName,
                    ColumnAlias = s.ColumnAlias,
                    DataType = s.DataType
                }).ToList();

                var querySpecialPart = databaseQueryHandler.GetQueryFilterPart(null, rlsFilters, etlTableFields,
                    QueryConstructionMode.ModelTablePreview);

                // On this path the RLS wrapping goes around the stored query before the
                // transformations are built on it.
                if (!string.IsNullOrEmpty(querySpecialPart))
                {
                    queryStringParameter.Value = $@"SELECT * FROM ({queryStringParameter.Value}) AS innerModelQuery {querySpecialPart}";
                }

                QueryBuilder transformedQuery = await databaseSourceHandler
                    .ConstructQueryByTransformations(new QueryBuilder(databaseSourceHandler, queryStringParameter.Value!),
                        etlTable.DataSource, dataSetFields, transformations, cToken: cToken);


                globalScope.Log($"Result query: {transformedQuery}");
                globalScope.Complete();

                using var executeQueryScope = _traceEventsLogger.DeriveTraceEventsLogScope("Execute model table preview query");

                return (await databaseSourceHandler.GetDataSourceQueryResult(
                    ds, isDirect: true,
                    transformedQuery,
                    maxRows: 20, noCache: true,
                    cToken: cToken)).QueryData;
            }
        }

        // Warehouse path: the table is read from the default warehouse, using the storage schema
        // the provider reports for this table.
        string? queryString2 = null;
        AbstractDataWarehouseHandler dataWarehouseHandler;
        using (var constructQueryScope = _traceEventsLogger.DeriveTraceEventsLogScope("Construct model table preview query"))
        {
            List<string> oomitColumnNames2 = new List<string>();
            oomitColumnNames2.AddRange(etlTableFields.Select(s => s.ColumnAlias).Except(omitColumnNames));

            var fieldAliases2 = oomitColumnNames2.ToArray();
            dataWarehouseHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
            var queryHandler = _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(dataWarehouseHandler.Type);

            var schemaToUse = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);

            QueryBuilder baseQuery = await dataWarehouseHandler.ConstructDataWarehouseBaseQueryAsync(etlTable, cToken);

            var baseQueryString = baseQuery.ToString();

            // Primary keys of the stored table order the preview. Example: keys id and ts append
            // ORDER BY id,ts to the base query, and with no keys no ORDER BY is added.
            var primaryKeys = await dataWarehouseHandler.GetListNamePrimaryKeysOfTableAsync(schemaToUse, DwhTableNameHelper.GetEtlTableName(etlTable), cToken);

            if (primaryKeys.Any())
            {
                baseQueryString = $"{baseQueryString} ORDER BY {string.Join(',', primaryKeys)}";
            }

            // Column narrowing happens after the ORDER BY is appended, so the handler receives the
            // ordered query.
            queryString2 = queryHandler.ConstructQueryWithColumnNames(baseQueryString, fieldAliases2);

            var querySpecialPart2 = queryHandler.GetQueryFilterPart(null, rlsFilters, etlTableFields,
                QueryConstructionMode.ModelTablePreview);

            if (!string.IsNullOrEmpty(querySpecialPart2))
            {
                queryString2 = $@"SELECT * FROM ({queryString2}) AS innerModelQuery {querySpecialPart2}";
            }
        }

        using var executeQueryScope2 = _traceEventsLogger.DeriveTraceEventsLogScope("Execute model table preview query");

        // Runs on the warehouse handler itself, with at most 20 rows and no cache.
        return (await dataWarehouseHandler.GetDataWarehouseQueryResult(
                new QueryBuilder(dataWarehouseHandler, queryString2),
                maxRows: 20,
                noCache: true,
                cToken: cToken)).QueryData;
    }

    /// <summary>
    /// Previews up to 1000 rows of a dataset with the given transformations applied, built on the
    /// source's stored temp-table query.
    /// </summary>
    public async Task<QueryData> GetTransformedFileSourceQueryData(DataSet dataset, List<TransformationData> transformations, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(dataset.DataSource);

        var ds = dataset.DataSource!;

        var dataWarehouse = _dataHandlersService.GetDefaultDataWarehouse();
        QueryBuilder query;
        string connectionString;
        // The first attempt uses the dataset id for DWH sources and orderBy true. The
        // fallback uses no id and orderBy false. One row is read only to get the field list.
        try
        {
            query = await dataWarehouse.GetTempTableQuery(ds.Id,
                                                          ds.Category == DataSourceCategory.DWH ? dataset.Id : null,
                                                          true,
                                                          false, cToken);
            connectionString = dataWarehouse.GetDataWarehouseConnectionString();
            // The one-row result is converted to an ETL result. Its fields, together with the
            // warehouse connection string, are handed to ConstructQueryByTransformations with
            // needCheck true.
            var fields = (await dataWarehouse.GetDataWarehouseQueryResult(query, maxRows: 1, cToken: cToken)).QueryData
                .ToEtlQueryResult(null).Fields.ToList();
            var transformedQuery = await dataWarehouse.ConstructQueryByTransformations(query, ds, fields,
                                                                                       transformations, connectionString, needCheck: true,
                                                                                       cToken: cToken);
            // When the transformed query text is non-empty, GetQueryResultAsync runs it as given,
            // on the read-write warehouse for File, API and DWH sources.
            return (await GetQueryResultAsync(dataset, transformedQuery, maxRows: 1000, cToken: cToken)).QueryData;
        }
        catch
        {
            // Any failure in the first attempt, including in the transformations or the final
            // query, repeats every step once with the fallback temp-table query. A second failure
            // propagates.
            query = await dataWarehouse.GetTempTableQuery(ds.Id, null, false, false, cToken);
            connectionString = dataWarehouse.GetDataWarehouseConnectionString();
            var fields = (await dataWarehouse.GetDataWarehouseQueryResult(query, maxRows: 1, cToken: cToken)).QueryData
                .ToEtlQueryResult(null).Fields.ToList();
            var transformedQuery = await dataWarehouse.ConstructQueryByTransformations(query, ds, fields,
                                                                                        transformations, connectionString, needCheck: true,
                                                                                        cToken: cToken);
            return (await GetQueryResultAsync(dataset, transformedQuery, maxRows: 1000, cToken: cToken)).QueryData;
        }
    }

    /// <summary>
    /// Maps a field's data type to the filter type used for search text. Example: Date gives
    /// Period, Decimal gives eq, and any other type gives MultiSelect.
    /// </summary>
    internal static FilterType DataTypeToFilterType(DataSetFieldDataType type)
        => type switch
        {
            DataSetFieldDataType.DateTime or DataSetFieldDataType.Date => FilterType.Period,
            DataSetFieldDataType.Numeric or DataSetFieldDataType.Decimal => FilterType.eq,
            _ => FilterType.MultiSelect
        };
}

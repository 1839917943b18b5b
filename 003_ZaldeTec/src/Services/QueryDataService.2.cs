/*
 * Runs queries for datasets, ETL tables, dashboard items and filter option lists, and turns the
 * rows into the shapes callers need. Each entry point picks a handler from the data handlers
 * service: a data source handler for direct sources, or the default data warehouse handler for
 * warehouse-backed categories. The chosen handler builds a QueryBuilder and runs it, usually
 * through GetQueryResultAsync or GetDataSourceQueryResultAsync. Dashboard items first pass an
 * optional conditional-display check, GetIsEnabledValuesAsync, which runs a one-cell query, and
 * then hand the main result to a graph type handler. Filter lists load the field and its data
 * source through the EF context, assemble filter groups, then fetch values and counts. Model table
 * previews run a static, direct-source or warehouse query capped at 20 rows.
 */
using System.Collections.Immutable;
using System.Net.Http;
using System.Text.Json;
using AutoMapper;
using ClickHouse.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.ETL.Enums;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.GraphTypeHandlers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Export;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.ViewModels.Paginator;
using Configuration = ZaldeTec.Core.Configuration.Configuration;
using DataConfigItem = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem;

namespace ZaldeTec.Services;

/// <summary>
/// Holds no per-call state beyond the injected services and the graph schema list. The same
/// instance is passed to graph type handlers in PrepareDashboardItemResultAsync, so they can call
/// back into it.
/// </summary>
public sealed class QueryDataService
    : IQueryDataService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IApplicationDataContainer _applicationDataContainer;
    private readonly IDataConfigService _dataConfigService;
    private readonly IFilesService _filesService;
    private readonly IFormulasService _formulasService;
    private readonly IDwhService _dwhService;
    private readonly IOptions<AppSettings> _appSettings;
    private readonly IMapper _mapper;
    /// <summary>
    /// Schema list read once from the persistent data service in the constructor.
    /// PrepareDashboardItemResultAsync looks up a graph type's data config schema in this list.
    /// </summary>
    private readonly List<GraphTypeSchema> _graphSchemas;
    private readonly ILogger<QueryDataService> _logger;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IEtlTransformationsService _transformationsService;
    private readonly IDwhSchemasProvider _dwhSchemasProvider;

    public QueryDataService(
        ZaldeTecDatabaseContext db,
        IDataHandlersService dataHandlersService,
        IPersistentDataService persistentDataService,
        IApplicationDataContainer applicationDataContainer,
        IDataConfigService dataConfigService,
        IFilesService filesService,
        IFormulasService formulasService,
        IDwhService dwhService,
        IOptions<AppSettings> appSettings,
        IMapper mapper,
        ILogger<QueryDataService> logger,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        IStringLocalizer<SharedResource> localizer,
        IEtlTransformationsService transformationsService,
        IDwhSchemasProvider dwhSchemasProvider)
    {
        _db = db;
        _dataHandlersService = dataHandlersService;
        _applicationDataContainer = applicationDataContainer;
        _dataConfigService = dataConfigService;
        _filesService = filesService;
        _formulasService = formulasService;
        _dwhService = dwhService;
        _mapper = mapper;
        _appSettings = appSettings;
        // Only the Graphs list is kept from persistentDataService; the service itself is not
        // stored.
        _graphSchemas = persistentDataService.GraphTypeSchemaOptions.Graphs;
        _logger = logger;
        _traceEventsLogger = traceEventsLogger;
        _localizer = localizer;
        _transformationsService = transformationsService;
        _dwhSchemasProvider = dwhSchemasProvider;
    }

    /// <summary>
    /// Receives query result from selected datasource.
    /// </summary>
    /// <param name="dataSource">Represents slected database for gettinq query result</param>
    /// <param name="query">Represents query for executing it on database</param>
    /// <param name="maxRows">Select a specified number of items (rows) from the result.</param>
    /// <param name="noCache">Indicates whether the cache is bypassed.</param>
    /// <param name="cToken">To cancel task.</param>
    public Task<QueryResult> GetDataSourceQueryResultAsync(
        DataSource dataSource,
        QueryBuilder query,
        int? maxRows,
        bool isDirectMode = true,
        bool noCache = false,
        CancellationToken cToken = new())
    {
        // Checked before the category test, so a null source fails with ArgumentNullException
        // rather than a later null dereference.
        ArgumentNullException.ThrowIfNull(dataSource);

        // The extension method decides what is valid; the error message names DB and DWH as the
        // accepted categories.
        if (!dataSource.IsValidDataSourceForQueryResult())
        {
            throw new ArgumentOutOfRangeException(
                nameof(dataSource),
                $"Datasource category '{dataSource.Category}' is disallowed. It must be '{DataSourceCategory.DB}' or '{DataSourceCategory.DWH}'");
        }

        // The handler is chosen by DataSourceType, not by category, and isDirectMode and noCache
        // are passed to it unchanged.
        return _dataHandlersService.GetDatabaseSourceHandler(dataSource.DataSourceType)
            .GetDataSourceQueryResult(dataSource, isDirectMode, query, maxRows, noCache: noCache, cToken: cToken);
    }

    /// <summary>
    /// Gets the result of the query requested on the dataset for ETL.
    /// </summary>
    public async Task<QueryResult> GetEtlQueryResultAsync(
        EtlTable etlTable,
        string? queryString,
        int? maxRows = 100,
        bool noCache = false,
        CancellationToken cToken = new())
    {
        // Both the table and its data source must be present, because parameter linking and
        // CreateQB both read etlTable.DataSource.
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        // Awaited before CreateQB and the query run, so the linking on the data source finishes
        // before any handler receives it.
        await etlTable.DataSource.EnsureParametersLinkedAsync(_db, cToken);

        // Passes etl true, which reaches GetDatabaseHandler and the handler call in
        // GetQueryResultAsync; maxRows keeps its default of 100 unless the caller overrides it.
        return await GetQueryResultAsync(etlTable, CreateQB(etlTable, queryString), maxRows, noCache, true, cToken);
    }

    /// <summary>
    /// Gets the result of the query requested on the dataset.
    /// </summary>
    public async Task<QueryResult> GetQueryResultAsync(
        EtlTable etlTable,
        QueryBuilder query,
        int? maxRows = 100,
        bool noCache = false,
        bool etl = false,
        CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(etlTable.DataSource);

        // Warehouse-backed categories never reach a source database handler. The plain DWH
        // category is not in this list, so it falls through to the database handler path below.
        if (etlTable.DataSource.Category is DataSourceCategory.DWH_READ or DataSourceCategory.MODEL_TABLE
            or DataSourceCategory.DWH_READ_AND_WRITE)
        {
            // The default warehouse handler is used whatever the table's own source, because these
            // categories hold their data in the warehouse.
            var dataWarehouse = _dataHandlersService.GetDefaultDataWarehouseHandler();
            // A non-empty query text runs as given. An empty one means no query was supplied, so a
            // temp-table query for the source is built below.
            if (!String.IsNullOrEmpty(query.ToString()))
            {
                return await dataWarehouse.GetDataWarehouseQueryResult(query, maxRows, noCache, cToken);
            }

            // Only read-and-write warehouse sources pass the table id; read-only and model table
            // sources look up the temp table by data source id alone.
            int? etlTableId = etlTable.DataSource.Category is DataSourceCategory.DWH_READ_AND_WRITE
                ? etlTable.Id
                : null;
            // The first attempt passes true as the third argument. Any exception from building or
            // running that query, cancellation included, leads to one retry with false.
            try
            {
                query = await dataWarehouse.GetTempTableQuery(etlTable.DataSource.Id, etlTableId, true, cToken: cToken);
                return await dataWarehouse.GetDataWarehouseQueryResult(query, maxRows, noCache, cToken);
            }
            catch
            {
                // This retry is not wrapped, so its exception reaches the caller.
                query = await dataWarehouse.GetTempTableQuery(etlTable.DataSource.Id, etlTableId, false, cToken: cToken);
                return await dataWarehouse.GetDataWarehouseQueryResult(query, maxRows, noCache, cToken);
            }
        }

        try
        {
            // Direct mode holds only for a DataSet whose IsDirect is set; every other EtlTable
            // subtype is queried in non-direct mode.
            var isDirectMode = etlTable is DataSet { IsDirect: true };
            // The etl flag picks the handler and is also forwarded to the query call, so ETL and
            // dashboard reads of the same table can behave differently inside the handler.
            return await _dataHandlersService.GetDatabaseHandler(etlTable, etl)
                .GetDataSourceQueryResult(etlTable.DataSource, isDirectMode, query, maxRows, noCache,
                    etl: etl, cToken: cToken);
        }
        catch (DataSetIsNotLoadedException e)
        {
            // For model tables the exception is rethrown with the localized
            // ParentDatasetWasDeleted text. The original exception's inner exception is kept, not
            // the original exception itself.
            if (etlTable.Type == EtlTableType.ModelTable)
            {
                throw new DataSetIsNotLoadedException((string)_localizer.GetString("ParentDatasetWasDeleted"),
                    e.InnerException);
            }

            // A bare throw keeps the original stack trace for all other table types.
            throw;
        }
    }

    /// <summary>
    /// Builds a QueryBuilder bound to the handler that matches the table's data source category,
    /// wrapping the raw query text, which may be null.
    /// </summary>
    private QueryBuilder CreateQB(EtlTable etlTable, string? query)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        // DB sources get the table's own database handler with etl set to true. All four warehouse
        // categories share the default warehouse handler, and any other category throws
        // ArgumentOutOfRangeException.
        var handler = etlTable.DataSource.Category switch
        {
            DataSourceCategory.DB => _dataHandlersService.GetDatabaseHandler(etlTable, true),
            DataSourceCategory.DWH or DataSourceCategory.DWH_READ or DataSourceCategory.DWH_READ_AND_WRITE
                or DataSourceCategory.MODEL_TABLE
                => _dataHandlersService.GetDefaultDataWarehouseHandler(),
            _ => throw new ArgumentOutOfRangeException(
                nameof(etlTable.DataSource),
                $"Datasource category of dataset '{etlTable.DataSource.Category}' is not supported.")
        };

        // The builder keeps the handler, so the SQL dialect follows the category chosen above.
        return new QueryBuilder(handler, query);
    }

    /// <summary>
    /// Produces a dashboard item's graph result in a fixed order: initialize configs, work out the
    /// row limit, check conditional display, build and run the query, then either return raw data
    /// for export or let the graph type handler shape the result.
    /// </summary>
    public async Task<BaseGraphResult> PrepareDashboardItemResultAsync(Dictionary<string, DataConfig>? dataConfigs,
        DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel viewOptions,
        int applicationId, DataSource dataSource, GraphType graphType,
        Dictionary<string, DataConfigItem> flatDataConfigs,
        bool exportMode = false, CancellationToken cToken = new())
    {
        // First throws InvalidOperationException when no loaded schema matches the graph type.
        var graphSchemaDataConfigs = _graphSchemas.First(x => x.Type.Graph == graphType).DataConfigSchema;
        var graphTypeHandler = graphType.GetGraphTypeHandlerByType();

        // The handler's initialized configs replace the argument, so everything below, including
        // the measure check, sees the initialized version. The flat configs are mapped to the core
        // DataConfigItem type the handler expects.
        dataConfigs = graphTypeHandler.InitializeDataConfigs(dataConfigs, dataConfigAdditional, viewOptions,
            graphSchemaDataConfigs,
            _mapper.Map<Dictionary<string, ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem>>(
                flatDataConfigs),
            exportMode, _applicationDataContainer);

        QueryResult? queryResult = null;
        // A pager size from the view options wins over the handler's default limit; when both are
        // absent the limit is null.
        var queryLimit = viewOptions?.Pager?.Size ?? graphTypeHandler.QueryLimit;

        // The two case labels share one section. Table-like types, and any graph that the configs
        // mark as a base graph with series, run without a row limit even if a pager size was set.
        // For example, a table with pager size 50 still queries with a null limit.
        switch (graphType)
        {
            case GraphType.table or GraphType.process_graph or GraphType.sankey or GraphType.jsTable
                or GraphType.text:
            case var _ when dataConfigs.IsBaseGraphTypeWithSeries(graphType):
                queryLimit = null;
                break;
        }

        // This handler both builds the conditional query and the main query, and it is later
        // handed to the graph type handler.
        var dataWarehouseHandler = _dataHandlersService.GetCastedDataWarehouseHandler(dataSource);

        // The conditional check runs before the main query. When it fails, the item returns the
        // handler's empty graph data with IsEnabledByCondition false, and no main query is built
        // or run.
        if (!string.IsNullOrEmpty(dataConfigAdditional.ConditionalDisplayViewModel?.Source))
        {
            var isEnabledByCondition = await GetIsEnabledValuesAsync(
                _mapper.Map<Dictionary<string, ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.TypeProperties>>(
                    flatDataConfigs),
                dataConfigAdditional, viewOptions,
                applicationId, dataSource, graphType, dataWarehouseHandler, queryLimit,
                conditionalDisplayDataConfigItem: dataConfigAdditional.ConditionalDataConfigItem, cToken: cToken);

            if (!isEnabledByCondition)
            {
                return new BaseGraphResult
                {
                    IsEnabledByCondition = false,
                    Data = graphTypeHandler.GetEmptyGraphData()
                };
            }
        }

        // An empty builder stands in when no query is constructed. In that case queryResult stays
        // null, and the export and handler paths below must cope with a null result.
        QueryBuilder query = new(dataWarehouseHandler);

        // A query is worth running only if some measures or sizeMeasures config has at least one
        // item, or extra hints are present. An item with only dimensions and no extra hints skips
        // the query.
        bool hasAtLeastOneMeasure = dataConfigs.Where(x => x.Value.Type is GraphDataConfigSchemaType.measures
                or GraphDataConfigSchemaType.sizeMeasures)
            .SelectMany(s => s.Value.Data)
            .Any() || dataConfigAdditional.ExtraHints != null;

        // Video, iframe, geomap and variable control items never run a query here, whatever their
        // configs contain.
        if (graphType is not GraphType.video and not GraphType.iframe and not GraphType.geomap
            and not GraphType.variableControl && hasAtLeastOneMeasure)
        {
            // These exception types pass through unchanged; any other construction failure is
            // wrapped in QueryConstructionException with the same message and the original as
            // inner exception.
            try
            {
                // Map and videoOfText items are constructed as if they were tables; every other
                // type is constructed as itself.
                query = await dataWarehouseHandler.ConstructDashboardItemQueryAsync(applicationId, dataConfigs,
                    dataConfigAdditional, viewOptions, queryLimit, cToken: cToken,
                    queryConstructionGraphType: graphType is GraphType.map or GraphType.videoOfText
                        ? GraphType.table
                        : graphType);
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
            catch (Exception e)
            {
                throw new QueryConstructionException(e.Message, e);
            }

            try
            {
                // Runs in direct mode with the computed limit. The cache is bypassed whenever the
                // configs report non-deterministic functions.
                queryResult = await dataWarehouseHandler.GetDataSourceQueryResult(dataSource, true, query, queryLimit,
                    noCache: dataConfigs.HasNonDeterministicFunctions(dataConfigAdditional), cToken: cToken);
                // Measure titles are rewritten by the extension, first for the item's own configs,
                // then for the extra hint configs; the second call receives null when there are no
                // extra hints.
                queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(dataConfigs);
                queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(dataConfigAdditional.ExtraHints?.FlatDataConfigs
                    ?.Values);
                // String values are trimmed only after the titles are rewritten.
                queryResult.QueryData.TrimStringValuesByMaxLength();
            }
            catch (ClickHouseServerException)
            {
                throw;
            }
            catch (HttpRequestException)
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

        // In export mode, graph types outside this list return the raw query data and skip the
        // graph handler. For example, a bar chart export returns plain rows, while a pivot_table
        // export still goes through the handler.
        if (exportMode != false && graphType != GraphType.pivot_table && graphType != GraphType.table
                                && graphType != GraphType.jsTable && graphType != GraphType.sankey
                                && graphType != GraphType.text && graphType != GraphType.geomap)
        {
            // QueryStrings is filled only when ReturnQueryWithData is true, and FromCache is an
            // empty string when no query ran.
            return new BaseGraphResult
            {
                Data = queryResult?.QueryData,
                QueryStrings = _appSettings.Value.ReturnQueryWithData == true
                    ? new[] {queryResult?.ExecutedQueryString}
                    : null,
                FromCache = queryResult == null ? string.Empty : Enum.GetName(queryResult.FromCache),
                IsEnabledByCondition = true,
            };
        }

        // Must run before GetResultAsync: it passes this service, the query result, which may be
        // null, the executed query text and the warehouse handler into the graph type handler.
        graphTypeHandler.InitializeHandler(_db, this, _dataConfigService, _filesService, queryResult,
            applicationId, dataSource, queryResult?.ExecutedQueryString, dataWarehouseHandler,
            _traceEventsLogger, exportMode);

        var graphResult = await graphTypeHandler.GetResultAsync();

        // Image, video, iframe and variable control results never get a FromCache value set here.
        if (graphType is not GraphType.image and not GraphType.video and not GraphType.iframe
            and not GraphType.variableControl)
        {
            graphResult.FromCache = queryResult == null ? string.Empty : Enum.GetName(queryResult.FromCache);
        }

        // Reaching this point means the conditional check passed or was not configured.
        graphResult.IsEnabledByCondition = true;
        // Query strings the handler produced are kept only when ReturnQueryWithData is true;
        // otherwise they are cleared.
        graphResult.QueryStrings =
            _appSettings.Value.ReturnQueryWithData == true ? graphResult.QueryStrings : null;
        return graphResult;
    }

    /// <summary>
    /// Answers whether a conditional-display rule passes. It builds a one-measure query from the
    /// condition's config item, applies the item's filters plus an optional field filter, runs the
    /// query, and feeds the single returned cell to ConditionalService.CheckRuleResult.
    /// </summary>
    public async Task<bool> GetIsEnabledValuesAsync(
        Dictionary<string, TypeProperties> flatDataConfigs,
        DataConfigAdditional dataConfigAdditional,
        DashboardItemViewOptionsViewModel? viewOptions,
        int applicationId,
        DataSource dataSource,
        GraphType graphType,
        IDataWarehouse dataWarehouse, int? queryLimit,
        DataConfigItem? conditionalDisplayDataConfigItem = null,
        DataSetField? filterField = null,
        FilterType? filterType = null,
        List<string>? values = null,
        CancellationToken cToken = default)
    {
        // The measure is the explicitly passed item when given; otherwise it is built from the
        // conditional display source in flatDataConfigs.
        DataConfig dataConfig = new(GraphDataConfigSchemaType.measures, new List<DataConfigItem>()
        {
            conditionalDisplayDataConfigItem ?? GetDataConfigItemFromConditionalDisplay(
                dataConfigAdditional.ConditionalDisplayViewModel,
                flatDataConfigs)
        });

        // Each filter group is copied without filters whose NotNullSwitch is true, and keeps its
        // join type. When the item has no filter groups this stays null.
        var dataConfigAdditionalDataFilters = dataConfigAdditional.DataFilterGroups?.Select(x =>
            new DataFilterGroup()
            {
                DataFilters = x.DataFilters.Where(y => y.Properties.NotNullSwitch != true).ToList(),
                JoinType = x.JoinType
            }).ToList();

        DataConfigAdditional dataConfigAdditionalWithoutExtraHints;
        // Only pivot tables keep sorting, and only sorts whose field Id matches the condition
        // measure's Id. Every other type drops sorting entirely.
        if (dataConfigAdditional.DataSort is { Count: > 0 } && graphType == GraphType.pivot_table)
        {
            // Evaluated lazily inside the Where below, against the single measure built above.
            var fieldIds = dataConfig.Data.Select(x => x.Properties.Id);
            // The with expression copies the record and clears extra hints, conditional formats
            // and top settings. DataFilterGroups gets a fresh list, so the AddRange and Add calls
            // below do not touch the caller's list.
            dataConfigAdditionalWithoutExtraHints = dataConfigAdditional with
            {
                DataSort = dataConfigAdditional.DataSort.Where(item => fieldIds.Contains(item.Properties.Id)).ToList(),
                ExtraHints = null,
                ConditionalFormatViewModels = null,
                ConditionalFormatSourceFields = null,
                DataTop = null,
                DataFilterGroups = new()
            };
        }
        else
        {
            dataConfigAdditionalWithoutExtraHints = dataConfigAdditional with
            {
                DataSort = null,
                ExtraHints = null,
                ConditionalFormatViewModels = null,
                ConditionalFormatSourceFields = null,
                DataTop = null,
                DataFilterGroups = new()
            };
        }

        // Adds back the filtered copies made above; when the source had no groups, the new list
        // stays empty.
        if (dataConfigAdditionalDataFilters is not null)
        {
            dataConfigAdditionalWithoutExtraHints.DataFilterGroups.AddRange(dataConfigAdditionalDataFilters);
        }

        // The field filter is added only when a field, a filter type and at least one value are
        // all supplied. For example, the filter list path passes the field and its currently
        // checked values.
        if (filterField is not null && filterType.HasValue && values is not null && values.Count > 0)
        {
            var dataFilter = new DataFilterGroup()
            {
                DataFilters = new List<DataConfigItem>()
                {
                    new(ConfigValueType.filter, new DataConfigItemProperties()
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
            // The filter is marked FilterCategory.DashboardItem and joined with AND to the other
            // groups.
            dataConfigAdditionalWithoutExtraHints.DataFilterGroups.Add(dataFilter);

            // OriginalDataFilterGroups is created when null before the same group is added to it.
            dataConfigAdditionalWithoutExtraHints.OriginalDataFilterGroups ??= new();
            dataConfigAdditionalWithoutExtraHints.OriginalDataFilterGroups.Add(dataFilter);
        }

        // The query config always has a single "values" entry holding the one condition measure.
        var queryDataConfig = new Dictionary<string, DataConfig>
        {
            {
                "values", dataConfig
            }
        };

        // Only formula items without an OriginalFormula go through the formula service here,
        // before query construction.
        foreach (var item in dataConfig.Data.Where(item =>
                     item.Type == ConfigValueType.formula && item.Properties.OriginalFormula is null))
        {
            _formulasService.HandleFormula(item, dataConfigAdditional, applicationId,
                _dataHandlersService.GetDataWarehouseHandler, _dataConfigService.CheckDataConfigFieldsConnectivity);
        }

        // Uses the copy without extra hints, so the condition query ignores the item's sorting,
        // hints and formats except as kept above.
        var query =
            await dataWarehouse.ConstructDashboardQuery(applicationId, queryDataConfig,
                dataConfigAdditionalWithoutExtraHints, viewOptions, queryLimit,
                cToken: cToken);
        
        // The trace scope stays open until the method returns, so it covers both the query run and
        // the rule check.
        using var scope = _traceEventsLogger.DeriveTraceEventsLogScope("Execute conditional showing query");

        QueryData queryData;
        try
        {
            (queryData, _) = await GetDataSourceQueryResultAsync(dataSource, query, queryLimit, cToken: cToken);
        }
        catch (TokenMissingException)
        {
            throw;
        }
        catch (Exception e)
        {
            // Any failure other than TokenMissingException becomes QueryHandleException, with the
            // graph type and the failure message in the text and the query string attached.
            throw new QueryHandleException($"{graphType} graph error. Query: {e.Message}", query.ToString());
        }

        // Exactly one row yields its first cell. Zero rows or several rows pass null, so
        // CheckRuleResult decides what null means. For example, a single row [ "1" ] checks "1".
        return ConditionalService.CheckRuleResult(queryData.QueryResult.Count == 1 ? queryData.QueryResult[0][0] : null);
    }

    /// <summary>
    /// Maps the conditional display source to a data config item. It returns null when the view
    /// model is null or its source is empty.
    /// </summary>
    private DataConfigItem? GetDataConfigItemFromConditionalDisplay(ConditionalDisplayViewModel displayViewModel,
        Dictionary<string, TypeProperties> flatDataConfigs)
    {
        if (!string.IsNullOrEmpty(displayViewModel?.Source))
        {
            // The source key has its prefix removed by ConditionalService before the lookup.
            var flatDataKeyWithoutPrefix = ConditionalService.GetFlatDataKeyWithoutPrefix(displayViewModel.Source);
            // The indexer throws KeyNotFoundException when the flat configs have no entry for that
            // key.
            var value = flatDataConfigs[flatDataKeyWithoutPrefix];
            return value.Properties.MapToDataConfigItem();
        }

        return null;
    }

    #region Filter

    /// <summary>
    /// Convenience overload with no application (-1), no RLS filters, effectively no limit
    /// (int.MaxValue) and offset 0.
    /// </summary>
    public Task<string[]> GetDistinctTableValuesByFieldId(int fieldId, CancellationToken cToken = new())
    {
        return GetDistinctTableValuesByFieldIdAsync(fieldId, -1, new List<DataFilterGroup>(), int.MaxValue, 0,
            cToken: cToken);
    }

    /// <summary>
    /// Returns the first column of each distinct-value row for one field, paged by limit and
    /// offset.
    /// </summary>
    public async Task<string[]> GetDistinctTableValuesByFieldIdAsync(
        int fieldId,
        int applicationId,
        List<DataFilterGroup> rlsFilters,
        int limit,
        int offset,
        IEnumerable<DataConfigItem>? sortConfig = null,
        bool trimStringValues = false,
        CancellationToken cToken = new())
    {
        // FirstAsync throws when no field has this id. This query is tracked, unlike the
        // no-tracking loads used further down.
        var targetDataSetField = await _db.DataSetFields
            .Include(i => i.DataSet)
            .ThenInclude(t => t.Parameters)
            .FirstAsync(f => f.Id == fieldId, cToken);
        // The data source comes from the field's dataset, with its parameters included.
        var relatedDataSource = await _db.DataSources
            .Include(i => i.Parameters)
            .FirstAsync(f => f.Id == targetDataSetField.DataSet.DataSourceId, cToken);
        // An empty data filter list is passed, so only the RLS filters, limit, offset and sort
        // shape the result.
        var queryResult = await _dataHandlersService.GetDataWarehouseHandler(targetDataSetField.DataSet)
            .GetDistinctValuesByFieldIdAsync(
                relatedDataSource, targetDataSetField, applicationId, new List<DataFilterGroup>(), rlsFilters, limit,
                offset, sortConfig, cToken);
        // Trimming is optional here, unlike the dashboard path, which always trims.
        if (trimStringValues)
        {
            queryResult.QueryData.TrimStringValuesByMaxLength();
        }

        // Only the first column of each row is returned, in the order the handler produced.
        return queryResult.QueryData.QueryResult.Values.Select(s => s[0]).ToArray();
    }

    /// <summary>
    /// Builds a filter control's option list. It loads the field and its source, runs the optional
    /// conditional check, returns min and max values for FilterByPassword fields, and otherwise
    /// assembles search, splash and hide-empty groups, fetches values with active flags, and
    /// computes counts for distinct-reference and range filters.
    /// </summary>
    public async Task<IOperationResult<FilterResultWithCount>> GetDistinctTableValuesByFieldId(int applicationId,
        FilterOptionsInputPaginator filterOptionsInputPaginator, List<DataFilterGroup>? dataFilters,
        List<DataFilterGroup>? origDataFilters, List<DataFilterGroup> rlsFilters,
        CancellationToken cToken = new())
    {
        var fieldId = filterOptionsInputPaginator.FilterOptionsInput.FieldId;
        var filterType = filterOptionsInputPaginator.FilterOptionsInput.FilterType;
        // Counts are logged as given; a null list logs an empty count.
        using var tlScope =
            _traceEventsLogger.DeriveTraceEventsLogScope("Getting distinct table values", $"Distinct field id: {fieldId}");
        tlScope.Log($"Data filters count: {dataFilters?.Count}");
        tlScope.Log($"Rls filters count: {rlsFilters?.Count}");
        try
        {
            // Loaded without tracking, with its dataset and the dataset's parameters.
            var targetDataSetField = await _db.DataSetFields
                .AsNoTracking()
                .Include(i => i.DataSet)
                .ThenInclude(t => t.Parameters)
                .FirstAsync(f => f.Id == fieldId, cToken);

            // Direct datasets are queried on their own data source; all others use the warehouse
            // read-and-write source from the DWH service.
            var relatedDataSource = targetDataSetField.DataSet.IsDirect
                ? await _db.DataSources.AsNoTracking().Include(i => i.Parameters).FirstAsync(
                    f => f.Id == targetDataSetField.DataSet.DataSourceId, cToken)
                : await _dwhService.GetDwhReadAndWriteAsync(cToken);

            var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(targetDataSetField.DataSet);

            // Used for the conditional check and as the sort source for option queries below; the
            // min and max path builds its own smaller config.
            DataConfigAdditional dataConfigAdditional = new()
            {
                DataSort = filterOptionsInputPaginator.FilterOptionsInput.DataSort,
                ConditionalDisplayViewModel = filterOptionsInputPaginator.ConditionalDisplayViewModel,
                DataFilterGroups = dataFilters,
                OriginalDataFilterGroups = origDataFilters,
                RlsFilters = rlsFilters,
                VariableOverrides = filterOptionsInputPaginator.FilterOptionsInput.VariableOverrides
            };

            // The check uses GraphType.filter, no view options and no limit, and adds the field's
            // currently selected values as an extra filter.
            if (!string.IsNullOrEmpty(filterOptionsInputPaginator.ConditionalDisplayViewModel?.Source))
            {
                var isEnabledByCondition = await GetIsEnabledValuesAsync(
                    filterOptionsInputPaginator.FlatDataConfig,
                    dataConfigAdditional, null, applicationId,
                    relatedDataSource, GraphType.filter, dataWarehouseHandler,
                    null, filterField: targetDataSetField, filterType: filterType,
                    values: filterOptionsInputPaginator.FilterOptionsInput.Values, cToken: cToken);

                if (!isEnabledByCondition)
                {
                    // A filter hidden by its condition returns an empty success result with
                    // IsEnabledByCondition false, not an error.
                    return OperationResult.Success(new FilterResultWithCount()
                    {
                        FilterResults = new(),
                        IsEnabledByCondition = false
                    });
                }
            }

            // For FilterByPassword fields the options are the minimum and maximum of the field,
            // not distinct values, and the method returns here.
            if (filterType.HasValue && filterType.Value is FilterType.FilterByPassword)
            {
                // Only RLS filters and data filters apply to the min and max query; sort,
                // conditional display and variable overrides are left out.
                DataConfigAdditional dataConfigAdditionalForMinMax = new()
                {
                    RlsFilters = rlsFilters,
                    DataFilterGroups = dataFilters
                };

                // Both formulas go through the formula service before the query is built, and
                // their returned items form the "values" config.
                var minMaxDataConfig = new Dictionary<string, DataConfig>()
                {
                    {
                        "values", new DataConfig(GraphDataConfigSchemaType.measures,
                            new()
                            {
                                _formulasService.HandleFormula(GetMinMaxAggregation("Min"), dataConfigAdditionalForMinMax,
                                    applicationId,
                                    _dataHandlersService.GetDataWarehouseHandler,
                                    _dataConfigService.CheckDataConfigFieldsConnectivity),
                                _formulasService.HandleFormula(GetMinMaxAggregation("Max"),
                                    dataConfigAdditionalForMinMax, applicationId,
                                    _dataHandlersService.GetDataWarehouseHandler,
                                    _dataConfigService.CheckDataConfigFieldsConnectivity)
                            })
                    }
                };

                // Local function declared after its use, which C# allows. It captures
                // targetDataSetField. For a dataset named Sales and alias Amount with "Min", it
                // yields MIN('Sales'[Amount]) titled Min.
                DataConfigItem GetMinMaxAggregation(string aggFunc)
                {
                    var formula =
                        $"{aggFunc.ToUpper()}('{targetDataSetField.DataSet.Name}'[{targetDataSetField.ColumnAlias}])";
                    return new DataConfigItem(ConfigValueType.formula,
                        new DataConfigItemProperties()
                        {
                            Formula = formula,
                            Title = aggFunc
                        });
                }

                QueryBuilder? minMaxQuery = null;
                using (var scope = _traceEventsLogger.DeriveTraceEventsLogScope("Construct min max values query"))
                {
                    // No view options and no limit are passed, so the query is not paged.
                    minMaxQuery = await dataWarehouseHandler.ConstructDashboardQuery(
                        applicationId,
                        minMaxDataConfig,
                        dataConfigAdditionalForMinMax, null, null, cToken: cToken);
                    scope.Log($"Result query: {minMaxQuery}");
                }

                string[]? minMaxFilter = null;
                QueryResult minMaxConfF;
                using (_traceEventsLogger.DeriveTraceEventsLogScope("Execute min max values query"))
                {
                    // Runs through the data source path with no row limit.
                    minMaxConfF = await GetDataSourceQueryResultAsync(relatedDataSource, minMaxQuery!, null,
                        cToken: cToken);
                }

                // Takes the first row, so the options are [min, max] in that order. First throws
                // if no row comes back.
                minMaxFilter = minMaxConfF.QueryData.QueryResult.Values.First();

                // Null cells become empty strings, and neither value is marked active.
                return OperationResult.Success(new FilterResultWithCount()
                {
                    IsEnabledByCondition = true,
                    FilterResults = minMaxFilter.Select(s => new FilterResult()
                            {Value = s ?? string.Empty, Active = false})
                        .ToList(),
                    FromCache = Enum.GetName(minMaxConfF.FromCache)
                });
            }

            // Search text becomes a filter on the field itself; its filter type follows the
            // field's data type through GetFilterTypeFromType.
            var searchTextValue = filterOptionsInputPaginator.SearchText;
            DataFilterGroup? dataFilter = null;

            // Guarantees a non-null list below. When the caller passed a list, the search group is
            // added to that same list.
            dataFilters ??= new();
            var dataFilterList = new List<DataConfigItem>();

            if (!string.IsNullOrEmpty(searchTextValue))
            {
                var filterValue = new DataConfigItem(ConfigValueType.filter, new DataConfigItemProperties()
                {
                    Id = fieldId,
                    Title = NamingHelper.GetTitleDataConfigPropertyForSearchByText(fieldId),
                    FilterType = GetFilterTypeFromType(targetDataSetField.DataType),
                    Values = new() {searchTextValue}
                });

                dataFilterList.Add(filterValue);

                dataFilter = new DataFilterGroup
                {
                    DataFilters = dataFilterList,
                    JoinType = JoinType.AND
                };

                dataFilters.Add(dataFilter);
            }

            // Ends up as the DataFilters list of the last group holding a FilterBySplash item, or
            // a new empty list when none does. It is the group's own list, so the hide-empty
            // filter added below is appended to that group too.
            List<DataConfigItem> allDataFiltersWithoutSearch = new();
            foreach (var dataFilterGroup in dataFilters)
            {
                if (dataFilterGroup.DataFilters.FirstOrDefault(f => f.Properties.FilterType == FilterType.FilterBySplash) != null)
                    allDataFiltersWithoutSearch = dataFilterGroup.DataFilters;
            }

            // Hide-empty adds a field-type item with no values; it is joined with AND only when
            // the list already has items.
            if (filterOptionsInputPaginator.FilterOptionsInput.HideEmptyDimensions == true)
            {
                var hiddenEmptyDimensionFilter = new DataConfigItem(ConfigValueType.field,
                    new DataConfigItemProperties()
                    {
                        FilterType = FilterType.HiddenEmptyDimension,
                        Title = targetDataSetField.ColumnAlias,
                        Id = fieldId,
                        Values = new()
                    });
                
                if (allDataFiltersWithoutSearch.Count > 0)
                {
                    hiddenEmptyDimensionFilter.Properties.Join = JoinType.AND;
                }

                allDataFiltersWithoutSearch.Add(hiddenEmptyDimensionFilter);
            }

            // Holds dataFilterList, which contains the search filter when search text was given
            // and is empty otherwise. No join type is set on this group.
            var dataFilterWithoutSearchText = new DataFilterGroup
            {
                DataFilters = dataFilterList
            };

            // The first group carries the search filter, the second carries the splash and
            // hide-empty items.
            List<DataFilterGroup> allDataFilters = new()
            {
                dataFilterWithoutSearchText,
                new DataFilterGroup()
                {
                    DataFilters = allDataFiltersWithoutSearch,
                    JoinType = JoinType.AND
                },
            };

            // The paginator's CountOnPage and CurrentPage map to the pager's Size and Page.
            // Without a pager, no paging is passed.
            var dataViewOptions = new DashboardItemViewOptionsViewModel()
            {
                HideEmptyDimensions = filterOptionsInputPaginator.FilterOptionsInput.HideEmptyDimensions
            };

            if (filterOptionsInputPaginator.Pager != null)
            {
                dataViewOptions.Pager = new DataItemViewPager
                {
                    Size = filterOptionsInputPaginator.Pager.CountOnPage,
                    Page = filterOptionsInputPaginator.Pager.CurrentPage
                };
            }

            var checkedValues = filterOptionsInputPaginator.FilterOptionsInput.Values;
            FilterResultWithCount filterResultWithCount;

            // Because dataFilters was defaulted above, this branch depends only on the list having
            // any groups.
            if (dataFilters is not null && dataFilters.Count > 0)
            {
                // Keeps groups whose every item has category Dashboard. TrueForAll returns true
                // for an empty list, so empty groups are kept, and a null join type becomes the
                // enum default.
                List<DataFilterGroup> filtersOfDashboard = dataFilters
                    .Where(x => x.DataFilters.TrueForAll(a =>
                        a.Properties.FilterCategory is not null && a.Properties.FilterCategory ==
                        FilterCategory.Dashboard))
                    .Select(x =>
                        new DataFilterGroup
                        {
                            DataFilters = x.DataFilters,
                            JoinType = x.JoinType.GetValueOrDefault()
                        }).ToList();

                allDataFilters.AddRange(filtersOfDashboard);

                // For distinct-reference and range filters with checked values, when dashboard
                // groups exist, the checked values are added to dataFilters as a DashboardItem
                // filter. They are not added to allDataFilters.
                if (filterType is not null
                    && filterType.Value is FilterType.FilterByDistinctReferenceValue or FilterType.FilterByRange
                    && checkedValues is not null && checkedValues.Count > 0
                    && filtersOfDashboard is not null && filtersOfDashboard.Count > 0)
                {
                    dataFilters.Add(new DataFilterGroup
                    {
                        DataFilters = new()
                        {
                            new DataConfigItem(ConfigValueType.filter, new DataConfigItemProperties()
                            {
                                Id = fieldId,
                                FilterType = filterType.Value,
                                Values = checkedValues,
                                FilterCategory = FilterCategory.DashboardItem
                            })
                        },
                        JoinType = JoinType.AND
                    });
                }
                
                // Both filter lists go to the handler, together with RLS filters, the view options
                // and the sort from the input.
                var filterValues = await dataWarehouseHandler.GetFilterOptionValuesByFieldIdAsync(
                    relatedDataSource,
                    targetDataSetField, applicationId, allDataFilters, dataFilters,
                    rlsFilters, dataViewOptions, dataConfigAdditional.DataSort, cToken: cToken);
                
                var filterResults = new List<FilterResult>();
                var queryResults = filterValues.QueryData.QueryResult.Values;

                foreach (var queryResultItem in queryResults)
                {
                    var active = false;
                    // Rows with more than one column carry an active flag. Its column is found by
                    // the alias "active", and the value "1" means active.
                    if (queryResultItem.Length > 1)
                    {
                        var indexOfActiveItem =
                            filterValues.QueryData.FieldData.FindIndex(f => f.ColumnAlias == "active");
                        active = queryResultItem[indexOfActiveItem].Equals("1");
                    }
                    // Null values become empty strings.
                    filterResults.Add(new FilterResult { Value = queryResultItem[0] ?? string.Empty, Active = active });
                }

                filterResultWithCount = new FilterResultWithCount
                {
                    FilterResults = filterResults,
                    FromCache = Enum.GetName(filterValues.FromCache),
                    IsEnabledByCondition = true
                };
            }
            else
            {
                // Without data filters no active column is read, and every option is returned as
                // active.
                var filterValues = await dataWarehouseHandler.GetFilterOptionValuesByFieldIdAsync(
                    relatedDataSource,
                    targetDataSetField, applicationId, allDataFilters, dataFilters,
                    rlsFilters, dataViewOptions, dataConfigAdditional.DataSort, cToken: cToken);
                var filterResults = filterValues.QueryData.QueryResult.Values.Select(s => s[0])
                    .Select(value =>
                        new FilterResult {Value = value ?? string.Empty, Active = true}).ToList();

                filterResultWithCount = new FilterResultWithCount
                {
                    FilterResults = filterResults,
                    FromCache = Enum.GetName(filterValues.FromCache),
                    IsEnabledByCondition = true
                };
            }

            // Defaulted so the count queries and the intersection below always get a list.
            checkedValues ??= new();

            // Counts are computed only for distinct-reference and range filters; other types
            // return without FoundItemCount or TotalItemCount.
            if (filterType.HasValue &&
                filterType.Value is FilterType.FilterByDistinctReferenceValue or FilterType.FilterByRange)
            {
                FilterItemCount count;
                using (_traceEventsLogger.DeriveTraceEventsLogScope("Execute count values query"))
                {
                    // FoundItemCount reflects the current filters, including the search text when
                    // present.
                    filterResultWithCount.FoundItemCount = count = await GetFilterItemCountAsync(dataWarehouseHandler, relatedDataSource,
                        targetDataSetField, applicationId, allDataFilters,
                        dataFilters, rlsFilters, filterType, checkedValues, cToken);
                }

                // When search text was used, its group is removed from both lists and the count is
                // run again. TotalItemCount then ignores the search, while FoundItemCount keeps
                // it; without search text both hold the same count.
                if (dataFilter is not null)
                {
                    using (_traceEventsLogger.DeriveTraceEventsLogScope("Execute count values query without search text filter"))
                    {
                        dataFilters.Remove(dataFilter);
                        allDataFilters.Remove(dataFilterWithoutSearchText);
                        count = await GetFilterItemCountAsync(dataWarehouseHandler, relatedDataSource,
                            targetDataSetField, applicationId, allDataFilters,
                            dataFilters, rlsFilters, filterType, checkedValues, cToken);
                    }
                }

                filterResultWithCount.TotalItemCount = count;

                // FilteredValues lists returned option values that are also checked, with
                // duplicates removed by Intersect. This is set only for distinct-reference filters
                // with at least one checked value.
                if (checkedValues.Any() && filterType.Value == FilterType.FilterByDistinctReferenceValue)
                {
                    filterResultWithCount.FilteredValues = filterResultWithCount.FilterResults
                        .Select(x => x.Value).Intersect(checkedValues.ToList()).ToList();
                }
            }

            return OperationResult.Success(filterResultWithCount);
        }
        catch (TokenMissingException)
        {
            throw;
        }
        catch (Exception e)
        {
            return OperationResult.Error<FilterResultWithCount>(e);
        }
    }

    /// <summary>
    /// Reads a four-column count row from the warehouse handler and turns it into a
    /// FilterItemCount.
    /// </summary>
    private static async Task<FilterItemCount> GetFilterItemCountAsync(IDataWarehouse dataWarehouseHandler,
        DataSource relatedDataSource, DataSetField targetDataSetField, int applicationId,
        List<DataFilterGroup> allDataFilters, List<DataFilterGroup> dataFilters,
        List<DataFilterGroup>? rlsFilters, FilterType? filterType, List<string> values,
        CancellationToken cToken)
    {
        var optionsCount = await dataWarehouseHandler.GetDistinctValuesCountByFieldIdAsync(relatedDataSource,
            targetDataSetField, applicationId,
            allDataFilters,
            dataFilters, rlsFilters, filterType, values, cToken);

        // Only the first row is read, and null cells in its four columns become "0" so the parses
        // below do not receive null.
        optionsCount.QueryData.QueryResult[0][0] ??= "0";
        optionsCount.QueryData.QueryResult[0][1] ??= "0";
        optionsCount.QueryData.QueryResult[0][2] ??= "0";
        optionsCount.QueryData.QueryResult[0][3] ??= "0";

        var (foundCountUint, differenceCountUint) = (0u, 0u);
        // Columns 2 and 3 are used when values were checked, or for a range filter with none;
        // otherwise both stay 0. The values.Count check runs first, so filterType.Value is read
        // only when the list is empty.
        if (values.Count > 0 ||
            (filterType.Value is FilterType.FilterByRange && values.Count == 0))
        {
            foundCountUint = uint.Parse(optionsCount.QueryData.QueryResult[0][2]!);
            differenceCountUint = uint.Parse(optionsCount.QueryData.QueryResult[0][3]!);
        }

        // Argument order is column 0, column 1, column 3, column 2. For example, row
        // ["40","38","5","2"] with checked values gives FilterItemCount(40, 38, 2, 5). uint.Parse
        // throws on text that is not a non-negative integer.
        return new FilterItemCount(uint.Parse(optionsCount.QueryData.QueryResult[0][0]!),
            uint.Parse(optionsCount.QueryData.QueryResult[0][1]!), differenceCountUint,
            foundCountUint);
    }

    /// <summary>
    /// Loads the field and its dataset's source without tracking, asks the handler for filter
    /// values possible under the RLS filters and checked values, and returns the first column of
    /// each row.
    /// </summary>
    public async Task<List<string>> GetPossibleFilterValuesAsync(int applicationId, int fieldId,
        List<string> checkedValues, List<DataFilterGroup> rlsFilters, CancellationToken cToken = new())
    {
        var targetDataSetField = await _db.DataSetFields
            .AsNoTracking()
            .Include(i => i.DataSet)
            .ThenInclude(t => t.Parameters)
            .FirstAsync(f => f.Id == fieldId, cToken);
        var relatedDataSource = await _db.DataSources
            .AsNoTracking()
            .Include(i => i.Parameters)
            .FirstAsync(f => f.Id == targetDataSetField.DataSet.DataSourceId, cToken);
        var res = await _dataHandlersService.GetDataWarehouseHandler(targetDataSetField.DataSet)
            .GetPossibleFilterValuesByFieldIdAsync(relatedDataSource,
                targetDataSetField,
                applicationId,
                rlsFilters,
                checkedValues, cToken);

        return res.QueryData.QueryResult.Select(s => s.Value[0]).ToList();
    }

    /// <summary>
    /// Chooses the search filter type from a field's data type: dates use a date range, numbers use
    /// a value filter, and every other type uses distinct reference values. For example, Int64 maps
    /// to FilterByValue and a text field to FilterByDistinctReferenceValue.
    /// </summary>
    internal static FilterType GetFilterTypeFromType(DataSetFieldDataType type) => type switch
    {
        DataSetFieldDataType.DateTime or DataSetFieldDataType.Date => FilterType.FilterByDateRange,
        DataSetFieldDataType.Int32 or DataSetFieldDataType.Int64 or DataSetFieldDataType.Decimal
            or DataSetFieldDataType.Double => FilterType.FilterByValue,
        _ => FilterType.FilterByDistinctReferenceValue
    };

    #endregion

    #region ETL

    /// <summary>
    /// Returns up to 20 preview rows for a model table. Static model tables run their stored query;
    /// direct datasets run their source query, either with column selection or with transformations
    /// applied; all other tables read their warehouse table. RLS filters are applied to the
    /// non-static queries.
    /// </summary>
    public async Task<QueryData> GetModelTablePreviewQueryDataAsync(
        EtlTable etlTable,
        List<DataFilterGroup> rlsFilters,
        IEnumerable<string> omitColumnNames,
        CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        ArgumentNullException.ThrowIfNull(omitColumnNames);

        // Section access tables are allowed through without a data source check; every other table
        // needs one.
        if (etlTable is not SectionAccessTable)
        {
            ArgumentNullException.ThrowIfNull(etlTable.DataSource);
        }

        var dataSource = etlTable.DataSource;

        // Parameters and fields are loaded from the context by table id, not from navigation
        // properties on etlTable.
        var etlTableParameters = await _db.EtlTableParameters
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken);

        var etlTableFields = await _db.EtlTableFields
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken);

        var isDirect = etlTable is DataSet {IsDirect: true};

        // Built here for the static query and the transformation path; the other paths use their
        // own handlers.
        var databaseHandler = _dataHandlersService.GetDatabaseHandler(etlTable);

        if (etlTable.Type == EtlTableType.StaticModelTable)
        {
            string queryString;
            using (var scope = _traceEventsLogger.DeriveTraceEventsLogScope(
                       "Construct and execute model table preview query"))
            {
                // Single throws unless exactly one parameter is named QueryString. The text runs
                // as stored, without column selection or RLS filters.
                queryString = etlTableParameters.Single(p => p.Name == "QueryString").Value!;
                scope.Log($"Resulting query: {queryString}");

                // Only DB and DWH sources run the static query themselves; any other category is
                // replaced by the warehouse read-and-write source.
                if (dataSource.Category is not (DataSourceCategory.DB or DataSourceCategory.DWH))
                {
                    dataSource = await _dwhService.GetDwhReadAndWriteAsync(cToken);
                }

                // Runs with 20 rows, the table's direct flag, and the cache bypassed.
                var (previewData, _) = await GetDataSourceQueryResultAsync(
                    dataSource,
                    new QueryBuilder(databaseHandler, queryString),
                    20,
                    isDirect,
                    true,
                    cToken);
                scope.Log("Executed with max row count: 20");

                return previewData;
            }
        }

        if (isDirect)
        {
            // The cast holds because isDirect is true only for a DataSet.
            var dataSet = (DataSet) etlTable;
            // This scope is not in a using block; Complete is called on each branch once its query
            // text is ready.
            var scope = _traceEventsLogger.DeriveTraceEventsLogScope("Construct model table preview query");

            var transformations =
                await _transformationsService.GetTransformationsAsync(etlTable.Id, cToken);

            var dshandler = _dataHandlersService.GetDatabaseSourceHandler(dataSet);
            // First throws if the table has no QueryString parameter.
            var queryStringParameter = etlTableParameters.First(f => f.Name == "QueryString");

            // Without transformations, the query selects the table's field aliases in stored
            // order, minus the omitted names; Except also drops duplicate aliases. For example,
            // fields A, B, C with B omitted select A and C.
            if (transformations.Count == 0)
            {
                List<string> order = new();
                order.AddRange(etlTableFields.Select(s => s.ColumnAlias).Except(omitColumnNames));

                string[] fieldAliasesOrder = order.ToArray();

                var queryStringInit =
                    dshandler.ConstructQueryWithColumnNames(queryStringParameter.Value!, fieldAliasesOrder);

                var whereQueryPart = dshandler.GetQueryFilterPart(null, rlsFilters, etlTableFields,
                    QueryConstructionMode.ModelTablePreview);

                // The RLS condition is applied by wrapping the query as a subquery aliased
                // innerModelQuery, so it filters by output column aliases.
                if (!string.IsNullOrEmpty(whereQueryPart))
                {
                    queryStringInit =
                        $"SELECT * FROM ({queryStringInit}) AS innerModelQuery {whereQueryPart}";
                }

                scope.Log($"Result query: {queryStringInit}");
                scope.Complete();

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Execute model table preview query"))
                {
                    // Direct mode, 20 rows, cache bypassed.
                    var queryResultRa = await dshandler.GetDataSourceQueryResult(dataSource, true,
                        new QueryBuilder(dshandler, queryStringInit),
                        20, true, cToken: cToken);

                    return queryResultRa.QueryData;
                }
            }
            else
            {
                // One row is enough here: only the column metadata of the source query is needed
                // to drive the transformations.
                var colls = await GetQueryResultAsync(
                    etlTable,
                    new QueryBuilder(
                        databaseHandler,
                        queryStringParameter.Value!),
                    1,
                    cToken: cToken);

                var etlTableFieldViewModels = colls.QueryData.FieldData.Select(s =>
                    new DataSetFieldViewModel {FieldType = s.FieldType, ColumnName = s.ColumnName,
                        ColumnAlias = s.ColumnAlias, DataType = s.DataType}).ToList();

                var whereQueryPart = dshandler.GetQueryFilterPart(null, rlsFilters, etlTableFields,
                    QueryConstructionMode.ModelTablePreview);

                if (!string.IsNullOrEmpty(whereQueryPart))
                {
                    // The wrapped text is written back into the loaded parameter object, so the
                    // transformation query below starts from the RLS-filtered query.
                    queryStringParameter.Value =
                        $"SELECT * FROM ({queryStringParameter.Value}) AS innerModelQuery {whereQueryPart}";
                }

                // Transformations are applied on top of the filtered source query, with the column
                // list taken from the one-row result; null is passed for the connection string.
                var qq = await dshandler.ConstructQueryByTransformations(
                    new QueryBuilder(dshandler, queryStringParameter.Value),
                    etlTable.DataSource,
                    etlTableFieldViewModels,
                    transformations,
                    null,
                    cToken: cToken);

                scope.Log($"Result query: {qq}");
                scope.Complete();

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Execute model table preview query"))
                {
                    // Direct mode, 20 rows, cache bypassed.
                    var queryResultRa = await dshandler.GetDataSourceQueryResult(dataSource, true, qq,
                        20, true, cToken: cToken);
                    return queryResultRa.QueryData;
                }
            }
        }

        // Remaining tables are read from their warehouse storage: base query, optional primary-key
        // ordering, column selection, then the RLS wrap.
        string? singleQueryString = null;
        AbstractDataWarehouseHandler dwhHandler;

        using (var scope = _traceEventsLogger.DeriveTraceEventsLogScope("Construct model table preview query"))
        {
            List<string> order = new();
            order.AddRange(etlTableFields.Select(s => s.ColumnAlias).Except(omitColumnNames));

            var fieldAliasesOrder = order.ToArray();

            dwhHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();

            // The schema name is needed to look up the table's primary keys.
            var schemaName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);
            
            var baseQuery = await dwhHandler.ConstructDataWarehouseBaseQueryAsync(etlTable, cToken);
            var baseQueryString = baseQuery.ToString();
            
            var primaryKeys = await dwhHandler.GetListNamePrimaryKeysOfTableAsync(schemaName,
                DwhTableNameHelper.GetEtlTableName(etlTable), cToken);
            
            // Ordering by primary keys keeps the preview rows in a stable order. For example, keys
            // id and region append ORDER BY id,region.
            if (primaryKeys.Any())
            {
                baseQueryString = $"{baseQueryString} ORDER BY {string.Join(',', primaryKeys)}";
            }
            
            // Column selection is applied after the ORDER BY has been added to the base query.
            singleQueryString =
                dwhHandler.ConstructQueryWithColumnNames(baseQueryString, fieldAliasesOrder);

            var whereQueryPart = dwhHandler.GetQueryFilterPart(null, rlsFilters, etlTableFields,
                QueryConstructionMode.ModelTablePreview);

            if (!string.IsNullOrEmpty(whereQueryPart))
            {
                singleQueryString =
                    $"SELECT * FROM ({singleQueryString}) AS innerModelQuery {whereQueryPart}";
            }
        }

        using (var scope = _traceEventsLogger.DeriveTraceEventsLogScope(
                   "Execute model table preview query"))
        {
            // Runs on the warehouse with 20 rows and the cache bypassed.
            var queryResult = await dwhHandler.GetDataWarehouseQueryResult(
                new QueryBuilder(dwhHandler, singleQueryString),
                20, true, cToken);
            return queryResult.QueryData;
        }
    }

    /// <summary>
    /// Previews a file-based dataset with pending transformations. It reads the temp table's
    /// columns with a one-row query, builds the transformed query, and returns up to 1000 rows
    /// through GetQueryResultAsync.
    /// </summary>
    public async Task<QueryData> GetTransformedFileSourceQueryData(DataSet dataset,
        List<DataSetTransformationViewModel> transformations, CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(dataset.DataSource);

        var dataSource = dataset.DataSource;

        // The default warehouse is used for the temp table, regardless of the dataset's own
        // handler.
        var dataWarehouse = _dataHandlersService.GetDefaultDataWarehouse();

        QueryBuilder? qb;
        string? connectionString;

        // The first attempt passes true for the temp-table query. Any exception in the whole
        // sequence, including the final run, triggers a full retry with false.
        try
        {
            qb = await dataWarehouse.GetTempTableQuery(dataSource.Id, null, true, cToken: cToken);
            connectionString = dataWarehouse.GetDataWarehouseConnectionString();

            // One row is enough to read the field list that the transformations need.
            var etlTableFieldViewModels = (await dataWarehouse.GetDataWarehouseQueryResult(qb, 1, cToken: cToken))
                .QueryData
                .ToEtlQueryResult()
                .Fields.ToList();

            // The warehouse connection string goes to the transformation builder, and the
            // resulting query runs through GetQueryResultAsync, where the dataset's category picks
            // the execution path.
            var tempTableQuery = await dataWarehouse.ConstructQueryByTransformations(qb, dataSource,
                etlTableFieldViewModels, transformations, connectionString, true, cToken);

            var (data, _) = await GetQueryResultAsync(dataset, tempTableQuery, 1000,
                cToken: cToken);

            return data;
        }
        catch
        {
            // The retry repeats every step with false and is not caught, so its exception reaches
            // the caller.
            qb = await dataWarehouse.GetTempTableQuery(dataSource.Id, null, false, cToken: cToken);
            connectionString = dataWarehouse.GetDataWarehouseConnectionString();

            var etlTableFieldViewModels = (await dataWarehouse.GetDataWarehouseQueryResult(qb, 1, cToken: cToken))
                .QueryData
                .ToEtlQueryResult()
                .Fields.ToList();

            var tempTableQuery = await dataWarehouse.ConstructQueryByTransformations(qb, dataSource,
                etlTableFieldViewModels, transformations, connectionString, true, cToken);

            var (data, _) = await GetQueryResultAsync(dataset, tempTableQuery, 1000,
                cToken: cToken);
            return data;
        }
    }

    #endregion
}

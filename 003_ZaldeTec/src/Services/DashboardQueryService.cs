/*
 * Turns a dashboard widget's data configuration into a QueryBuilder that holds the SQL for that
 * widget. ConstructDashboardItemQueryAsync is the main entry point. It either returns a
 * ServiceDataBuilder, which needs no database query, or sends the request to a table, box-plot or
 * general path, and the general path goes through ConstructDashboardQueryAsync. That method checks
 * the formulas and then hands off to ConstructCteQueryAsync, which picks a series or standard
 * composer, with an optional top-N wrapper on the result. The query handler and formula handler
 * are chosen per data source type, and the composers receive this service back so they can call it
 * again. Distinct-value and common queries follow a separate constructor path that works from the
 * application's own data source.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DatabaseFormulaHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryComposers.Implementation;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.ViewModels.Dashboard.Item;
using Group = ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup;
using DataConfig = ZaldeTec.Database.Models.DashboardItem.DataConfig;
using DataConfigItem = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem;
using DataConfigItemProperties = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItemProperties;

namespace ZaldeTec.Services;

/// <summary>
/// Holds no per-query state of its own: every Construct method builds a fresh composer or
/// constructor input object from its arguments and the injected services.
/// </summary>
public class DashboardQueryService : IDashboardQueryService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IApplicationDataContainer _applicationDataContainer;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IFormulaExpressionsService _formulaExpressionsService;
    private readonly IFormulaFieldsService _formulaFieldsService;
    private readonly IDatabaseQueryHandlerFactory _databaseQueryHandlerFactory;
    private readonly IDataConfigService _dataConfigService;
    private readonly IDwhSchemasProvider _dwhSchemasProvider;
    private readonly DatabaseSettings _databaseSettings;
    private readonly FeatureFlagsSettings _featureFlagsSettings;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private readonly ILogger<DashboardQueryService> _logger;

    public DashboardQueryService(ZaldeTecDatabaseContext db, IApplicationDataContainer applicationDataContainer,
        IDataHandlersService dataHandlersService, IFormulaExpressionsService formulaExpressionsService,
        IFormulaFieldsService formulaFieldsService, IDatabaseQueryHandlerFactory databaseQueryHandlerFactory,
        IDataConfigService dataConfigService, IDwhSchemasProvider dwhSchemasProvider,
        IOptions<DatabaseSettings> databaseSettings, IOptions<FeatureFlagsSettings> featureFlagsSettings,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger, ILogger<DashboardQueryService> logger)
    {
        _db = db;
        _applicationDataContainer = applicationDataContainer;
        _dataHandlersService = dataHandlersService;
        _formulaExpressionsService = formulaExpressionsService;
        _formulaFieldsService = formulaFieldsService;
        _databaseQueryHandlerFactory = databaseQueryHandlerFactory;
        _dataConfigService = dataConfigService;
        _dwhSchemasProvider = dwhSchemasProvider;
        // Both option values are read once here, so the settings seen by every query built by this
        // instance stay as they were when it was constructed.
        _databaseSettings = databaseSettings.Value;
        _featureFlagsSettings = featureFlagsSettings.Value;
        _traceEventsLogger = traceEventsLogger;
        _logger = logger;
    }

    public async Task<QueryBuilder> ConstructDashboardItemQueryAsync(DashboardQueryDTO dashboardQueryData)
    {
        // The trace scope stays open until the method returns, so everything logged by the nested
        // calls is grouped under it.
        using var mScope = _traceEventsLogger.DeriveTraceEventsLogScope("Construction dashboard item query");

        var dataConfigs = dashboardQueryData.DataConfigs;
        var dataConfigAdditional = dashboardQueryData.DataConfigAdditional;

        // When the configuration can be evaluated inside the service, no SQL is built and the
        // ServiceDataBuilder is returned before any graph-type routing takes place.
        if (ServiceDataBuilder.CanBeCalculatedInService(dataConfigs, dataConfigAdditional))
        {
            return new ServiceDataBuilder(dataConfigs);
        }

        // Table widgets take their own path, which adds paging on top of the general dashboard
        // query.
        if (dashboardQueryData.GraphType is GraphType.table or GraphType.jsTable)
        {
            return await ConstructTableQueryAsync(dashboardQueryData);
        }

        // Both handlers are chosen from the request's DataSourceType, not from the application's
        // data source, which the common-query methods further down use instead.
        var dbQueryHandler = _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(dashboardQueryData.DataSourceType);
        var dbFormulaHandler = _databaseQueryHandlerFactory.CreateDatabaseFormulaHandler(dashboardQueryData.DataSourceType);

        if (dashboardQueryData.GraphType == GraphType.boxPlot)
        {
            // Box plots never go through ConstructDashboardQueryAsync, so its formula nesting and
            // dimension checks do not run for them, and TotalPart and SubQueriesPostfix are not
            // passed on.
            var compData = new QueryComposerDataDTO
            {
                DatabaseContext = _db,
                DatabaseQueryHandler = dbQueryHandler,
                DatabaseFormulaHandler = dbFormulaHandler,
                DashboardQueryService = this,
                FormulaExpressionsService = _formulaExpressionsService,
                FormulaFieldsService = _formulaFieldsService,
                ApplicationId = dashboardQueryData.ApplicationId,
                DataConfigs = dataConfigs,
                DataConfigAdditional = dataConfigAdditional,
                Options = dashboardQueryData.Options,
                ColumnNames = dashboardQueryData.ColumnNames ?? Array.Empty<string>(),
                GraphType = GraphType.boxPlot,
                AddToSelectArguments = dashboardQueryData.AddToSelectArguments,
                TraceEventsLogger = _traceEventsLogger,
                CancellationToken = dashboardQueryData.CancellationToken,
                ApplicationDataContainer = _applicationDataContainer
            };
            var boxPlotQueryComposer = new BoxPlotQueryComposer(compData);
            return await boxPlotQueryComposer.ComposeCteQueryAsync();
        }
        // All remaining graph types, pivot tables included, share the general query; pivot tables
        // then have their selected columns rewritten below.
        var result = await ConstructDashboardQueryAsync(dashboardQueryData);

        if (dashboardQueryData.GraphType == GraphType.pivot_table)
        {
            // The "rows" and "columns" keys must both be present for a pivot table, because the
            // dictionary indexer throws if either one is missing.
            var rowsNames = dataConfigs["rows"].Data.Select(d => d.Properties.Title).ToList();
            var columnsNames = dataConfigs["columns"].Data.Select(d => d.Properties.Title).ToList();
            var visibleFieldsNames = rowsNames.Concat(columnsNames).ToList();
            // The select elements are copied before ClearSelectElements, because the loop below
            // reads the old expressions while it adds the new ones back to the same builder.
            var selectElements = result.SelectElements.ToDictionary(entry => entry.Key, entry => entry.Value);
            result.ClearSelectElements();
            foreach (var alias in selectElements.Keys)
            {
                var selectElement = selectElements[alias];
                // Only aliases that match a row or column title are wrapped. Any other select
                // element, such as a measure, is added back unchanged.
                if (visibleFieldsNames.Contains(alias))
                {
                    // The expression is cast to a string and compared with an empty unicode
                    // literal. An empty value becomes a fixed marker literal, and any other value
                    // stays as its string form, so an empty dimension value still shows up as a
                    // pivot header.
                    selectElement = $"CASE " +
                                    $"WHEN {dbQueryHandler.ExpressionBuilder.CastToString(selectElement)} = {dbQueryHandler.ExpressionBuilder.ToUnicodeString("''")} THEN 'EMPTY__d3fc09ce' " +
                                    $"ELSE {dbQueryHandler.ExpressionBuilder.CastToString(selectElement)}  " +
                                    $"END";
                }
                result.AddSelectElement(selectElement, alias);
            }
        }

        return result;
    }

    public async Task<QueryBuilder> ConstructTableTotalQueryAsync(DashboardQueryDTO queryData)
    {
        using var mScope = _traceEventsLogger.DeriveTraceEventsLogScope("Construction table total query");

        // The totals query uses a changed copy of the additional config: sorting is removed, and
        // it may get a hide-empty-dimensions filter.
        var tableTotalsDataConfigAdditional = GetDataConfigAdditionalForTableTotalsQuery(queryData.DataConfigs, queryData.DataConfigAdditional,
            queryData.Options);

        var dbQueryHandler = _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(queryData.DataSourceType);
        var dbFormulaHandler = _databaseQueryHandlerFactory.CreateDatabaseFormulaHandler(queryData.DataSourceType);

        var queryComposerData = new QueryComposerDataDTO
        {
            DatabaseContext = _db,
            DatabaseQueryHandler = dbQueryHandler,
            DatabaseFormulaHandler = dbFormulaHandler,
            DashboardQueryService = this,
            FormulaExpressionsService = _formulaExpressionsService,
            FormulaFieldsService = _formulaFieldsService,
            ApplicationId = queryData.ApplicationId,
            DataConfigs = queryData.DataConfigs,
            DataConfigAdditional = tableTotalsDataConfigAdditional,
            Options = queryData.Options,
            ColumnNames = queryData.ColumnNames ?? Array.Empty<string>(),
            GraphType = GraphType.table,
            AddToSelectArguments = queryData.AddToSelectArguments,
            TraceEventsLogger = _traceEventsLogger,
            ApplicationDataContainer = _applicationDataContainer,
            CancellationToken = queryData.CancellationToken
        };

        // FlatDataConfigs is passed to the totals composer as a separate argument, next to the
        // nested DataConfigs carried in the DTO.
        var tableTotalsQueryComposer = new TableTotalsQueryComposer(queryComposerData, queryData.FlatDataConfigs);
        return await tableTotalsQueryComposer.ComposeCteQueryAsync();
    }

    private DataConfigAdditional GetDataConfigAdditionalForTableTotalsQuery(
        Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel viewOptions)
    {
        // A record `with` copy leaves the caller's DataConfigAdditional untouched. Clearing
        // DataSort means the totals query is built without ordering.
        var tableTotalsDataConfigAdditional = dataConfigAdditional with
        {
            DataSort = null
        };


        // A null viewOptions counts the same as HideEmptyDimensions being false.
        if (viewOptions?.HideEmptyDimensions == true)
        {

            // The existing filter groups are collapsed into one disjunctive normal form group, so
            // they can be joined by AND with the hide-empty group as a list of exactly two groups.
            // Unlike the pivot path further down, empty groups are not removed first.
            var disjunctiveNormalFormFilterGroup =
                dataConfigAdditional.DataFilterGroups.GetDisjunctiveNormalFormFilterGroup();
            var hideEmptyChartValuesFilterGroup = GetHideEmptyDimensionsFilterGroup(dataConfigs);
            tableTotalsDataConfigAdditional.DataFilterGroups = new List<Group>
                { disjunctiveNormalFormFilterGroup, hideEmptyChartValuesFilterGroup };
        }

        return tableTotalsDataConfigAdditional;
    }

    /// <summary>
    /// Builds one AND group with an `in` filter for each dimension item, each filter having an
    /// empty Values list. With no dimensions at all, the group has no filters.
    /// </summary>
    private Group GetHideEmptyDimensionsFilterGroup(Dictionary<string, DataConfig> dataConfigs)
    {
        var hideEmptyChartValuesFg = new List<DataConfigItem>();

        // Every config typed as dimensions is included except the one under the
        // "aggr_pivot_groupings" key, and the items of all the included configs are flattened into
        // a single sequence.
        var dimensionsDataConfigs = dataConfigs
            .Where(w => w.Key != "aggr_pivot_groupings" &&
                        w.Value.Type == GraphDataConfigSchemaType.dimensions)
            .Select(w => w.Value)
            .ToArray()
            .SelectMany(s => s.Data);

        foreach (var dataConfigItem in dimensionsDataConfigs)
        {
            var filterDataConfigItem = new DataConfigItem(ConfigValueType.filter,
                new DataConfigItemProperties
                {
                    FilterType = FilterType.@in,
                    Title = dataConfigItem.Properties.Title,
                    Id = dataConfigItem.Properties.Id,
                    Values = new List<string>()
                });

            // The first filter gets no Join value and each later one is joined with AND. For three
            // dimensions the result is: none, AND, AND.
            if (hideEmptyChartValuesFg.Count > 0)
            {
                filterDataConfigItem.Properties.Join = JoinType.AND;
            }

            hideEmptyChartValuesFg.Add(filterDataConfigItem);
        }

        var subsequentFilterGroup = new Group
        {
            DataFilters = hideEmptyChartValuesFg,
            JoinType = JoinType.AND
        };
        return subsequentFilterGroup;
    }

    private async Task<QueryBuilder> ConstructTableQueryAsync(DashboardQueryDTO dashboardQueryData)
    {
        var dataViewOptions = dashboardQueryData.Options;
        // The pager's Page is 1-based. Page 3 with Size 20 gives pageNumber 2, which turns into
        // LIMIT 20 OFFSET 40.
        var pageNumber = dataViewOptions.Pager.Page - 1;
        var pageSize = dataViewOptions.Pager.Size;
        var tableQueryResult = await ConstructDashboardQueryAsync(dashboardQueryData);
        tableQueryResult.AddLimitOffset(pageSize, pageNumber * pageSize);

        return tableQueryResult;
    }

    public async Task<QueryBuilder> ConstructDashboardQueryAsync(DashboardQueryDTO dashboardQueryData)
    {
        var dataConfigs = dashboardQueryData.DataConfigs;
        var dataConfigAdditional = dashboardQueryData.DataConfigAdditional;

        using var mScope = _traceEventsLogger.DeriveTraceEventsLogScope("Construction dashboard query");
        mScope.Log("DataConfigs count: " + dataConfigs.Count);

        // Unlike the entry point, this shortcut is skipped for total parts, so a total part always
        // gets a real SQL query.
        if (ServiceDataBuilder.CanBeCalculatedInService(dataConfigs, dataConfigAdditional) && !dashboardQueryData.TotalPart)
        {
            return new ServiceDataBuilder(dataConfigs);
        }

        // Formulas are gathered from both the data configs and the additional config, so filters
        // and sorts that use formulas are checked as well.
        var allFormulas = dataConfigs.GetFormulas(dataConfigAdditional);

        //разворачивание выбранных элементов в измерение с формулой (StartAggr, EndAggr)
        var aggrGardeBexSelectedList = allFormulas
            .SelectMany(s => s.Properties.FormulaExpressionPropertiesList).OfType<DimensionExpressionProperties>().ToList();

        // Dimension checks run only when some formula references a dimension, and are skipped for
        // total parts.
        if (aggrGardeBexSelectedList.Count > 0 && !dashboardQueryData.TotalPart)
        {
            //проверка на то, что в формулах не используется work dimension
            var nestingLevel = 0;
            var possibleIds = new List<int>();
            // The ids of all items in dimension-typed configs are the dimensions the widget itself
            // groups by.
            var dimensionIds = dataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions).SelectMany(s => s.Data).Select(s => s.Properties.Id).ToList();


            // The nesting counter and possibleIds are declared outside this loop, so they carry
            // over from one formula to the next. possibleIds holds only the group-by fields of the
            // latest StartAggr that was met.
            foreach (var item in allFormulas)
            {
                foreach (var expressionProperty in item.Properties.FormulaExpressionPropertiesList)
                {
                    if (expressionProperty is StartAggrGardeBexExpressionProperties startAggrProperty)
                    {
                        possibleIds = startAggrProperty.AggrGroupByFields.Select(s => s.Id).ToList();
                        nestingLevel++;
                    }
                    else if (expressionProperty is EndAggrGardeBexExpressionProperties)
                    {
                        nestingLevel--;
                    }

                    // At the moment this check runs, the counter has already been raised by a
                    // StartAggr seen earlier, so a selection function anywhere between StartAggr
                    // and EndAggr is rejected.
                    if ((expressionProperty is GetFieldSelectedExpressionProperties or GetSelectedCountExpressionProperties)
                        && nestingLevel > 0)
                    {
                        throw new UnsupportedNestingGardeBexException(
                            FunctionType.IsNull,
                            new[] {FunctionType.GetFieldSelection, FunctionType.GetSelectedCount},
                            $"Unsupported nesting of functions {nameof(FunctionType.GetFieldSelection)}, {nameof(FunctionType.GetSelectedCount)} inside {nameof(FunctionType.IsNull)} function"
                        );
                    }

                    // Outside any StartAggr/EndAggr block a dimension used in a formula must be
                    // one of the widget's dimensions. Inside a block it may instead be one of that
                    // block's group-by fields. The First lookup always finds a match, because
                    // every DimensionExpressionProperties here also sits in
                    // aggrGardeBexSelectedList.
                    if (expressionProperty is DimensionExpressionProperties dimension
                        && (!dimensionIds.Contains(dimension.Id)
                            && (nestingLevel <= 0 || !possibleIds.Contains(dimension.Id)))) //check for nesting
                    {
                        // The exception carries the dimension's title, taken from the collected
                        // list by id.
                        throw new FormulaMeasureException(
                            aggrGardeBexSelectedList.First(f => f.Id == dimension.Id)
                                .Title);
                    }
                }
            }
        }


        // This pass resets the nesting counter for each formula and also runs for total parts. For
        // example, the sequence StartAggr, GetFieldSelected, EndAggr reaches the middle element at
        // level 1 and throws.
        foreach (var item in allFormulas)
        {
            var nestingLevel = 0;
            foreach (var expressionProperty in item.Properties.FormulaExpressionPropertiesList)
            {
                if (expressionProperty is StartAggrGardeBexExpressionProperties startAggrProperty)
                {
                    nestingLevel++;
                }
                else if (expressionProperty is EndAggrGardeBexExpressionProperties)
                {
                    nestingLevel--;
                }

                if ((expressionProperty is GetFieldSelectedExpressionProperties or GetSelectedCountExpressionProperties)
                    && nestingLevel > 0)
                {
                    throw new UnsupportedNestingGardeBexException(
                        FunctionType.IsNull,
                        new[] { FunctionType.GetFieldSelection, FunctionType.GetSelectedCount },
                        $"Unsupported nesting of functions {nameof(FunctionType.GetFieldSelection)}, {nameof(FunctionType.GetSelectedCount)} inside {nameof(FunctionType.IsNull)} function"
                    );
                }
            }
        }

        //проверка фильтров условий на наличие атрибута
        var isNullExpressionProperties = allFormulas
            .SelectMany(s => s.Properties.FormulaExpressionPropertiesList).OfType<IsNullExpressionProperties>().ToList();

        if (isNullExpressionProperties.Count > 0 && !dashboardQueryData.TotalPart)
        {
            // Every IsNull expression must reference an id among the widget's dimensions, or a
            // FormulaMeasureException carrying that expression's title is thrown. Like the
            // dimension check, this is skipped for total parts.
            var dimensionIds = dataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions).SelectMany(s => s.Data).Select(s => s.Properties.Id).ToList();

            foreach (var expressionProperty in isNullExpressionProperties)
            {
                if (!dimensionIds.Contains(expressionProperty.Id))
                {
                    throw new FormulaMeasureException(
                        expressionProperty.Title);
                }
            }
        }

        var queryHandler = _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(dashboardQueryData.DataSourceType);
        var dbFormulaHandler = _databaseQueryHandlerFactory.CreateDatabaseFormulaHandler(dashboardQueryData.DataSourceType);

        try
        {
            QueryComposerDataDTO queryComposerData = new()
            {
                DatabaseContext = _db,
                DatabaseQueryHandler = queryHandler,
                DatabaseFormulaHandler = dbFormulaHandler,
                DashboardQueryService = this,
                FormulaExpressionsService = _formulaExpressionsService,
                FormulaFieldsService = _formulaFieldsService,
                ApplicationId = dashboardQueryData.ApplicationId,
                DataConfigs = dataConfigs,
                DataConfigAdditional = dataConfigAdditional,
                Options = dashboardQueryData.Options,
                ColumnNames = dashboardQueryData.ColumnNames ?? Array.Empty<string>(),
                GraphType = dashboardQueryData.GraphType,
                AddToSelectArguments = dashboardQueryData.AddToSelectArguments,
                TotalPart = dashboardQueryData.TotalPart,
                TraceEventsLogger = _traceEventsLogger,
                ApplicationDataContainer = _applicationDataContainer,
                SubQueriesPostfix = dashboardQueryData.SubQueriesPostfix,
                CancellationToken = dashboardQueryData.CancellationToken
            };
            // ConstructCteQueryAsync chooses the series or standard composer. With DataTop set it
            // always uses the standard one, and the result is then wrapped below.
            var result = await ConstructCteQueryAsync(queryComposerData);

            //в случае topNValue
            if (dataConfigAdditional.DataTop != null)
            {
                // The top-N composer receives the finished query and the same composer data, and
                // builds a new query around that result.
                var topNQueryComposer = new TopNQueryComposer(queryComposerData, result);
                result = await topNQueryComposer.ComposeCteQueryAsync();
            }


            mScope.Log("Result query: " + result);

            return result;
        }
        catch (TokenMissingException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Query construction error");
            throw;
        }
    }

    public async Task<QueryBuilder> ConstructCteQueryAsync(QueryComposerDataDTO queryComposerData)
    {
        var dataConfigs = queryComposerData.DataConfigs;
        var dataConfigAdditional = queryComposerData.DataConfigAdditional;
        var graphType = queryComposerData.GraphType;

        QueryBuilder queryBuilder;

        // Series composition happens only when the configs form a base graph type with series and
        // no top-N is requested. Every other case goes to the standard composer.
        if (dataConfigs.IsBaseGraphTypeWithSeries(graphType) && dataConfigAdditional.DataTop == null)
        {
            var seriesQueryComposer = new SeriesQueryComposer(queryComposerData);
            queryBuilder = await seriesQueryComposer.ComposeCteQueryAsync();
        }
        else
        {
            var standardQueryComposer = new StandardQueryComposer(queryComposerData);
            queryBuilder = await standardQueryComposer.ComposeCteQueryAsync();
        }

        return queryBuilder;
    }

    public async Task<QueryBuilder> ConstructDistinctValuesByFieldIdQueryAsync(
        DataSource dataSource,
        DataSetField targetDataSetField,
        int applicationId,
        List<Group> dataFilters,
        List<Group> rlsFilters,
        int limit,
        int offset,
        IEnumerable<DataConfigItem> sortConfigData = null,
        bool isSubquery = false, string cteAlias = null,
        CancellationToken cToken = default)
    {
        using var traceEventsScope =
            _traceEventsLogger.DeriveTraceEventsLogScope("Construct GetDistinctValuesByFieldIdAsync query");
        var dataConfigAdditional = new DataConfigAdditional
        {
            DataFilterGroups = dataFilters,
            RlsFilters = rlsFilters
        };

        // Sorting is applied only when the query is not used as a subquery, so sortConfigData is
        // ignored for subqueries.
        if (sortConfigData != null && !isSubquery)
        {
            dataConfigAdditional.DataSort = sortConfigData.ToList();
        }

        // The target field becomes the single dimension item under the "categories" key, with its
        // column alias as the title, so the common query groups by that one field.
        DataConfig dataConfig = new(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem>()
        {
            new(ConfigValueType.field,
                new DataConfigItemProperties
                {
                    Id = targetDataSetField.Id,
                    Title = targetDataSetField.ColumnAlias
                })
        });
        var dataConfigs = new Dictionary<string, DataConfig> { { "categories", dataConfig } };
        DashboardItemViewOptionsViewModel options = null;
        // The pager is built only for a positive limit. A limit of zero or less leaves options
        // null, which also avoids dividing by zero below.
        if (limit > 0)
        {
            options = new DashboardItemViewOptionsViewModel
            {
                Pager = new DataItemViewPager
                {
                    Size = limit,
                    Page = 1 + (offset / limit)
                }
            };
        }

        CommonQueryDataDTO commonQueryData = new()
        {
            ApplicationId = applicationId,
            DataConfigs = dataConfigs,
            DataConfigAdditional = dataConfigAdditional,
            Options = options,
            Limit = limit,
            CteAlias = cteAlias,
            CancellationToken = cToken
        };

        var commonQuery = await ConstructCommonQueryAsync(commonQueryData);

        traceEventsScope.Log("Result query: " + commonQuery);

        return commonQuery;
    }

    public async Task<QueryBuilder> ConstructDataWarehouseBaseQueryAsync(EtlTable etlTable, CancellationToken cToken = default)
    {
        // The storage schema is looked up per ETL table id before the synchronous overload builds
        // the query.
        var schemaName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(etlTable.Id, cToken);

        return ConstructDataWarehouseBaseQuery(schemaName, etlTable);
    }

    public QueryBuilder ConstructDataWarehouseBaseQuery(string customDwhStorageSchema, EtlTable etlTable)
    {
        var tableName = DwhTableNameHelper.GetEtlTableName(etlTable);
        var queryHandler =
            _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(_applicationDataContainer.DataSource.DataSourceType);

        // The query selects every column of the ETL table, addressed as the quoted schema followed
        // by the quoted table name.
        var baseQuery = new QueryBuilder(queryHandler)
        {
            SelectPart = "*",
            FromPart = queryHandler.QuoteIdentifier(customDwhStorageSchema) + "." +
                       queryHandler.QuoteIdentifier(tableName)
        };

        return baseQuery;
    }

    public async Task<QueryBuilder> ConstructCommonQueryAsync(CommonQueryDataDTO commonQueryData)
    {
        using var tScope = _traceEventsLogger.DeriveTraceEventsLogScope("Construct common query");

        tScope.Log(commonQueryData.DataConfigAdditional);
        tScope.Log($"Graph type: {commonQueryData.GraphType}");
        tScope.Log($"Limit: {commonQueryData.Limit}");

        // The common path uses the application's data source type rather than one taken from the
        // request. The cast throws if the returned data handler is not an AbstractDatabaseHandler.
        var databaseHandler = (AbstractDatabaseHandler)_dataHandlersService.GetDataHandler(_applicationDataContainer.DataSource.DataSourceType);
        var queryHandler = _databaseQueryHandlerFactory.CreateDatabaseQueryHandler(_applicationDataContainer.DataSource.DataSourceType);

        // This call may replace DataFilterGroups on the caller's DataConfigAdditional. The
        // constructor data below is built afterwards, so it receives the prepared configs.
        await PrepareDataConfigsForCommonQueryAsync(commonQueryData.ApplicationId, commonQueryData.DataConfigs,
            commonQueryData.DataConfigAdditional, commonQueryData.Options, commonQueryData.GraphType);

        QueryConstructorDataDTO constructorData = new()
        {
            DatabaseContext = _db,
            DatabaseHandler = databaseHandler,
            DatabaseQueryHandler = queryHandler,
            DashboardQueryService = this,

            ApplicationId = commonQueryData.ApplicationId,
            DataConfigs = commonQueryData.DataConfigs,
            DataConfigAdditional = commonQueryData.DataConfigAdditional,
            Options = commonQueryData.Options,
            Limit = commonQueryData.Limit,
            QueryConstructorOptions = commonQueryData.QueryConstructorOptions,
            GraphType = commonQueryData.GraphType,
            CancellationToken = commonQueryData.CancellationToken,
            ApplicationDataContainer = _applicationDataContainer,
            CteAlias = commonQueryData.CteAlias,
            DataWarehouseSettings = _databaseSettings.DataWarehouse,
            ExpressionBuilder = queryHandler.ExpressionBuilder,
            FeatureFlagsSettings = _featureFlagsSettings
        };

        // The query handler supplies a constructor for this data, and that constructor produces
        // the final query. Both steps share the same trace logger.
        var constructor = await queryHandler.GetQueryConstructorAsync(constructorData, _traceEventsLogger);
        var result = await constructor.ConstructCommonQueryAsync(_traceEventsLogger);

        tScope.Log($"Resulting query: {result}");

        return result;
    }

    private async Task PrepareDataConfigsForCommonQueryAsync(int applicationId, Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel options, GraphType? graphType)
    {
        // Inapplicable filters are removed only for a positive application id. Zero or a negative
        // id skips this step.
        if (applicationId > 0)
        {
            await _dataConfigService.RemoveAllInapplicableFiltersAsync(dataConfigs, dataConfigAdditional, applicationId);
        }

        // For pivot tables that hide empty dimensions, groups with no filters are dropped before
        // the normal form is built. The result is then assigned to the passed-in object itself
        // rather than to a copy, unlike the table-totals path.
        if (graphType == GraphType.pivot_table && options?.HideEmptyDimensions == true)
        {
            var disjunctiveNormalFormFilterGroup = dataConfigAdditional.DataFilterGroups
                .Where(w => w.DataFilters is { Count: > 0 })
                .ToList()
                .GetDisjunctiveNormalFormFilterGroup();
            var hideEmptyChartValuesFilterGroup = GetHideEmptyDimensionsFilterGroup(dataConfigs);
            dataConfigAdditional.DataFilterGroups = new List<Group>
                { disjunctiveNormalFormFilterGroup, hideEmptyChartValuesFilterGroup };
        }
    }
}

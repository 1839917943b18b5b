/*
 * Coordinates ETL work for data sets. It runs queries through the query data service, starts full
 * or incremental transfers through the loading service, and stores or reads scheduler settings
 * held by background processing. Incremental jobs arrive as a JSON envelope, which is turned back
 * into a concrete context; if the data set is not yet loaded in the configured schema, a full
 * transfer runs instead. Saving a scheduler checks incremental settings against database fields
 * before it enqueues a run or stores a schedule. Read methods page filter values, attach aliases
 * to schema trees and build paged source and destination group pairs for the transformation view,
 * using only the readonly injected services below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ExternalUserImport;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.Etl;
using ZaldeTec.ClickHouse;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Etl;
using ZaldeTec.DataHandlers.IncrementalLoad;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.Implementations;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Infrastructure.Exceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Secure;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Users;
using AutoMapper;
using Microsoft.Extensions.Logging;
using ZaldeTec.Services.Constants;
using static ZaldeTec.Infrastructure.Helpers.DwhHelper;
using ZaldeTec.Infrastructure.Types.IncrementalLoad;
using ZaldeTec.Services.Etl.Integration.Interfaces;
using ZaldeTec.ViewModels.Data;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using System.Text.Json;
using ZaldeTec.Services.Exceptions;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
    /// <summary>
    /// Resolves data source and data warehouse handlers; schema checks and handler lookups all go
    /// through it.
    /// </summary>
    private readonly IDataHandlersService _dataHandlersService;
    /// <summary>
    /// Builds filter-option query data and runs every ETL query issued from this class.
    /// </summary>
    private readonly IQueryDataService _queryDataService;
    /// <summary>
    /// EF Core context that is queried directly for ETL tables, fields, history, data sets, groups
    /// and server events.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;
    private readonly IResourceService _resourceService;
    /// <summary>
    /// Stores and reads cron schedules for plain and incremental transfers, and computes the next
    /// run time.
    /// </summary>
    private readonly IBackgroundProcessing _backgroundProcessing;
    /// <summary>
    /// Resolves user-facing messages from the ETL controller's resources; all operation results
    /// here use it for their text.
    /// </summary>
    private readonly IStringLocalizer<EtlApiController> _localizer;
    private readonly IAccessCheckerFacade _accessChecker;
    /// <summary>
    /// Does the actual transfer work; this class only decides which of its entry points to call and
    /// when.
    /// </summary>
    private readonly IEtlLoadingService _etlLoadingService;
    private readonly IMapper _mapper;
    private readonly ILogger<EtlService> _logger;
    private readonly IDwhSchemasProvider _dwhSchemasProvider;
    /// <summary>
    /// Localizer bound to the data sets controller's resources, kept apart from the ETL localizer.
    /// </summary>
    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;

    public EtlService(IDataHandlersService dataHandlersService, IQueryDataService queryDataService, ZaldeTecDatabaseContext db, 
        IUsersService usersService, IResourceService resourceService, IBackgroundProcessing backgroundProcessing, IStringLocalizer<EtlApiController> localizer, 
        IAccessCheckerFacade accessChecker, IEtlLoadingService etlLoadingService, IMapper mapper, IStringLocalizer<DataSetsApiController> dataSetLocalizer, ILogger<EtlService> logger,
        IDwhSchemasProvider dwhSchemasProvider)
    {
        // Only assigns the injected dependencies; nothing is checked for null.
        _dataHandlersService = dataHandlersService;
        _queryDataService = queryDataService;
        _db = db;
        _usersService = usersService;
        _resourceService = resourceService;
        _backgroundProcessing = backgroundProcessing;
        _localizer = localizer;
        _accessChecker = accessChecker;
        _etlLoadingService = etlLoadingService;
        _mapper = mapper;
        _dataSetLocalizer = dataSetLocalizer;
        _logger = logger;
        _dwhSchemasProvider = dwhSchemasProvider;
    }

    /// <summary>
    /// Pass-through to the handlers service, with no caching or checks of its own.
    /// </summary>
    public IDataWarehouse GetDefaultDataWarehouseHandler()
    {
        return _dataHandlersService.GetDefaultDataWarehouse();
    }

    /// <summary>
    /// Returns the ETL handler chosen for the given data source; used by GetSchemaTreeAsync to read
    /// the source's schema tree.
    /// </summary>
    public IDataSource GetDataSourceHandler(DataSource dataSource)
    {
        return _dataHandlersService.GetEtlDatasourceHandler(dataSource);
    }

    public Task<QueryResult> GetQueryResultAsync(DataSet dataset, QueryBuilder query, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default)
    {
        // Both overloads reject a null data set or query before calling the query service. If
        // maxRows is not given, it defaults to 100.
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(query);

        // The builder is turned into its text form here, so both overloads reach the same service
        // call.
        return _queryDataService.GetEtlQueryResultAsync(dataset, query.ToString(), maxRows, noCache, cToken);
    }

    public Task<QueryResult> GetQueryResultAsync(DataSet dataset, string query, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(query);

        return _queryDataService.GetEtlQueryResultAsync(dataset, query, maxRows, noCache, cToken);
    }

    /// <summary>
    /// Hangfire will not retry this job, and once its zero retries are used up the failed job is
    /// deleted rather than kept in the failed list.
    /// </summary>
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public Task StartEtlTransfer(int dataSetId, string userid, bool startFromCrone = false, CancellationToken cToken = default)
    {
        // Always passes true as the fourth argument of the loading service; the user id and cron
        // flag are passed through unchanged.
        return _etlLoadingService.StartEtlTransferAsync(dataSetId, userid, startFromCrone, true, cToken);
    }

    /// <summary>
    /// Hangfire entry point for incremental loads. The context arrives as a JSON string, which
    /// keeps the job's arguments serializable.
    /// </summary>
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public Task StartIncrementalEtlTransferAsync(string context, string userId, bool startFromCrone = false, CancellationToken cToken = default)
    {
        // Blank, empty or null text is rejected before parsing, so the deserializer never receives
        // null.
        if (string.IsNullOrWhiteSpace(context))
            throw new ArgumentNullException(nameof(context), "Context of incremental load is null or empty");
        
        SerializableIncrementalContext serializableContext;
        try
        {
            // Reads the envelope: Type names the concrete context class and Context holds that
            // class's own JSON.
            serializableContext = JsonSerializer.Deserialize<SerializableIncrementalContext>(context);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentNullException or NotSupportedException)
        {
            // Parse failures are rethrown as ArgumentException with the original error attached,
            // so callers see a single exception type for bad input.
            throw new ArgumentException("Context of incremental load incorrect", nameof(context), ex);
        }
        
        // Allow-list of the only context class names accepted. Each is matched against the
        // envelope's Type exactly, case included.
        var incrementalContextTypes = new HashSet<string>
        {
            nameof(IncrementalContext),
            nameof(IncrementalContextWithField),
            nameof(IncrementalContextWithFieldAndOffset)
        };
        
        if (serializableContext.Type == null || !incrementalContextTypes.Contains(serializableContext.Type))
            throw new ArgumentException("Invalid type of incremental context", nameof(context));

        // An envelope such as {"Type":"IncrementalContext"} with no Context member passes the type
        // check but fails here.
        if (serializableContext.Context == null)
            throw new ArgumentNullException(nameof(context), "Context of incremental load is null or empty");

        // Deserializes the inner JSON into the class named by Type. The cast on the first arm
        // gives the switch a common result type of IIncrementalContext.
        IIncrementalContext castedContext = serializableContext.Type switch
        {
            nameof(IncrementalContext) => (IIncrementalContext)serializableContext.Context.Value.Deserialize<IncrementalContext>(),
            nameof(IncrementalContextWithField) => serializableContext.Context.Value.Deserialize<IncrementalContextWithField>(),
            nameof(IncrementalContextWithFieldAndOffset) => serializableContext.Context.Value.Deserialize<IncrementalContextWithFieldAndOffset>(),
            _ => throw new ArgumentException("Invalid type of incremental context", nameof(context)),
        };

        // A Context holding the JSON literal null deserializes to null and is rejected here.
        if (castedContext == null)
            throw new ArgumentNullException(nameof(context), "Context of incremental load is null or empty");
        
        return StartIncrementalEtlTransferAsync(castedContext, userId, startFromCrone, cToken);
    }

    /// <summary>
    /// Chooses between an incremental and a full load. Incremental loading only applies once the
    /// source data set already exists in the configured warehouse schema.
    /// </summary>
    private async Task StartIncrementalEtlTransferAsync(IIncrementalContext context, string userId, bool startFromCrone = false, CancellationToken cToken = default)
    {
        // Asks the default storable handler whether the source data set is already present in the
        // configured schema, with both flags set to true.
        if (await _dataHandlersService.GetDefaultStorableHandler().CheckDatasetLoadedInConfiguredSchemaAsync(context.SourceDataSetId, true, true, cToken))
        {
        await _etlLoadingService.StartIncrementalEtlTransferAsync(context, startFromCrone, userId, cToken);
        }
        else // isFirstTransfer
        {
            // The data set has not been loaded yet, so a full transfer builds the first copy.
            // Later runs of the same job then take the incremental branch.
            await _etlLoadingService.StartEtlTransferAsync(context.SourceDataSetId, userId, startFromCrone, true, cToken);
        }
    }

    /// <summary>
    /// Returns every load-history row whose ETL table belongs to the given data set id. If none
    /// match, the list is empty.
    /// </summary>
    public async Task<List<DataSetEtlLoadHistoryViewModel>> GetDataSetEtlLoadHistory(int id, CancellationToken cToken = default)
    {
        // The chain of includes loads tables and their fields together with the history, so the
        // mapper has this data without further queries.
        var etlHistory = await _db.SourceDataSetEtlLoadHistory
            .Include(f => f.SourceEtlTableEtlLoadHistory)
            .ThenInclude(f => f.SourceDataSetEtlTable)
            .ThenInclude(f => f.SourceEtlTableFields)
            .Where(f => f.SourceDataSetEtlTable.DataSetId == id).ToListAsync(cToken);

        return _mapper.Map<List<DataSetEtlLoadHistoryViewModel>>(etlHistory);
    }

    /// <summary>
    /// Filter values for a single field: the query service builds the query data from both data set
    /// arguments and the field's schema, view, name and data type.
    /// </summary>
    public async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
    {
        var filterOptionsField = filterOptionsEtlPaginator.FilterOptionsField;
        var filterOptionsQueryData = _queryDataService.BuildEtlFilterOptionsQueryData(dataset, filterOptionsEtlPaginator.dataSet, filterOptionsField.Schema, filterOptionsField.ViewName, filterOptionsField.Name, filterOptionsField.DataType);
        return await GetFilterValuesInnerAsync(dataset, filterOptionsQueryData, filterOptionsEtlPaginator, cToken);
    }

    /// <summary>
    /// Same flow for a folder filter, except that the folder query builder receives only the
    /// paginator's data set, not the dataset argument.
    /// </summary>
    public async Task<IOperationResult<EtlFilterViewModel>> GetFolderFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
    {
        var filterOptionsFolder = filterOptionsEtlPaginator.FilterOptionsFolder;
        var filterOptionsQueryData = _queryDataService.BuildEtlFolderFilterOptionsQueryData(filterOptionsEtlPaginator.dataSet, filterOptionsFolder.Schema, filterOptionsFolder.ViewName, filterOptionsFolder.Name, filterOptionsFolder.DataType);
        return await GetFilterValuesInnerAsync(dataset, filterOptionsQueryData, filterOptionsEtlPaginator, cToken);

    }

    /// <summary>
    /// Runs the filter query and pages through its results in memory. Paging is applied after all
    /// distinct values have been fetched.
    /// </summary>
    private async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesInnerAsync(DataSet dataset, QueryData filterOptionsQueryData, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
    {
        var filtersResult = new List<FilterOption>();

        // The query is always rendered in ClickHouse dialect, whatever the data set's source.
        var filterOptionsQuery = new QueryBuilder(filterOptionsQueryData, QueryLanguage.ClickHouse).ToString();
        // maxRows is null here instead of the default 100, and caching stays enabled.
        var filterOptionsResult = await GetQueryResultAsync(dataset, filterOptionsQuery, null, false, cToken);

        if (filterOptionsResult?.Data == null)
            throw new ZaldeTecException("Unable to get any field data from the external data source");

        // Only the first returned column is read; its values become the options.
        var column = filterOptionsResult.Data.First();

        // If the column data is not an object array, data becomes null and the method falls
        // through to the failed result.
        var data = column.Data as object[];
        var textualValueType = column.TextualValueType;

        if (data != null && data.Length != 0)
        {
            var total = data.Length;
            // When EntriesPerPage is null, the whole result is one page.
            var perPage = filterOptionsEtlPaginator.EntriesPerPage ?? total;

            // Example with 25 values and 10 per page: lastPage is ceil(2.5) = 3. Requesting page 3
            // gives fromRecord 20 and toRecord min(30, 25) = 25, so 5 items.
            var lastPage = (int)Math.Ceiling((float)total / perPage);
            // CurrentPage defaults to 1. Starting offsets are clamped to total, so a page beyond
            // the end yields an empty Items list, not an error.
            int fromRecord = Math.Min(((filterOptionsEtlPaginator.CurrentPage ?? 1) - 1) * perPage, total);
            int toRecord = Math.Min(fromRecord + perPage, total);

            for (var i = fromRecord; i < toRecord; i++)
                filtersResult.Add(CreateFormattedFilterOption(data[i], textualValueType));

            return OperationResult.Success(new EtlFilterViewModel
            {
                Items = filtersResult,
                CurrentPage = filterOptionsEtlPaginator.CurrentPage,
                LastPage = lastPage,
                PerPage = filterOptionsEtlPaginator.EntriesPerPage,
                Total = total,
            }, _localizer.GetString("sql_parameter_filter_option_values_retreived_successfully"));
        }

        // No values, or data that is not an array, returns a failed result instead of an empty
        // success.
        return OperationResult.Failed<EtlFilterViewModel>(_localizer.GetString("datasetcontroller_user_preferences_field_null"));
    }

    public async Task<List<DataSourceSchemaTreeViewModel>> GetSchemaTreeAsync(int dataSourceId, CancellationToken cToken = default)
    {
        // Parameters are loaded with the data source because the handler needs them to connect and
        // read the schema.
        var dataSource = await _db.DataSources.Include(i => i.Parameters).FirstOrDefaultAsync(f => f.Id == dataSourceId, cToken);

        var schemaTree = await GetDataSourceHandler(dataSource).GetSchemaTreeAsync(dataSource, cToken);

        // Aliases and alias-based sorting apply only to writable warehouse sources. Other sources
        // return the tree exactly as the handler produced it.
        if (dataSource.IsWritableDwh())
        {
            await ResolveAliasesAsync(schemaTree, cToken);
            return schemaTree.SortSchemaTreeByAliases();
        }

        return schemaTree;
    }

    /// <summary>
    /// Fills Alias on the tree's tables in place. Transfer aliases are applied first and data set
    /// names second, so a data set name wins when both match a table.
    /// </summary>
    private async Task ResolveAliasesAsync(List<DataSourceSchemaTreeViewModel> schemaTree, CancellationToken cToken = default)
    {
        // All active transfers and data sets are read untracked into memory, and matching then
        // happens in process.
        var transfers = await _db.DataSetEtlTable.Where(f => f.IsActive).AsNoTracking().ToListAsync(cToken);
        var dataSets = await _db.DataSets.Where(ds => ds.IsActive).AsNoTracking().ToListAsync(cToken);

        foreach (var table in schemaTree.SelectMany(f => f.Tables))
        {
            // Overwrites every table's Alias. A table with no active transfer matching both source
            // name and schema gets null.
            table.Alias = transfers.FirstOrDefault(r => r.SourceName == table.Name &&
                                            r.SourceSchemaName == table.Schema)?.Alias;
        }

        foreach (var dataSet in dataSets)
        {
            var dataSetSchema = dataSet.SchemaName;
            var dataSetAlias = dataSet.ViewName;
            // A data set is matched by its view schema to a schema node, then by its SchemaName
            // and ViewName to a table in that node.
            var schema = schemaTree.FirstOrDefault(f => f.Schema == dataSet.ViewSchemaName);
            if (schema == null) continue;
            var table = schema.Tables.FirstOrDefault(g => g.Schema == dataSetSchema && g.Name == dataSetAlias);
            if (table == null) continue;
            table.Alias = dataSet.Name;
        }
    }

    /// <summary>
    /// Saves scheduler settings for an ETL table, or starts a run now. Order: look up the transfer,
    /// apply server events, validate incremental settings, return early for presets, then either
    /// enqueue a run or store the schedule.
    /// </summary>
    public async Task<IOperationResult> CreateOrChangeEtlSchedulerAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken = default)
    {
        var transfer = await _db.DataSetEtlTable.Include(f => f.DataSet).FirstOrDefaultAsync(f => f.Id == inputModel.SourceDataSetEtlTableId, cToken);
        if (transfer is null)
        {
            // Unknown table id gives a failed result; nothing has been changed at this point.
            return OperationResult.Failed(_localizer.GetString("etl_table_scheduler_not_found"));
        }

        if (inputModel.ServerEvents is not null)
        {
            // Server events are handled before any validation or preset check, so this call
            // happens even when the request later fails or stores no task.
            await _etlLoadingService.CheckAndSetEtlDwhServerEventsAsync(inputModel.ServerEvents, cToken);
        }

        // UseIncremental is a nullable flag; only an explicit true takes the incremental path.
        if (transfer.UseIncremental == true)
        {
            // Validation both checks the request and builds the incremental context that is later
            // enqueued or stored.
            var incrementalContextResult = await ValidateIncrementSettingsViewModelAsync(inputModel, cToken);
            if (!incrementalContextResult.Succeeded)
            {
                return incrementalContextResult;
            }

            if (transfer.Preset is not null)
            {
                // no scheduled tasks are created for loading preset tables
                return OperationResult.Success(_localizer.GetString("etl_scheduler_successfully_saved_without_task"));
            }

            // RunNow skips storing a schedule entirely and only enqueues a one-off Hangfire job.
            if (inputModel.RunNow != null && inputModel.RunNow.Value)
            {
                // If a change check is requested and the source has not changed, nothing is
                // enqueued, but the result is still a success.
                if ((inputModel.RequireChangeCheck ?? false) && !await _etlLoadingService.IsDataSetSourceChangedAsync(inputModel.SourceDataSetEtlTableId, cToken))
                {
                    return OperationResult.Success(_localizer.GetString("etl_source_unchanged"));
                }

                // The very first load of a table must be a full transfer, since there is no
                // existing data to merge into yet.
                var isFirstTransfer = await _etlLoadingService.IsFirstTransferAsync(inputModel.SourceDataSetEtlTableId, cToken);

                if (isFirstTransfer)
                {
                    // The Hangfire job is built from captured values: no user id, true for both
                    // flags and no cancellation token. The request's token does not reach the job.
                    BackgroundJob.Enqueue(() => _etlLoadingService.StartEtlTransferAsync(transfer.DataSetId, null, true, true, CancellationToken.None));
                }
                else
                {
                    BackgroundJob.Enqueue(() => _etlLoadingService.StartIncrementalEtlTransferAsync(incrementalContextResult.Result, true, null, CancellationToken.None));
                }
                
                return OperationResult.Success(_localizer.GetString("etl_scheduler_incremental_start_now"));
            }

            // Stores a recurring incremental schedule: the request mapped to settings, together
            // with the validated context.
            await _backgroundProcessing.CreateOrChangeEtlIncrementalSchedulerAsync(_mapper.Map<IncrementalSchedulerSettings>(inputModel), incrementalContextResult.Result, cToken);

            return OperationResult.Success(_localizer.GetString("etl_scheduler_successfully_updated"));
        }
        
        // Non-incremental path: same preset, run-now and change-check rules as above, but always
        // enqueues a full transfer.
        if (transfer.Preset is not null)
        {
            // no scheduled tasks are created for loading preset tables
            return OperationResult.Success(_localizer.GetString("etl_scheduler_successfully_saved_without_task"));
        }

        if (inputModel.RunNow != null && inputModel.RunNow.Value)
        {
            if ((inputModel.RequireChangeCheck ?? false) && !await _etlLoadingService.IsDataSetSourceChangedAsync(inputModel.SourceDataSetEtlTableId, cToken))
            {
                return OperationResult.Success(_localizer.GetString("etl_source_unchanged"));
            }

            BackgroundJob.Enqueue(() => _etlLoadingService.StartEtlTransferAsync(transfer.DataSetId, null, true, true, CancellationToken.None));
            return OperationResult.Success(_localizer.GetString("etl_scheduler_start_now"));
        }

        // Stores the plain cron schedule mapped from the request.
        await _backgroundProcessing.CreateOrChangeEtlSchedulerAsync(_mapper.Map<SchedulerSettings>(inputModel), cToken);
        
        return OperationResult.Success(_localizer.GetString("etl_scheduler_successfully_updated"));
    }

    /// <summary>
    /// Turns the scheduler request into an incremental context, rejecting it with a localized
    /// message at the first rule it breaks.
    /// </summary>
    private async Task<IOperationResult<IIncrementalContext>> ValidateIncrementSettingsViewModelAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken)
    {
        if (inputModel.IncrementField == null)
        {
            return OperationResult.Failed<IIncrementalContext>(_localizer.GetString("etl_incremental_field_empty_error"));
        }
        
        // The remove_duplicates merge needs unique key fields to identify which rows to replace.
        if (inputModel.MergeType == IncrementalMergeType.remove_duplicates.Value && inputModel.DestinationUniqueKeyFields == null)
        {
            return OperationResult.Failed<IIncrementalContext>(_localizer.GetString("etl_incremental_unique_fields_requared"));
        }

        // The mapper builds the base context from the request; ValueType is then set below.
        var context = _mapper.Map<IIncrementalCombineContext>(inputModel);
        var etlTable = await _db.DataSetEtlTable.FirstOrDefaultAsync(f => f.Id == inputModel.SourceDataSetEtlTableId, cToken);

        // A field with an id must exist in the table, and its stored source data type becomes
        // ValueType. A field without an id takes ValueType from the request's DataType.
        if (inputModel.IncrementField.Id != null)
        {
            var checkIncrementFieldResult = await ValidateFieldAsync(inputModel.SourceDataSetEtlTableId, context, _localizer, cToken);
            if (!checkIncrementFieldResult.Succeeded)
            {
                return OperationResult.Failed<IIncrementalContext>(checkIncrementFieldResult.Msg);
            }
            // ValidateFieldAsync returns the field's source data type in the result's Code.
            context.ValueType = checkIncrementFieldResult.Code;
        } 
        else 
        {
            context.ValueType = (int)inputModel.IncrementField.DataType;
        }

        if (inputModel.DestinationUniqueKeyFields != null)
        {
            // Each unique key field is checked on its own, using a fresh context that carries only
            // its id, the table id and the merge type. The first field that fails ends validation.
            foreach (var destinationUniqueKeyFieldId in inputModel.DestinationUniqueKeyFields)
            {
                var checkDestinationUniqueFieldResult = await ValidateFieldAsync(inputModel.SourceDataSetEtlTableId, new IncrementalCombineContext{ IncrementFieldId = destinationUniqueKeyFieldId, SourceDataSetEtlTableId = inputModel.SourceDataSetEtlTableId, MergeType = inputModel.MergeType}, _localizer, cToken);
                if (!checkDestinationUniqueFieldResult.Succeeded)
                {
                    return OperationResult.Failed<IIncrementalContext>(checkDestinationUniqueFieldResult.Msg);
                }
            }
        }

        return OperationResult.Success((IIncrementalContext)context);
    }

    /// <summary>
    /// Checks that a field is usable for incremental loading. It must be active, belong to the
    /// table, be non-nullable when duplicates are removed, and match the context's value type.
    /// </summary>
    private async Task<IOperationResult> ValidateFieldAsync(int etlTableId, IIncrementalCombineContext context, IStringLocalizer<EtlApiController> localizer, CancellationToken cToken = default)
    {
        // The HasValue test inside the query means a context with no field id never matches, so it
        // ends in the "field empty" failure.
        var field = await _db.SourceEtlTableField.Where(f => context.IncrementFieldId.HasValue && f.Id == context.IncrementFieldId && f.SourceEtlTableId == etlTableId && f.IsActive).FirstOrDefaultAsync(cToken);
    
        if (field is null)
        {
            return OperationResult.Failed(localizer.GetString("etl_field_empty_error"));
        }
        
        // Nullable fields are rejected for remove_duplicates, since a null value cannot serve as
        // part of a key.
        if (field.IsNullable == true && context.MergeType == IncrementalMergeType.remove_duplicates.Value)
        {
            return OperationResult.Failed(localizer.GetString("etl_property_is_nullable"));
        }
        
        if (context.ValueType != field.SourceDataType)
        {
            return OperationResult.Failed(localizer.GetString("etl_data_type_error"));
        }
        
        // On success the field's data type is returned as the result code, for callers that need
        // it.
        return OperationResult.Success(field.SourceDataType);
    }

    /// <summary>
    /// Builds the scheduler view for a table from whichever schedule type its UseIncremental flag
    /// selects, adding the next run time when the schedule is active.
    /// </summary>
    public async Task<IOperationResult<EtlTableSchedulerViewModel>> GetEtlSchedulerAsync(int etlTableId, CancellationToken cToken = default)
    {
        var table = await _db.DataSetEtlTable.Include(e => e.SourceEtlTableFields).FirstOrDefaultAsync(t => t.Id == etlTableId, cToken);

        if (table == null)
        {
            // A missing table throws instead of returning a failed result, unlike the other
            // scheduler methods.
            throw new ZaldeTecException($"Table adress {etlTableId} was not found.");
        }

        EtlTableSchedulerViewModel etlScheduler;

        if (table.UseIncremental == true)
        {
            var incrementalSchedulerSettingsSerialized = await _backgroundProcessing.GetEtlIncrementalSchedulerAsync(etlTableId, cToken);

            // The stored context is checked against the table's loaded fields before it is turned
            // back into a view model.
            var incrementalContextResult = await ValidateIncrementSettingsViewModelAsync(incrementalSchedulerSettingsSerialized.IncrementalContext, table.SourceEtlTableFields, _localizer, cToken);
            if (!incrementalContextResult.Succeeded)
            {
                return OperationResult.Failed<EtlTableSchedulerViewModel>(incrementalContextResult.Msg);
            }

            // The increment field is looked up among the table's fields when its id is set.
            // Otherwise a field view carrying only the stored value type is built. Unique key ids
            // must all exist in SourceEtlTableFields, or First throws.
            etlScheduler = new EtlTableSchedulerViewModel
            {
                IsActive = incrementalSchedulerSettingsSerialized.IsEnabled,
                Cron = incrementalSchedulerSettingsSerialized.Cron,
                RequireChangeCheck = incrementalSchedulerSettingsSerialized.RequireChangeCheck,
                IncrementField = incrementalContextResult.Result.IncrementFieldId != null ? _mapper.Map<EtlTableFieldViewModel>(table.SourceEtlTableFields.First(f => f.Id == incrementalContextResult.Result.IncrementFieldId)) : new EtlTableFieldViewModel{ DataType = (DataType)incrementalContextResult.Result.ValueType },
                MergeType = incrementalContextResult.Result.MergeType,
                DestinationUniqueKeyFields = incrementalContextResult.Result.DestinationUniqueKeyFieldIds == null ? null : _mapper.Map<IEnumerable<EtlTableFieldViewModel>>(incrementalContextResult.Result.DestinationUniqueKeyFieldIds.Select(f => table.SourceEtlTableFields.First(g => g.Id == f))),
            };
        }
        else
        {
            var schedulerSettings = await _backgroundProcessing.GetEtlSchedulerAsync(etlTableId, cToken);
            etlScheduler = _mapper.Map<EtlTableSchedulerViewModel>(schedulerSettings.Scheduler);
            // A missing plain schedule, or one whose IsEnabled is unset, returns an empty view
            // model as a success.
            if (etlScheduler == null || schedulerSettings.IsEnabled == null) return OperationResult.Success(new EtlTableSchedulerViewModel());

            etlScheduler.IsActive = schedulerSettings.IsEnabled;
            etlScheduler.Cron = schedulerSettings.Cron;
            etlScheduler.RequireChangeCheck = schedulerSettings.RequireChangeCheck;
        }

        // Inactive schedules are returned without NextRun.
        if (!etlScheduler.IsActive!.Value) return OperationResult.Success(etlScheduler);

        // The next run is computed from the cron expression, starting from local server time.
        etlScheduler.NextRun = _backgroundProcessing.CalculateNextRun(etlScheduler.Cron, DateTime.Now);

        return OperationResult.Success(etlScheduler);
    }

    /// <summary>
    /// Returns one page of source data set groups, each paired with its transformation group, the
    /// matching ETL table, server events and sync dates.
    /// </summary>
    public async Task<IOperationResult<PagedList<TextualDataSetTransformationsViewModel>>> GetTextualDatasetsTransformationsAsync(TextualDatasetsTransformationsRequest request, CancellationToken cToken = default)
    {
        var predicate = PredicateBuilder.New<DataSetGroup>();

        if (request.Name is not null)
        {
            // Name filter is a case-insensitive substring match.
            predicate = predicate.And(e => e.Name.Contains(request.Name, StringComparison.OrdinalIgnoreCase));
        }

        if (request.Type is not null)
        {
            // Type "source" keeps groups whose names end in "clean". "destination" keeps groups
            // ending in the Bronze, Silver or Gold Layer suffixes. Any other non-null Type matches
            // no group.
            predicate = predicate.And(e =>
                (request.Type == "source" && e.Name.EndsWith("clean", StringComparison.OrdinalIgnoreCase)) ||
                (request.Type == "destination" && e.Name.EndsWith("Bronze Layer", StringComparison.OrdinalIgnoreCase)) ||
                (request.Type == "destination" && e.Name.EndsWith("Silver Layer", StringComparison.OrdinalIgnoreCase)) ||
                (request.Type == "destination" && e.Name.EndsWith("Gold Layer", StringComparison.OrdinalIgnoreCase))
            );
        }

        if (request.IsDestinationLastSynchronized is not null)
        {
            predicate = predicate.And(e =>
                request.IsDestinationLastSynchronized == e.IsDestinationLastSynchronized);
        }

        // Keeps active groups that have at least one active, unlocked data set with a category.
        // That category must have a synonym or a DWH parent, and the data set must be either a
        // DWH-category data set that is not a document, file or task, or a document, file or task
        // data set.
        var sourceDataSetGroupQuery = _db.DataSetGroups
            .Include(g => g.DataSets).ThenInclude(dsg => dsg.Category).ThenInclude(p => p.Parent)
            .Where(f => f.IsActive && f.DataSets.Any(
                i => !i.IsLocked && i.IsActive && i.Category != null &&
                     (!string.IsNullOrWhiteSpace(i.Category!.Synonym) || i.Category?.Synonym == Constants.CategoryDwhSynonym ||
                      (i.Category!.Parent != null && i.Category!.Parent!.Synonym == Constants.CategoryDwhSynonym)) &&
                     ((i.Category!.Synonym == Constants.CategoryDwhSynonym &&
                      (i as DocumentsDataSet)!.Class != DocumentsDataSetClassType.document &&
                      (i as DocumentsDataSet)!.Class != DocumentsDataSetClassType.file &&
                      (i as DocumentsDataSet)!.Class != DocumentsDataSetClassType.task) ||
                     (((i as DocumentsDataSet)!.Class == DocumentsDataSetClassType.document) || 
                      ((i as DocumentsDataSet)!.Class == DocumentsDataSetClassType.file) ||
                      ((i as DocumentsDataSet)!.Class == DocumentsDataSetClassType.task))
                     )))
            .WhereTextual(request.QueryName, predicate);

        // Paging happens in the database, before the in-memory filters in the loop below.
        var sourceDataSetGroupPagedListModel = await PagedList<DataSetGroup>.ToPagedListAsync(sourceDataSetGroupQuery, request.CurrentPage, request.PerPage);

        var dataSetGroupIds = sourceDataSetGroupPagedListModel.Items.Select(e => e.Id);
        var dataSetGroupNames = sourceDataSetGroupPagedListModel.Items.Select(e => e.Name);

        // Destination groups are active, unlocked data-laking groups whose names end in
        // "transformation". With the suffix removed, the name must equal a source name on this
        // page; for example, source "sales" pairs with "sales_data_transformation".
        var destinationDataSetGroupIds = _db.DataSetGroups.Where(f =>
                f.IsActive && !f.IsLocked && f.Type == DataSetGroupType.dataLaking && f.Name.EndsWith("transformation"))
            .Where(e => dataSetGroupNames.Contains(e.Name.Replace("_data_transformation", "")))
            .Select(e => e.Id);
        
        var etlTables = await _db.DataSetEtlTable
            .Where(e => e.IsActive)
            .CachedAsync();

        var dataSets = await _db.DataSets
            .Where(e => e.IsActive && dataSetGroupIds.Contains(e.GroupId))
            .Include(f => f.Category).ThenInclude(p => p.Parent)
            .CachedAsync();
        
        var dataSetEvents = await _db.DataSetServerEvents
            .Where(e => dataSets.Select(e => e.Id).Contains(e.DataSetId))
            .Include(e => e.EventType)
            .CachedAsync();
        
        var items = new List<TextualDataSetTransformationsViewModel>();

        foreach (var sourceDataSetGroup in sourceDataSetGroupPagedListModel.Items)
        {
            // FirstAsync throws when a source group on the page has no destination group whose
            // name contains its own name.
            var destinationDataSetGroup = await _db.DataSetGroups
                .Include(f => f.DataSets).ThenInclude(f => f.Category).FirstAsync(e =>
                    destinationDataSetGroupIds.Contains(e.Id) && e.Name.Contains(sourceDataSetGroup.Name));

            // Stays null unless the source group has the flag and the destination group has a sync
            // time. Then it is true when the destination synced at or after the source.
            bool? isDestinationLastSynchronized = null;
            if (sourceDataSetGroup.IsDestinationLastSynchronized is not null)
            {
                if (destinationDataSetGroup.LastSynchronized.HasValue)
                {
                    isDestinationLastSynchronized =
                        destinationDataSetGroup.LastSynchronized.Value >= sourceDataSetGroup.LastSynchronized;
                }
            }
            
            // An ETL table matches either by source name, when it has no source data set, or by
            // source data set id, when that id belongs to one of the destination group's data
            // sets.
            var etlTable = etlTables.FirstOrDefault(f =>
                (!f.SourceDataSetId.HasValue && f.SourceName == destinationDataSetGroup.Name) ||
                (f.SourceDataSetId.HasValue && destinationDataSetGroup.DataSets.Select(e => e.Id).Contains(f.SourceDataSetId!.Value)));
    
            // Takes the most specific timestamp available: UsingChangesAt, then UpdatedAt, then
            // CreatedAt.
            var changedAt = etlTable?.UsingChangesAt?? etlTable?.UpdatedAt?? etlTable?.CreatedAt;

            // Pairs whose computed sync state differs from the requested one are dropped. Pairs
            // with no computed state are kept.
            if (isDestinationLastSynchronized is not null && request.IsDestinationLastSynchronized != null
                                                          && isDestinationLastSynchronized !=
                                                          request.IsDestinationLastSynchronized)
            {
                continue;
            }

            // If changedAt is null the lifted comparison is false, so a pair with no ETL table
            // passes both date filters.
            if (request.StartDate != null && changedAt?.Date < request.StartDate.Value.Date)
            {
                continue;
            }

            if (request.EndDate != null && changedAt?.Date > request.EndDate.Value.Date)
            {
                continue;
            }

            // Gathers the server events of every destination data set, then removes duplicate
            // entries.
            var serverEvents = destinationDataSetGroup.DataSets
                .SelectMany(e => dataSetEvents.Where(r => r.DataSetId == e.Id)).Distinct().ToList();
            
            // Items can number fewer than the page size, because the filters above skip pairs
            // after paging.
            items.Add(new TextualDataSetTransformationsViewModel
            {
                Source = new SourceTextualDataSetTransformationsViewModel
                {
                    Id = sourceDataSetGroup.Id,
                    Name = sourceDataSetGroup.Name,
                    LastSynchronized = sourceDataSetGroup.LastSynchronized,
                    IsLastSynchronized = sourceDataSetGroup.LastSynchronized?.Date ==
                        DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(7)).Date,
                    CreatedAt = sourceDataSetGroup.CreatedAt,
                    Description = sourceDataSetGroup.DataSets.First(f => f.Category?.Parent?.Synonym == Constants.CategoryDwhSynonym).Category?.Name,
                    TablesCount = sourceDataSetGroup.DataSets.Count
                },
                
                Destination = new DestinationTextualDataSetTransformationsViewModel
                {
                    Id = destinationDataSetGroup.Id,
                    Name = destinationDataSetGroup.Name,
                    LastSynchronized = destinationDataSetGroup.LastSynchronized,
                    UsingChangesAt = etlTable?.UsingChangesAt,
                    CreatedAt = etlTable?.CreatedAt?? destinationDataSetGroup.CreatedAt,
                    Description = destinationDataSetGroup.DataSets.First(f => f.Category?.Parent != null && f.Category.Parent.Synonym == Constants.CategoryDwhSynonym).Category?.Name,
                    TablesCount = etlTable?.DataSet?.ViewQueryTableCount,
                    RowsCount = etlTable?.DataSet?.ViewQueryRowCount,
                    IsLastSynchronized = etlTable?.UsingChangesAt == null? null : etlTable?.UsingChangesAt?.Date ==
                        DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(7)).Date
                },
                
                IsDestinationLastSynchronized = isDestinationLastSynchronized,
                ChangedAt = changedAt,

                SourceEventName = serverEvents.FirstOrDefault()?.EventType?.Name,
                PublicationId = etlTables.FirstOrDefault(t => t.SourceDataSetId == sourceDataSetGroup.Id)!.Id,
                ServerEvents = serverEvents.Select(e => _mapper.Map<DataSetServerEventsViewModel>(e)).ToList(),
                SourceCategoryDwhSynonym = destinationDataSetGroup.DataSets.First(f => f.Category?.Parent?.Synonym == Constants.CategoryDwhSynonym).Category?.Synonym,
                DestinationCategoryDwhSynonym = destinationDataSetGroup.DataSets.First(f => f.Category?.Parent?.Synonym == Constants.CategoryDwhSynonym).Category?.Synonym
            });
        }
        
        // Paging metadata comes from the source group query, so Total counts groups before the
        // in-memory filters are applied.
        return OperationResult.Success(new PagedList<TextualDataSetTransformationsViewModel>
        {
            Items = items,
            CurrentPage = sourceDataSetGroupPagedListModel.CurrentPage,
            LastPage = sourceDataSetGroupPagedListModel.LastPage,
            RecordsOnPage = sourceDataSetGroupPagedListModel.RecordsOnPage,
            Total = sourceDataSetGroupPagedListModel.Total
        });
    }

    /// <summary>
    /// Maps a join type to its SQL keyword. Null or unlisted values give a plain "JOIN".
    /// </summary>
    private static string GetJoinLabelString(DataSetJoinType? joinType)
    {
        return joinType switch
        {
            DataSetJoinType.right => "RIGHT JOIN",
            DataSetJoinType.left => "LEFT JOIN",
            DataSetJoinType.inner => "INNER JOIN",
            DataSetJoinType.full => "FULL JOIN",
            _ => "JOIN"
        };
    }

    /// <summary>
    /// Only "all" gives "UNION ALL"; distinct, null and any other value give "UNION".
    /// </summary>
    private static string GetUnionLabelString(UnionType? unionType)
    {
        return unionType switch
        {
            UnionType.all => "UNION ALL",
            UnionType.distinct => "UNION",
            _ => "UNION"
        };
    }
}

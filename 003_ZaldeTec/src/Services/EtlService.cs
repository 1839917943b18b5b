/*
 * Coordinates ETL work for data sets by choosing which handler or loading-service call to make and
 * wrapping it with validation, access checks, logging and result objects. Transfer entry points
 * run as Hangfire jobs that are never retried; they parse an incremental context envelope and pick
 * either an incremental or a full load, depending on whether the target table already exists. The
 * scheduler method is order-dependent: it regenerates warehouse scripts for published data sets,
 * decides the load type, ensures a preparation task row, saves the schedule condition and only
 * then prepares the ETL table. Other methods read load history, filter previews, stored schedules
 * and per-field transformation descriptions from the EF context `_db` and the default warehouse.
 * Every method that touches the database uses the same scoped `_db`, so entities loaded in one
 * step are tracked and saved by later save calls in the same method.
 */
using System.Collections.Frozen;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using AutoMapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.DataHandlers;
using ZaldeTec.QueryBuilders;
using Hangfire.Server;
using Hangfire.Storage;
using ZaldeTec.ViewModels.Common;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.DataHandlers.IncrementalLoad;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Services.Etl;
using Task = System.Threading.Tasks.Task;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
	/// <summary>
	/// Supplies the default warehouse, data source, storable and condition handlers, plus integer
	/// options; most methods go through it instead of building handlers themselves.
	/// </summary>
	private readonly IDataHandlersService _dataHandlersService;
	private readonly IQueryDataService _queryDataService;
	/// <summary>
	/// EF context shared by every method; the scheduler method edits tracked entities and relies on
	/// later save calls to write them.
	/// </summary>
	private readonly ZaldeTecDatabaseContext _db;
	private readonly IUsersService _usersService;
	private readonly IAccessCheckerFacade _accessCheckerFacade;
	/// <summary>
	/// Used only to run each data set's creation script inside its own transaction.
	/// </summary>
	private readonly IBackgroundProcessing _backgroundProcessing;
	/// <summary>
	/// Source of localized error texts and of the schedule-name template, looked up by resource
	/// constants.
	/// </summary>
	private readonly IStringLocalizer<ApiControllers.Etl.EtlApiController> _localizer;
	/// <summary>
	/// Performs the actual transfers, script generation, incremental loads and table preparation;
	/// this class mostly decides which of these to call and in what order.
	/// </summary>
	private readonly IEtlLoadingService _etlLoadingService;
	private readonly IMapper _mapper;
	/// <summary>
	/// Used only for field captions in the textual transformations list.
	/// </summary>
	private readonly IStringLocalizer<ApiControllers.DataSets.DataSetsApiController> _dataSetLocalizer;
	private readonly ILogger<EtlService> _logger;
	/// <summary>
	/// Supplies the warehouse schema and the metadata table name prefix; a data set's metadata
	/// table name is that prefix followed by the data set id.
	/// </summary>
	private readonly IDwhSchemasProvider _dwhSchemasProvider;

	/// <summary>
	/// Stores the injected dependencies as given, with no null checks.
	/// </summary>
	public EtlService(IDataHandlersService dataHandlersService, IQueryDataService queryDataService, ZaldeTecDatabaseContext db, IUsersService usersService, IBackgroundProcessing backgroundProcessing, IStringLocalizer<ApiControllers.Etl.EtlApiController> localizer, IAccessCheckerFacade accessCheckerFacade, IEtlLoadingService etlLoadingService, IMapper mapper, IStringLocalizer<ApiControllers.DataSets.DataSetsApiController> dataSetLocalizer, ILogger<EtlService> logger, IDwhSchemasProvider dwhSchemasProvider)
	{
		_dataHandlersService = dataHandlersService;
		_queryDataService = queryDataService;
		_db = db;
		_usersService = usersService;
		_accessCheckerFacade = accessCheckerFacade;
		_backgroundProcessing = backgroundProcessing;
		_localizer = localizer;
		_etlLoadingService = etlLoadingService;
		_mapper = mapper;
		_dataSetLocalizer = dataSetLocalizer;
		_logger = logger;
		_dwhSchemasProvider = dwhSchemasProvider;
	}

	/// <summary>
	/// Fetches the default warehouse handler again on every call; nothing is cached here.
	/// </summary>
	public IDataWarehouse GetDefaultDataWarehouseHandler()
	{
		return _dataHandlersService.GetDefaultDataWarehouse();
	}

	/// <summary>
	/// Maps a data source entity to the handler that can read it for ETL.
	/// </summary>
	public IDataSource GetDataSourceHandler(DataSource dataSource)
	{
		return _dataHandlersService.GetEtlDatasourceHandler(dataSource);
	}

	/// <summary>
	/// Renders the builder to SQL text with ToString and forwards it; both overloads throw
	/// ArgumentNullException for a null data set or query before any query runs, and pass maxRows
	/// (100 unless given) and noCache through unchanged.
	/// </summary>
	public Task<QueryResult> GetQueryResultAsync(DataSet dataset, QueryBuilder query, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default)
	{
		ArgumentNullException.ThrowIfNull(dataset);
		ArgumentNullException.ThrowIfNull(query);
		return _queryDataService.GetEtlQueryResultAsync(dataset, query.ToString(), maxRows, noCache, cToken);
	}

	/// <summary>
	/// Same as the builder overload, but takes SQL text directly.
	/// </summary>
	public Task<QueryResult> GetQueryResultAsync(DataSet dataset, string query, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default)
	{
		ArgumentNullException.ThrowIfNull(dataset);
		ArgumentNullException.ThrowIfNull(query);
		return _queryDataService.GetEtlQueryResultAsync(dataset, query, maxRows, noCache, cToken);
	}

	/// <summary>
	/// With zero attempts and the Delete action, Hangfire neither retries a failed job nor keeps it
	/// as failed. The fixed true is passed as the loading service's fourth argument.
	/// </summary>
	[AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
	public Task StartEtlTransferAsync(int dataSetId, string userid, bool startFromCrone = false, CancellationToken cToken = default)
	{
		return _etlLoadingService.StartEtlTransferAsync(dataSetId, userid, startFromCrone, true, cToken);
	}

	/// <summary>
	/// Alias with the same retry attribute, so a job enqueued under this name is also never
	/// retried; it returns the task from the async version.
	/// </summary>
	[AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
	public Task StartEtlTransfer(int dataSetId, string userId, bool startFromCrone = false, CancellationToken cToken = default)
	{
		return StartEtlTransferAsync(dataSetId, userId, startFromCrone, cToken);
	}

	/// <summary>
	/// Takes a JSON envelope with Type and Context members, validates it, deserializes Context into
	/// the class named by Type and hands it to the private overload. The method is not async, so
	/// validation errors are logged and thrown directly to the caller instead of being wrapped in a
	/// task; failures inside the returned task are logged by the private overload.
	/// </summary>
	[AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
	public Task StartIncrementalEtlTransferAsync(string context, string userId, bool startFromCrone = false, CancellationToken cToken = default)
	{
		try
		{
			// Whitespace-only input is rejected the same way as null or empty input.
			if (string.IsNullOrWhiteSpace(context))
			{
				throw new ArgumentNullException(nameof(context), "Context of incremental load is null or empty");
			}

			cToken.ThrowIfCancellationRequested();

			SerializableIncrementalContext tmpContext;
			try
			{
				tmpContext = JsonSerializer.Deserialize<SerializableIncrementalContext>(context);
			}
			catch (Exception exc) when (exc is JsonException or ArgumentNullException or NotSupportedException)
			{
				throw new ArgumentException("Context of incremental load incorrect", nameof(context), exc);
			}

			// Accepted Type values; the switch below must name the same three strings, otherwise a
			// valid-looking type reaches its throwing default arm.
			var types = new HashSet<string>(new string[]
			{
				"IncrementalContext",
				"IncrementalContextWithField",
				"IncrementalContextWithFieldAndOffset"
			});

			// For example, Type "IncrementalContextWithField" passes this check, while a missing
			// Type or any other string fails here, before the switch.
			if (tmpContext.Type == null || !types.Contains(tmpContext.Type))
			{
				throw new ArgumentException("Invalid type of incremental context", nameof(context));
			}

			// An envelope whose Type is valid but whose Context member is missing is rejected
			// here.
			if (tmpContext.Context == null)
			{
				throw new ArgumentNullException(nameof(context), "Context of incremental load is null or empty");
			}

			cToken.ThrowIfCancellationRequested();

			IIncrementalContext? contextWorkObject = tmpContext.Type switch
			{
#pragma warning disable IL2026
				"IncrementalContext"                   => JsonSerializer.Deserialize<IncrementalContext>((JsonElement)tmpContext.Context),
				"IncrementalContextWithField"          => JsonSerializer.Deserialize<IncrementalContextWithField>((JsonElement)tmpContext.Context),
				"IncrementalContextWithFieldAndOffset" => JsonSerializer.Deserialize<IncrementalContextWithFieldAndOffset>((JsonElement)tmpContext.Context),
				_                                      => throw new ArgumentException("Invalid type of incremental context", nameof(context)),
#pragma warning restore IL2026
			};

			// A Context given as JSON null deserializes to null and is rejected here with the same
			// message as an empty input.
			return contextWorkObject switch
			{
				not null => StartIncrementalEtlTransferAsync(contextWorkObject, userId, startFromCrone, cToken),
				_        => throw new ArgumentNullException(nameof(context), "Context of incremental load is null or empty")
			};
		}
		catch (OperationCanceledException)
		{
			_logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {nameof(StartIncrementalEtlTransferAsync)}");
			throw;
		}
		catch (Exception ex)
		{
			// Other failures are logged with their exception and rethrown so the job is recorded
			// as failed.
			_logger.LogError(ex, "An error occurred while executing method: {MethodName}", nameof(StartIncrementalEtlTransferAsync));
			throw;
		}
	}

	/// <summary>
	/// Asks the default storable handler whether the source data set's table is already loaded in
	/// the configured schema, passing the fixed flags true, true, false. An existing table gets the
	/// incremental load; a missing table gets a full transfer of the same data set instead.
	/// </summary>
	private async Task StartIncrementalEtlTransferAsync(IIncrementalContext context, string userId, bool startFromCrone = false, CancellationToken cToken = default)
	{
		try
		{
			var tableExists = await _dataHandlersService
				.GetDefaultStorableHandler()
				.CheckDatasetLoadedInConfiguredSchemaAsync(context.SourceDataSetId, true, true, false, cToken);

			if (tableExists)
			{
				await _etlLoadingService.StartIncrementalEtlTransferAsync(context, startFromCrone, userId, cToken);
			}
			else
			{
				await _etlLoadingService.StartEtlTransferAsync(context.SourceDataSetId, userId, startFromCrone, true, cToken);
			}
		}
		catch (OperationCanceledException)
		{
			_logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {nameof(StartIncrementalEtlTransferAsync)}");
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "An error occurred while executing method: {MethodName}", nameof(StartIncrementalEtlTransferAsync));
			throw;
		}
	}
	/// <summary>
	/// Requires an access check on the data set before reading its load history; a denied check
	/// throws NotEnoughPermissionsException, which is logged as an error and rethrown like any
	/// other failure.
	/// </summary>
	public async Task<List<DataSetEtlLoadHistoryViewModel>> GetDataSetEtlLoadHistory(int id, CancellationToken cToken = default)
	{
		try
		{
			var appUserId = _usersService.GetCurrentUserId();

			cToken.ThrowIfCancellationRequested();

			// The check uses the AccessCheck operation on the DataSet structure type with the
			// requested id.
			var hasAccess = await _accessCheckerFacade.CheckAccessAsync(new AccessModel(AccessOperationType.AccessCheck, id, StrucrtureType.DataSet), cToken);
			if (hasAccess == false)
			{
				throw new NotEnoughPermissionsException();
			}

			cToken.ThrowIfCancellationRequested();

			// EF translates the projection, so only these six columns are read. No ordering is
			// applied, so rows come back in whatever order the database returns them. ToList is
			// synchronous, so the token is checked only between steps, not while the query runs.
			var result = _db.EtlLoadHistory!.Where(x => x.DataSetId == id)
				.Select(x => new DataSetEtlLoadHistoryViewModel
				{
					DataSetEtlTableName = x.DataSetEtlTableName,
					EtlLoadStartTime = x.EtlLoadStartTime,
					AppUserId = x.AppUserId,
					Failed = x.Failed,
					WasSourceDataTruncatedAndLoaded = x.WasSourceDataTruncatedAndLoaded,
					Info = x.Info
				})
				.ToList();

			cToken.ThrowIfCancellationRequested();

			return result;
		}
		catch (OperationCanceledException)
		{
			// Cancellation is logged with the requested data set id and rethrown.
			_logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: Dataset.ETL transformation, Dataset ID: {id}");
			throw;
		}
		catch (Exception exc)
		{
			_logger.LogError(exc, "An error occurred while executing method: {MethodName}", nameof(GetDataSetEtlLoadHistory));
			throw;
		}
	}

	/// <summary>
	/// Builds the filter preview from the data set's own filter options.
	/// </summary>
	public async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
	{
		return await GetFilterValuesInnerAsync(dataset, dataset.FilterOptionsJson, filterOptionsEtlPaginator, cToken);
	}

	/// <summary>
	/// Builds the preview from the data set's folder filter options; callers must load Folder,
	/// because the null-forgiving operators only silence warnings and a null Folder throws on
	/// member access.
	/// </summary>
	public async Task<IOperationResult<EtlFilterViewModel>> GetFolderFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
	{
		return await GetFilterValuesInnerAsync(dataset, dataset.Folder!.FilterOptionsJson!, filterOptionsEtlPaginator, cToken);
	}

	/// <summary>
	/// Turns the filter groups into one WHERE clause, runs it as a paged ETL query and copies the
	/// query result into a view model. Each group becomes a parenthesised block whose items are
	/// joined by the group's Logic, and a later group is joined to the clause by its own Logic. For
	/// example, group A (AND: x=1, y=2) followed by group B (OR: z=3) gives (x=1 AND y=2) OR (z=3).
	/// </summary>
	private async Task<IOperationResult<EtlFilterViewModel>> GetFilterValuesInnerAsync(DataSet dataset, QueryData? filterOptionsQueryData, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
	{
		var operationResult = new OperationResult<EtlFilterViewModel>();
		// Missing filter options produce a localized error and no query is run.
		if (filterOptionsQueryData == null)
		{
			return operationResult
				.AppendErrorMessages([_localizer[ResourcesMessages.Common.DataSetFilterEditor.CantReadFilterSettings]]);
		}

		var queryBuilderForFilterValues = new QueryBuilder();

		// Starts at -1 and is incremented before use, so the first group sees index 0 and gets no
		// leading connector.
		var index = -1;
		foreach (var dataSetFilterGroup in filterOptionsQueryData.Filters)
		{
			cToken.ThrowIfCancellationRequested();

			++index;
			if (dataSetFilterGroup.FilterItems == null)
			{
				continue;
			}

			// A single item with an empty value disqualifies the whole group, not only that item.
			var equalsEmpty = false;

			foreach (var dataSetFilterGroupFilterItem in dataSetFilterGroup.FilterItems)
			{
				if (string.IsNullOrEmpty(dataSetFilterGroupFilterItem.Value))
				{
					equalsEmpty = true;
					break;
				}
			}

			if (equalsEmpty)
			{
				continue;
			}

			// The connector placed before a group is the Logic of that same group, not of the
			// group before it.
			if (index > 0)
			{
				queryBuilderForFilterValues.Where(dataSetFilterGroup.Logic);
			}

			queryBuilderForFilterValues.BeginWhere();

			// Same scheme inside the group: the first item gets no connector, and each later item
			// is preceded by the group's Logic.
			var indexGroup = -1;
			foreach (var dataSetFilterGroupFilterItem in dataSetFilterGroup.FilterItems)
			{
				cToken.ThrowIfCancellationRequested();

				++indexGroup;
				if (indexGroup > 0)
				{
					queryBuilderForFilterValues.Where(dataSetFilterGroup.Logic);
				}

				try
				{
					queryBuilderForFilterValues.Where(dataSetFilterGroupFilterItem.Field!, dataSetFilterGroupFilterItem.Operator, dataSetFilterGroupFilterItem.Value);
				}
				catch
				{
					// ignored
				}
			}

			queryBuilderForFilterValues.EndWhere();
		}

		// AutoMapper turns the request's paging fields into a Paginator; NoCache is taken from the
		// same request.
		var paginator = _mapper.Map<Paginator>(filterOptionsEtlPaginator);
		var queryResultCheckAccess = await _queryDataService.GetEtlQueryResultAsync(dataset, queryBuilderForFilterValues, paginator, filterOptionsEtlPaginator.NoCache, cToken);

		// Null Errors counts as no errors; any error returns the result with messages and no
		// model.
		operationResult.AppendErrorMessages(queryResultCheckAccess.Errors ?? []);
		if (operationResult.HasErrors)
		{
			return operationResult;
		}

		var viewModelForFilterEditor = new EtlFilterViewModel();

		viewModelForFilterEditor.Data = queryResultCheckAccess.Data;
		viewModelForFilterEditor.Sql = queryResultCheckAccess.Sql;
		viewModelForFilterEditor.DataWarehouseId = queryResultCheckAccess.DataWarehouseId;
		viewModelForFilterEditor.DataSourceId = queryResultCheckAccess.DataSourceId;
		viewModelForFilterEditor.DataSetId = queryResultCheckAccess.DataSetId;

		// Data source type, schema, data fields and filters always come from the data set's own
		// filter options, even in the folder variant; when those options are null these members
		// keep their defaults.
		if (dataset.FilterOptionsJson != null)
		{
			viewModelForFilterEditor.Data.DataSourceType = dataset.FilterOptionsJson.DataSourceType;
			viewModelForFilterEditor.Schema = dataset.FilterOptionsJson.Schema;
			viewModelForFilterEditor.DataFields = dataset.FilterOptionsJson.DataFields;
			viewModelForFilterEditor.Filters = dataset.FilterOptionsJson.Filters!;
		}

		return operationResult.AppendResultModel(viewModelForFilterEditor);
	}

	/// <summary>
	/// Creates or updates the data set's schedule condition and prepares its ETL table. Any
	/// exception inside the try, cancellation included, is caught and returned as one error message
	/// holding the full exception text, so callers see failures only through the result.
	/// </summary>
	public async Task<IOperationResult> CreateOrChangeEtlSchedulerAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken = default)
	{
		var dataSetId = inputModel.DataSetId;
		var operationResult = new OperationResult();

		try
		{
			var integerOptions = await _dataHandlersService.GetIntegerOptionsAsync(cToken);

			// A null IncrementalLoadIsEnabled counts as disabled. The enabled case also loads
			// child data sets and fields along with the conditions.
			var dataSetFromDb = integerOptions.IncrementalLoadIsEnabled != true
				? await _db.DataSets!.Include(q => q.Conditions).FirstOrDefaultAsync(x => x.Id == dataSetId, cToken)
				: await _db.DataSets!.Include(q => q.Conditions).Include(q => q.ChildrenDataSet).Include(q => q.DataSetField).FirstOrDefaultAsync(x => x.Id == dataSetId, cToken);

			if (dataSetFromDb == null)
			{
				// Thrown so the catch at the end turns it into a returned error message.
				ArgumentNullException ex = new (_localizer[ResourcesMessages.ApiControllers.EtlApiController.CantGetDataSetFromDb]);
				throw ex;
			}

			cToken.ThrowIfCancellationRequested();

			var updateEtlTable = false;
			var command = default(string?);
			var incrementalLoadType = default(IncrementalLoadType?);
			var incrementalContextWithOffset = default(IncrementalContextWithFieldAndOffset?);

			// Decides below whether a condition must match the requested schedule exactly or
			// whether the first condition is reused.
			var isLinkDataSet = dataSetFromDb!.ChildrenDataSet is not null;

			// A data set with a publication mode gets its warehouse creation script generated and
			// run before any schedule change.
			if (dataSetFromDb!.PowerBiPublicationMode != DataSetPowerBiPublicationMode.NotApplicable)
			{
				var dataSourceIds = new List<int>();

				// For a linked data set, the scripts run for each child's DataSetId rather than
				// for the parent; for example, children 7 and 9 get scripts for 7 and 9. Otherwise
				// the data set's own id is used.
				if (dataSetFromDb.ChildrenDataSet != null)
				{
					foreach (var childDataSet in dataSetFromDb!.ChildrenDataSet!)
					{
						dataSourceIds.Add(childDataSet.DataSetId);
					}
				}
				else
				{
					dataSourceIds.Add(dataSetFromDb!.Id);
				}

				foreach (var dataSourceId in dataSourceIds)
				{
					// Each script runs in its own transaction. Errors appended inside the lambda
					// go straight to operationResult and do not stop the loop; the loop returns
					// early only when executionResult itself reports errors.
					var executionResult = await _backgroundProcessing.ExecuteInTransactionAsync(async (cToken) =>
					{
						// TableIsExist is passed as false to script generation.
						var dataSetModelPOCO = new BindingModelScriptDataSetPOCO
						{
							DataSetId = dataSourceId,
							TableIsExist = false
						};

						var dataSetScriptModel = await _etlLoadingService.GenerateDataSetScriptAsync(dataSetModelPOCO, cToken);

						if (dataSetScriptModel.HasErrors)
						{
							operationResult.AppendErrorMessages([$"Data set Id: {dataSourceId}. "]);
							operationResult.AppendErrorMessages(dataSetScriptModel.ErrorMessages!);
							return;
						}

						cToken.ThrowIfCancellationRequested();

						// A non-empty returned message is treated as a failed execution and
						// recorded along with a localized schema error.
						var resultMessage = await _etlLoadingService.ExecuteNonQueryForDataSetAsync(dataSourceId, null, dataSetScriptModel.ResultModel!.DataSetScript!, null, null, false, cToken);

						if (!string.IsNullOrEmpty(resultMessage))
						{
							operationResult.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.CantCreateShema]]);
							operationResult.AppendErrorMessages([resultMessage]);
						}
					}, cToken);

					if (executionResult.HasErrors)
					{
						return operationResult.AppendErrorMessages(executionResult);
					}
				}
			}

			// If the default warehouse does not support ETL, a localized error is returned and no
			// condition is saved.
			if (_dataHandlersService.GetDefaultDataWarehouse().DataWarehouseSupportsEtl)
			{
				Expression<Func<DataSetCondition, bool>>? conditionExpression;

				// For a linked data set, the condition must match the requested schedule on every
				// field from Second through the load type. For example, a stored Hour of 3 against
				// a requested 4 gives no match, so a new condition is created further down.
				if (isLinkDataSet)
				{
					conditionExpression = x => x.ScheduleType == inputModel.DataSetSchedulerViewModel!.ScheduleType
					                           && x.Second == inputModel.DataSetSchedulerViewModel!.Second
					                           && x.Minute == inputModel.DataSetSchedulerViewModel!.Minute
					                           && x.Hour == inputModel.DataSetSchedulerViewModel!.Hour
					                           && x.Day == inputModel.DataSetSchedulerViewModel!.Day
					                           && x.Month == inputModel.DataSetSchedulerViewModel!.Month
					                           && x.DaysOfWeek == inputModel.DataSetSchedulerViewModel!.DaysOfWeek
					                           && x.DaysCalendar == inputModel.DataSetSchedulerViewModel!.DaysCalendar
					                           && x.IncrementalLoadOrLoadPartOfFacts == inputModel.DataSetSchedulerViewModel!.IncrementalLoadOrLoadPartOfFacts;
				}
				else
				{
					conditionExpression = null;
				}

				// The expression is compiled and run in memory against the already loaded
				// Conditions collection, not sent to the database.
				var existingCondition = isLinkDataSet
					? dataSetFromDb!.Conditions!.FirstOrDefault(conditionExpression!.Compile())
					: dataSetFromDb!.Conditions!.FirstOrDefault();

				cToken.ThrowIfCancellationRequested();

				// Incremental path; any other requested type goes to the load-part-of-facts branch
				// at the bottom.
				if (inputModel.DataSetSchedulerViewModel!.IncrementalLoadOrLoadPartOfFacts == DataSetLoadType.IncrementalLoad)
				{
					if (dataSetFromDb.Conditions!.Count != 0)
					{
						var existingConditionLoadType = isLinkDataSet
							? dataSetFromDb!.Conditions!.FirstOrDefault(q => q.IncrementalLoadOrLoadPartOfFacts == DataSetLoadType.IncrementalLoad)
							: dataSetFromDb!.Conditions!.FirstOrDefault(q => q.IncrementalLoadOrLoadPartOfFacts == DataSetLoadType.IncrementalLoad);

						// An existing incremental condition gets the requested schedule copied and
						// saved at once. It then still goes through the shared update further
						// down, which also writes Second, the context, the load type and the
						// offset to existingCondition.
						if (existingConditionLoadType != null)
						{
							updateEtlTable = false;

							if (inputModel.DataSetSchedulerViewModel != null)
							{
								existingConditionLoadType.ScheduleType = inputModel.DataSetSchedulerViewModel.ScheduleType;
								existingConditionLoadType.Name = _localizer[ResourcesMessages.ApiControllers.EtlApiController.ScheduleName, dataSetId];
								existingConditionLoadType.Minute = inputModel.DataSetSchedulerViewModel.Minute;
								existingConditionLoadType.Hour = inputModel.DataSetSchedulerViewModel.Hour;
								existingConditionLoadType.Day = inputModel.DataSetSchedulerViewModel.Day;
								existingConditionLoadType.Month = inputModel.DataSetSchedulerViewModel.Month;
								existingConditionLoadType.DaysOfWeek = inputModel.DataSetSchedulerViewModel.DaysOfWeek;
								existingConditionLoadType.DaysCalendar = inputModel.DataSetSchedulerViewModel.DaysCalendar;
								existingConditionLoadType.CronJob = inputModel.DataSetSchedulerViewModel.CronJob;
								existingConditionLoadType.IncrementalLoadOrLoadPartOfFacts = inputModel.DataSetSchedulerViewModel.IncrementalLoadOrLoadPartOfFacts;
								existingConditionLoadType.LogicalDataSetId = inputModel.DataSetSchedulerViewModel.ParentDataSetId;

								// updateEtlTable becomes true only if the save actually changed
								// rows.
								var changesCount = await _db.TrySaveChangesAsync(operationResult, cToken);

								if (changesCount > 0)
								{
									updateEtlTable = true;
								}
							}
							else
							{
								return operationResult.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.CantGetViewModel]]);
							}
						}
						else
						{
							// There are conditions, but none is incremental: the condition handler
							// compares source and ETL row counts before any load runs.
							updateEtlTable = false;

							var etlConditionHandler = _dataHandlersService.GetConditionHandler(existingCondition);

							cToken.ThrowIfCancellationRequested();

							var changeResult = await etlConditionHandler.GetChangesAsync(dataSetId, cToken);

							if (changeResult.HasErrors)
							{
								return operationResult.AppendErrorMessages(changeResult)
									.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.CantGetChangesFromSource]]);
							}

							cToken.ThrowIfCancellationRequested();

							// The table counts as grown when CurrentCount is known and differs in
							// either direction from EtlCount. For example, 120 against 100 counts
							// as grown, and a null CurrentCount never does.
							var tableHasGrow = changeResult.ResultModel!.CurrentCount != null && changeResult.ResultModel!.CurrentCount != changeResult.ResultModel!.EtlCount;

							cToken.ThrowIfCancellationRequested();

							if (tableHasGrow)
							{

								if (inputModel.DataSetSchedulerViewModel!.IncrementalLoadOrLoadPartOfFacts == DataSetLoadType.IncrementalLoad)
								{
									incrementalLoadType = IncrementalLoadType.IncrementalLoad;
								}
								else if (inputModel.DataSetSchedulerViewModel!.IncrementalLoadOrLoadPartOfFacts == DataSetLoadType.LoadPartOfFacts)
								{
									incrementalLoadType = IncrementalLoadType.LoadPartOfFacts;
								}
								else
								{
									throw new NotSupportedException($"DataSetLoadType {inputModel.DataSetSchedulerViewModel!.IncrementalLoadOrLoadPartOfFacts} is not supportet.");
								}

								// The returned command text becomes the operation's result model
								// further down.
								command = await _etlLoadingService.ConductIncrementalLoadAsync(incrementalLoadType.Value, dataSetId, cToken);
							}
							else
							{
								// With no change since the last load, the localized message is
								// returned as the command and no load runs.
								command = _localizer[ResourcesMessages.ApiControllers.EtlApiController.DataSetNotUpdatedSinceTheLastLoad];
							}
						}
					}
					else
					{
						// No conditions at all, so existingCondition is null here and the handler
						// is requested for a null condition. The change check only gates on
						// errors; the incremental load then runs unconditionally.
						incrementalLoadType = IncrementalLoadType.IncrementalLoad;

						cToken.ThrowIfCancellationRequested();

						var etlConditionHandler = _dataHandlersService.GetConditionHandler(existingCondition);
						var changeResult = await etlConditionHandler.GetChangesAsync(dataSetId, cToken);

						if (changeResult.HasErrors)
						{
							return operationResult.AppendErrorMessages(changeResult)
								.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.CantGetChangesFromSource]]);
						}

						cToken.ThrowIfCancellationRequested();

						command = await _etlLoadingService.ConductIncrementalLoadAsync(incrementalLoadType.Value, dataSetId, cToken);
					}
				}
				else
				{
					// The load-part-of-facts path returns a context with a time offset and leaves
					// the command empty.
					incrementalLoadType = IncrementalLoadType.LoadPartOfFacts;
					incrementalContextWithOffset = await _etlLoadingService.ConductLoadPartOfFactsAsync(dataSetId, inputModel.DataSetSchedulerViewModel!.StartTimeOffset, cToken);
					command = string.Empty;
				}

				// Makes sure one task row with the preparation task name exists, creating it with
				// Status 0 the first time. This save bypasses TrySaveChangesAsync, so a failure
				// here is thrown and turned into the catch-all error message.
				var preparedSteImportTask = _db.Tasks!.FirstOrDefault(q => q.Name == GlobalConstants.DataSetImportPrepareTaskName);

				cToken.ThrowIfCancellationRequested();

				if (preparedSteImportTask == null)
				{
					var dataSetImportTask = new ZaldeTec.Database.Entities.Task
					{
						Name = GlobalConstants.DataSetImportPrepareTaskName,
						Status = 0
					};

					await _db.Tasks!.AddAsync(dataSetImportTask, cToken);
					await _db.SaveChangesAsync(cToken);
				}

				// The command may still be null on the path that only updated an existing
				// incremental condition.
				operationResult.AppendResultModel(command);

				var scheduledTimeOffset = default(TimeSpan?);
				var scheduledContext = new IncrementalContextWithFieldAndOffset();

				// The offset keeps its sign for Override date fields and is negated otherwise; for
				// example, 2 hours becomes -2 hours. With no offset context, TimeOffset stays null
				// and a default offset context is serialized.
				if (incrementalContextWithOffset is not null)
				{
					scheduledTimeOffset = incrementalContextWithOffset.DateFieldType == IncrementalDateFieldType.Override
							? incrementalContextWithOffset.TimeOffset
							: incrementalContextWithOffset.TimeOffset.Negate();

					scheduledContext = incrementalContextWithOffset;
				}

				// The matched or first condition is overwritten with the full requested schedule;
				// updateEtlTable may already be true from the earlier save and is only ever raised
				// here.
				if (existingCondition != null)
				{
					existingCondition.ScheduleType = inputModel.DataSetSchedulerViewModel!.ScheduleType;
					existingCondition.Name = _localizer[ResourcesMessages.ApiControllers.EtlApiController.ScheduleName, dataSetId];
					existingCondition.Second = inputModel.DataSetSchedulerViewModel!.Second;
					existingCondition.Minute = inputModel.DataSetSchedulerViewModel!.Minute;
					existingCondition.Hour = inputModel.DataSetSchedulerViewModel!.Hour;
					existingCondition.Day = inputModel.DataSetSchedulerViewModel!.Day;
					existingCondition.Month = inputModel.DataSetSchedulerViewModel!.Month;
					existingCondition.DaysOfWeek = inputModel.DataSetSchedulerViewModel!.DaysOfWeek;
					existingCondition.DaysCalendar = inputModel.DataSetSchedulerViewModel!.DaysCalendar;
					existingCondition.CronJob = inputModel.DataSetSchedulerViewModel!.CronJob;
					existingCondition.IncrementalLoadOrLoadPartOfFacts = inputModel.DataSetSchedulerViewModel!.IncrementalLoadOrLoadPartOfFacts;
					existingCondition.LogicalDataSetId = inputModel.DataSetSchedulerViewModel!.ParentDataSetId;
					existingCondition.IncrementalLoadContext = JsonSerializer.Serialize(scheduledContext);
					existingCondition.IncrementalLoadType = incrementalLoadType;
					existingCondition.TimeOffset = scheduledTimeOffset;

					cToken.ThrowIfCancellationRequested();

					var changesCount = await _db.TrySaveChangesAsync(operationResult, cToken);

					if (changesCount > 0)
					{
						updateEtlTable = true;
					}
				}
				else
				{
					// A new condition is built from the request, and updateEtlTable is set to true
					// before the save, whatever the save returns.
					var condition = new DataSetCondition
					{
						ScheduleType = inputModel.DataSetSchedulerViewModel!.ScheduleType,
						Name = _localizer[ResourcesMessages.ApiControllers.EtlApiController.ScheduleName, dataSetId],
						Second = inputModel.DataSetSchedulerViewModel!.Second,
						Minute = inputModel.DataSetSchedulerViewModel!.Minute,
						Hour = inputModel.DataSetSchedulerViewModel!.Hour,
						Day = inputModel.DataSetSchedulerViewModel!.Day,
						Month = inputModel.DataSetSchedulerViewModel!.Month,
						DaysOfWeek = inputModel.DataSetSchedulerViewModel!.DaysOfWeek,
						DaysCalendar = inputModel.DataSetSchedulerViewModel!.DaysCalendar,
						CronJob = inputModel.DataSetSchedulerViewModel!.CronJob,
						IncrementalLoadOrLoadPartOfFacts = inputModel.DataSetSchedulerViewModel!.IncrementalLoadOrLoadPartOfFacts,
						IncrementalLoadContext = JsonSerializer.Serialize(scheduledContext),
						IncrementalLoadType = incrementalLoadType,
						DataSetId = dataSetId,
						TimeOffset = scheduledTimeOffset
					};

					updateEtlTable = true;


					// LogicalDataSetId is set only when a parent id was supplied.
					if (inputModel.DataSetSchedulerViewModel!.ParentDataSetId.HasValue)
					{
						condition.LogicalDataSetId = inputModel.DataSetSchedulerViewModel!.ParentDataSetId;
					}

					await _db.DataSetConditions!.AddAsync(condition, cToken);
					var changesCount = await _db.TrySaveChangesAsync(operationResult, cToken);

					if (changesCount > 0)
					{
						updateEtlTable = true;
					}
				}
				if (updateEtlTable)
				{
					// When no load type was decided, the table is prepared for an incremental
					// load. A preparation failure is appended to the errors, but the result still
					// carries the command model.
					IncrementalLoadType? incrementalLoadTypeForPrepare = incrementalLoadType ?? IncrementalLoadType.IncrementalLoad;

					var prepareTableResult = await _etlLoadingService.PrepareTableAsync(dataSetId, incrementalLoadTypeForPrepare, cToken);
					if (prepareTableResult.HasErrors)
					{
						operationResult.AppendErrorMessages(prepareTableResult)
							.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.CantUpdateTableScheme]]);
					}
				}
			}
			else
			{
				return operationResult
					.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.CatNotDataWarehouseSupportEtlDefault]]);
			}
		}
		catch (Exception ex)
		{
			// The full exception text, stack included, becomes the error message.
			operationResult.AppendErrorMessages([ex.ToString()]);
		}

		return operationResult;
	}

	/// <summary>
	/// Turns the request's increment settings into a context. Import and Append types yield an
	/// IncrementalContext tagged with that type. The combine type yields a combine context whose
	/// inner contexts are each validated and typed, tagged as IncrementalLoadWIthCombine, with
	/// SourceDataSetId taken from the request. Missing settings, a missing combine type or context,
	/// or any other type give localized errors.
	/// </summary>
	private async Task<IOperationResult<IIncrementalContext>> ValidateIncrementSettingsViewModelAsync(DataSetSchedulerViewModel inputModel, CancellationToken cToken)
	{
		var validationResult = new OperationResult<IIncrementalContext>();

		if (inputModel.IncrementSettingsModel is null)
		{
			return validationResult.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.IncrementSettingsNotSet]]);
		}

		var combineQueryType = inputModel.IncrementSettingsModel.CombineQueryType;
		var incrementalContext = inputModel.IncrementSettingsModel.IncrementalContext;

		if (combineQueryType is null)
		{
			return validationResult.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.IncrementSettingsCombineQueryTypeIsNull]]);
		}

		if (incrementalContext is null)
		{
			return validationResult.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.IncrementSettingsContextIsNull]]);
		}

		// The context may arrive either as a raw JsonElement or as an already typed object. A JSON
		// value that is not an object, or any other runtime type, throws DataFormatException,
		// which this method does not catch.
		if (combineQueryType is CombineQueryType.ImportQueryType or CombineQueryType.AppendQueryType)
		{
			var parsedIncrementalContext = incrementalContext switch
			{
				JsonElement jsonDocument => jsonDocument.ValueKind == JsonValueKind.Object
					? jsonDocument.Deserialize<IncrementalContext>()!
					: throw new DataFormatException(),
				IncrementalContext context => context,
				_ => throw new DataFormatException()
			};

			switch (combineQueryType)
			{
				case CombineQueryType.ImportQueryType:
					parsedIncrementalContext.CombineQueryType = CombineQueryType.ImportQueryType;
					break;
				case CombineQueryType.AppendQueryType:
					parsedIncrementalContext.CombineQueryType = CombineQueryType.AppendQueryType;
					break;
			}

			return validationResult.AppendResultModel(parsedIncrementalContext);
		}

		if (combineQueryType != CombineQueryType.CombineContextType)
		{
			return validationResult.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.IncrementSettingsCombineQueryTypeIsUnexpceted, combineQueryType]]);
		}

		IIncrementalCombineContext parsedCombineContext = incrementalContext switch
		{
			JsonElement jsonDocument => jsonDocument.ValueKind == JsonValueKind.Object
				? jsonDocument.Deserialize<IncrementCombineSettingsModel>()!
				: throw new DataFormatException(),
			IncrementCombineSettingsModel combineContext => combineContext,
			_ => throw new DataFormatException()
		};

		// Stops at the first inner context that fails validation and returns only that context's
		// errors.
		foreach (var innerContext in parsedCombineContext.Contexts)
		{
			var fieldValidationResult = await ValidateFieldAsync(parsedCombineContext.CurrentEtlTableId, innerContext, _localizer, cToken);

			if (fieldValidationResult.HasErrors)
			{
				return validationResult.AppendErrorMessages(fieldValidationResult.ErrorMessages!);
			}

			// The field type comes from the source data set's field with the same basic name; if
			// no such field exists, the type already in the context is kept.
			var fieldType = await _db.DataSetFields!.Where(q =>
				q.DataSetId == innerContext.SourceDataSetId && q.BasicName == innerContext.FieldName).Select(q => q.BasicTypeDefinition).FirstOrDefaultAsync(cToken);

			innerContext.FieldType = fieldType ?? innerContext.FieldType;
		}

		parsedCombineContext.IncrementalLoadType = IncrementalLoadType.IncrementalLoadWIthCombine;
		parsedCombineContext.SourceDataSetId = inputModel.DataSetId;

		return validationResult.AppendResultModel(parsedCombineContext);
	}

	/// <summary>
	/// Checks one inner combine context. A missing load type gives a localized error naming the
	/// source data set. For the combine type, the field name and type may be replaced from the ETL
	/// table's filter options before field availability is checked. For the plain incremental type,
	/// only the field type is refreshed from the database.
	/// </summary>
	private async Task<IOperationResult> ValidateFieldAsync(int etlTableId, IIncrementalCombineContext context, IStringLocalizer<ApiControllers.Etl.EtlApiController> localizer, CancellationToken cToken = default)
	{
		var operationResult = new OperationResult();
		if (context.IncrementalLoadType is null)
		{
			return operationResult.AppendErrorMessages([string.Format(localizer[ResourcesMessages.ApiControllers.EtlApiController.IncremenIsNotDef], context.SourceDataSetId)]);
		}
		cToken.ThrowIfCancellationRequested();

		if (context.IncrementalLoadType == IncrementalLoadType.IncrementalLoadWIthCombine)
		{
			var currentEtlTable = await _db.DataSets!.Where(q => q.Id == etlTableId).FirstOrDefaultAsync(cToken);

			//поиск в хранилище полей filterOption, что бы выбрать имя поля для датасета-источника
			var etlTable = currentEtlTable;

			var fieldName = context.FieldName;

			if (etlTable is not null)
			{
				var filterSettings = etlTable.FilterOptionsJson;

				if (filterSettings is not null)
				{
					var filters = filterSettings.DataFields;

					// The loop does not stop at the first match, so if several data fields share
					// the name, the last match decides the display name and type.
					foreach (var filter in filters!)
					{
						if (filter.FieldName == fieldName)
						{
							context.FieldName = filter.DisplayName;
							context.FieldType = filter.FieldType;
						}
					}
				}
			}

			// проверка общих полей
			List<KeyValuePair<string, string>>? generalFields = null;

			if (generalFields == null || generalFields.Count == 0)
			{
				return operationResult.AppendErrorMessages([string.Format(localizer[ResourcesMessages.ApiControllers.EtlApiController.NoVisibleFieldsForSourceDataset], context.SourceDataSetId)]);
			}

			if (generalFields.All(q => q.Key != context.FieldName))
			{
				return operationResult.AppendErrorMessages([string.Format(localizer[ResourcesMessages.ApiControllers.EtlApiController.FilterOrConcatenateBySelectedFildNotAvailableForSourceDataset], context.SourceDataSetId)]);
			}
		}

		// Any load type other than IncrementalLoad that reaches this point throws instead of
		// returning an error.
		if (context.IncrementalLoadType != IncrementalLoadType.IncrementalLoad)
		{
			throw new InvalidOperationException($"Unexpected type of incremental load {context.IncrementalLoadType}");
		}

		// Same lookup as in the caller: the basic type definition of the matching field, or the
		// existing type when none is found.
		var fieldType = await _db.DataSetFields!.Where(q => q.DataSetId == context.SourceDataSetId && q.BasicName == context.FieldName).Select(q => q.BasicTypeDefinition).FirstOrDefaultAsync(cToken);
		context.FieldType = fieldType ?? context.FieldType;
		return operationResult;
	}

	/// <summary>
	/// Reads the data set untracked, takes its first condition as the schedule and maps it to a
	/// view model. If a stored context exists, it is parsed into the class that matches the
	/// condition's load type. Only LoadPartOfFacts also copies the stored TimeOffset into
	/// StartTimeOffset; any other load type keeps whatever the mapper produced for the context.
	/// </summary>
	public async Task<IOperationResult<EtlTableSchedulerViewModel>> GetEtlSchedulerAsync(int etlTableId, CancellationToken cToken = default)
	{
		var operationResult = new OperationResult<EtlTableSchedulerViewModel>();

		var etlTable = await _db.DataSets!.AsNoTrackingWithIdentityResolution().Include(q => q.FilterOptionsJson).Include(q => q.Conditions).FirstOrDefaultAsync(q => q.Id == etlTableId, cToken);

		// A missing data set and a data set with null or empty Conditions give the same localized
		// error.
		if (etlTable?.Conditions is null or { Count: 0 })
		{
			return operationResult.AppendErrorMessages([_localizer[ResourcesMessages.ApiControllers.EtlApiController.DataSetNotLinkedWithETLTask]]);
		}

		// First is reached only when the check above found at least one condition. The schedule
		// name is filled from a localized template using the capitalized publication-mode
		// description and the data set id.
		var etlTableScheduler = etlTable!.Conditions!.First().SetScheduleName(_localizer[ResourcesMessages.Common.ScheduleOfDatasetElt.ScheduleOfDataSetEtlElt, DataSetEtl.DescribeType(etlTable!.PowerBiPublicationMode)!.ToUpperFirstChar(), etlTable.Id]);

		if (etlTable is not null)
		{
			var schedulerViewModel = _mapper.Map<EtlTableSchedulerViewModel>(etlTableScheduler);

			if (etlTableScheduler.IncrementalLoadContext is not null)
			{
				// The parsed document is disposed when the block ends, after the typed context has
				// been read from it.
				using (var jsonDocument = JsonDocument.Parse(etlTableScheduler.IncrementalLoadContext))
				{
					if (etlTableScheduler.IncrementalLoadType == IncrementalLoadType.IncrementalLoad)
					{
						schedulerViewModel.IncrementalLoadContext = jsonDocument.ParseSerializableContext<IncrementalContext>();
					}
					else if (etlTableScheduler.IncrementalLoadType == IncrementalLoadType.IncrementalLoadWIthCombine)
					{
						// The combine load type is read back as IncrementalContextWithField.
						schedulerViewModel.IncrementalLoadContext = jsonDocument.ParseSerializableContext<IncrementalContextWithField>();
					}
					else if (etlTableScheduler.IncrementalLoadType == IncrementalLoadType.LoadPartOfFacts)
					{
						schedulerViewModel.IncrementalLoadContext = jsonDocument.ParseSerializableContext<IncrementalContextWithFieldAndOffset>();
						schedulerViewModel.StartTimeOffset = etlTableScheduler.TimeOffset;
					}
				}
			}


			return operationResult.AppendResultModel(schedulerViewModel);
		}

		return operationResult;
	}

	/// <summary>
	/// Lists textual transformation descriptions for a published ETL table. A table with a
	/// timestamp column that is not limited to loading part of facts gets descriptions for that
	/// column; any other table gets one description per stored field. The whole list is built in
	/// memory first and then paged with the request's page size and index.
	/// </summary>
	public async Task<IOperationResult<ZaldeTec.Core.Query.PagedList<TextualDataSetTransformationsViewModel>>> GetTextualDatasetsTransformationsAsync(TextualDatasetsTransformationsRequest? request, CancellationToken cToken = default)
	{
		var operationResult = new OperationResult<ZaldeTec.Core.Query.PagedList<TextualDataSetTransformationsViewModel>>();

		// A null request and a request without EtlTableId both give this error.
		if (request?.EtlTableId is null)
		{
			return operationResult.AppendErrorMessages(["EtlTableId must have a value"]);
		}

		// The table must exist and have a publication mode; its folder and partitions are loaded
		// for the local functions below.
		var etlTable = await _db.DataSets!
			.Include(q => q.Folder)
			.Include(q => q.DataSetPartitions)
			.FirstOrDefaultAsync(q =>
				q.Id == request.EtlTableId &&
				q.PowerBiPublicationMode != DataSetPowerBiPublicationMode.NotApplicable, cToken);

		if (etlTable is null)
		{
			return operationResult.AppendErrorMessages(["EtlTable is null"]);
		}

		var transformedDatasets = new List<TextualDataSetTransformationsViewModel>();

		// All four length limits passed to the state calculation are the default schema maximum
		// length, cast to int without overflow checking.
		var state = etlTable.GetEtlLoadingContextSettingsState(
			unchecked((int)IntegerOptionsExtension.DefaultSchemaMaxLength),
			unchecked((int)IntegerOptionsExtension.DefaultSchemaMaxLength),
			unchecked((int)IntegerOptionsExtension.DefaultSchemaMaxLength),
			unchecked((int)IntegerOptionsExtension.DefaultSchemaMaxLength));

		if (!string.IsNullOrWhiteSpace(state.TimestampColumn) && state.State != IncrementalLoadState.OnlyLoadPartOfFacts)
		{
			await IfTableIsPartitioned(key: state.TimestampColumn);
			await IfTableUsesCategorizationFields(key: state.TimestampColumn);
		}
		else
		{
			await GetDataSetFieldsByType();
		}

		return operationResult
			.AppendResultModel(
				result: ZaldeTec.Core.Query.PagedList<TextualDataSetTransformationsViewModel>.Create(
					items: transformedDatasets,
					pageSize: request.PageSize,
					pageIndex: request.PageIndex));

		// Reads data_source_type from the first row of this table's metadata table, then builds
		// one description per field of the data set. For example, a Date field gets DateTime as
		// its result, but an OData-connector source reports String for every field.
		async Task GetDataSetFieldsByType()
		{
			var dataSourceType = default(string);

			// The warehouse connection is disposed before the EF query runs, so the two never
			// overlap.
			await using (var connection = _dataHandlersService.GetDefaultDataWarehouse()!.CreateConnection())
			{
				var query = new QueryBuilder()
					.SetFromTableSource(
						schema: _dwhSchemasProvider.DbSchema,
						tableName: $"{_dwhSchemasProvider.DatasetMetadataTableName}{request.EtlTableId}")
					.Select("data_source_type")
					.Top(1);

				// The generated SQL is formatted for the connection's provider before it is
				// executed.
				dataSourceType = await connection.ExecuteScalarAsync<string?>(
					query: query.ToString().ToFormattedSql(connection.GetProvider()));
			}

			transformedDatasets = await (
				from field in _db.DataSetFields!.Where(q => q.DataSetId == request.EtlTableId).Include(q => q.DataSet).ThenInclude(q => q!.Folder)
				let resultType =
					string.Equals(a: dataSourceType, nameof(DataSourceType.ODataConnector), comparisonType: StringComparison.OrdinalIgnoreCase) ? nameof(DbFieldType.String)
					: field.BasicType == DbFieldType.Date ? nameof(DbFieldType.DateTime)
					: nameof(DbFieldType.String)
				select new TextualDataSetTransformationsViewModel
				{
					// Each expression column defaults to the field's basic name; these rows are
					// marked Changed and never Delayed.
					Key = field.BasicName,
					DataTransformationType = DataSetTransformationExecType.Expression.Name,
					FieldCaption = field.Caption,
					Expression = field.BasicName,
					Result = resultType,
					LoadingControlsExpression = field.BasicName,
					LoadingHistoryExpression = field.BasicName,
					TransformationName = field.BasicName,
					Description = field.DescriptionControl,
					DataSetName = field.DataSet!.BasicName,
					Delayed = false,
					Changed = true
				}).ToListAsync(cToken);
		}

		// Uses the saved transformation whose ExpressionResult equals the key, if any; otherwise
		// the row describes the key with DateInt defaults and is marked Changed, meaning it has no
		// stored transformation yet.
		async Task IfTableUsesCategorizationFields(string key)
		{
			var transformation = await _db.DataSetTransformations!.FirstOrDefaultAsync(q => q.DataSetId == request.EtlTableId && q.ExpressionResult == key, cToken);

			transformedDatasets =
			[
				new TextualDataSetTransformationsViewModel
				{
					Key = transformation?.ExpressionResult ?? key,
					DataTransformationType = transformation is not null ? DataSetTransformationExecType.Expression.Name : nameof(DbFieldType.DateInt),
					FieldCaption = key,
					Expression = transformation?.Expression ?? key,
					Result = transformation?.Result ?? nameof(DbFieldType.DateInt),
					LoadingControlsExpression = transformation?.LoadingControlsExpression ?? key,
					LoadingHistoryExpression = transformation?.LoadingHistoryExpression ?? key,
					TransformationName = transformation?.TransformationName ?? key,
					Description = transformation?.Description ?? key,
					DataSetName = etlTable.BasicName,
					Id = transformation?.Id,
					Changed = transformation is null,
					Delayed = transformation?.Delayed == true,
					DataSetId = transformation?.DataSetId
				}
			];
		}

		// Same lookup as the function above, but a saved transformation is reported as a Script
		// type and the defaults use DateTimeOffset instead of DateInt.
		async Task IfTableIsPartitioned(string key)
		{
			var transformation = await _db.DataSetTransformations!.FirstOrDefaultAsync(q => q.DataSetId == request.EtlTableId && q.ExpressionResult == key, cToken);

			transformedDatasets =
			[
				new TextualDataSetTransformationsViewModel
				{
					Key = transformation?.ExpressionResult ?? key,
					DataTransformationType = transformation is not null ? DataSetTransformationExecType.Script.Name : nameof(DbFieldType.DateTimeOffset),
					FieldCaption = key,
					Expression = transformation?.Expression ?? key,
					Result = transformation?.Result ?? nameof(DbFieldType.DateTimeOffset),
					LoadingControlsExpression = transformation?.LoadingControlsExpression ?? key,
					LoadingHistoryExpression = transformation?.LoadingHistoryExpression ?? key,
					TransformationName = transformation?.TransformationName ?? key,
					Description = transformation?.Description ?? key,
					DataSetName = etlTable.BasicName,
					Id = transformation?.Id,
					Changed = transformation is null,
					Delayed = transformation?.Delayed == true,
					DataSetId = transformation?.DataSetId
				}
			];

			if (transformedDatasets is not [])
			{
				return;
			}

			string savedValue;
			var multiplier = -1;

			if (key == GlobalConstants.DefaultTimestampColumn && etlTable.DataSetPartitions is { Count: > 0 })
			{
				var partition = etlTable.DataSetPartitions.First(q => q.Type == DataSetPartitionType.Key);

				savedValue = partition.Etalon;

				if (partition.StartOffset < 0)
				{
					savedValue = partition.StartTime;
				}

				key = partition.Field;
			}
			else
			{
				await using var connection = _dataHandlersService.GetDefaultDataWarehouse()!.CreateConnection();
				{
					var query = new QueryBuilder()
						.SetFromTableSource(
							schema: _dwhSchemasProvider.DbSchema,
							tableName: $"{_dwhSchemasProvider.DatasetMetadataTableName}{request.EtlTableId}")
						.WhereMultipleWhere([new Where().AddWhere("load_is_ended", WhereLogic.And, "IS DISTINCT FROM", false)])
						.Top(1)
						.OrderByDescending(key);

					savedValue = await connection.ExecuteScalarAsync<string>(query: query.ToString().ToFormattedSql(connection.GetProvider()));
				}
			}

			var (previousTransformedDatasets, _) = transformedDatasets[0].TransformDateTimeOffsetsValues(valueToTransform: savedValue, outputFieldName: key, multiplier: multiplier);

			var outputField = default(KeyValuePair<string, string>?);

			foreach (var prefix in new[] { "ف. ", "Ф. " })
			{
				foreach (KeyValuePair<string, string> field in previousTransformedDatasets.InputFields)
				{
					if (field.Key.StartsWith(prefix) == false)
					{
						continue;
					}

					outputField = field;
					break;
				}

				if (outputField is not null)
				{
					break;
				}
			}

			if (outputField is null)
			{
				return;
			}

			transformedDatasets = transformedDatasets.Concat([
				new TextualDataSetTransformationsViewModel
				{
					Key = transformation?.ExpressionResult ?? $"{outputField.Value.Key}, {WrapWithSquareBrackets(key)}",
					DataTransformationType = transformation is not null ? DataSetTransformationExecType.Script.Name : nameof(DbFieldType.String),
					FieldCaption = outputField.Value.Key,
					Expression = transformation?.Expression ?? $"{outputField.Value.Key}, {WrapWithSquareBrackets(key)}",
					Result = transformation?.Result ?? nameof(DbFieldType.String),
					LoadingControlsExpression = transformation?.LoadingControlsExpression ?? $"{outputField.Value.Key}, {WrapWithSquareBrackets(key)}",
					LoadingHistoryExpression = transformation?.LoadingHistoryExpression ?? $"{outputField.Value.Key}, {WrapWithSquareBrackets(key)}",
					TransformationName = transformation?.TransformationName ?? outputField.Value.Key,
					Description = transformation?.Description ?? outputField.Value.Key,
					DataSetName = etlTable.BasicName,
					Id = transformation?.Id,
					Changed = transformation is null,
					Delayed = transformation?.Delayed == true,
					DataSetId = transformation?.DataSetId
				}
			]).ToList();

			(previousTransformedDatasets, _) = transformedDatasets[1].TransformStringValues(
				valueToTransform: transformedDatasets[0].TransformationResult as string,
				outputFieldName: outputField.Value.Key);

			if ((DateTime?)previousTransformedDatasets.ParsedOutputField is { } dateTimeValue)
			{
				transformedDatasets[1].FieldCaption = _dataSetLocalizer[ResourcesMessages.ApiControllers.DataSetsApiController.DateValue];
			}

			if ((int?)previousTransformedDatasets.ParsedOutputField is { } intValue)
			{
				transformedDatasets[1].FieldCaption = _dataSetLocalizer[ResourcesMessages.ApiControllers.DataSetsApiController.ValueInMillisecondsSinceUnixEpoch];
			}
		}

		// Puts a name in square brackets, for example "ts" becomes "[ts]".
		static string WrapWithSquareBrackets(string value) => $"[{value}]";
	}

	/// <summary>
	/// Null, and any join type not listed, fall back to the plain "JOIN" label.
	/// </summary>
	private static string GetJoinLabelString(DataSetJoinType? joinType)
	{
		if (joinType is null)
		{
			return "JOIN";
		}

		return joinType switch
		{
			DataSetJoinType.right     => "RIGHT JOIN",
			DataSetJoinType.left      => "LEFT JOIN",
			DataSetJoinType.inner     => "INNER JOIN",
			DataSetJoinType.FullOuter => "FULL JOIN",
			_                         => "JOIN"
		};
	}

	/// <summary>
	/// Null, and any union type not listed, fall back to "UNION"; only UnionAll adds "ALL".
	/// </summary>
	private static string GetUnionLabelString(UnionType? unionType)
	{
		if (unionType is null)
		{
			return "UNION";
		}

		return unionType switch
		{
			UnionType.UnionAll => "UNION ALL",
			UnionType.Union    => "UNION",
			_                  => "UNION"
		};
	}
}

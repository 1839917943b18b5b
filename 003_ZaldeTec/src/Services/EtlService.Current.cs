// The current EtlService's constructor, fields, query methods and transfer starts: copied as they
// stand from the first part of EtlService.cs, a full copy whose later half is another code line
// (kept out: it is written against a data model no part holds). The current class is built from
// the partial pieces (.2, .4, .5, .6, .Incremental, .SchedulerUpdateAsync) and this file, which
// also holds the members of IEtlService that no current piece holds. GetJoinLabelString and
// GetUnionLabelString (used by .2.cs) come from the end of EtlService.cs, their enum members
// matched to DataSetJoinType.full and UnionType.all/distinct.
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
using ZaldeTec.DataHandlers.IncrementalLoad.Validation;
using ZaldeTec.ETL.Helpers;

namespace ZaldeTec.Services;

public sealed partial class EtlService : IEtlService
{
	private readonly IDataHandlersService _dataHandlersService;
	private readonly IQueryDataService _queryDataService;
	private readonly ZaldeTecDatabaseContext _db;
	private readonly IUsersService _usersService;
	private readonly IAccessCheckerFacade _accessCheckerFacade;
	private readonly IBackgroundProcessing _backgroundProcessing;
	private readonly IStringLocalizer<ApiControllers.Etl.EtlApiController> _localizer;
	private readonly IEtlLoadingService _etlLoadingService;
	private readonly IMapper _mapper;
	private readonly IStringLocalizer<ApiControllers.DataSets.DataSetsApiController> _dataSetLocalizer;
	private readonly ILogger<EtlService> _logger;
	private readonly IDwhSchemasProvider _dwhSchemasProvider;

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

	public IDataWarehouse GetDefaultDataWarehouseHandler()
	{
		return _dataHandlersService.GetDefaultDataWarehouse();
	}

	public IDataSource GetDataSourceHandler(DataSource dataSource)
	{
		return _dataHandlersService.GetEtlDatasourceHandler(dataSource);
	}

	public Task<QueryResult> GetQueryResultAsync(DataSet dataset, QueryBuilder query, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default)
	{
		ArgumentNullException.ThrowIfNull(dataset);
		ArgumentNullException.ThrowIfNull(query);
		return _queryDataService.GetEtlQueryResultAsync(dataset, query.ToString(), maxRows, noCache, cToken);
	}

	public Task<QueryResult> GetQueryResultAsync(DataSet dataset, string query, int? maxRows = 100, bool noCache = false, CancellationToken cToken = default)
	{
		ArgumentNullException.ThrowIfNull(dataset);
		ArgumentNullException.ThrowIfNull(query);
		return _queryDataService.GetEtlQueryResultAsync(dataset, query, maxRows, noCache, cToken);
	}

	/// <summary>
	/// Attempts = 0 with Delete makes Hangfire drop a failed job instead of retrying it or keeping
	/// it as failed.
	/// </summary>
	[AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
	public Task StartEtlTransferAsync(int dataSetId, string userid, bool startFromCrone = false, CancellationToken cToken = default)
	{
		return _etlLoadingService.StartEtlTransferAsync(dataSetId, userid, startFromCrone, true, cToken);
	}

	[AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
	public Task StartEtlTransfer(int dataSetId, string userId, bool startFromCrone = false, CancellationToken cToken = default)
	{
		return StartEtlTransferAsync(dataSetId, userId, startFromCrone, cToken);
	}

	[AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
	public Task StartIncrementalEtlTransferAsync(string context, string userId, bool startFromCrone = false, CancellationToken cToken = default)
	{
		try
		{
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

			// These names must match the switch arms below. A new context type needs an entry in
			// both places.
			var types = new HashSet<string>(new string[]
			{
				"IncrementalContext",
				"IncrementalContextWithField",
				"IncrementalContextWithFieldAndOffset"
			});

			if (tmpContext.Type == null || !types.Contains(tmpContext.Type))
			{
				throw new ArgumentException("Invalid type of incremental context", nameof(context));
			}

			if (tmpContext.Context == null)
			{
				throw new ArgumentNullException(nameof(context), "Context of incremental load is null or empty");
			}

			cToken.ThrowIfCancellationRequested();

			// IL2026 is the trimming warning for reflection-based JsonSerializer calls.
			IIncrementalContext? contextWorkObject = tmpContext.Type switch
			{
#pragma warning disable IL2026
				"IncrementalContext"                   => JsonSerializer.Deserialize<IncrementalContext>((JsonElement)tmpContext.Context),
				"IncrementalContextWithField"          => JsonSerializer.Deserialize<IncrementalContextWithField>((JsonElement)tmpContext.Context),
				"IncrementalContextWithFieldAndOffset" => JsonSerializer.Deserialize<IncrementalContextWithFieldAndOffset>((JsonElement)tmpContext.Context),
				_                                      => throw new ArgumentException("Invalid type of incremental context", nameof(context)),
#pragma warning restore IL2026
			};

			// Deserializing a JSON null yields null here, which is reported as a missing context.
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
			_logger.LogError(ex, "An error occurred while executing method: {MethodName}", nameof(StartIncrementalEtlTransferAsync));
			throw;
		}
	}

	/// <summary>
	/// If the dataset is not yet loaded in the configured schema, this falls back to a full
	/// transfer of the source dataset. The two loading calls take startFromCrone and userId in
	/// different orders.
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
	/// Folder data sources are not queried at the source: their files are loaded into a temporary
	/// table of the data warehouse, so the sample that gives the fields is read from there, and
	/// the values are then taken as for any other data source.
	/// </summary>
	public async Task<IOperationResult<EtlFilterViewModel>> GetFolderFilterValuesAsync(DataSet dataset, FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken = default)
	{
		ArgumentNullException.ThrowIfNull(dataset);
		ArgumentNullException.ThrowIfNull(dataset.DataSource);

		QueryResult queryResult;
		try
		{
			var dataWarehouse = GetDefaultDataWarehouseHandler();
			var query = await dataWarehouse.GetTempTableQuery(dataset.DataSource.Id, dataset.Id, true, false, cToken);
			queryResult = await dataWarehouse.GetDataWarehouseQueryResult(query, 100, filterOptionsEtlPaginator.NoCache, cToken);
		}
		catch (Exception ex)
		{
			return OperationResult.Error<EtlFilterViewModel>(ex);
		}

		return await GetFilterOptionsEtlAsync(dataset, filterOptionsEtlPaginator, queryResult.QueryData, cToken);
	}

	/// <summary>
	/// The incremental field must exist, belong to the scheduled table and be of a type an
	/// incremental load can compare (IncrementalFieldValidator); a refusal is an Error result.
	/// </summary>
	private async Task<IOperationResult> ValidateFieldAsync(int etlTableId, IIncrementalCombineContext context, IStringLocalizer<ApiControllers.Etl.EtlApiController> localizer, CancellationToken cToken = default)
	{
		var incrementField = await _db.DataSetFields.FindAsync(new object[] { context.IncrementalFieldId }, cancellationToken: cToken);
		if (incrementField == null)
			return OperationResult.Error(new Exception(localizer["IncrementalFieldNotFound"].Value));

		if (incrementField.EtlTableId != etlTableId)
			return OperationResult.Error(new Exception(localizer["IncFieldNotRelated"].Value));

		var validationResult = await new IncrementalFieldValidator().ValidateAsync(incrementField, cToken);
		if (!validationResult.IsValid)
			return OperationResult.Error(new Exception(string.Join('\n', validationResult.Errors)));

		return OperationResult.Success();
	}

	/// <summary>
	/// One page of data sets (newest first; all of them, or those of request.DataSetIds; without a
	/// page size, every one), each with the query that selects its rows and one display line per
	/// data-preparation step. Any failure drops the whole page and is returned as an error result.
	/// </summary>
	public async Task<IOperationResult<ZaldeTec.Core.Query.PagedList<TextualDataSetTransformationsViewModel>>> GetTextualDatasetsTransformationsAsync(TextualDatasetsTransformationsRequest request, CancellationToken cToken = default)
	{
		try
		{
			IQueryable<DataSet> queryable = _db.DataSets
				.Include(ds => ds.Fields)
				.Include(ds => ds.Parameters)
				.Include(ds => ds.DataSetTransformations)
				.Include(ds => ds.DataSource)
				.OrderByDescending(ds => ds.CreateDate)
				.ThenBy(ds => ds.Id);

			if (request.DataSetIds is { Length: > 0 })
				queryable = queryable.Where(ds => request.DataSetIds.Contains(ds.Id));

			var dataSets = await queryable.ToPagedListAsync(request, cToken);

			var transformations = dataSets.Data.ToDictionary(ds => ds.Id, GetTextualTransformations);
			var selects = new Dictionary<int, string>();

			IDataWarehouse? dataWarehouse = null;
			foreach (var dataSet in dataSets.Data)
			{
				string? select;
				if (!dataSet.IsDirect || dataSet.DataSource.Category == DataSourceCategory.DWH)
				{
					// Stored in the warehouse: its columns by alias, in primary-key order when the
					// table has one.
					dataWarehouse ??= _dataHandlersService.GetDefaultDataWarehouse();
					var columns = dataSet.Fields.Select(f => f.ColumnAlias).ToArray();
					var schemaName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(dataSet.Id, cToken);
					var baseQuery = (await dataWarehouse.ConstructDataWarehouseBaseQueryAsync(dataSet, cToken)).ToString();
					var primaryKeys = await dataWarehouse.GetListNamePrimaryKeysOfTableAsync(schemaName, DwhTableNameHelper.GetEtlTableName(dataSet), cToken);
					if (primaryKeys.Any())
						baseQuery = $"{baseQuery} ORDER BY {string.Join(',', primaryKeys)}";
					select = dataWarehouse.ConstructQueryWithColumnNames(baseQuery, columns);
				}
				else
				{
					// Direct data sets are queried at the source itself, so columns use ColumnName.
					var queryString = dataSet.Parameters.FirstOrDefault(p => p.Name == "QueryString");
					if (queryString == null)
						continue;
					var sourceHandler = _dataHandlersService.GetDatabaseSourceHandler(dataSet, false);
					select = sourceHandler.ConstructQueryWithColumnNames(queryString.Value, dataSet.Fields.Select(f => f.ColumnName));
				}

				selects.TryAdd(dataSet.Id, select ?? string.Empty);
			}

			var result = _mapper.Map<ZaldeTec.Core.Query.PagedList<TextualDataSetTransformationsViewModel>>(dataSets);
			foreach (var viewModel in result.Data)
			{
				viewModel.SelectDataSetRawQuery = selects.TryGetValue(viewModel.DataSetId, out var select) ? select : string.Empty;
				viewModel.TextualTransformations = transformations.TryGetValue(viewModel.DataSetId, out var lines) ? lines : new List<string>();
			}

			return OperationResult.Success(result);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "An error occurred while build textual transformation.");
			return OperationResult.Error<ZaldeTec.Core.Query.PagedList<TextualDataSetTransformationsViewModel>>(ex);
		}
	}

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
			DataSetJoinType.full      => "FULL JOIN",
			_                         => "JOIN"
		};
	}

	private static string GetUnionLabelString(UnionType? unionType)
	{
		if (unionType is null)
		{
			return "UNION";
		}

		return unionType switch
		{
			UnionType.all      => "UNION ALL",
			UnionType.distinct => "UNION",
			_                  => "UNION"
		};
	}
}

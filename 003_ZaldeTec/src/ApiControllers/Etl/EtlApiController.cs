/*
 * Serves the ETL HTTP endpoints under api/v0. They cover reading and scheduling a data set's
 * transformations, starting a transfer, paging filter values, load history, fields filtered by
 * data type, and browsing the schemas and tables of a data source or of the shared DWH. Most
 * handlers load the entity through the EF Core context, check access through the access-checker
 * facade, then call a service and map its result or exception onto an error response with a status
 * code. Several endpoints only forward to the same-named base-class methods. When a service throws
 * a TokenMissingException asking for a redirect, the handler redirects to the token-creation
 * endpoint, with a callback link back to itself and the exception's memory key.
 */
using ClickHouse.Client;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using ZaldeTec.ETL.SchemaBrowser.Services;
using ZaldeTec.ETL.Services;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;
using AllowOperationType = ZaldeTec.Database.Models.Enums.AllowOperationType;
using Constants = ZaldeTec.Core.Configuration.Constants;

namespace ZaldeTec.ApiControllers.Etl;

/// <summary>
/// Bearer-authenticated controller whose routes sit under api/v0. It hands its injected services to
/// EtlApiControllerBase, which exposes them to this class as Db, EtlService, AccessCheckerFacade,
/// LocalizerShared and similar members; the services not passed on are used directly through the
/// primary-constructor parameters.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("ETL API")]
[ApiController]
public sealed class EtlApiController(ZaldeTecDatabaseContext db, IStringLocalizer<EtlApiController> localizer,
		IStringLocalizer<DataSourcesApiController> dataSourcesLocalizer, IUsersService usersService, 
		IStringLocalizer<SharedResource> localizerShared, ILogger<EtlApiController> logger, 
		IEtlService etlService, IDataSetsService dataSetsService, IDataHandlersService dataHandlersService, 
		IQueryDataService queryDataService, ITraceEventsLogger<TraceEventsLog> traceEventsLogger, 
		IBackgroundProcessing backgroundProcessing, IApplicationRepository appRepo, 
		IEtlTransformationsService etlTransformationsService, IEtlLoadingService etlLoadingService, 
		IAccessCheckerFacade accessCheckerFacade, IOptions<AccessesSettings> accessSettings, 
		ISchemaBrowserService schemaBrowserService, IDwhSchemaBrowserService dwhSchemaBrowserService, 
		IEtlQueryDataService etlQueryDataService) 
	: EtlApiControllerBase(db, etlService, localizerShared, usersService, localizer, backgroundProcessing, 
		dataSetsService, dataHandlersService, queryDataService, etlTransformationsService, accessCheckerFacade, 
		schemaBrowserService, etlQueryDataService)
{
	/// <summary>
	/// The options value is read once, when the controller is constructed, so it keeps the settings
	/// from that moment for the whole request.
	/// </summary>
	private readonly AccessesSettings _accessSettings = accessSettings.Value;

	/// <summary>
	/// Получение трансформаций. /// v0/etl-set-transformations
	/// </summary>
	[HttpGet("etl-set-transformations")]
	[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(IEnumerable<DataSetTransformationViewModel>), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	public Task<IActionResult> GetEtlTransformations([FromQuery(Name = "dataset_id")] int datasetId, CancellationToken cToken)
	{
		// Forwards to the base implementation, which owns the lookup and the access checks; this
		// override only supplies the route and the query parameter name dataset_id.
		return base.GetEtlTransformations(datasetId, cToken);
	}

	/// <summary>
	/// Reports whether a ClickHouse server error caused the exception, either directly or as the
	/// inner exception of a DataSetIsNotLoadedException, and returns it through the out parameter.
	/// </summary>
	private static bool IsClickHouseServerExceptionInDataset(Exception e, out ClickHouseServerException? clickHouseServerException)
	{
		// Cleared first so every false return leaves the out value null.
		clickHouseServerException = null;
		if (e is ClickHouseServerException ex)
		{
			clickHouseServerException = ex;
			return true;
		}

		// Only one level of wrapping is examined: a ClickHouseServerException nested deeper, or
		// inside another exception type, is not found.
		if (e is DataSetIsNotLoadedException { InnerException: ClickHouseServerException exIn })
		{
			clickHouseServerException = exIn;
			return true;
		}

		return false;
	}
		
	/// <summary>
	/// Turns a failed data access into a response, chosen by the data source's category. Folder
	/// sources get their data reloaded and the request retried; the other categories produce an
	/// error.
	/// </summary>
	private async Task<IActionResult> ReloadDataForFolderDataSourceAsync(DataSource dataSource, DataSet dataSet, Exception e)
	{
		switch (dataSource.Category)
		{
			case DataSourceCategory.Folder:
				try
				{
					// Reloads the folder data into the temp table of the default storable handler,
					// so that the retried request finds data to query.
					await DataHandlersService.GetDefaultStorableHandler().LoadFolderDataIntoTempTableAsync(dataSet);
					// After a successful reload the client is redirected to the
					// check-transformations endpoint with its method kept, so a POST body is sent
					// again and the check runs on the fresh temp table.
					return RedirectPreserveMethod("/api/v0/etl-set-check-transformations");
				}
				catch (DatabaseNotExistException)
				{
					// Each known loading failure maps to its own localized message with status
					// 404; the handlers below follow the same pattern.
					return ResponseHelper.ErrorResponse(dataSourcesLocalizer["DatabaseNotExist"], 404);
				}
				catch (FileNotFoundException)
				{
					return ResponseHelper.ErrorResponse(dataSourcesLocalizer["FileNotFound"], 404);
				}
				catch (DirectoryNotFoundException)
				{
					return ResponseHelper.ErrorResponse(dataSourcesLocalizer["DirectoryNotFound"], 404);
				}
				catch (ExcelSheetHasNoRecordsException)
				{
					return ResponseHelper.ErrorResponse(dataSourcesLocalizer["ExcelSheetHasNoRecords"], 404);
				}
				catch (FileHasNoRecordsException)
				{
					return ResponseHelper.ErrorResponse(dataSourcesLocalizer["FileHasNoRecords"], 404);
				}
				catch (ArgumentOutOfRangeException)
				{
					// An ArgumentOutOfRangeException during loading is reported with the same "no
					// records" message as FileHasNoRecordsException.
					return ResponseHelper.ErrorResponse(dataSourcesLocalizer["FileHasNoRecords"], 404);
				}
				catch (Exception)
				{
					// The catch-all answers 500 and appends the message of the exception passed in
					// as e, not that of the exception caught here.
					return ResponseHelper.ErrorResponse($"{dataSourcesLocalizer["DataLoadErrorOccured"]}: {e.Message}", 500);
				}
			// File sources are not reloaded here; they always answer 502 with a file-not-found
			// message.
			case DataSourceCategory.File:
				return ResponseHelper.ErrorResponse(dataSourcesLocalizer["FileNotFound"], 502);
			default:
				// Any other category answers 502 with the original exception's message.
				return ResponseHelper.ErrorResponse(e.Message, 502);
		}
	}

	/// <summary>
	/// Fills in the parse culture and pattern on change_type transformations to DateTime, Date or
	/// Time, using the first result row as a sample. The transformation parameter objects are
	/// changed in place, so the model carries the detected values onward.
	/// </summary>
	private static void HandleChangeTypeTransformations(TransformationCheckViewModel? model, EtlQueryResult queryResult)
	{
		// With no rows there is no sample value, so the transformations are left as they are.
		if (!queryResult.Result.Any())
			return;
		var queryResultFields = queryResult.Fields.ToList();
		// The row's values are looked up by the index of the matching field, so this relies on
		// Values being in the same order as Fields.
		var values = queryResult.Result[0].Values.ToList();
		var transformationParams = model?.Transformations
			?.Where(t => t.TransformationType == DataSetTransformationType.change_type &&
			             t.TransformationParams.NewType is DataSetFieldDataType.DateTime or DataSetFieldDataType.Date or DataSetFieldDataType.Time)
			.Select(t => t.TransformationParams)
			.ToList();
		// The result is null only when the model or its Transformations list is null; an empty
		// list simply makes the loop do nothing.
		if (transformationParams == null)
			return;
		foreach (var tParams in transformationParams)
		{
			var index = queryResultFields.FindIndex(f => f.ColumnName == tParams.ColumnName);
			// Columns named in a transformation but absent from the result are skipped.
			if (index <= -1)
				continue;
			// Only string values are inspected; a null or already-typed value leaves Culture and
			// Pattern unset.
			if (values[index] is not string valAsString)
				continue;
			// Cultures are tried in the order of SUPPORTED_CULTURES, and the first one whose
			// DateTime.TryParse accepts the value wins. A value such as 03/04/2024 may parse under
			// more than one culture, so that order decides between day-first and month-first
			// readings.
			foreach (var culture in Constants.SUPPORTED_CULTURES)
			{
				if (!DateTime.TryParse(valAsString, culture, out _))
					continue;
				tParams.Culture = culture.ToString();
				// When no pattern can be derived, Pattern is set to null while Culture stays set,
				// so a later stage can parse with the culture alone.
				tParams.Pattern = Parser.TryGetDateTimePattern(valAsString, culture, out var pattern) ? pattern : null;
				break;
			}
		}
	}

	/// <summary>
	/// starting the ETL transfer (only for data source with category - 9 (Database))
	/// </summary>
	[Obsolete("Перегрузка запускается в методах POST и PUT dataset/{id}")]
	[HttpPost("etl-transfer-start")]
	[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(SuccessResponse), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	public async Task<IActionResult> StartEtlTransfer(
		[FromBody] StartEtlTransferViewModel input, CancellationToken cToken)
	{
		// Read access on the data set is checked before anything else, so callers without rights
		// get 403 before any lookup is made.
		var accessCheckResult = await AccessCheckerFacade.CheckAsync<DataSet, int>(input.DatasetId, 
			AllowOperationType.Read, cToken);
		if(!accessCheckResult)
			return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
			
		var currentUserId = await UsersService.GetCurrentUserIdAsync();
		try
		{
			var etlTable = await Db.EtlTables.FirstOrDefaultAsync(f => f.Id == input.DatasetId, cToken);
			// The data set id is used as the EtlTables key. The data source id comes from
			// EtlHelper, and the data source is loaded with its Parameters and attached to the
			// table before the transfer service gets it.
			var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);
			// FirstAsync throws InvalidOperationException when no data source has that id, so that
			// case also reaches the 409 handler below.
			etlTable.DataSource = await Db.DataSources.Include(x => x.Parameters).FirstAsync(x => x.Id == dataSourceId, cToken);
			// Starts the transfer in the name of the current user id and identity name; the false
			// flag and the token are passed through unchanged.
			await DataSetsService.StartEtlTransferAsync(etlTable, currentUserId, User.Identity!.Name!, false, cToken);
		}
		catch (InvalidOperationException)
		{
			// An InvalidOperationException from any step in the try block becomes 409 with the
			// shared "data is loading" message.
			return new JsonResult(new ErrorResponse(LocalizerShared["DataIsLoading"].ToString()))
			{
				StatusCode = 409
			};
		}

		// A 200 here only means the transfer was started, not that it finished.
		return Ok(new SuccessResponse(Localizer["TransformationStart"].ToString()));
	}
		
	/// <summary>
	/// Get filter data for ETL.
	/// </summary>
	/// <param name="filterOptionsEtlPaginator">pagination data</param>
	/// <param name="cToken">token for canceled request</param>
	/// <remarks>
	/// расчет дает 20 распредиленных значений по всему массиву данных
	/// а затем выборка дает ровно те значения в заданном диапазоне пагинации
	/// (т.е. при выборке диапазона 1-10, 2-20, 3-30, 4-40, 5-50 из 100 доступных даст 20 распредиленных по всему массиву
	/// значений, затем выборку выполняет в точности для введенного диапазона: 1-10 значений, 2-20, 3-30, 4-40, 5-50.
	/// </remarks>
	/// <returns>return items for selection (filter)</returns>
	/// <response code="200">return a list values</response>
	/// <response code="403">returns the custom json with message</response>
	[HttpPost("filter-options-etl")]
	[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(FilterOptionsEtlViewModelPaginator), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[TraceEventsCollecting]
	public async Task<IActionResult> GetFilterOptions([FromBody] FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken)
	{
		// Read access is checked against the data set id in the request body before the data
		// source or the data set is loaded.
		var accessCheckResult = await AccessCheckerFacade.CheckAsync<DataSet, int>(filterOptionsEtlPaginator.FilterOptionsEtlInput.DataSetId, 
			AllowOperationType.Read, cToken);
		if(!accessCheckResult)
			return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
			
		// The data source is only used to choose between folder and general filter logic; it is
		// loaded with its Parameters.
		var dataSource = await Db.DataSources
			.Include(x => x.Parameters)
			.FirstOrDefaultAsync(f => f.Id == filterOptionsEtlPaginator.FilterOptionsEtlInput.DataSourceId, cToken);
		if (dataSource == null)
			return ResponseHelper.ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString(), 404);
			
		IOperationResult<EtlFilterViewModel> filterResult = null;

		// A data set that does not exist yields 404 even though access was already granted for its
		// id.
		var dataSet = await Db.DataSets.FirstOrDefaultAsync(dset => dset.Id == filterOptionsEtlPaginator.FilterOptionsEtlInput.DataSetId, cToken);
		if (dataSet == null)
			return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].Value, 404);
		
		// Folder data sources get their filter values from the folder path of the ETL service;
		// every other category uses the general path.
		if (dataSource.Category == DataSourceCategory.Folder)
			filterResult = await EtlService.GetFolderFilterValuesAsync(dataSet, filterOptionsEtlPaginator, cToken);
		else
			filterResult = await EtlService.GetFilterValuesAsync(dataSet, filterOptionsEtlPaginator, cToken);

		// Only Success and Exception statuses are handled; any other status throws
		// ArgumentOutOfRangeException, which leaves this method unhandled.
		switch (filterResult.Status)
		{
			case StatusOperation.Success:
				var EtlFilterViewModel = filterResult.Result;
				// The reply echoes the requested page, page size and search text. TotalCount is
				// the Count reported by the filter view model itself.
				return new JsonResult(new FilterOptionsEtlViewModelPaginator
				{
					TotalCount = EtlFilterViewModel.Count,
					Pager = new Pager
					{
						CurrentPage = filterOptionsEtlPaginator.Pager.CurrentPage,
						CountOnPage = filterOptionsEtlPaginator.Pager.CountOnPage
					},
					SearchText = filterOptionsEtlPaginator.SearchText,
					EtlFilterViewModel = EtlFilterViewModel
				});
			case StatusOperation.Exception:
				switch (filterResult.Exception)
				{
					case ClickHouseServerException exception:
						// ClickHouse server error code 241 is answered with 502; every other
						// ClickHouse server error gets 500.
						if (exception.ErrorCode == 241)
							return ResponseHelper.ErrorResponse(exception.Message, 502);

						return ResponseHelper.ErrorResponse(exception.Message, 500);
					case HttpRequestException httpEx:
						return ResponseHelper.ErrorResponse(httpEx.Message, 500);
					case TokenMissingException ex:
						// Only a redirect action leads to the token endpoint; other token actions
						// fall to 400 with the exception's message.
						if (ex.Action == ActionReceiveToken.Redirect)
						{
							logger.LogTrace("Redirect to get TGS for external service.");
							// The callback points back at this endpoint, and the redirect keeps
							// the method so the POST body is sent again after the token is
							// obtained.
							return RedirectPreserveMethod("/api/v0/create-token-to-external-resource" +
							                              "?callbackLink=/api/v0/filter-options-etl" +
							                              $"&memoryKey={ex.MemoryKey}");
						}
						return ResponseHelper.ErrorResponse(filterResult.Exception.Message, 400);
				}

				// Exception types not listed above leave the switch here and reach the 400
				// response at the end of the method.
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
			
		return ResponseHelper.ErrorResponse(filterResult.Exception.Message, 400);
	}

	/// <summary>
	/// GET Scheduler by DataSetId. v0/etl-set-cron
	/// </summary>
	[HttpGet("etl-set-cron")]
	[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read, AllowOperationType.Read)]
	[AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(DataSetSchedulerViewModel), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	public Task<IActionResult> GetEtlScheduler([FromQuery] int datasetId, CancellationToken cToken)
	{
		// Forwards to the base implementation, which applies the data set and data source read
		// checks and builds the scheduler view.
		return base.GetEtlScheduler(datasetId, cToken);
	}

	/// <summary>
	/// Create ETL cron for scheduler. v0/etl-set-cron
	/// </summary>
	[HttpPost("etl-set-cron")]
	[CommunityAccess]
	[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read, AllowOperationType.Read)]
	[AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(SuccessResponse), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ConsumesAttribute(typeof(DataSetSchedulerViewModel), "application/json")]
	public Task<IActionResult> CreateOrChangeEtlScheduler([FromBody] DataSetSchedulerViewModel inputModel, 
		CancellationToken cToken)
	{
		// Forwards to the base implementation, which creates the schedule or replaces the existing
		// one for the data set in the body.
		return base.CreateOrChangeEtlScheduler(inputModel, cToken);
	}

	/// <summary>
	/// Получение истории загрузки данных сета. /// v0/etl-load-history
	/// </summary>
	[HttpGet("etl-load-history")]
	[AccessesDescription(ResourceType.DataSet, AllowOperationType.Read, AllowOperationType.Read)]
	[AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(List<DataSetEtlLoadHistoryViewModel>), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	public async Task<IActionResult> GetEtlLoadHistory([FromQuery(Name = "dataset_id")] int datasetId, CancellationToken cToken)
	{
		// The data set is looked up first, so an unknown id gets 404 before any access check runs.
		var dataSet = await Db.DataSets.FirstOrDefaultAsync(x => x.Id == datasetId, cToken);
		if (dataSet == null)
			return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(), 404);

		var currentUserId = await UsersService.GetCurrentUserIdAsync(cToken);
		// Access needs read rights on the data set and on its data source; failing either one
		// gives 403. The current user id fetched above is not used by these checks.
		var resultDataSetCheck = await AccessCheckerFacade.CheckAsync<DataSet,int>(dataSet.Id, AllowOperationType.Read, cToken);
		resultDataSetCheck = resultDataSetCheck && await AccessCheckerFacade.CheckAsync<DataSet,int>(dataSet.Id, AllowOperationType.Read, cToken);
		if (!resultDataSetCheck || !await AccessCheckerFacade.CheckAsync<DataSource,int>(dataSet.DataSourceId, AllowOperationType.Read, cToken))
		{
			return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
		}

		try
		{
			// Any exception raised while reading the history is returned as 400 with its message.
			var dataSetEtlLoad = await EtlService.GetDataSetEtlLoadHistory(datasetId, cToken);
			return Ok(dataSetEtlLoad);
		}
		catch (Exception e)
		{
			return BadRequest(new ErrorResponse(e.Message));
		}
	}

	/// <summary>
	/// Получение полей набора по типу данных с пагинацией. /// v0/etl-set-field-list
	/// </summary>
	[HttpGet("etl-set-field-list")]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(GetDataSetFieldsByTypesViewModel), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 400)]
	public async Task<IActionResult> GetDataSetFieldsByTypesAsync([FromQuery(Name = "types")] string? inputTypesAsString, 
		[FromQuery(Name = "application_id")] Guid? appId, CancellationToken cToken)
	{
		// Parses the types filter. When it is absent every DataSetFieldDataType is used; otherwise
		// the names are split on commas, trimmed, lowercased and de-duplicated, and compared with
		// the lowercased enum names. For example, "Date, datetime ,date" becomes date and datetime
		// and selects Date and DateTime.
		DataSetFieldDataType[] parsedInputTypes;
		var allTypes = Enum.GetValues<DataSetFieldDataType>();
		if (inputTypesAsString is null)
		{
			parsedInputTypes = allTypes;
		}
		else
		{
			var inputTypes = inputTypesAsString.Split(',')
				.Select(type => type.Trim().ToLower()).Distinct().ToArray();
				
			// The first name matching no enum member stops the request with 400, and the message
			// includes that name.
			foreach (var inputType in inputTypes)
				if (allTypes.All(type => type.ToString().ToLower() != inputType))
					return new JsonResult(new ErrorResponse(LocalizerShared["WrongType", inputType].ToString()))
					{
						StatusCode = StatusCodes.Status400BadRequest
					};
			// Filtering the enum values, rather than parsing the strings, keeps the enum's own
			// order and drops duplicates.
			parsedInputTypes = allTypes.Where(type => inputTypes
				.Contains(type.ToString().ToLower())).ToArray();
		}
			
		// Without an application id, every application data set link is used, so fields of any
		// data set that belongs to some application are returned.
		var dataSetIds = Db.ApplicationDataSets.AsQueryable();
		if (appId != null)
		{
			// An unknown application id yields 404; a known one narrows the links to that
			// application's data sets.
			var application = await appRepo.GetAppOrDefaultAsync(appId.Value, cToken);
			if (application is null)
				return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], 404);
			dataSetIds = dataSetIds.Where(ads => ads.ApplicationId == application.Id);
		}

		// Fields qualify when their EtlTableId is among the selected data set ids and their type
		// is among the parsed types. The data set is included so the display name can be built for
		// each field.
		var dataSetFieldsQuery = Db.DataSetFields
			.Include(f => f.DataSet)
			.Where(f => dataSetIds.Select(ads => ads.DataSetId)
				.Contains(f.EtlTableId) && parsedInputTypes.Contains(f.DataType));
			
		return Ok(new GetDataSetFieldsByTypesViewModel
		{
			Fields = await dataSetFieldsQuery.Select(f => new Field
			{
				Id = f.Id,
				Name = f.ColumnAlias,
				SetId = f.EtlTableId,
				SetName = NamingHelper.GetDataSetDisplayName(f.DataSet)
			}).ToArrayAsync(cToken)
		});
	}

	/// <summary>
	/// Получение списка Схем из источника данных.
	/// </summary>
	/// <param name="datasourceId"> Идентификатор источника данных</param>
	/// <response code="200">Возвращает список Схем</response>
	/// <response code="403">Возвращает сообщение об ошибке</response>
	/// <response code="404">Возвращает сообщение об ошибке</response>
	[HttpGet("dataset-schemas")]
	[AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(IEnumerable<DataSourceSchemaTreeDto>), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[TraceEventsCollecting]
	public async Task<IActionResult> GetDataSetSchemasAsync([FromQuery(Name = "datasource_id")] int datasourceId, CancellationToken cToken)
	{
		// The data source is loaded read-only with its Parameters, which the schema browser
		// receives with it.
		var dataSource = await Db.DataSources
			.Include(x => x.Parameters)
			.AsNoTracking()
			.FirstOrDefaultAsync(ds => ds.Id == datasourceId, cToken);

		if (dataSource == null)
			return ResponseHelper.ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString(), 404);

		// The read check runs only after the data source is known to exist, so an unknown id gives
		// 404 rather than 403.
		var accessCheckResult = await AccessCheckerFacade.CheckAsync<DataSource, int>(dataSource.Id, AllowOperationType.Read, cToken);
			
		if (!accessCheckResult)
			return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);

		// The trace scope stays open until the method returns, so both the browsing call and any
		// error are recorded inside it.
		using var mScope = traceEventsLogger.DeriveTraceEventsLogScope("Retrieving dataset schema tree");
		try
		{
			// Returns the full schema tree of the data source in one response.
			var schemaTree = await SchemaBrowserService.GetSchemaTreeAsync(dataSource, cToken);
            
			logger.LogTrace($"Completed schema tree retrieving for data source {dataSource.Id}");

			return Ok(schemaTree);
		}
		catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
		{
			logger.LogTrace("Redirect to get TGS for external service.");
			// The callback contains a single query parameter, so it needs no encoding, and
			// memoryKey is a separate parameter of the redirect URL.
			return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource" +
				$"?callbackLink=/api/v0/dataset-schemas?datasource_id={datasourceId}" +
				$"&memoryKey={ex.MemoryKey}");
		}
		catch (Exception ex)
		{
			logger.LogError(ex, $"An error occurred while retrieving schema tree within the data source {datasourceId}");
			// The exception is stored on the trace logger before the 500 reply, so the trace
			// records the failure.
			traceEventsLogger.Exception = ex;
			return ResponseHelper.ErrorResponse(ex.Message, 500);
		}
	}

	/// <summary>
	/// Получение списка Схем из источника данных.
	/// </summary>
	/// <param name="datasourceId"> Идентификатор источника данных</param>
	/// <response code="200">Возвращает список Схем</response>
	/// <response code="403">Возвращает сообщение об ошибке</response>
	/// <response code="404">Возвращает сообщение об ошибке</response>
	[HttpGet("datasource/{datasourceId}/schemas")]
	[AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(IEnumerable<DataSourceSchemaDto>), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[TraceEventsCollecting]
	public async Task<IActionResult> GetDataSourceSchemasAsync([FromRoute] int datasourceId, CancellationToken cToken)
	{
		// Same lookup, 404 and 403 order as the schema-tree endpoint, but the data source id comes
		// from the route.
		var dataSource = await Db.DataSources
			.Include(x => x.Parameters)
			.AsNoTracking()
			.FirstOrDefaultAsync(ds => ds.Id == datasourceId, cToken);

		if (dataSource == null)
			return ResponseHelper.ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString(), 404);

		var accessCheckResult = await AccessCheckerFacade.CheckAsync<DataSource, int>(dataSource.Id, AllowOperationType.Read, cToken);
			
		if (!accessCheckResult)
			return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);

		using var mScope = traceEventsLogger.DeriveTraceEventsLogScope("Retrieving dataset schemas");
		try
		{
			// Returns only the list of schemas, without the tables beneath them.
			var schemas = await SchemaBrowserService.GetSchemasAsync(dataSource, cToken);
            
			logger.LogTrace($"Completed schemas retrieving for data source {dataSource.Id}");

			return Ok(schemas);
		}
		catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
		{
			logger.LogTrace("Redirect to get TGS for external service.");
			// The callback ends in a bare question mark, and memoryKey is added with an unencoded
			// ampersand, so it belongs to the redirect URL rather than to the callback.
			return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource" +
				$"?callbackLink=/api/v0/datasource/{datasourceId}/schemas?" + 
				$"&memoryKey={ex.MemoryKey}");
		}
		catch (Exception ex)
		{
			logger.LogError(ex, $"An error occurred while retrieving schemas within the data source {datasourceId}");
			traceEventsLogger.Exception = ex;
			return ResponseHelper.ErrorResponse(ex.Message, 500);
		}
	}

	/// <summary>
	/// Получение списка Таблиц из источника данных.
	/// </summary>
	/// <param name="datasourceId"> Идентификатор источника данных</param>
	/// <param name="schemaName">Наименование Схемы</param>
	/// <param name="cursor">Последняя загруженная таблица на клиенте (пагинация)</param>
	/// <param name="limit">Количество таблиц, возвращаемых при одном запросе (пагинация)</param>
	/// <param name="searchString">Подстрока поиска таблиц</param>
	/// <response code="200">Возвращает список Таблиц</response>
	/// <response code="403">Возвращает сообщение об ошибке</response>
	/// <response code="404">Возвращает сообщение об ошибке</response>
	[HttpGet("datasource/{datasourceId}/schemas/{schemaName}/tables")]
	[AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(IEnumerable<DataSourceSchemaDto>), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[TraceEventsCollecting]
	public async Task<IActionResult> GetDataSourceTablesAsync([FromRoute] int datasourceId, [FromRoute] string schemaName, 
		[FromQuery] string? cursor, [FromQuery] int limit, [FromQuery(Name = "query")] string? searchString = null, 
		CancellationToken cToken = default)
	{
		// Same lookup, 404 and 403 order as the other browsing endpoints; the schema name comes
		// from the route, and paging and search come from the query string.
		var dataSource = await Db.DataSources
			.Include(x => x.Parameters)
			.AsNoTracking()
			.FirstOrDefaultAsync(ds => ds.Id == datasourceId, cToken);
		
		if (dataSource == null)
			return ResponseHelper.ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString(), 404);
			
		var accessCheckResult = await AccessCheckerFacade.CheckAsync<DataSource, int>(dataSource.Id, AllowOperationType.Read, cToken);
			
		if (!accessCheckResult)
			return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);

		using var mScope = traceEventsLogger.DeriveTraceEventsLogScope("Retrieving dataset tables");
		try
		{
			// The cursor, limit and search string are passed through unchecked, so their paging
			// meaning rests with the schema browser service.
			var tables = await SchemaBrowserService.GetTablesAsync(dataSource, schemaName, cursor, limit, searchString, cToken);
            
			logger.LogTrace($"Completed tables retrieving for data source {dataSource.Id}");

			return Ok(tables);
		}
		catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
		{
			logger.LogTrace("Redirect to get TGS for external service.");
			// Inside the callback the ampersands between cursor, limit and query are written as
			// %26. They therefore stay part of callbackLink's value, while the literal & before
			// memoryKey starts a separate parameter of the redirect URL.
			return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource" +
			                              $"?callbackLink=/api/v0/datasource/{datasourceId}/schemas/{schemaName}/tables?" +
			                              $"cursor={cursor}%26limit={limit}%26query={searchString}" +
			                              $"&memoryKey={ex.MemoryKey}");
		}
		catch (Exception ex)
		{
			logger.LogError(ex, $"An error occurred while retrieving tables within the data source {datasourceId}");
			traceEventsLogger.Exception = ex;
			return ResponseHelper.ErrorResponse(ex.Message, 500);
		}
	}

	/// <summary>
	/// Получение списка Таблиц из хранилища данных (DWH, разделяемое пространство).
	/// </summary>
	/// <param name="schemaName">Наименование Схемы</param>
	/// <response code="200">Возвращает список Таблиц</response>
	/// <response code="403">Возвращает сообщение об ошибке</response>
	/// <response code="404">Возвращает сообщение об ошибке</response>
	[HttpGet("datasource/dwh/schemas/{schemaName}/tables")]
	[AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
	[ApiTypeDescription(ApiAccessType.Private)]
	[ProducesResponseType(typeof(IEnumerable<DataSourceTableDto>), 200)]
	[ProducesResponseType(typeof(ErrorResponse), 403)]
	[ProducesResponseType(typeof(ErrorResponse), 404)]
	[TraceEventsCollecting]
	public async Task<IActionResult> GetDwhDataSourceTablesAsync([FromRoute] string schemaName, CancellationToken cToken)
	{
		// The DWH data source is not chosen by id: the query takes the first data source of
		// category DWH, with no ordering, so one DWH source is assumed.
		var dataSource = await Db.DataSources
			.Include(x => x.Parameters)
			.AsNoTracking()
			.FirstOrDefaultAsync(ds => ds.Category == DataSourceCategory.DWH, cToken);
		
		if (dataSource == null)
			return ResponseHelper.ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString(), 404);
			
		// Read access is checked on whichever DWH data source was found.
		var accessCheckResult = await AccessCheckerFacade.CheckAsync<DataSource, int>(dataSource.Id, AllowOperationType.Read, cToken);
			
		if (!accessCheckResult)
			return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);

		using var mScope = traceEventsLogger.DeriveTraceEventsLogScope("Retrieving dataset DWH tables");
		try
		{
			// Tables come from the DWH schema browser rather than the general one.
			var tables = await dwhSchemaBrowserService.GetDwhTablesAsync(dataSource, schemaName, cToken);
            
			logger.LogTrace($"Completed DWH tables retrieving within the schema {schemaName}");

			return Ok(tables);
		}
		catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
		{
			logger.LogTrace("Redirect to get TGS for external service.");
			return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource" +
				$"?callbackLink=/api/v0/datasource/dwh/schemas/{schemaName}/tables?" +
				$"&memoryKey={ex.MemoryKey}");
		}
		catch (Exception ex)
		{
			logger.LogError(ex, $"An error occurred while retrieving DWH tables within the schema {schemaName}");
			traceEventsLogger.Exception = ex;
			return ResponseHelper.ErrorResponse(ex.Message, 500);
		}
	}

	/// <summary>
	/// Builds and runs a transformation-check query against the data warehouse. The temp table
	/// query is sampled first, the sample fills date and time culture details into the model, the
	/// transformations are then compiled into a query, and finally that query is executed. The data
	/// set must have its DataSource loaded, or the method throws ArgumentNullException.
	/// </summary>
	private async Task<EtlQueryResultResponse> GetDataResponseAsync(IDataWarehouse dataWarehouse, DataSet dataSet, TransformationCheckViewModel model, bool orderBy = false, CancellationToken cToken = default)
	{
		ArgumentNullException.ThrowIfNull(dataWarehouse);
		ArgumentNullException.ThrowIfNull(dataSet);
		ArgumentNullException.ThrowIfNull(dataSet.DataSource);
		ArgumentNullException.ThrowIfNull(model);

		QueryBuilder? resultQuery = null;
		// Folder data sources have a temp table per data set, so only for them is the data set id
		// passed when building the temp table query; other categories pass null.
		var isExcelOnline = dataSet.DataSource.Category == DataSourceCategory.Folder;
		List<DataSetFieldViewModel> fields;

		using (var mScopeQueryConstruction = traceEventsLogger.DeriveTraceEventsLogScope("Construct check transformations query"))
		{
			var query = await dataWarehouse.GetTempTableQuery(dataSet.DataSourceId, isExcelOnline ? dataSet.Id : null, orderBy);
			var connectionString = dataWarehouse.GetDataWarehouseConnectionString();
			// The sample run feeds HandleChangeTypeTransformations, which reads its first row, and
			// its Fields give the column list used for query construction.
			var etlQueryResult = (await dataWarehouse.GetDataWarehouseQueryResult(query, 1, true, cToken)).QueryData.ToEtlQueryResult();

			// This must run before ConstructQueryByTransformations, so the culture and pattern it
			// sets are already on the transformations when the query is built.
			HandleChangeTypeTransformations(model, etlQueryResult);
			fields = etlQueryResult.Fields.ToList();

			resultQuery = await dataWarehouse.ConstructQueryByTransformations(query, dataSet.DataSource, 
				fields, model.Transformations, connectionString, true, cToken);
			// The constructed query text is written to this trace scope before execution, so it is
			// recorded even if execution fails.
			mScopeQueryConstruction.Log($"Result query: {resultQuery}");
		}

		using var mScopeExec = traceEventsLogger.DeriveTraceEventsLogScope("Execute check transformations query");
		// Execution goes through the ETL query data service for this data set, passing the
		// constructed query and 100.
		var queryResult = await EtlQueryDataService.GetQueryResultAsync(dataSet, resultQuery, 100, cToken);

		// String values are trimmed to their maximum length before conversion, and the trimming is
		// reported through the trace logger.
		queryResult.QueryData.TrimStringValuesByMaxLength(traceEventsLogger);
		// The result is converted with the field list from the sample of the untransformed temp
		// table; the executed query string is returned alongside it.
		var concreteQueryResult = queryResult.QueryData.ToEtlQueryResult(fields.ToArray());

		return new EtlQueryResultResponse { Data = concreteQueryResult, QueryString = queryResult.ExecutedQueryString };
	}
	
	/// <summary>
	/// Converts an optional data set id into a required one, throwing DataSetIdIsNullException when
	/// it is missing.
	/// </summary>
	private static int NullableDataSetIdToNotNullable(int? value)
	{
		return value ?? throw new DataSetIdIsNullException();
	}
}

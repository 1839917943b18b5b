/*
 * Exposes ETL endpoints that preview a data set's transformations on real data, start a transfer,
 * list distinct filter values, return load history, list fields of chosen types and return a data
 * source's schema tree. The transformation and schedule endpoints hand their work to the base
 * controller. The handlers written out here that take a data set or data source id ask
 * ResourceService for access before reading data, and they turn failures into localized error
 * responses with chosen status codes. The preview path loads the entities, reads the raw data once
 * to learn its columns and datetime formats, builds the transformed query and runs it capped at
 * 100 rows.
 */
#nullable disable
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Models.Enums;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Paginator;
using System.Security.Cryptography;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Threading;
using ZaldeTec.ApiControllers.BaseControllers;
using ZaldeTec.ApiControllers.DataSources;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Services.Etl;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using Microsoft.AspNetCore.Http;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.Repositories.Interfaces.Applications;
using ApiAccessesNames = ZaldeTec.ApiServices.ApiAccessesNames;
using ApiMethodNames = ZaldeTec.ResourcesAuth.ApiMethodNames;
using ApplicationException = ZaldeTec.Exceptions.Concrete.Applications.ApplicationException;
using DataSourceException = ZaldeTec.Exceptions.Concrete.DataSources.DataSourceException;
using ErrorResponse = ZaldeTec.Core.Responses.ErrorResponse;
using SuccessResponse = ZaldeTec.Core.Responses.SuccessResponse;
using ZaldeTec.UserAuth;
using ResponseHelper = ZaldeTec.Infrastructure.Helpers.ResponseHelper;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Operations;
using ZaldeTec.Middlewares;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Constants;
using ClickHouse.Client;


namespace ZaldeTec.ApiControllers.Etl;

/// <summary>
/// Методы для работы с ETL
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("ETL API")]
[ApiController]
public sealed class EtlApiController : EtlApiControllerBase
{
    /// <summary>
    /// Localizer tied to the data sources controller's resources, kept alongside the base
    /// controller's own and shared localizers.
    /// </summary>
    private readonly IStringLocalizer<DataSourcesApiController> _dataSourcesLocalizer;
    private readonly ILogger<EtlApiController> _logger;
    /// <summary>
    /// Source of nested trace scopes; the transformation preview wraps query construction and query
    /// execution in separate scopes, so each phase is logged on its own.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    /// <summary>
    /// Used by the field listing to check that a given application id exists before filtering by
    /// it.
    /// </summary>
    private readonly IApplicationRepository _appRepo;
    private readonly IEtlLoadingService _etlLoadingService;

    /// <summary>
    /// Most dependencies go straight to the base controller, which exposes them as Db,
    /// ResourceService, EtlService, UsersService and the other members used below. Only the extra
    /// localizer, logger, trace logger, application repository and loading service are kept in this
    /// class.
    /// </summary>
    public EtlApiController(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<EtlApiController> localizer,
        IStringLocalizer<DataSourcesApiController> dataSourcesLocalizer,
        IUsersService usersService,
        IResourceService resourceService,
        IStringLocalizer<SharedResource> localizerShared,
        ILogger<EtlApiController> logger,
        IEtlService etlService,
        IDataSetsService dataSetsService,
        IDataHandlersService dataHandlersService,
        IQueryDataService queryDataService,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        IBackgroundProcessing backgroundProcessing,
        IApplicationRepository appRepo,
        IEtlTransformationsService etlTransformationsService,
        IEtlLoadingService etlLoadingService)
        : base(db, resourceService, etlService, localizerShared, usersService, localizer, backgroundProcessing, dataSetsService, dataHandlersService, queryDataService, etlTransformationsService)
    {
        _dataSourcesLocalizer = dataSourcesLocalizer;
        _logger = logger;
        _traceEventsLogger = traceEventsLogger;
        _appRepo = appRepo;
        _etlLoadingService = etlLoadingService;
    }

    /// <summary>
    /// Получение трансформаций для источника данных с заданным ID
    /// </summary>
    /// <remarks>
    /// Пример запроса:
    ///
    ///     GET /etl-set-transformations?dataset_id=71
    ///
    /// </remarks>
    /// <response code="200">Данные запроса</response>
    /// <response code="403">Доступ запрещен</response>
    /// <response code="404">Трансформации не найдены</response>
    [ApiMethodDescription(ApiMethodNames.EtlSetTransformationsGetId)]
    [ApiAccessesDescription(ApiAccessesNames.DataSetResourceRead)]
    [HttpGet("etl-set-transformations")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Update)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(IEnumerable<DataSetTransformationViewModel>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetEtlTransformations(
        [FromQuery(Name = "dataset_id")] int datasetId, CancellationToken cToken)
    {
        // The attributes above carry the route, the dataset_id query binding and the documented
        // responses; the work itself is done by the base implementation.
        return base.GetEtlTransformations(datasetId, cToken);
    }

    /// <summary>
    /// Получить представление данных источника данных для проверки трансформаций с учетом параметров
    /// </summary>
    /// <response code="200">Данные запроса</response>
    /// <response code="400">Невалидное тело запроса</response>
    /// <response code="401">Токен авторизации устарел</response>
    /// <response code="403">Доступ запрещен</response>
    /// <response code="404">Сущность не найдена</response>
    /// <response code="502">Ошибка при получении данных из источника данных</response>
    [ApiMethodDescription(ApiMethodNames.EtlSetCheckTransformations)]
    [ApiAccessesDescription(ApiAccessesNames.DataSetResourceRead)]
    [HttpPost("etl-set-check-transformations")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Update)]
    [ProducesResponseType(typeof(EtlQueryResultResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [TraceEventsCollecting]
    public async Task<IActionResult> CheckTransformationsAsync([FromBody] TransformationCheckViewModel model, int authStep,
        CancellationToken cToken)
    {
        // Update rights, not just Read, are required on the data set named in the body, and this
        // check runs before that data set is loaded.
        var isEditAccessible = await ResourceService
            .IsResourceAccessible(User, ResourceType.DataSet, model.DataSetId.ToString(), ZaldeTecOperations.Update, cToken: cToken);

        if (!isEditAccessible)
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
        }

        // Declared outside the try block so the query step further down uses whatever the loading
        // block settled on.
        DataSource? dataSource;
        DataSet? dataSet;
        try
        {
            // The data source is loaded with its parameters because the warehouse handler is
            // created from it later; attaching it to the data set lets GetDataResponseAsync read
            // its category.
            dataSet = await Db.DataSets.FirstOrDefaultAsync(x => x.Id == model.DataSetId, cToken);
            dataSource = await Db.DataSources
                .Include(x => x.Parameters)
                .FirstOrDefaultAsync(x => x.Id == dataSet.DataSourceId, cToken);

            dataSet.DataSource = dataSource;

            // Collects the target data set id of every join and union step, duplicates included; a
            // step of either type must carry a target id, because .Value is read directly.
            var joinUnionDataSetIds = model.Transformations
                .Where(t => t.TransformationType == DataSetTransformationType.join ||
                            t.TransformationType == DataSetTransformationType.union)
                .Select(t => t.TransformationParams.TargetDataSetId!.Value)
                .ToArray();
            // Maps each distinct target id to the sort order of the first step that uses it.
            // Example: a join to 5 with sort_order 2, a union to 9 with sort_order 1 and a join to
            // 5 with sort_order 4 give {5: 2, 9: 1}.
            var joinUnionTransformationsOrder = model.Transformations
                .Where(t => t.TransformationType == DataSetTransformationType.join ||
                            t.TransformationType == DataSetTransformationType.union)
                .GroupBy(t => t.TransformationParams.TargetDataSetId)
                .Select(s => s.First())
                .ToDictionary(k => NullableDataSetIdToNotNullable(k.TransformationParams.TargetDataSetId), v => v.SortOrder);

            // Если в преобразованиях есть датасеты для объединения, то фильтруем
            // подходящие под объединение датасеты по sort_order в разрезе заданной
            // трансформации
            if (joinUnionDataSetIds.Length > 0)
            {
                // The caller must be able to read every distinct join or union target; the first
                // target that cannot be read ends the request with 403.
                foreach (var joinUnionDataSetId in joinUnionDataSetIds.Distinct())
                {
                    var isTargetReadAccessible = await ResourceService
                        .IsResourceAccessible(User, ResourceType.DataSet, joinUnionDataSetId.ToString(), ZaldeTecOperations.Read, cToken: cToken);

                    if (!isTargetReadAccessible)
                    {
                        return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
                    }
                }

                // Loaded without tracking because these rows are only used to pick which data set
                // the preview runs against.
                var joinUnionDataSets = await Db.DataSets
                    .AsNoTracking()
                    .Where(ds => joinUnionDataSetIds.Contains(ds.Id))
                    .ToArrayAsync(cToken);

                // The preview then runs against the target with the lowest sort order instead of
                // the requested data set; with the map above, that is data set 9. If none of the
                // ids exist, First throws the "Sequence contains no elements" error, which the
                // filter below turns into 404.
                dataSet = joinUnionDataSets
                    .OrderBy(o => joinUnionTransformationsOrder[o.Id])
                    .First();
            }
        }
        catch (InvalidOperationException e)
            when (e.Message.Contains("Sequence contains no elements"))
        {
            // Reached only through the message filter on InvalidOperationException, which is how
            // an empty result from First in this block is recognized.
            return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(), StatusCodes.Status404NotFound);
        }
        catch (Exception e)
        {
            // Any other failure while loading entities or reading transformation parameters is
            // logged at trace level and returned as 400 with the raw exception message.
            _logger.LogTrace("{Message}", e.Message);
            return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
        }

        // A data source without its own timeout gets the warehouse maximum. The value is set on
        // the in-memory entity before the handler is created from it, and this method does not
        // call SaveChanges.
        if (dataSource.DefaultTimeout == null)
            dataSource.DefaultTimeout = DataWarehouseConstants.DATA_WAREHOUSE_QUERY_EXECUTION_TIME_MAX_LIMIT_SECONDS;

        try
        {
            // The data set here may be a join or union target chosen above, while the data source
            // stays the one loaded for the requested data set.
            return new JsonResult(await GetDataResponseAsync(DataHandlersService.GetDataWarehouseHandler(dataSource), dataSet, model, cToken: cToken));
        }
        catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
        {
            _logger.LogTrace("Redirect to get TGS for external service.");
            // The redirect carries authStep=2, the data set id and the memory key from the
            // exception. RedirectPreserveMethod answers 307, so the client repeats the POST with
            // the same method and body.
            return RedirectPreserveMethod($"/api/v0/check-transformations-token?authStep=2&dataSetId={model.DataSetId}&memoryKey={ex.MemoryKey}");
        }
        catch (Exception e) when (IsClickHouseServerExceptionInDataset(e, out var clickHouseServerException))
        {
            // Filter order matters here. Token redirects are handled first, then ClickHouse server
            // errors thrown directly or wrapped in DataSetIsNotLoadedException, and only then the
            // general handler. ClickHouse errors are told apart by substrings of the server
            // message.
            var queryExecutionTimeout = DataWarehouseConstants.ClickHouseQueryExecutionTimeout.Value;

            if (clickHouseServerException.Message.Contains("memory limit exceeded"))
                return ResponseHelper.ErrorResponse(LocalizerShared["Transformation.MemoryLimitExceeded"], StatusCodes.Status500InternalServerError);
            if (clickHouseServerException.Message.Contains("Timeout exceeded"))
                return ResponseHelper.ErrorResponse(string.Format(LocalizerShared["Transformation.QueryExecutionTimeout"], dataSource.DefaultTimeout ?? queryExecutionTimeout.TotalSeconds), StatusCodes.Status500InternalServerError, clickHouseServerException.Message);
            else
                return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status500InternalServerError);
        }
        catch (Exception e)
        {
            // Remaining errors are mapped by type: cyclic query building and already-exists errors
            // give 400, an expired Kerberos ticket gives 401, and every other error is answered as
            // an upstream failure with 502.
            _logger.LogTrace("{Message}", e.Message);
            if (e is ZaldeTec.DataHandlers.Exceptions.QueryBuildingCyclingException || e is AlreadyExistsException)
            {
                return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
            }
            else if (e is KerberosTicketExpiredException)
            {
                return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status401Unauthorized);
            }
            else
                return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>
    /// Looks through at most one level of wrapping: the exception is either a
    /// ClickHouseServerException itself or the direct inner exception of a
    /// DataSetIsNotLoadedException. Deeper nesting, or any other wrapper, returns false and falls
    /// through to the general handler.
    /// </summary>
    private static bool IsClickHouseServerExceptionInDataset(Exception e, out ClickHouseServerException? clickHouseServerException)
    {
        clickHouseServerException = null;
        if (e is ClickHouseServerException chex)
        {
            clickHouseServerException = chex;
            return true;
        }

        if (e is DataSetIsNotLoadedException dslex && dslex.InnerException is ClickHouseServerException innerChex)
        {
            clickHouseServerException = innerChex;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Обработка проверки наборов данных при parquet-файлов при отсутствии данных
    /// </summary>
    private async Task<IActionResult> ReloadDataForFolderDataSourceAsync(DataSource dataSource, DataSet dataSet, Exception e)
    {
        if (dataSource.Category == DataSourceCategory.GoogleApiClient)
        {
            try
            {
                await DataHandlersService.GetDefaultStorableHandler().LoadFolderDataIntoTempTableAsync(dataSet);
                return RedirectPreserveMethod("/api/v0/etl-set-check-transformations");
            }
            catch (Exceptions.Concrete.DatabaseNotExistException)
            {
                return ResponseHelper.ErrorResponse(_dataSourcesLocalizer["DatabaseNotExist"], StatusCodes.Status404NotFound);
            }
            catch (FileNotFoundException)
            {
                return ResponseHelper.ErrorResponse(_dataSourcesLocalizer["FileNotFound"], StatusCodes.Status404NotFound);
            }
            catch (DirectoryNotFoundException)
            {
                return ResponseHelper.ErrorResponse(_dataSourcesLocalizer["DirectoryNotFound"], StatusCodes.Status404NotFound);
            }
            catch (FileHasNoRecordsException)
            {
                return ResponseHelper.ErrorResponse(_dataSourcesLocalizer["FileHasNoRecords"], StatusCodes.Status404NotFound);
            }
            catch (ArgumentOutOfRangeException)
            {
                return ResponseHelper.ErrorResponse(_dataSourcesLocalizer["FileHasNoRecords"], StatusCodes.Status404NotFound);
            }
            catch (Exception)
            {
                return ResponseHelper.ErrorResponse($"{_dataSourcesLocalizer["DataLoadErrorOccured"]}: {e.Message}",
                                                    StatusCodes.Status500InternalServerError);
            }
        }
        else if (dataSource.Category == DataSourceCategory.LocalFolder)
        {
            return ResponseHelper.ErrorResponse(_dataSourcesLocalizer["FileNotFound"], StatusCodes.Status502BadGateway);
        }

        return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status502BadGateway);
    }

    /// <summary>
    /// Fills in Culture and Pattern on change_type steps whose new type is one of the three
    /// datetime types, by probing the first row of the raw sample. It writes into the model's own
    /// transformation parameters, so it has to run before the transformed query is built.
    /// </summary>
    private static void HandleChangeTypeTransformations(TransformationCheckViewModel? model, EtlQueryResult queryResult)
    {
        // An empty sample leaves every step untouched, so the query is built with whatever culture
        // and pattern the request sent.
        if (queryResult.Result.Any())
        {
            var fields = queryResult.Fields.ToList();
            // Values of the first row are read in the same order as Fields, so a column's index in
            // the field list is also its index here.
            var parseValues = queryResult.Result[0].Values.ToList();
            var changeTypeTransformations = model?.Transformations
                   ?.Where(t => t.TransformationType == DataSetTransformationType.change_type &&
                                                        (t.TransformationParams.NewType == DataSetFieldDataType.Datetime ||
                                                         t.TransformationParams.NewType == DataSetFieldDataType.DatetimeSec ||
                                                         t.TransformationParams.NewType == DataSetFieldDataType.DatetimeMs))
                   .Select(t => t.TransformationParams)
                   .ToList();

            if (changeTypeTransformations is not null)
            {
                foreach (var transformation in changeTypeTransformations)
                {
                    // A step whose column is not in the sample, or whose sample value is not a
                    // string (null included), keeps its settings.
                    var index = fields.FindIndex(f => f.ColumnName == transformation.ColumnName);
                    if (index > -1)
                    {
                        var suitableDateTimeString = parseValues[index] as string;

                        if (suitableDateTimeString is not null)
                        {
                            // Cultures are tried in the order of SUPPORTED_CULTURES, and the first
                            // one that parses wins. Example: a value that parses under both the
                            // first and the second culture is given the first.
                            foreach (var culture in Constants.SUPPORTED_CULTURES)
                            {
                                if (DateTime.TryParse(suitableDateTimeString, culture, out var dateTime))
                                {
                                    transformation.Culture = culture.ToString();
                                    // Pattern becomes null when no known pattern matches, even
                                    // though Culture has already been set for that step.
                                    transformation.Pattern = Parser.TryGetDateTimePattern(suitableDateTimeString, culture, out string matchedPattern)
                                        ? matchedPattern
                                        : null;

                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marked obsolete but still routed: it checks Update rights on the data set, loads the ETL
    /// table and its data source, and asks DataSetsService to start the transfer.
    /// </summary>
    [Obsolete("Перегрузка запускается в методах POST и PUT dataset/{id}")]
    [ApiMethodDescription(ApiMethodNames.EtlTransferStart)]
    [ApiAccessesDescription(ApiAccessesNames.DataSetResourceRead)]
    [HttpPost("etl-transfer-start")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Update)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    public async Task<IActionResult> StartEtlTransfer([FromBody] StartEtlTransferViewModel input,
        CancellationToken cToken)
    {
        var hasAccess = await ResourceService.IsResourceAccessible(User, ResourceType.DataSet, input.DatasetId.ToString(),
            ZaldeTecOperations.Update, cToken: cToken);
        if (!hasAccess)
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
        }

        // The user id is resolved from the identity name before the try block, so this lookup is
        // not covered by the 409 mapping below.
        var userId = await UsersService.GetUserIdByName(User.Identity.Name);
        try
        {
            // The ETL table is looked up by the same id as the data set. Its data source id is
            // resolved through EtlHelper, and the source is then loaded together with its
            // parameters.
            var etlTable = await Db.EtlTables
                .FirstOrDefaultAsync(f => f.Id == input.DatasetId, cToken);
            var datasourceId = EtlHelper.GetDataSourceId(etlTable, true);

            etlTable.DataSource = await Db.DataSources.Include(x => x.Parameters)
                .FirstAsync(x => x.Id == datasourceId, cToken);

            await DataSetsService.StartEtlTransferAsync(etlTable, userId, User.Identity.Name, false, cToken);
        }
        catch (InvalidOperationException)
        {
            // Every InvalidOperationException from the block becomes 409 with the data-is-loading
            // message, including the one FirstAsync throws when the data source row does not
            // exist.
            return new JsonResult(new ErrorResponse(LocalizerShared["DataIsLoading"].ToString()))
            {
                StatusCode = StatusCodes.Status409Conflict
            };
        }

        // Success only means the transfer was started; the reply text comes from the controller's
        // own localizer rather than the shared one.
        return Ok(new SuccessResponse(Localizer["TransformationStart"].ToString()));
    }

    /// <summary>
    /// Получить список уникальных значений колонки набора данных/таблицы ETL
    /// </summary>
    /// <remarks>
    /// Пример запроса:
    ///
    ///     POST /filter-options-etl
    ///     {
    ///     "dataset_id": 51,
    ///     "column_name": "address",
    ///     "column_type": "String",
    ///     "depended_filters": {
    ///         "operator": "and",
    ///         "filters": [
    ///         {
    ///            "column_name": "address",
    ///            "column_type": "String",
    ///            "values": [
    ///                "mail.com"
    ///            ],
    ///            "operator": "includes",
    ///            "case_sensitive": true
    ///         }
    ///     }
    ///}
    ///
    /// </remarks>
    /// <response code="200">Данные запроса</response>
    /// <response code="400">Ошибка выполнения запроса</response>
    /// <response code="403">Доступ запрещен</response>
    /// <response code="404">Сущность не найдена</response>
    /// <response code="500">Ошибка сервера</response>
    [ApiMethodDescription(ApiMethodNames.FilterOptionsEtl)]
    [ApiAccessesDescription(ApiAccessesNames.DataSetResourceRead)]
    [HttpPost("filter-options-etl")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Update)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(FilterOptionsEtlViewModelPaginator), StatusCodes.Status200OK)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetFilterOptions(
        [FromBody] FilterOptionsEtlPaginator filterOptionsEtlPaginator, CancellationToken cToken)
    {
        // Update rights on the data set are required. The data source named separately in the same
        // input is then loaded to choose how the values are read.
        var hasAccess = await ResourceService
            .IsResourceAccessible(User, ResourceType.DataSet, filterOptionsEtlPaginator.FilterOptionsEtlInput.DataSetId.ToString(),
            ZaldeTecOperations.Update, cToken: cToken);
        if (!hasAccess)
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
        }

        var dataSource = await Db.DataSources
            .Include(i => i.Parameters)
            .FirstOrDefaultAsync(f => f.Id == filterOptionsEtlPaginator.FilterOptionsEtlInput.DataSourceId, cToken);

        if (dataSource == null)
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString(), StatusCodes.Status404NotFound);
        }

        Core.Operations.IOperationResult<EtlFilterViewModel>? result = null;
        var dSet = await Db.DataSets.FirstOrDefaultAsync(dset => dset.Id == filterOptionsEtlPaginator.FilterOptionsEtlInput.DataSetId, cToken) ?? null;
        if (dSet == null)
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].Value, StatusCodes.Status404NotFound);
        }

        // Sources of category GoogleApiClient are read through the folder-specific filter query,
        // and every other category uses the general one; both results are judged by Status below.
        if (dataSource.Category == DataSourceCategory.GoogleApiClient)
        {
            result = await EtlService.GetFolderFilterValuesAsync(dSet, filterOptionsEtlPaginator, cToken);
        }
        else
        {
            result = await EtlService.GetFilterValuesAsync(dSet, filterOptionsEtlPaginator, cToken);
        }

        switch (result.Status)
        {
            case StatusOperation.Success:
                // TotalCount is the size of the returned value collection, and the pager values
                // are copied from the request, not computed here.
                var filterEtl = result.Result;

                return new JsonResult(
                new FilterOptionsEtlViewModelPaginator
                {
                    TotalCount = filterEtl.Count,
                    Pager = new Pager
                    {
                        CurrentPage = filterOptionsEtlPaginator.Pager.CurrentPage,
                        CountOnPage = filterOptionsEtlPaginator.Pager.CountOnPage
                    },
                    SearchText = filterOptionsEtlPaginator.SearchText,
                    EtlFilterViewModel = filterEtl
                });
            case StatusOperation.Failed:
                var ex = result.Exception;
                switch (ex)
                {
                    case ClickHouseServerException clickHouseServerException:
                        // ClickHouse error code 241 is answered with 502, and every other
                        // ClickHouse error code with 500.
                        var httpStatus = clickHouseServerException.ErrorCode == 241 ?
                            StatusCodes.Status502BadGateway : StatusCodes.Status500InternalServerError;

                        return ResponseHelper.ErrorResponse(clickHouseServerException.Message, httpStatus);
                    case HttpRequestException httpRequestException:
                        return ResponseHelper.ErrorResponse(httpRequestException.Message,
                            StatusCodes.Status500InternalServerError);
                    // A missing token with the redirect action sends the client to the token
                    // creation endpoint with this endpoint as the callback; the 307 from
                    // RedirectPreserveMethod keeps the POST body.
                    case TokenMissingException { Action: ActionReceiveToken.Redirect } tokenException:
                        _logger.LogTrace("Redirect to get TGS for external service.");
                        return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/filter-options-etl&memoryKey={tokenException.MemoryKey}");
                    default:
                        // Any other exception type is reported as 400 with its message.
                        return ResponseHelper.ErrorResponse(result.Exception.Message, StatusCodes.Status400BadRequest);
                }
            default:
                // A status other than Success or Failed is not handled and surfaces as an
                // ArgumentOutOfRangeException.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Получить информацию о расписании обновления ETL
    /// </summary>
    /// <remarks>
    /// Пример запроса:
    ///
    ///     GET /etl-set-cron?dataset_id=69
    ///
    /// </remarks>
    /// <response code="200">Данные запроса</response>
    /// <response code="403">Доступ запрещен</response>
    /// <response code="404">Сущность не найдена</response>
    [ApiMethodDescription(ApiMethodNames.EtlSetCronGetId)]
    [ApiAccessesDescription(ApiAccessesNames.DataSetResourceWrite)]
    [ApiAccessesDescription(ApiAccessesNames.DataSourceResourceRead)]
    [HttpGet("etl-set-cron")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read, AllowOperationType.Update)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(DataSetSchedulerViewModel), StatusCodes.Status200OK)]
    public Task<IActionResult> GetEtlScheduler([FromQuery] int datasetId, CancellationToken cToken)
    {
        // Binding, access metadata and documentation are on this method; the schedule is read by
        // the base implementation.
        return base.GetEtlScheduler(datasetId, cToken);
    }

    /// <summary>
    /// Создание или изменение расписания обновления ETL
    /// </summary>
    /// <remarks>
    /// Пример запроса:
    ///
    ///     POST /etl-set-cron
    ///     {
    ///         "cron": "* * * * *",
    ///         "dataset_id": 69
    ///     }
    /// </remarks>
    /// <response code="200">Успешное создание или изменение расписания задачи обновления ETL</response>
    /// <response code="400">Невалидное тело запроса</response>
    /// <response code="404">Сущность не найдена</response>
    /// <response code="403">Доступ запрещен</response>
    [ApiMethodDescription(ApiMethodNames.EtlSetCronPost)]
    [ApiAccessesDescription(ApiAccessesNames.DataSetResourceWrite)]
    [ApiAccessesDescription(ApiAccessesNames.DataSourceResourceRead)]
    [HttpPost("etl-set-cron")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [CommunityAccess]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read, AllowOperationType.Update)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [Consumes(typeof(DataSetSchedulerViewModel), "application/json")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public Task<IActionResult> CreateOrChangeEtlScheduler(
        [FromBody] DataSetSchedulerViewModel inputModel, CancellationToken cToken)
    {
        // Delegates to the base implementation; the CommunityAccess attribute and the Consumes
        // attribute for DataSetSchedulerViewModel apply to this route.
        return base.CreateOrChangeEtlScheduler(inputModel, cToken);
    }

    /// <summary>
    /// Получения истории запусков ETL для источника данных по ID
    /// </summary>
    /// <remarks>
    /// Пример запроса:
    ///
    ///     GET /etl-load-history?dataset_id=84
    ///
    /// </remarks>
    /// <response code="200">Данные запроса</response>
    /// <response code="400">Невалидное тело запроса</response>
    /// <response code="403">Доступ запрещен</response>
    /// <response code="404">Сущность не найдена</response>
    [ApiMethodDescription(ApiMethodNames.EtlLoadHistoryGetDatasetId)]
    [HttpGet("etl-load-history")]
    [ApiAccessesDescription(ApiAccessesNames.DataSetResourceRead, ApiAccessesNames.DataSetResourceWrite)]
    [ApiAccessesDescription(ApiAccessesNames.DataSourceResourceRead)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read, AllowOperationType.Update)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ProducesResponseType(typeof(List<DataSetEtlLoadHistoryViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetEtlLoadHistory([FromQuery(Name = "dataset_id")] int datasetId, CancellationToken cToken)
    {
        #region ETL Validation
        // The data set is loaded first, so a missing id gives 404 before any access check runs.
        var dataSet = await Db.DataSets.FirstOrDefaultAsync(x => x.Id == datasetId, cToken);
        if (dataSet == null)
        {
            return ResponseHelper
            .ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(),
                StatusCodes.Status404NotFound);
        }

        // Three checks joined with &&: Read and Update on the data set, then Read on its data
        // source. Evaluation stops at the first check that fails, and any failure gives 403.
        var hasAccess = await ResourceService.IsResourceAccessible(User, ResourceType.DataSet, dataSet.Id.ToString(),
                        ZaldeTecOperations.Read, cToken: cToken)
                        && await ResourceService.IsResourceAccessible(User, ResourceType.DataSet, dataSet.Id.ToString(),
                        ZaldeTecOperations.Update, cToken: cToken)
                        && await ResourceService.IsResourceAccessible(User, ResourceType.DataSource, dataSet.DataSourceId.ToString(),
                        ZaldeTecOperations.Read, cToken: cToken);
        if (!hasAccess)
        {
            return ResponseHelper
            .ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                StatusCodes.Status403Forbidden);
        }
        #endregion
        try
        {

            // Any exception from the history query, cancellation included, is returned as 400 with
            // its message.
            var viewModel = await EtlService.GetDataSetEtlLoadHistory(datasetId, cToken);
            return Ok(viewModel);
        }
        catch (Exception e)
        {
            return BadRequest(new ErrorResponse(e.Message));
        }
    }

    /// <summary>
    /// Получение списка полей запрашиваемого типа(ов) из набора(ов) данных(ETL-таблиц)
    /// </summary>
    /// <remarks>
    /// Пример запроса:
    ///
    ///     GET /etl-set-field-list?types=datetime
    ///
    /// </remarks>
    /// <response code="200">Данные запроса</response>
    /// <response code="400">Указанный тип полей не поддерживается</response>
    [ApiMethodDescription(ApiMethodNames.EtlSetFieldListGet)]
    [ApiAccessesDescription(ApiAccessesNames.DataSetResourceRead)]
    [HttpGet("etl-set-field-list")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [ProducesResponseType(typeof(GetDataSetFieldsByTypesViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> GetDataSetFieldsByTypesAsync([FromQuery(Name = "types")] string? inputTypesAsString,
        [FromQuery(Name = "application_id")] Guid? appId,
        CancellationToken cToken)
    {
        // The type filter is matched case-insensitively against enum names. Example: "DateTime,
        // string ,datetime" becomes ["datetime", "string"] after trimming, lowering and removing
        // duplicates.
        var allTypes = Enum.GetValues<DataSetFieldDataType>();

        DataSetFieldDataType[] parsedInputTypes;

        // A missing types parameter means every field type.
        if (inputTypesAsString == null)
        {
            parsedInputTypes = allTypes;
        }
        else
        {
            var inputTypes = inputTypesAsString.Split(',').Select(type => type.Trim().ToLower()).Distinct().ToArray();
            foreach (var inputType in inputTypes)
            {
                // After lowering, each token must match some enum name exactly, and the first
                // token that matches none returns 400 naming it. An empty parameter, or one ending
                // in a comma such as "datetime,", yields an empty token and is rejected the same
                // way.
                if (allTypes.All(type => type.ToString().ToLower() != inputType))
                {
                    return new JsonResult(new ErrorResponse(LocalizerShared["WrongType", inputType].ToString()))
                    { StatusCode = StatusCodes.Status400BadRequest };
                }
            }

            // The resulting array follows the order of Enum.GetValues, not the order typed in the
            // query.
            parsedInputTypes = allTypes.Where(type => inputTypes.Contains(type.ToString().ToLower())).ToArray();
        }

        // Without application_id, the query covers every data set linked to any application;
        // fields of data sets that have no ApplicationDataSets row are never returned.
        IQueryable<ApplicationDataSet> applicationDataSets = Db.ApplicationDataSets;

        if (appId != null)
        {
            // An unknown application id gives 404; a known one narrows the links to that
            // application.
            var application = await _appRepo.GetAppOrDefaultAsync(appId.Value, cToken);
            if (application == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"], StatusCodes.Status404NotFound);
            }

            applicationDataSets = applicationDataSets.Where(ads => ads.ApplicationId == application.Id);
        }

        // These IQueryables are not run yet; EF Core composes the data set id subquery and the
        // type filter into the single query that ToArrayAsync executes.
        var dataSetIds = applicationDataSets.Select(ads => ads.DataSetId);

        // DataSet is included so that a display name can be built for each field in the
        // projection.
        var fields = Db.DataSetFields
            .Include(f => f.DataSet)
            .Where(f => dataSetIds.Contains(f.EtlTableId) && parsedInputTypes.Contains(f.DataType));

        var result = new GetDataSetFieldsByTypesViewModel
        {
            Fields = await fields.Select(f => new Field
            {
                Id = f.Id,
                Name = f.ColumnAlias,
                SetId = f.EtlTableId,
                SetName = NamingHelper.GetDataSetDisplayName(f.DataSet)
            }).ToArrayAsync(cToken)
        };

        return Ok(result);
    }

    /// <summary>
    /// Получение схемы для заданного источника данных
    /// </summary>
    /// <response code="200">Данные запроса</response>
    /// <response code="403">Доступ запрещен</response>
    /// <response code="404">Схема не найдена</response>
    /// <response code="502">Ошибка при получении данных из источника данных</response>
    [ApiMethodDescription(ApiMethodNames.EtlDataSetSchemas)]
    [ApiAccessesDescription(ApiAccessesNames.DataSourceResourceRead)]
    [HttpGet("dataset-schemas")]
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
    [ProducesResponseType(typeof(IEnumerable<DataSourceSchemaTreeViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetDataSetSchemasAsync(
        [FromQuery(Name = "datasource_id")] int datasourceId, CancellationToken cToken)
    {
        // A missing source gives 404 before the access check, and that check is made with the
        // current user id rather than the principal.
        var dataSource = await Db.DataSources
            .AsNoTracking()
            .Include(x => x.Parameters)
            .FirstOrDefaultAsync(ds => ds.Id == datasourceId, cToken);

        if (dataSource == null)
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString(),
                StatusCodes.Status404NotFound);
        }

        var userId = await UsersService.GetCurrentUserIdAsync(cToken);

        var hasAccess = await ResourceService
            .IsResourceAccessible(userId, ResourceType.DataSource, dataSource.Id.ToString(), ZaldeTecOperations.Read,
                cToken: cToken);

        if (!hasAccess)
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                StatusCodes.Status403Forbidden);
        }

        try
        {
            // Only a missing-token exception with the redirect action is handled; any other
            // failure while building the schema tree propagates out of this method.
            var result = await EtlService.GetSchemaTreeAsync(datasourceId, cToken);
            return Ok(result);
        }
        catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
        {
            _logger.LogTrace("Redirect to get TGS for external service.");
            // The callback link points back to this endpoint with the same datasource_id, so the
            // schema request can be repeated once a token exists.
            return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/dataset-schemas?datasource_id={datasourceId}&memoryKey={ex.MemoryKey}");
        }
    }

    /// <summary>
    /// Построение и выполнение запроса проверки трансформаций для набора данных
    /// </summary>
    private async Task<EtlQueryResultResponse> GetDataResponseAsync(IDataWarehouse dataWarehouse, DataSet dataSet, TransformationCheckViewModel model,
        bool orderBy = false, CancellationToken cToken = default)
    {
        // All four arguments and the data set's DataSource must be set; otherwise an
        // ArgumentNullException is thrown, which the calling action maps to 502.
        ArgumentNullException.ThrowIfNull(dataWarehouse, nameof(dataWarehouse));
        ArgumentNullException.ThrowIfNull(dataSet, nameof(dataSet));
        ArgumentNullException.ThrowIfNull(dataSet.DataSource, nameof(dataSet.DataSource));
        ArgumentNullException.ThrowIfNull(model, nameof(model));

        QueryBuilder query = null;
        List<DataSetFieldViewModel> fields;

        // For GoogleApiClient sources the data set id is passed to GetTempTableQuery as the
        // discriminator; other sources pass null and are addressed by data source id alone.
        var isFolderDataSource = dataSet.DataSource.Category == DataSourceCategory.GoogleApiClient;

        using (var mScopeQueryConstruction = _traceEventsLogger.DeriveTraceEventsLogScope("Construct check transformations query"))
        {
            query = await dataWarehouse.GetTempTableQuery(dataSet.DataSourceId,
                discriminator: isFolderDataSource ? dataSet.Id : null, orderBy);

            var connectionString = dataWarehouse.GetDataWarehouseConnectionString();

            // A first run of the untransformed query supplies the column list and the first row
            // used for datetime detection.
            var dataSetCachedBeforeNames = (await dataWarehouse.GetDataWarehouseQueryResult(query, 1, true, cToken))
                .QueryData.ToEtlQueryResult();

            // Must run before ConstructQueryByTransformations, because it writes the detected
            // culture and pattern into model.Transformations, which that call reads.
            HandleChangeTypeTransformations(model, dataSetCachedBeforeNames);

            fields = dataSetCachedBeforeNames.Fields.ToList();

            // The query is rebuilt from the raw query, the data source, the sampled fields and the
            // model's transformations, using the connection string fetched once above.
            query = await dataWarehouse.ConstructQueryByTransformations(query, dataSet.DataSource, fields,
                model.Transformations, connectionString, true, cToken: cToken);

            // The final query text is logged inside the construction scope, which closes before
            // execution starts.
            mScopeQueryConstruction.Log($"Result query: {query}");
        }

        using var mScopeExec = _traceEventsLogger.DeriveTraceEventsLogScope("Execute check transformations query");

        // Execution goes through QueryDataService with the data set, at most 100 rows and the
        // timeout enabled; the executed query text comes back with the data.
        var data =
            await QueryDataService.GetQueryResultAsync(dataSet, query, limit: 100, timeout: true, cToken: cToken);

        // Long string values are cut to a maximum length in place, before the data is converted.
        data.QueryData.TrimStringValuesByMaxLength();

        // The conversion uses the fields read in the first phase as its column description.
        var result = data.QueryData.ToEtlQueryResult(fields.ToArray());

        return new EtlQueryResultResponse { Data = result, QueryString = data.ExecutedQueryString };
    }

    /// <summary>
    /// Turns a null target id into DataSetIdIsNullException, which the calling action's general
    /// handler reports as 400.
    /// </summary>
    private static int NullableDataSetIdToNotNullable(int? value)
    {
        if (value.HasValue)
        {
            return value.Value;
        }
        else
        {
            throw new DataSetIdIsNullException();
        }
    }
}

/*
 * Exposes data-set endpoints under api/v0 as one part of a partial ASP.NET Core controller that
 * requires a Bearer token and a blocked-token check. The constructor splits its dependencies:
 * fifteen go to DataSetsApiControllerBase and the rest are kept in fields here. Most actions hide
 * a base method with `new` and pass their arguments straight through, so the routing and response
 * attributes declared here describe endpoints whose logic lives in the base. CreateDataSet and
 * DeleteDataSet turn a service operation's status into an HTTP status code. GetDataSetFields reads
 * the application and data set from the database, checks read access on both, and returns the
 * fields sorted by alias.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.ApiControllers.Accesses;
using ZaldeTec.Core.Attributes;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DataHandlers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Expressions;
using ZaldeTec.Core.Expressions.SourceTree;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.DataStore.DataHandlers.DataHandlersSettings;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.AdditionalModels;
using ZaldeTec.SerializationTypes.DataSet;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Etl;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.Utilites;
using ZaldeTec.ViewModels.DataHandler;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.SubDataset;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers.DataSets;

[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("DataSets API")]
public sealed partial class DataSetsApiController :
    DataSetsApiControllerBase
{
    /// <summary>
    /// Dependencies that this class keeps for itself rather than passing to the base; each is
    /// assigned once, in the constructor.
    /// </summary>
    private IRestrictionsService _restrictionsService;
    private ILicensesService _licensesService;
    private ILogger<DataSetsApiController> _logger;
    private IDataConfigService _dataConfigService;
    private IWarningsCollectingService _warningsCollectingService;
    private IDataSourceService _dataSourceService;
    private IRequestId _requestId;
    private ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private IJwtSecurityTokenService _jwtSecurityTokenService;
    private ITicketUserAccessChecker _ticketUserAccessChecker;
    private ITicketUserProvider _ticketUserProvider;
    private IApplicationDataContainer _applicationDataContainer;
    private IApplicationModifiedInfoService _appModifiedInfoService;
    private ISectionAccessTablesService _sectionAccessTablesService;
    private ICalendarDataSetsService _calendarDataSetsService;
    private IMetaInfoService _metaInfoService;
    /// <summary>
    /// Set from the persistent data service's graph schema options; the field holds a reference to
    /// that list, not a copy.
    /// </summary>
    private readonly List<GraphTypeSchema> _graphTypeSchemas;
    private readonly ModelService _modelService;

    /// <summary>
    /// Base arguments are passed by position, so their order must follow the base constructor's
    /// signature, not the order of this parameter list. persistentDataService is read only in the
    /// constructor.
    /// </summary>
    public DataSetsApiController(
        ZaldeTecDatabaseContext db,
        IDataSetsService dataSetsService,
        IDataHandlersService dataHandlersService,
        ISubDatasetsService subDatasetsService,
        IQueryDataService queryDataService,
        IUsersService usersService,
        IStringLocalizer<DataSetsApiController> localizer,
        ResourceServiceProxy resourceService,
        IAuditService auditService,
        IStringLocalizer<SharedResource> localizerShared,
        AutoMapper.IMapper mapper,
        Microsoft.Extensions.Options.IOptions<DatabaseSettings> databaseSettings,
        IRestrictionsService restrictionsService,
        IPersistentDataService persistentDataService,
        ILicensesService licensesService,
        ILogger<DataSetsApiController> logger,
        IDataConfigService dataConfigService,
        IWarningsCollectingService warningsCollectingService,
        IDataSourceService dataSourceService,
        IRequestId requestId,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        IJwtSecurityTokenService jwtSecurityTokenService,
        IAccessCheckerFacade accessCheckerFacade,
        ITicketUserAccessChecker ticketUserAccessChecker,
        ITicketUserProvider ticketUserProvider,
        IApplicationDataContainer applicationDataContainer,
        IZaldeTecContextSequenceService sequenceService,
        IDwhService dwhService,
        IApplicationModifiedInfoService appModifiedInfoService,
        ISectionAccessTablesService sectionAccessTablesService,
        ICalendarDataSetsService calendarDataSetsService,
        IMetaInfoService metaInfoService,
        ModelService modelService)
        : base(
            db,
            dataSetsService,
            dataHandlersService,
            subDatasetsService,
            queryDataService,
            localizer,
            localizerShared,
            accessCheckerFacade,
            auditService,
            mapper,
            resourceService,
            databaseSettings,
            usersService,
            sequenceService,
            dwhService)
    {
        _restrictionsService = restrictionsService;
        _licensesService = licensesService;
        _logger = logger;
        _dataConfigService = dataConfigService;
        _warningsCollectingService = warningsCollectingService;
        _dataSourceService = dataSourceService;
        _requestId = requestId;
        _traceEventsLogger = traceEventsLogger;
        _jwtSecurityTokenService = jwtSecurityTokenService;
        _ticketUserAccessChecker = ticketUserAccessChecker;
        _ticketUserProvider = ticketUserProvider;
        _applicationDataContainer = applicationDataContainer;
        _appModifiedInfoService = appModifiedInfoService;
        _sectionAccessTablesService = sectionAccessTablesService;
        _calendarDataSetsService = calendarDataSetsService;
        _metaInfoService = metaInfoService;
        
        // Only the graph schema list is taken from persistentDataService; the service itself is
        // not stored.
        _graphTypeSchemas = persistentDataService.GraphTypeSchemaOptions.Graphs;
        _modelService = modelService;
    }

    /// <summary>
    /// Получение наборов данных и их полей, с фильтром по модели
    /// </summary>
    /// <remarks>
    /// Для обновляемых наборов данных, нет необходимости передавать обратно ExcludedByStructureFrameworkFields,
    /// и SubDatasets. У обновляемых наборов данных алиасы полей рассчитываются автоматически.
    /// </remarks>
    /// <param name="applicationId">Идентификатор модели</param>
    [HttpGet("datasets")]
    [ProducesResponseType(typeof(DataBodyResponse<List<ReplaceDataSetResponse>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [Obsolete("Использовать API POST api/v0/model/{id}/replaced-datasets/list")]
    public new Task<IActionResult> GetReplaceDataSets(Guid applicationId, CancellationToken cToken)
    {
        // Marked obsolete in favour of the model replaced-datasets list endpoint. The method only
        // forwards to the base, which builds the whole response.
        return base.GetReplaceDataSets(applicationId, cToken);
    }

    /// <summary>
    /// Получение коллекции наборов данных с пагинацией
    /// </summary>
    [HttpPost("datasets")]
    [ProducesResponseType(typeof(PagedList<DataSetViewModel>), StatusCodes.Status200OK)]
    [CheckBlockedTokens]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> GetAllDataSetsPaginator([FromBody] DataSetPageRequest input, CancellationToken cToken)
    {
        // Paging, filtering and access handling are done by the base method; this method only
        // forwards the request body and token.
        return base.GetAllDataSetsPaginator(input, cToken);
    }

    /// <summary>
    /// Получение набора данных по его идентификатору
    /// </summary>
    [HttpGet("dataset/{id}")]
    [ProducesResponseType(typeof(GetDataSetByIdViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> GetDataSetByIdAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        // The id is bound from the route. If the client sends no token, cToken falls back to its
        // default value.
        return base.GetDataSetByIdAsync(id, cToken);
    }

    /// <summary>
    /// Создание набора данных
    /// </summary>
    /// <remarks>
    /// Создавать вычисляемые поля следует в методе /api/v0/expressions после создания набора данных.
    /// </remarks>
    /// <returns>Возвращает в response id созданного набора данных</returns>
    [HttpPost("dataset")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateDataSet(
        [FromBody] DataSetViewModel dataSetInput,
        CancellationToken cancellationToken)
    {
        // The current user is passed along with the input. The operation's Status alone then
        // decides the HTTP response below.
        var dataSetOperation = await DataSetsService.CreateDataSetAsync(dataSetInput, User, cancellationToken);
        // Status mapping: Success gives 200, Error gives 400, Forbidden gives 403, Loading gives
        // 409, and any other status gives 404.
        switch(dataSetOperation.Status)
        {
            case StatusOperation.Success:
                return Ok(
                    new SuccessWithDataResponse<CreateDataSetResponse>(
                        Localizer["DataSetWasCreatedSuccessfully"].ToString(),
                        typeof(CreateDataSetResponse).ToString(), dataSetOperation.Result));
            case StatusOperation.Error:
                // This branch reads dataSetOperation.Exception.Message, so an Error result is
                // expected to carry an exception.
                return BadRequest(new ErrorResponse(dataSetOperation.Exception.Message));
            case StatusOperation.Forbidden:
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString())) { StatusCode = 403 };
            case StatusOperation.Loading:
                // 409 Conflict tells the client that the data is still loading and the request can
                // be retried later.
                return new JsonResult(new ErrorResponse(LocalizerShared["DataIsLoading"].ToString())) { StatusCode = 409 };
            default:
                // Any status not listed above, such as NotFound, ends here with 404.
                return new JsonResult(new ErrorResponse(Localizer["NotFound"].ToString())) { StatusCode = 404 };
        }
    }

    /// <summary>
    /// Изменение набора данных по его идентификатору
    /// </summary>
    [HttpPut("dataset/{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> ChangeDataSet([FromBody] DataSetViewModel dataSetInput, [FromRoute] int id, CancellationToken cancellationToken)
    {
        // The body and the route id are forwarded to the base, which performs the update and
        // builds the response.
        return base.ChangeDataSet(dataSetInput, id, cancellationToken);
    }

    /// <summary>
    /// Удаление набора данных по его идентификатору
    /// </summary>
    [HttpDelete("dataset")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<JsonResult> DeleteDataSet(
        int dataset_id)
    {
        // The route template has no parameter, so dataset_id is bound from the query string, for
        // example DELETE api/v0/dataset?dataset_id=5. Neither the user nor a cancellation token is
        // passed to the service.
        var dsOperation = await DataSetsService.DeleteDataSetAsync(dataset_id);
        switch (dsOperation.Status)
        {
            // On success the response body is an anonymous object with a single Message property.
            case StatusOperation.Success:
                return new JsonResult(new { Message = Localizer["DataSetWasDeletedSuccessfully"] });
            case StatusOperation.Forbidden:
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"])) { StatusCode = 403 };
            // Every status other than Success and Forbidden, including an error, is reported as
            // 404.
            default:
                return new JsonResult(new ErrorResponse(Localizer["DataSetIsNotFound"])) { StatusCode = 404 };
        }
    }

    /// <summary>
    /// Получение типов данных для полей наборов данных
    /// </summary>
    [HttpGet("data-field-datatypes")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new Task<IActionResult> GetDataFieldDataTypes()
    {
        // The base method produces the list of data types. This endpoint declares no access
        // attribute.
        return base.GetDataFieldDataTypes();
    }
        
    /// <summary>
    /// Получение полей набора данных
    /// </summary>
    [HttpGet("dataset-fields")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetDataSetFields(
        int dataset_id, 
        Guid application_id)
    {
        // The application is matched on its public Guid (ExternalId), while the access check
        // further down uses its internal Id. Both lookups use AsNoTracking because nothing is
        // modified.
        var application = await Db.Applications.AsNoTracking()
            .FirstOrDefaultAsync(a => a.ExternalId == application_id);
        if (application == null)
        {
            // JsonResult has no StatusCode here, so the 404 already set on Response is the status
            // the client receives.
            Response.StatusCode = (int) StatusCodes.Status404NotFound;
            return new JsonResult(new { Error = LocalizerShared["ApplicationIsNotFound"].ToString() });
        }

        // Include loads the data set's Fields in the same query, so they are available in memory
        // when the result is projected below.
        var targetDataSet = await Db.DataSets.Include(i => i.Fields).AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == dataset_id);
        if (targetDataSet == null)
        {
            Response.StatusCode = (int) StatusCodes.Status404NotFound;
            return new JsonResult(new { Error = LocalizerShared["DataSetIsNotFound"].ToString() });
        }

        // Both resources must be readable. Because && short-circuits, the application check runs
        // only when the data set check passes. The existence checks come first, so a missing
        // application or data set returns 404 before any access check is made.
        var resultCheck =
            await ResourceService.IsResourceAccessible(User, ResourceType.DataSet, targetDataSet.Id.ToString(), ZaldeTecOperations.Read) &&
            await ResourceService.IsResourceAccessible(User, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Read);
        if (!resultCheck)
        {
            // The status is set on Response in the same way as the 404 branches above.
            Response.StatusCode = 403;
            return new JsonResult(new { Error = LocalizerShared["AccessDenied"].ToString() });
        }

        // Ordering runs in memory with the default string comparer, so it follows the current
        // culture and null aliases come first. For example, aliases "b", null and "a" are returned
        // as null, "a", "b". A data set with no fields returns an empty Data array.
        return new JsonResult(new
        {
            Status = "Success",
            Data = targetDataSet.Fields.Select(s => new
            {
                DataSetFieldId = s.Id,
                FieldType = s.FieldType,
                ColumnName = s.ColumnName,
                Alias = s.ColumnAlias,
                DataType = s.DataType
            }).OrderBy(x => x.Alias).ToArray()
        });
    }
}

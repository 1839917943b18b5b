/*
 * Exposes data set endpoints under api/v0 to callers authenticated with the Bearer scheme:
 * listing, paging, reading one data set, creating, updating and deleting, plus field data types
 * and one data set's fields. Most actions pass their arguments straight to base-class methods.
 * Create and delete call DataSetsService directly and turn its StatusOperation into an HTTP status
 * with a localized JSON body. The field listing queries the database itself. It finds the
 * application by its external Guid and the data set by its int id, checks read rights on both
 * through AccessCheckerFacade, and then returns the fields. The constructor splits its injected
 * services: some go to the base constructor and the rest are kept in fields here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Services.SectionAccess.Interfaces;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.Etl;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Database.Entities.ETL;


namespace ZaldeTec.ApiControllers.DataSets
{
    /// <summary>
    /// Контроллер для работы с данными.
    /// </summary>
    [ApiController]
    [Route("api/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Tags("DataSets API")]
    public sealed partial class DataSetsApiController : DataSetsApiControllerBase
    {
        /// <summary>
        /// The services from here to the section-access facade are not passed to the base
        /// constructor; this class stores them itself, and each is assigned in the constructor.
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
        private IFormulasService _formulasService;
        private ISectionAccessTablesFacade _sectionAccessTablesFacade;
        /// <summary>
        /// Holds the Graphs list that persistentDataService exposes at construction time, read from
        /// its GraphTypeSchemaOptions.
        /// </summary>
        private readonly List<GraphTypeSchema> _graphTypeSchemas;
        private readonly ModelService _modelService;
        /// <summary>
        /// The options value is read once in the constructor, so later reads of this field do not
        /// go back to IOptions.
        /// </summary>
        private readonly AccessesSettings _accessSettings;

        /// <summary>
        /// Контроллер для работы с наборами данных.
        /// </summary>
        public DataSetsApiController(ZaldeTecDatabaseContext db,
            IDataSetsService dataSetsService, IDataHandlersService dataHandlersService,
            ISubDatasetsService subDatasetsService,
            IQueryDataService queryDataService, IUsersService usersService, IStringLocalizer<DataSetsApiController> localizer,
            IAuditService auditService, IStringLocalizer<SharedResource> localizerShared, IMapper mapper, 
            IOptions<DatabaseSettings> databaseSettings, 
            IRestrictionsService restrictionsService,
            IPersistentDataService persistentDataService,
            ILicensesService licensesService, ILogger<DataSetsApiController> logger, IDataConfigService dataConfigService,
            IWarningsCollectingService warningsCollectingService,
            IDataSourceService dataSourceService, IRequestId requestId,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger, IJwtSecurityTokenService jwtSecurityTokenService,
            IAccessCheckerFacade accessCheckerFacade, ITicketUserAccessChecker ticketUserAccessChecker,
            ITicketUserProvider ticketUserProvider, IApplicationDataContainer applicationDataContainer,
            IZaldeTecContextSequenceService sequenceService, IDwhService dwhService,
            IApplicationModifiedInfoService appModifiedInfoService,
            ISectionAccessTablesService sectionAccessTablesService,
            ICalendarDataSetsService calendarDataSetsService, IMetaInfoService metaInfoService,
            ModelService modelService, IFormulasService formulasService,
            IModelRelationshipsConnectivityService modelRelationshipsConnectivityService,
            ISectionAccessTablesFacade sectionAccessTablesFacade, IOptions<AccessesSettings> accessSettings,
            ZaldeTec.ETL.Services.IEtlQueryDataService etlQueryDataService) : base(db, dataSetsService,
            dataHandlersService, subDatasetsService,
            queryDataService, localizer, localizerShared, accessCheckerFacade, auditService, mapper, databaseSettings,
            usersService, sequenceService, dwhService, etlQueryDataService)
        {
            // The arguments passed to base(...) above are not stored here. Only the services that
            // the base constructor does not take are kept in this class's fields.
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
            _formulasService = formulasService;
            _sectionAccessTablesFacade = sectionAccessTablesFacade;
            // Keeps the Graphs list object taken from persistentDataService, not the options
            // holder that contains it.
            _graphTypeSchemas = persistentDataService.GraphTypeSchemaOptions.Graphs;
            _modelService = modelService;
            // IOptions<T>.Value resolves the bound settings, and the result is kept for the
            // lifetime of this controller instance.
            _accessSettings = accessSettings.Value;
        }

        /// <summary>
        /// Получить список наборов данных
        /// </summary>
        /// <param name="applicationId">Идентификатор приложения</param>
        /// <param name="cToken">Токен операции</param>
        [HttpGet("datasets")]
        [ProducesResponseType(typeof(DataBodyResponse<List<ReplaceDataSetResponse>>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [Obsolete("Использовать API POST api/v0/model/{id}/replaced-datasets/list")]
        public Task<IActionResult> GetReplaceDataSets(Guid applicationId, CancellationToken cToken)
        {
            // The base. prefix is required. Without it, C# overload resolution would pick this
            // same derived method, because its signature fits the arguments, and the call would
            // recurse forever.
            return base.GetReplaceDataSets(applicationId, cToken);
        }

        /// <summary>
        /// Получить все наборы данных
        /// </summary>
        [HttpPost("datasets")]
        [ProducesResponseType(typeof(PagedList<DataSetViewModel>), 200)]
        [CheckBlockedTokens]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetAllDataSetsPaginator([FromBody] DataSetPageRequest input, CancellationToken cToken)
        {
            // The whole request body, including its paging values, goes unchanged to
            // GetAllDataSetsPaginatorAsync. The token is forwarded so that an aborted HTTP request
            // can cancel that work.
            return GetAllDataSetsPaginatorAsync(input, cToken);
        }

        /// <summary>
        /// Получить информацию о наборе данных.
        /// </summary>
        /// <param name="id">Id набора данных</param>
        /// <param name="cToken">Токен операции</param>
        [HttpGet("dataset/{id}")]
        [ProducesResponseType(typeof(GetDataSetByIdViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetDataSetByIdAsync([FromRoute] int id, CancellationToken cToken = default)
        {
            // base. is needed here for the same reason as in GetReplaceDataSets: a call without it
            // would resolve to this method and recurse. The token defaults to none when a caller
            // omits it.
            return base.GetDataSetByIdAsync(id, cToken);
        }
        
        /// <summary>
        /// Создание набора данных
        /// </summary>
        /// <param name="dataSetInput">Входная модель данных набора данных</param>
        /// <returns>Результат операции</returns>
        [HttpPost("dataset")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Create)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateDataSetAsync([FromBody] DataSetViewModel dataSetInput,
            CancellationToken cancellationToken)
        {
            // The service receives the caller's claims principal (User) together with the input
            // model. This call is its only source of the outcome that the switch below maps to a
            // response.
            var result = await DataSetsService.CreateDataSetAsync(dataSetInput,
                User, cancellationToken);
            // Success maps to 200, Exception to 400, AccessDenied to 403 and Conflict to 409. Every
            // other status maps to 404. Exception reads result.Exception and Conflict reads
            // result.Result.Message, so the service must fill those members for those statuses.
            return result.Status switch
            {
                StatusOperation.Success => Ok(new SuccessWithDataResponse<CreateDataSetResponse>(
                    Localizer["DataSetWasCreatedSuccessfully"].ToString(),
                    typeof(CreateDataSetResponse).ToString(),
                    result.Result)),

                StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message)),

                StatusOperation.AccessDenied => new JsonResult(
                    new ErrorResponse(LocalizerShared["AccessDenied"].ToString()))
                {
                    // Setting StatusCode on a JsonResult keeps the localized ErrorResponse as the
                    // JSON body while the response status becomes 403.
                    StatusCode = StatusCodes.Status403Forbidden
                },

                StatusOperation.Conflict => new JsonResult(
                    new ErrorResponse(result.Result.Message))
                {
                    StatusCode = StatusCodes.Status409Conflict
                },

                _ => new JsonResult(
                    new ErrorResponse(Localizer["NotFound"].ToString()))
                {
                    // Any status the switch does not name falls through to here and is reported as
                    // a 404 with the NotFound text.
                    StatusCode = StatusCodes.Status404NotFound
                }
            };
        }
        
        /// <summary>
        /// Обновить информацию о наборе данных
        /// </summary>
        /// <param name="dataSetInput">Входная модель данных набора данных</param>
        [HttpPut("dataset/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> ChangeDataSet([FromBody] DataSetViewModel dataSetInput, [FromRoute] int id,
            CancellationToken cancellationToken)
        {
            return base.ChangeDataSet(dataSetInput, id, cancellationToken);
        }

        /// <summary>
        /// Удалить набор данных
        /// </summary>
        [HttpDelete("dataset")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> DeleteDataSet(int dataset_id)
        {
            // dataset_id is a simple type and is not part of the route template, so it is bound
            // from the query string, for example DELETE api/v0/dataset?dataset_id=7. No
            // cancellation token is passed to the service.
            var operationResult = await DataSetsService.DeleteDataSetAsync(dataset_id, true);
            // Only Success and AccessDenied are mapped explicitly. Any other status, including a
            // failure that is not a missing data set, is reported as 404 with DataSetIsNotFound.
            return operationResult.Status switch
            {
                StatusOperation.Success => new JsonResult(new
                {
                    message = Localizer["DataSetWasDeletedSuccessfully"]
                }),
                StatusOperation.AccessDenied => new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"]))
                {
                    StatusCode = StatusCodes.Status403Forbidden
                },
                _ => new JsonResult(new ErrorResponse(Localizer["DataSetIsNotFound"]))
                {
                    StatusCode = StatusCodes.Status404NotFound
                }
            };
        }

        /// <summary>
        /// Список типов данных полей наборов данных
        /// </summary>
        [HttpGet("data-field-datatypes")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetDataFieldDataTypes()
        {
            // As with the other wrappers, base. keeps this call from resolving back to this
            // method.
            return base.GetDataFieldDataTypes();
        }

        /// <summary>
        /// Список полей набора данных
        /// </summary>
        [HttpGet("dataset-fields")]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataSetFields(int dataset_id, Guid application_id)
        {
            // The caller identifies the application by its external Guid, and the query matches
            // that Guid against ExternalId. The int Id found here is what the access check further
            // down uses. AsNoTracking suits this read-only lookup.
            var application = await Db.Applications.AsNoTracking().FirstOrDefaultAsync(a => a.ExternalId == application_id);
            if (application is null)
            {
                // The status is set on Response before returning because this JsonResult has no
                // StatusCode of its own. A JsonResult without one leaves the status already set on
                // the response unchanged.
                Response.StatusCode = StatusCodes.Status404NotFound;
                return new JsonResult(new { Message = LocalizerShared["ApplicationIsNotFound"].ToString() });
            }
            
            // Include loads Fields in the same query, and the projection at the end reads them
            // from the returned entity. Without the Include this query would not fetch them.
            var targetDataSet = await Db.DataSets.Include(i => i.Fields).AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == dataset_id);
            if (targetDataSet is null)
            {
                Response.StatusCode = StatusCodes.Status404NotFound;
                return new JsonResult(new { Message = LocalizerShared["DataSetIsNotFound"].ToString() });
            }

            // Access is checked only after both lookups succeed, so a missing application or data
            // set gives 404 before any 403. If the data set check fails, || short-circuits and the
            // application check is not run. The caller needs Read on both objects.
            if (!await AccessCheckerFacade.CheckAsync<DataSet, int>(targetDataSet.Id, AllowOperationType.Read) ||
                !await AccessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Read))
            {
                // A 403 is returned when either check is false, for example when read on the data
                // set is allowed but read on the application is not.
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(new { Message = LocalizerShared["AccessDenied"].ToString() });
            }

            // Fields are projected to Id, Type, Key, Alias and DateType, then sorted ascending by
            // Alias with the default comparer. OrderBy is stable, so fields with the same alias
            // keep the order in which they were loaded. A data set with no fields gives an empty
            // array with Status still "Success".
            return new JsonResult(new
            {
                Status = "Success",
                Fields = (from s in targetDataSet.Fields
                    select new {Id = s.Id, Type = s.FieldType, Key = s.ColumnName, Alias = s.ColumnAlias, DateType = s.DataType})
                    .OrderBy(x => x.Alias).ToArray()
            });
        }
    }
}

/*
 * Implements the ETL request handling shared by ETL controllers: listing a dataset's
 * transformations, reading its refresh schedule, and creating or changing that schedule. The
 * transformation listing runs its own checks in order, access and then existence, before querying
 * EtlTransformationsService. The two schedule methods leave every check to EtlService and
 * translate the StatusOperation it returns into HTTP responses. Dependencies are injected once
 * through the constructor and kept in protected fields for subclasses.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using Type = ZaldeTec.Models.Enums.Type;

namespace ZaldeTec.ApiControllers.Etl
{
    public abstract class EtlApiControllerBase : ControllerBase
    {
        protected readonly ZaldeTecDatabaseContext Db;
        protected readonly IResourceService ResourceService;
        protected readonly IEtlService EtlService;
        protected readonly IStringLocalizer<SharedResource> LocalizerShared;
        protected readonly IUsersService UsersService;
        protected readonly IEtlTransformationsService EtlTransformationsService;
        protected readonly IStringLocalizer<EtlApiController> Localizer;
        protected readonly IBackgroundProcessing BackgroundProcessing;
        protected readonly IDataSetsService DataSetsService;
        protected readonly IDataHandlersService DataHandlersService;
        protected readonly IQueryDataService QueryDataService;

        /// <summary>
        /// All eleven dependencies are stored as given; nothing is validated or created here.
        /// </summary>
        protected EtlApiControllerBase(ZaldeTecDatabaseContext db, IResourceService resourceService, IEtlService etlService,
            IStringLocalizer<SharedResource> localizerShared, IUsersService usersService, IStringLocalizer<EtlApiController> localizer, 
            IBackgroundProcessing backgroundProcessing, IDataSetsService dataSetsService, IDataHandlersService dataHandlersService, 
            IQueryDataService queryDataService, IEtlTransformationsService etlTransformationsService)
        {
            Db = db;
            ResourceService = resourceService;
            EtlService = etlService;
            LocalizerShared = localizerShared;
            UsersService = usersService;
            EtlTransformationsService = etlTransformationsService;
            Localizer = localizer;
            BackgroundProcessing = backgroundProcessing;
            DataSetsService = dataSetsService;
            DataHandlersService = dataHandlersService;
            QueryDataService = queryDataService;
        }

        public async Task<IActionResult> GetEtlTransformations([FromQuery(Name = "dataset_id")] int datasetId, CancellationToken cToken)
        {
            // Reading transformations requires Update permission on the dataset, with the id
            // passed as a string. Because this check runs before the lookup, an id the caller
            // cannot update returns 403 even if no such dataset exists.
            if (!await ResourceService.IsResourceAccessible(User, ResourceType.DataSet, datasetId.ToString(), ZaldeTecOperations.Update, cancellationToken: cToken))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            // Loaded only to confirm the dataset exists; the transformations are then fetched by
            // id, not read from this entity.
            var dataSet = await Db.DataSets
                .FirstOrDefaultAsync(x => x.Id == datasetId, cancellationToken: cToken);
            if (dataSet == null)
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(), StatusCodes.Status404NotFound);
            }

            var transformations = await EtlTransformationsService.GetTransformationsAsync(datasetId, cToken);
            return Ok(transformations);
        }
		
		public async Task<IActionResult> GetEtlScheduler([FromQuery] int datasetId, CancellationToken cToken)
        {
            // No User is passed, so any access decision comes from the status EtlService returns
            // rather than from a check in this controller.
            var getSchedulerResult = await EtlService.GetEtlSchedulerAsync(datasetId, cToken);

            // Error with an exception gives 404 carrying the exception message, and Error without
            // one gives 400 with the localized not-found text. Failure hands the exception object
            // itself to BadRequest. Success casts Result with as, which yields null for any other
            // type. A status value outside these four arms throws SwitchExpressionException.
            return getSchedulerResult.Status switch
            {
                StatusOperation.Error => getSchedulerResult.Exception != null
                    ? ResponseHelper.ErrorResponse(getSchedulerResult.Exception.Message,
                        StatusCodes.Status404NotFound)
                    : ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(),
                        StatusCodes.Status400BadRequest),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"],
                    StatusCodes.Status403Forbidden),
                StatusOperation.Failure => BadRequest(getSchedulerResult.Exception),
                StatusOperation.Success => Ok(getSchedulerResult.Result as DataSetSchedulerViewModel)
            };
        }

        public async Task<IActionResult> CreateOrChangeEtlScheduler([FromBody] DataSetSchedulerViewModel inputModel,
            CancellationToken cToken)
        {

            // As with the read, the service receives no User; the controller only relays the
            // status it gets back.
            var createResult = await EtlService.CreateOrChangeEtlSchedulerAsync(inputModel, cToken);

            // Uses the same status mapping as GetEtlScheduler, except that Success returns a
            // localized confirmation instead of the saved schedule.
            return createResult.Status switch
            {
                StatusOperation.Error => createResult.Exception != null
                    ? ResponseHelper.ErrorResponse(createResult.Exception.Message,
                        StatusCodes.Status404NotFound)
                    : ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(),
                        StatusCodes.Status400BadRequest),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                    StatusCodes.Status403Forbidden),
                StatusOperation.Failure => BadRequest(createResult.Exception),
                StatusOperation.Success => Ok(new SuccessResponse(
                    Localizer["DataSetSchedulerWasSavedSuccessfully"].ToString()))
            };
        }
    }
}

/*
 * Base class for the ETL API controllers: it holds the injected services and turns ETL service
 * results into HTTP responses. The transformations listing does its own work in a fixed order: it
 * checks access, then loads the dataset, then queries the transformations. The two scheduler
 * actions hand everything to EtlService and map the returned StatusOperation to a status code. The
 * same mapping is used in both, so NotFound becomes 404 when the service attached an exception and
 * 400 when it did not.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ETL.SchemaBrowser.Services;
using ZaldeTec.ETL.Services;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Etl;

using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers.Etl
{
    /// <summary>
    /// Abstract, so it only runs through a derived controller. The constructor sets every field
    /// once, and derived classes read the fields directly instead of going through accessors.
    /// </summary>
    public abstract class EtlApiControllerBase : ControllerBase
    {
        /// <summary>
        /// The database context is used only by GetEtlTransformations, to confirm the dataset
        /// exists before its transformations are fetched.
        /// </summary>
        protected readonly ZaldeTecDatabaseContext Db;
        protected readonly IEtlService EtlService;
        protected readonly IStringLocalizer<SharedResource> LocalizerShared;
        protected readonly IUsersService UsersService;
        protected readonly IEtlTransformationsService EtlTransformationsService;
        protected readonly IStringLocalizer<EtlApiController> Localizer;
        protected readonly IBackgroundProcessing BackgroundProcessing;
        protected readonly IDataSetsService DataSetsService;
        protected readonly IDataHandlersService DataHandlersService;
        protected readonly IQueryDataService QueryDataService;
        protected readonly IAccessCheckerFacade AccessCheckerFacade;
        protected readonly ISchemaBrowserService SchemaBrowserService;
        protected readonly IEtlQueryDataService EtlQueryDataService;

        protected EtlApiControllerBase(
        ZaldeTecDatabaseContext db,
        IEtlService etlService,
        IStringLocalizer<SharedResource> localizerShared,
        IUsersService usersService,
        IStringLocalizer<EtlApiController> localizer,
        IBackgroundProcessing backgroundProcessing,
        IDataSetsService dataSetsService,
        IDataHandlersService dataHandlersService,
        IQueryDataService queryDataService,
        IEtlTransformationsService etlTransformationsService,
        IAccessCheckerFacade accessCheckerFacade,
        ISchemaBrowserService schemaBrowserService,
        IEtlQueryDataService etlQueryDataService
            )
        {
            Db = db;
            EtlService = etlService;
            LocalizerShared = localizerShared;
            UsersService = usersService;
            EtlTransformationsService = etlTransformationsService;
            Localizer = localizer;
            BackgroundProcessing = backgroundProcessing;
            DataSetsService = dataSetsService;
            DataHandlersService = dataHandlersService;
            QueryDataService = queryDataService;
            AccessCheckerFacade = accessCheckerFacade;
            SchemaBrowserService = schemaBrowserService;
            EtlQueryDataService = etlQueryDataService;
        }

        /// <summary>
        /// Get the list of Etl transformations
        /// </summary>
        /// <remarks>
        /// 
        ///     GET /api/v0/etl-transformations?dataset_id=1
        /// 
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request</response>   
        /// <response code="401">User is not authenticated</response>  
        /// <response code="403">Access denied</response>        
        public async Task<IActionResult> GetEtlTransformations([FromQuery(Name = "dataset_id")] int datasetId, CancellationToken cToken)
        {
            // Access is checked before the lookup and requires Update rights, even though this
            // action only reads. A caller without those rights gets 403 whether or not the dataset
            // exists, so a 404 is only reachable by permitted callers.
            var accessResult = await AccessCheckerFacade.CheckAsync<DataSet, int>(datasetId, AllowOperationType.Update, cToken);
            if (!accessResult)
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);

            // This lookup exists only to return 404 for an unknown id. Without it, the
            // transformations query would run for a missing dataset.
            var ds = await Db.DataSets.FirstOrDefaultAsync(x => x.Id == datasetId, cToken);
            if (ds == null)
                return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(), 404);

            var transformations = await EtlTransformationsService.GetTransformationsAsync(datasetId, cToken);

            // The service result is returned as-is through Ok, not wrapped by ResponseHelper the
            // way the error responses are.
            return Ok(transformations);
        }

        /// <summary>
        /// No access check happens here; permission problems reach this method only as an
        /// AccessDenied status from EtlService. The id binds from a query key named datasetId,
        /// unlike the dataset_id key used by the transformations action.
        /// </summary>
        public async Task<IActionResult> GetEtlScheduler([FromQuery] int datasetId, CancellationToken cToken)
        {
            var result = await EtlService.GetEtlSchedulerAsync(datasetId, cToken);

            // Example: a NotFound result carrying an exception gives 404 with that exception's
            // message, while NotFound without one gives 400 with the localized DataSetIsNotFound
            // text. The cast uses "as", so a Result of another type yields Ok with a null body.
            // The switch has no default arm, so any other status makes the expression throw
            // SwitchExpressionException.
            return result.Status switch
            {
                StatusOperation.NotFound =>
                    result.Exception != null ? ResponseHelper.ErrorResponse(result.Exception.Message, StatusCodes.Status404NotFound)
                                             : ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(), StatusCodes.Status400BadRequest),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"], StatusCodes.Status403Forbidden),
                StatusOperation.Exception => BadRequest(result.Exception),
                StatusOperation.Success => Ok(result.Result as DataSetSchedulerViewModel)
            };
        }

        /// <summary>
        /// Create or change ETL scheduler 
        /// </summary>
        /// <remarks>
        /// 
        ///     POST /api/v0/etl/scheduler
        ///     {
        ///         "dataSetId": 1,
        ///         "status": "scheduled",
        ///         "etlJobType": "dataset",
        ///         "isEnabled": true,
        ///         "cron": "*  * * * * *",
        ///     }
        /// 
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Bad request</response>   
        /// <response code="401">User is not authenticated</response>  
        /// <response code="403">Access denied</response>        
        protected async Task<IActionResult> CreateOrChangeEtlScheduler([FromBody] DataSetSchedulerViewModel inputModel, CancellationToken cToken)
        {
            // Protected, so only derived controllers can expose this action. Validation, access
            // checks and saving are all left to the service, and this method only translates the
            // outcome.
            var result = await EtlService.CreateOrChangeEtlSchedulerAsync(inputModel, cToken);

            // The status mapping matches GetEtlScheduler. On success the reply echoes EtlTableId
            // from the request model, not from the service result.
            return result.Status switch
            {
                StatusOperation.NotFound =>
                    result.Exception != null ? ResponseHelper.ErrorResponse(result.Exception.Message, StatusCodes.Status404NotFound)
                                             : ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(), StatusCodes.Status400BadRequest),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden),
                StatusOperation.Exception => BadRequest(result.Exception),
                StatusOperation.Success => Ok(new SuccessResponse(Localizer["DataSetSchedulerWasSavedSuccessfully"].ToString(), inputModel.EtlTableId))
            };
        }
    }
}

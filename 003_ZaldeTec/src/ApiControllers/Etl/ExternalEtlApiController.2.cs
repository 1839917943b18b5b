/*
 * Publishes the ETL operations of EtlApiControllerBase as the external API under api/external/v0,
 * behind Bearer authentication and the CheckBlockedTokens filter. Each action hides the base
 * method of the same signature and forwards through base., adding only routing and Swagger
 * response metadata. Behaviour changes therefore belong in the base class. The two schedule
 * endpoints share the etl-set-cron path and differ by verb.
 */
using AutoMapper;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.Resources;
using ZaldeTec.Services.Etl;

namespace ZaldeTec.ApiControllers.Etl
{
    /// <summary>
    /// Actions append their own template to this prefix, e.g. GET
    /// api/external/v0/etl-set-transformations?dataset_id=5. The schedule read binds its query key
    /// from the parameter name, so it is called as etl-set-cron?datasetId=5.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/external/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [ApiController]
    [Tags("ETL External API")]
    public sealed class ExternalEtlApiController : EtlApiControllerBase
    {
        /// <summary>
        /// Forwards all eleven dependencies to the base constructor in the same order. The
        /// localizer is typed for EtlApiController, so its messages come from that controller's
        /// resources.
        /// </summary>
        public ExternalEtlApiController(ZaldeTecDatabaseContext db, IResourceService resourceService, IEtlService etlService, 
            IStringLocalizer<SharedResource> localizerShared, IUsersService usersService, IStringLocalizer<EtlApiController> localizer,
            IBackgroundProcessing backgroundProcessing, IDataSetsService dataSetsService, IDataHandlersService dataHandlersService, 
            IQueryDataService queryDataService, IEtlTransformationsService etlTransformationsService) : 
            base(db, resourceService, etlService, localizerShared, usersService, localizer, backgroundProcessing, dataSetsService, 
                dataHandlersService, queryDataService, etlTransformationsService)
        {
        }

        /// <summary>
        ///  API метод для получения списка ETL-трансформаций указанного датасета.
        /// </summary>
        [HttpGet("etl-set-transformations")]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(IEnumerable<DataSetTransformationViewModel>), 200)]
        public Task<IActionResult> GetEtlTransformations([FromQuery(Name = "dataset_id")] int datasetId, CancellationToken cToken)
            => base.GetEtlTransformations(datasetId, cToken);
		
		/// <summary>
        /// API метод для получения расписания автообновления датасета
        /// </summary>
        [HttpGet("etl-set-cron")]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(DataSetSchedulerViewModel), 200)]
        public Task<IActionResult> GetEtlScheduler([FromQuery] int datasetId, CancellationToken cToken)
            => base.GetEtlScheduler(datasetId, cToken);

        /// <summary>
        /// API метод для создания или изменения расписания обновления датасета
        /// </summary>
       [HttpPost("etl-set-cron")]
       [Consumes(typeof(DataSetSchedulerViewModel),  "application/json")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [CommunityAccess]
        public Task<IActionResult> CreateOrChangeEtlScheduler([FromBody] DataSetSchedulerViewModel inputModel,
            CancellationToken cToken)
        {
            // The base. qualifier is required: without it, the call would resolve to this method
            // and recurse indefinitely.
            return base.CreateOrChangeEtlScheduler(inputModel, cToken);
        }
    }
}

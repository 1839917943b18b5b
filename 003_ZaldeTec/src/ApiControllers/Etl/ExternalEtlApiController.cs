/*
 * Serves three ETL endpoints under api/external/v0 by calling the base controller's methods of the
 * same names and turning their successful results into external response types. Each action awaits
 * the base method and, only when it gets an OkObjectResult whose value has the expected view-model
 * type, maps that value and wraps it in a new Ok. Any other result, such as a 403 or 404
 * ErrorResponse, or an Ok holding a different type, is returned unchanged. The scheduler POST also
 * maps the incoming request to the internal view model before it calls the base method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.UserAuth;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.ETL.SchemaBrowser.Services;
using ZaldeTec.ETL.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.External.GetScheduler;
using ZaldeTec.ViewModels.Etl.External.GetTransformations;
using ZaldeTec.ViewModels.Etl.External.PostScheduler;

namespace ZaldeTec.ApiControllers.Etl
{
    /// <summary>
    /// Every action requires Bearer authentication and also carries the CheckBlockedTokens
    /// attribute. Request and response bodies are JSON.
    /// </summary>
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/external/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("ETL External API")]
    public sealed class ExternalEtlApiController : EtlApiControllerBase
    {
        /// <summary>
        /// All dependencies go to the base class unchanged. This class keeps no state of its own.
        /// </summary>
        public ExternalEtlApiController(ZaldeTecDatabaseContext db,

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
                                        IEtlQueryDataService etlQueryDataService)

            : base(db,

                   etlService,
                   localizerShared,
                   usersService,
                   localizer,
                   backgroundProcessing,
                   dataSetsService,
                   dataHandlersService,
                   queryDataService,
                   etlTransformationsService,
                   accessCheckerFacade,
                   schemaBrowserService,
                   etlQueryDataService)
        {

        }

        /// <summary>Get all transformations within data set</summary>
        [HttpGet("etl-set-transformations")]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(IEnumerable<ExternalEtlTransformationResponse>), 200)]
        public async Task<IActionResult> GetEtlTransformations([FromQuery(Name = "dataset_id")] int datasetId, CancellationToken cToken)
        {
            // The explicit base prefix is required because this class declares a method with the
            // same parameter list, so an unqualified call would bind to this method and recurse
            // forever. The id is read from the dataset_id query key.
            var actionResult = await base.GetEtlTransformations(datasetId, cToken);
            // The Select runs lazily, so each transformation is mapped only when the response body
            // is enumerated during serialization.
            if(actionResult is OkObjectResult okObjectResult && okObjectResult.Value is IEnumerable<DataSetTransformationViewModel> value)
                return Ok(value.Select(transformation => { return ExternalEtlTransformationResponseMapper.ToExternalEtlTransformationResponse(transformation); }));


            // Results that are not OK, or an Ok holding some other value type, reach the client
            // exactly as the base method produced them.
            return actionResult;
        }

        /// <summary>Get the schedule for data set</summary>
        [HttpGet("etl-set-cron")]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ExternalEtlSchedulerResponse), 200)]
        public async Task<IActionResult> GetEtlScheduler([FromQuery] int datasetId, CancellationToken cToken)
        {
            // Unlike the transformations action, this one binds the query key from the parameter
            // name datasetId. The call uses base for the same recursion reason as above.
            var actionResult = await base.GetEtlScheduler(datasetId, cToken);
            // Only a DataSetSchedulerViewModel value is mapped to ExternalEtlSchedulerResponse. An
            // Ok holding anything else falls through unchanged.
            if(actionResult is OkObjectResult okObjectResult && okObjectResult.Value is DataSetSchedulerViewModel value)
                return Ok(ExternalEtlSchedulerResponseMapper.ToExternalEtlSchedulerResponse(value));


            // Error results from the base method, such as 403 or 404, pass through untouched.
            return actionResult;
        }

        /// <summary>Create or modify the schedule for data set</summary>
        /// <remarks>
        /// If the schedule does not exist - create it using the given data. If it exists - modify all fields from the given data.
        /// </remarks>
        [HttpPost("etl-set-cron")]
        [Consumes(typeof(ExternalEtlSchedulerChangeRequest), "application/json")]
        [ProducesResponseType(typeof(ExternalEtlSchedulerChangeResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [CommunityAccess]
        public async Task<IActionResult> CreateOrChangeEtlScheduler([FromBody] ExternalEtlSchedulerChangeRequest inputModel, CancellationToken cToken)
        {
            // The external request shape is converted to DataSetSchedulerViewModel first, so the
            // base method only ever sees the internal model. Whether the schedule is created or
            // modified is decided inside the base method.
            var actionResult = await base.CreateOrChangeEtlScheduler(ExternalEtlSchedulerChangeRequestMapper.ToDataSetSchedulerViewModel(inputModel), cToken);
            // On success the base method returns a SuccessResponse, which is converted to the
            // external change response. Failures such as 400, 403 or 404 skip the mapping.
            if(actionResult is OkObjectResult okObjectResult && okObjectResult.Value is SuccessResponse value)
                return Ok(ExternalEtlSchedulerChangeResponseMapper.ToExternalEtlSchedulerChangeResponse(value));


            // Any non-success result, or a success value of another type, is returned as the base
            // method produced it.
            return actionResult;
        }
    }
}

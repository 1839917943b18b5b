/*
 * Exposes dataset operations under an external route prefix by calling the matching base
 * controller logic and reshaping only successful results into external response types. Each
 * wrapper awaits the base result and pattern-matches it as an OkObjectResult carrying the expected
 * internal payload type; only then does a static mapper build the external form. Any other result,
 * such as a 403 or 404 error, or an OK with an unexpected payload type, is returned untouched.
 * Request bodies are converted into internal view models before the base call.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.External.GetDataFieldDataTypes;
using ZaldeTec.ViewModels.DataSet.External.GetDataSet;
using ZaldeTec.ViewModels.DataSet.External.GetDataSets;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets;
using ZaldeTec.ViewModels.DataSet.External.PutDataSet;
using System.Threading;

namespace ZaldeTec.ApiControllers.DataSets;

/// <summary>
/// Every action here needs a Bearer-authenticated caller, and the blocked-token check runs before
/// each one; routes are relative to the external prefix.
/// </summary>
[Route("api/external/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Tags("DataSets External API")]
[ApiController]
public sealed class ExternalDataSetsApiController : DataSetsApiControllerBase
{
    /// <summary>
    /// Passes every dependency straight to the base class and holds no state of its own.
    /// </summary>
    public ExternalDataSetsApiController(
        ZaldeTecDatabaseContext db,
        IDataSetsService dataSetsService,
        IDataHandlersService dataHandlersService,
        ISubDatasetsService subDatasetsService,
        IQueryDataService queryDataService,
        IStringLocalizer<DataSetsApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IAccessCheckerFacade accessCheckerFacade,
        IAuditService auditService,
        IMapper mapper,
        IOptions<DatabaseSettings> databaseSettings,
        IUsersService usersService,
        IZaldeTecContextSequenceService sequenceService,
        IDwhService dwhService,
        ETL.Services.IEtlQueryDataService etlQueryDataService
        )
        : base(db, dataSetsService, dataHandlersService, subDatasetsService,
            queryDataService, localizer, localizerShared, accessCheckerFacade,
            auditService, mapper, databaseSettings, usersService, sequenceService, dwhService, etlQueryDataService)
    {
    }

    [HttpGet]
    [Route("data-field-datatypes")]
    [ProducesResponseType(typeof(IEnumerable<ExternalDataFieldDataTypeResponse>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetDataFieldDataTypes()
    {
        Task<IActionResult> replyTask;
        // Enum.GetValues returns one entry per enum member, so the list follows the enum's
        // definition and needs no database access.
        IEnumerable<ExternalDataSetFieldDataType> dataTypes = Enum.GetValues<ExternalDataSetFieldDataType>();
        // Each member becomes a pair of its numeric value and its name, for example a member whose
        // value is 3 yields (3, its name).
        IEnumerable<ExternalDataFieldDataTypeResponse> response =
            dataTypes.Select(dataType => new ExternalDataFieldDataTypeResponse((int)dataType, dataType.ToString()));
        // Nothing is awaited, so an already completed task is returned to fit the Task-returning
        // action signature.
        replyTask = Task.FromResult(Ok(response) as IActionResult);
        return replyTask;
    }

    [HttpGet]
    [Route("datasets")]
    [ProducesResponseType(typeof(DataBodyResponse<List<ExternalReplaceDataSetResponse>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public new async Task<IActionResult> GetReplaceDataSets(Guid applicationId, CancellationToken cToken)
    {
        IActionResult response = await base.GetReplaceDataSets(applicationId, cToken);

        // A non-OK result, or an OK result whose value is not this list type, skips conversion and
        // is passed through as is.
        if (response is OkObjectResult result &&
            result.Value is DataBodyResponse<List<ReplaceDataSetResponse>> dataSetResponse)
        {
            // ConvertAll keeps list order and count, so N internal datasets produce N external
            // entries inside the same data envelope.
            return Ok(new DataBodyResponse<List<ExternalReplaceDataSetResponse>>(
                dataSetResponse.Data.ConvertAll(dataSet => ExternalReplaceDataSetResponseMapper.ToExternalReplaceDataSetResponse(dataSet))));
        }

        return response;
    }

    [HttpGet]
    [Route("dataset/{id}")]
    [ProducesResponseType(typeof(ExternalDataSetDetailsResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public new async Task<IActionResult> GetDataSetByIdAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        IActionResult response = await base.GetDataSetByIdAsync(id, cToken);

        // Only a GetDataSetByIdViewModel payload is mapped; any other value falls through
        // unchanged.
        if (response is OkObjectResult result &&
            result.Value is GetDataSetByIdViewModel dataSetResponse)
        {
            return Ok(ExternalDataSetDetailsResponseMapper.ToExternalDataSetDetailsResponse(dataSetResponse));
        }

        return response;
    }

    [HttpPost]
    [Route("datasets")]
    [ProducesResponseType(typeof(ExternalDataSetPageResponse), StatusCodes.Status200OK)]
    [CheckBlockedTokens]
    public new async Task<IActionResult> GetAllDataSetsPaginator([FromBody] ExternalDataSetPageRequest input,
        CancellationToken cToken)
    {
        // The external page request is translated into the internal page request before the base
        // paging method runs.
        IActionResult response = await GetAllDataSetsPaginatorAsync(ExternalDataSetPageRequestMapper.ToDataSetPageRequest(input), cToken);

        // The base returns the page as a PagedList of DataSetViewModel, and the mapper turns that
        // into the external page response.
        if (response is OkObjectResult result &&
            result.Value is Core.Query.PagedList<DataSetViewModel> dataSetResponse)
        {
            return Ok(ExternalDataSetPageResponseMapper.ToExternalDataSetPageResponse(dataSetResponse));
        }

        return response;
    }

    [HttpPut]
    [Route("dataset/{id}")]
    [ProducesResponseType(typeof(ExternalDataSetChangeResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public new async Task<IActionResult> ChangeDataSet([FromBody] ExternalDataSetChangeRequest dataSetInput,
        [FromRoute] int id, CancellationToken cancellationToken)
    {
        // The external change request is mapped into an internal dataset view model, and the route
        // id is passed separately.
        IActionResult response = await base.ChangeDataSet(
        ExternalDataSetChangeRequestMapper.ToDataSetViewModel(dataSetInput), id, cancellationToken);

        // A SuccessResponse is wrapped in the external change response; errors such as 403 reach
        // the caller in their original form.
        if (response is OkObjectResult result &&
            result.Value is SuccessResponse dataSetResponse)
        {
            return Ok(ExternalDataSetChangeResponseMapper.ToExternalDataSetChangeResponse(dataSetResponse));
        }

        return response;
    }
}

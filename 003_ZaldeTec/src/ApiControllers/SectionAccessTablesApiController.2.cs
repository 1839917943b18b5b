/*
 * Exposes HTTP endpoints under api/v0 for section access tables: deleting one, turning a dataset
 * into one, reading and saving its ETL schedule, and creating, updating or removing its
 * relationship. Each action passes route ids and body data to a service or repository and gets
 * back an operation result. It then hands that result to GetResponse, which maps the operation
 * status to a 200, 400, 403 or 404 reply. Success messages are localized before the status is
 * known, but they reach the client only when the operation succeeded. The controller keeps no
 * state beyond the injected services.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.ViewModels.Applications;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.UserAuth;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Every action needs a JWT bearer token and also passes the CheckBlockedTokens filter. The class
/// route api/v0 prefixes each action template, so DeleteAsync with id 5 answers DELETE
/// api/v0/sac/5. A non-integer id such as sac/abc fails the int constraint and matches no action.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("SectionAccessTables API")]
[ApiController]
public class SectionAccessTablesApiController : ControllerBase
{
    private readonly ISectionAccessTablesService _sectionAccessTablesService;
    /// <summary>
    /// Two localizers are used. This one supplies controller-specific texts such as NotFound and
    /// the success messages, while _localizerShared supplies the shared AccessDenied text.
    /// </summary>
    private readonly IStringLocalizer<SectionAccessTablesApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IEtlService _etlService;
    private readonly IApplicationRepository _applicationRepository;

    public SectionAccessTablesApiController(
        ISectionAccessTablesService sectionAccessTablesService,
        IStringLocalizer<SectionAccessTablesApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IEtlService etlService,
        IApplicationRepository applicationRepository)
    {
        _sectionAccessTablesService = sectionAccessTablesService;
        _localizer = localizer;
        _localizerShared = localizerShared;
        _etlService = etlService;
        _applicationRepository = applicationRepository;
    }

    /// <summary>
    /// Gets the HTTP response from an operation result, based on its status
    /// </summary>
    private IActionResult GetResponse<T>(IOperationResult operation, T result)
        => operation.Status switch
        {
            StatusOperation.Successful when result is string resultString => Ok(new SuccessResponse(resultString)),
            StatusOperation.Successful => Ok(result),
            StatusOperation.Error => BadRequest(new ErrorResponse(operation.Exception.Message)),
            StatusOperation.AccessDenied => new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()))
                                                { StatusCode = StatusCodes.Status403Forbidden },
            StatusOperation.NotFound => operation.Exception != null ?
                                             new JsonResult(new ErrorResponse(operation.Exception.Message))
                                                { StatusCode = StatusCodes.Status404NotFound } :
                                             new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString()))
                                                { StatusCode = StatusCodes.Status404NotFound }
        };

    /// <summary>
    /// Delete the SectionAccessTable, related dataset and ClickHouse SectionAccessTable resources
    /// </summary>
    [HttpDelete($"sac/{{id:int}}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        // The service does all the deletion work; the controller only relays the id and the
        // cancellation token.
        var operation = await _sectionAccessTablesService.DeleteAsync(id, cToken);

        // GetResponse tests for a string result first. On success this message is wrapped in a
        // SuccessResponse, whereas a non-string result such as a scheduler model is returned as it
        // is. A NotFound status uses the exception's own message when there is one and otherwise
        // falls back to the localized NotFound text.
        return GetResponse(operation, _localizer["DeletedSuccessfully"].ToString());
    }

    /// <summary>
    /// Transforms the DataSet into a SectionAccessTable, 
    /// thereby creating all the resources necessary for its maintenance and use
    /// </summary>
    [HttpPost("dataset/{id:int}/tosac")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> TransformDataSetToSectionAccessTableAsync([FromRoute] int id
                                                                              , [FromBody] TransformDataSetToSectionAccessTableViewModel input
                                                                              , CancellationToken cToken)
    {
        // The body's ApplicationId is turned into the internal application id first, because the
        // service takes that internal id together with the dataset id from the route.
        var appInternalId = await _applicationRepository.GetAppInternalIdAsync(input.ApplicationId, cToken);

        var operation = await _sectionAccessTablesService.CreateAsync(id, appInternalId, cToken);

        return GetResponse(operation, _localizer["CreatedSuccessfully"].ToString());
    }

    /// <summary>
    /// Create or change an Etl scheduler
    /// </summary>
    [HttpPost("sac/{id:int}/scheduler")]
    [Consumes(typeof(EtlTableSchedulerViewModel), "application/json")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> CreateOrChangeEtlSchedulerAsync([FromRoute] int id,
                                                                     [FromBody] EtlTableSchedulerViewModel inputModel,
                                                                     CancellationToken cToken)
    {
        // The route id becomes EtlTableId, so the target table always comes from the URL. Only the
        // cron expression, enabled flag and time zone are taken from the body.
        var dataSetSchedulerModel = new DataSetSchedulerViewModel()
        {
            EtlTableId = id,
            CronExpression = inputModel.CronExpression,
            Enabled = inputModel.Enabled,
            TimeZone = inputModel.TimeZone
        };

        // Scheduling is handled by the ETL service rather than the section access table service,
        // keyed by the table id built above.
        var operation = await _etlService.CreateOrChangeEtlSchedulerAsync(dataSetSchedulerModel, cToken);

        return GetResponse(operation, _localizer["SchedulerWasSaved"].ToString());
    }

    /// <summary>
    /// Get the Scheduler
    /// </summary>
    [HttpGet("sac/{id:int}/scheduler")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(EtlTableSchedulerViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetEtlSchedulerAsync([FromRoute] int id,
                                                          CancellationToken cToken)
    {
        var operation = await _etlService.GetEtlSchedulerAsync(id, cToken);

        // The operation's own Result is passed as the payload, so on success the client gets the
        // scheduler model itself rather than a message.
        return GetResponse(operation, operation.Result);
    }

    /// <summary>
    /// Remove SAT relationship
    /// </summary>
    [HttpDelete("sac/{id:int}/relationship")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(EtlTableSchedulerViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> RemoveRelationshipAsync([FromRoute] int id,
        CancellationToken cToken)
    {
        // The id names the section access table whose relationship is dropped; only the returned
        // status decides which reply is sent.
        var operation = await _sectionAccessTablesService.RemoveRelationshipAsync(id, cToken);

        return GetResponse(operation, _localizer["RelationshipWasRemoved"].ToString());
    }

    /// <summary>
    /// Create SAT relationship
    /// </summary>
    [HttpPost("sac/{id:int}/relationship")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(EtlTableSchedulerViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> CreateRelationshipAsync([FromRoute] int id,
        SectionAccessTableRelationshipViewModel request,
        CancellationToken cToken)
    {
        // The POST and PUT routes both call CreateOrUpdateRelationshipAsync and report the same
        // RelationshipWasUpdated message, so the service alone decides whether a relationship is
        // created or replaced. The request parameter has no binding attribute, so ApiController
        // inference reads this complex type from the body.
        var operation = await _sectionAccessTablesService.CreateOrUpdateRelationshipAsync(id, request, cToken);

        return GetResponse(operation, _localizer["RelationshipWasUpdated"].ToString());
    }

    /// <summary>
    /// Update SAT relationship
    /// </summary>
    [HttpPut("sac/{id:int}/relationship")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(EtlTableSchedulerViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> UpdateRelationshipAsync([FromRoute] int id,
        SectionAccessTableRelationshipViewModel request,
        CancellationToken cToken)
    {
        // This action is the same as CreateRelationshipAsync apart from the HTTP verb.
        var operation = await _sectionAccessTablesService.CreateOrUpdateRelationshipAsync(id, request, cToken);

        return GetResponse(operation, _localizer["RelationshipWasUpdated"].ToString());
    }
}

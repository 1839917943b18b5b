/*
 * Exposes HTTP endpoints under api/v0 for deleting section access tables, creating one from a data
 * set, reading and saving its ETL scheduler, and adding, changing or removing its relationship
 * with a data set. Every action first awaits one service call, or a repository lookup followed by
 * a service call, and gets back an operation result. It then hands that result and a success
 * payload to GetResponse, which alone turns the operation status into the HTTP response. All
 * routes need a bearer token and also pass through the CheckBlockedTokens filter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Relations;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// API Controller with endpoints for table management in Qlik SAC.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("SectionAccessTables API")]
[ApiController]
public class SectionAccessTablesApiController : ControllerBase
{
    /// <summary>
    /// Owns deletion, creation and relationship changes for section access tables, while scheduler
    /// reads and writes go to _etlService.
    /// </summary>
    private readonly ISectionAccessTablesService _sectionAccessTablesService;
    private readonly IStringLocalizer<SectionAccessTablesApiController> _localizer;
    /// <summary>
    /// Used only for the access-denied message, so that text is shared with other controllers
    /// rather than taken from this controller's own resources.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IEtlService _etlService;
    /// <summary>
    /// Only used to turn the application id from the request body into the internal id that table
    /// creation expects.
    /// </summary>
    private readonly IApplicationRepository _applicationRepository; 

    public SectionAccessTablesApiController(ISectionAccessTablesService sectionAccessTablesService,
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
    /// Maps the four handled statuses to responses: Success gives 200, Exception gives 400 with the
    /// exception message, AccessDenied gives 403 and NotFound gives 404. On success a string
    /// payload such as "DeletedSuccessfully" is wrapped in a SuccessResponse, while any other
    /// value, such as a scheduler view model, is serialized as it is. For every non-success status
    /// the payload is ignored.
    /// </summary>
    private IActionResult GetResponse<T>(IOperationResult operation, T result) => 
        operation.Status switch
        {
            StatusOperation.Success => result switch
            {
                string str => Ok(new SuccessResponse(str)),
                _ => Ok(result)
            },
            StatusOperation.Exception => BadRequest(new ErrorResponse(operation.Exception.Message)),
            StatusOperation.AccessDenied => new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()))
            {
                // JsonResult is used instead of a helper like Forbid, so the client gets an
                // ErrorResponse body and no authentication challenge is triggered.
                StatusCode = StatusCodes.Status403Forbidden,
            },
            StatusOperation.NotFound => new JsonResult(operation.Exception != null
                ? new ErrorResponse(operation.Exception.Message)
                : new ErrorResponse(_localizer["NotFound"].ToString()))
            {
                // If the operation carries an exception, its message is preferred. Otherwise the
                // controller's generic "NotFound" text is returned.
                StatusCode = StatusCodes.Status404NotFound,
            },
        };
    
    /// <summary>
    /// Remove SAC table
    /// </summary>
    /// <param name="id">Id of SAC table</param>
    [HttpDelete("sac/{id:int}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        // The int route constraint means a non-numeric id never reaches this action. Routing
        // answers it with 404 before any service call.
        var result = await _sectionAccessTablesService.DeleteAsync(id, cToken);
        return GetResponse(result, _localizer["DeletedSuccessfully"].ToString());
    }
    
    /// <summary>
    /// Create SAC table from Data set
    /// </summary>
    /// <param name="id">Id of data set</param>
    /// <param name="input">ApplicationId wchich internal QlikSense id</param>
    [HttpPost("dataset/{id:int}/tosac")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> TransformDataSetToSectionAccessTableAsync([FromRoute] int id,
        [FromBody] TransformDataSetToSectionAccessTableViewModel input, CancellationToken cToken)
    {
        // The lookup runs before table creation, and its value is passed on unchecked. Whatever it
        // returns for an unknown application is what CreateAsync receives.
        var internalAppId = await _applicationRepository.GetAppInternalIdAsync(input.ApplicationId, cToken);
        // The route id names the source data set, not a table. The new table's id is not returned,
        // only a localized message.
        var result = await _sectionAccessTablesService.CreateAsync(id, internalAppId, cToken);
        return GetResponse(result, _localizer["CreatedSuccessfully"].ToString());
    }
    
    /// <summary>
    /// Create or change ETL scheduler
    /// </summary>
    /// <param name="id">Id of section access table</param>
    /// <param name="inputModel">Sheduler settings</param>
    [HttpPost("sac/{id:int}/scheduler")]
    [Consumes(typeof(EtlTableSchedulerViewModel), "application/json")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> CreateOrChangeEtlSchedulerAsync([FromRoute] int id,
        [FromBody] EtlTableSchedulerViewModel inputModel, CancellationToken cToken)
    {
        // Only these four fields of the request are copied. The route id becomes EtlTableId, so a
        // table id sent in the body cannot redirect the change to another table.
        var vm = new DataSetSchedulerViewModel
        {
            EtlTableId = id,
            CronExpression = inputModel.CronExpression,
            Enabled = inputModel.Enabled,
            TimeZone = inputModel.TimeZone,
        };
        var result = await _etlService.CreateOrChangeEtlSchedulerAsync(vm, cToken);
        // Creating and changing a scheduler return the same message, since one service call covers
        // both cases.
        return GetResponse(result, _localizer["SchedulerWasSaved"].ToString());
    }
    
    /// <summary>
    /// Returns ETL scheduler for SAC table.
    /// </summary>
    /// <param name="id">Id of SAC table</param>
    [HttpGet("sac/{id:int}/scheduler")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(EtlTableSchedulerViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetEtlSchedulerAsync([FromRoute] int id, CancellationToken cToken)
    {
        // The scheduler model is read from result.Result before its status is checked. On failure
        // it is simply discarded by GetResponse.
        var result = await _etlService.GetEtlSchedulerAsync(id, cToken);
        // A non-string Result passes through GetResponse unwrapped, so a successful call returns
        // the scheduler view model itself as JSON.
        return GetResponse(result, result.Result);
    }
    
    /// <summary>
    /// Remove relationship with data set.
    /// </summary>
    /// <param name="id">Id of SAC table</param>
    [HttpDelete("sac/{id:int}/relationship")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(EtlTableSchedulerViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> RemoveRelationshipAsync([FromRoute] int id, CancellationToken cToken)
    {
        // Removes only the link from the table to its data set. Deleting the table itself is
        // handled by DeleteAsync.
        var result = await _sectionAccessTablesService.RemoveRelationshipAsync(id, cToken);
        return GetResponse(result, _localizer["RelationshipWasRemoved"].ToString());
    }
    
    /// <summary>
    /// Create relationship with data set.
    /// </summary>
    /// <param name="id">Id of SAC table</param>
    /// <param name="request">New relationship</param>
    [HttpPost("sac/{id:int}/relationship")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(EtlTableSchedulerViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> CreateRelationshipAsync([FromRoute] int id,
        SectionAccessTableRelationshipViewModel request, CancellationToken cToken)
    {
        // Uses the same service call as the PUT endpoint, so POST and PUT on this route behave the
        // same, including when a relationship already exists.
        var result = await _sectionAccessTablesService.CreateOrUpdateRelationshipAsync(id, request, cToken);
        // The "RelationshipWasUpdated" text is returned even when a new relationship is created,
        // because both verbs share it.
        return GetResponse(result, _localizer["RelationshipWasUpdated"].ToString());
    }
    
    /// <summary>
    /// Update relationship with data set.
    /// </summary>
    /// <param name="id">Id of SAC table</param>
    /// <param name="request">Updated relationship</param>
    [HttpPut("sac/{id:int}/relationship")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(EtlTableSchedulerViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> UpdateRelationshipAsync([FromRoute] int id,
        SectionAccessTableRelationshipViewModel request, CancellationToken cToken)
    {
        // Calls the same upsert as CreateRelationshipAsync. A change to either action should be
        // mirrored in the other so the two verbs keep the same behaviour.
        var result = await _sectionAccessTablesService.CreateOrUpdateRelationshipAsync(id, request, cToken);
        return GetResponse(result, _localizer["RelationshipWasUpdated"].ToString());
    }
}

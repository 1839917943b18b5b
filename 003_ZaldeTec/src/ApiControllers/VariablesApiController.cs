/*
 * Exposes HTTP endpoints to create, update, delete and list an application's variables, and to
 * override one variable's value for the calling user. Each action hands its work to
 * VariablesService and turns the returned operation result into a response through ResponseHelper,
 * using localized messages. Create and Update then refresh the application's modified info. When
 * the service throws TokenMissingException asking for a redirect, they send the client to a
 * token-creation endpoint with a callback to the same route. Most other exceptions become error
 * responses carrying the exception message; OverrideUserVariable has no try/catch and maps result
 * statuses to HTTP codes instead.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.VariablesDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Variable;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Every action requires a bearer token, passes the CheckBlockedTokens filter and is routed under
/// api/v0, exchanging JSON.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Variables API")]
public sealed class VariablesApiController : ControllerBase
{
    /// <summary>
    /// Used only by OverrideUserVariable, to resolve the id of the caller whose variable value is
    /// overridden.
    /// </summary>
    private readonly IUsersService _usersService;

    /// <summary>
    /// The concrete service type is injected here, so the DI container must register
    /// VariablesService itself, not only an interface.
    /// </summary>
    private readonly VariablesService _variablesService;

    /// <summary>
    /// Used only to turn an override result into a VariableOverrideResponse.
    /// </summary>
    private readonly IMapper _mapper;
    private readonly IStringLocalizer<VariablesApiController> _localizer;

    /// <summary>
    /// Supplies the ApplicationIsNotFound text for Get; per-action messages come from the
    /// controller-specific localizer.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;

    /// <summary>
    /// Used by Get to translate internal application ids into the external ids returned to clients.
    /// </summary>
    private readonly IApplicationRepository _appRepo;
    private readonly ILogger<VariablesApiController> _logger;

    /// <summary>
    /// Receives the ApplicationId from the request body after Create and Update; Delete and
    /// Override do not call it.
    /// </summary>
    private readonly IApplicationModifiedInfoService _appModifiedInfoService;
    /// <summary>
    /// Used in Update to open a child trace scope around the modified-info refresh.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    public VariablesApiController(VariablesService variablesService,
        IMapper mapper,
        IStringLocalizer<VariablesApiController> localizer,
        IStringLocalizer<SharedResource> sharedLocalizer,
        IUsersService usersService,
        IApplicationRepository appRepo,
        ILogger<VariablesApiController> logger,
        IApplicationModifiedInfoService appModifiedInfoService,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        _variablesService = variablesService;
        _mapper = mapper;
        _localizer = localizer;
        _sharedLocalizer = sharedLocalizer;
        _usersService = usersService;
        _appRepo = appRepo;
        _logger = logger;
        _appModifiedInfoService = appModifiedInfoService;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    /// Creator variable
    /// </summary>
    /// <remarks>
    /// Return 200 if success
    /// </remarks>
    /// <response code="200">Success</response>
    /// <response code="400">Errors with status code</response>
    [ApiTypeDescription(ApiAccessType.Private)]
    [HttpPost("variable")]
    [ProducesResponseType(typeof(Core.Responses.SuccessResponse), 200)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 400)]
    [TraceEventsCollecting]
    public async Task<IActionResult> Create(VariableRequest input)
    {
        try
        {
            var result = await _variablesService.CreateAsync(input);

            // Modified info is refreshed only when the result matches this typed operation result;
            // any other result is passed straight to the response helper without touching the
            // application.
            if (result is IOperationResult<ExpressionApplicationReferenceRepositoryModel> operation)
            {
                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(input.ApplicationId);

                return ResponseHelper.CreateResponse(operation, _localizer["Created"]);
            }

            return ResponseHelper.CreateResponse(result, _localizer["Created"]);
        }
        catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
        {
            _logger.LogTrace("Redirect to get TGS for external service.");

            // RedirectPreserveMethod keeps the POST verb and body, so once the token exists the
            // callback can replay this same request; the memoryKey from the exception is forwarded
            // with it.
            return RedirectPreserveMethod(
                $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/variable&memoryKey={ex.MemoryKey}");
        }
        catch (Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }

    /// <summary>
    /// Update variable
    /// </summary>
    /// <remarks>
    /// Return 200 if success
    /// </remarks>
    /// <response code="200">Success</response>
    /// <response code="400">Errors with status code</response>
    /// <response code="404">Not found with status code</response>
    [ApiTypeDescription(ApiAccessType.Private)]
    [HttpPut("variable/{id}")]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ProducesResponseType(typeof(Core.Responses.SuccessResponse), 200)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 400)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 404)]
    [TraceEventsCollecting]
    public async Task<IActionResult> Update([FromRoute] int id, VariableRequest input)
    {
        try
        {
            // Unlike Create, the modified-info refresh runs after every UpdateAsync that returns,
            // whatever status the result carries.
            var result = await _variablesService.UpdateAsync(id, input);
            // The using block disposes the derived scope right after the refresh, so only that
            // call's trace events fall under this label.
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Update application modified info"))
            {
                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(input.ApplicationId);
            }

            return ResponseHelper.CreateResponse(result, _localizer["Updated"]);
        }
        catch (TokenMissingException ex) when (ex.Action == ActionReceiveToken.Redirect)
        {
            _logger.LogTrace("Redirect to get TGS for external service.");

            // The callback includes the route id, so the replayed PUT targets the same variable.
            return RedirectPreserveMethod(
                $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/variable/{id}&memoryKey={ex.MemoryKey}");
        }
        catch (Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }

    /// <summary>
    /// Delete variable
    /// </summary>
    /// <remarks>
    /// Return 200 if success
    /// </remarks>
    /// <response code="200">Success</response>
    /// <response code="400">Errors with status code</response>
    /// <response code="404">Not found with status code</response>
    [ApiTypeDescription(ApiAccessType.Private)]
    [HttpDelete("variable/{id}")]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [ProducesResponseType(typeof(Core.Responses.SuccessResponse), 200)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 400)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 404)]
    [TraceEventsCollecting]
    public async Task<IActionResult> Delete([FromRoute] int id)
    {
        try
        {
            // Delete has no token-redirect branch, so a TokenMissingException lands in the generic
            // catch, and it does not refresh modified info.
            var result = await _variablesService.DeleteAsync(id);

            return ResponseHelper.CreateResponse(result, _localizer["Deleted"]);
        }
        catch (Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }

    /// <summary>
    /// Get variables
    /// </summary>
    /// <remarks>
    /// Returns list of variables
    /// </remarks>
    /// <response code="400">Errors with status code</response>
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [TicketUser]
    [HttpGet("variables")]
    [ProducesResponseType(typeof(IEnumerable<VariableResponse>), 200)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 400)]
    public async Task<IActionResult> Get([FromQuery(Name = "application_id")]Guid applicationId, CancellationToken cToken)
    {
        try
        {
            var result = await _variablesService.GetAllAsync(applicationId);

            // A null service result or null Result list becomes an empty list, so the id lookup
            // below receives an empty sequence rather than null.
            var variables = result?.Result ?? new List<ExpressionApplicationReferenceRepositoryModel>();
            // Builds one dictionary for all listed variables, so each row's external application
            // id is looked up from memory instead of a query per variable.
            var appDictIdMap = await _appRepo.GetInternalToExternalAppIdMapAsync(variables.Select(m => m.ApplicationId), true, cToken);

            // The projection is handed over as a delegate; each row maps ExpressionId to Id and
            // FormulaText to Value, and its ApplicationId is replaced by the mapped id from
            // appDictIdMap.
            return ResponseHelper.CreateResponse(result, 
                () => result?.Result?.Select(s => new VariableResponse()
                {
                    ApplicationId = appDictIdMap[s.ApplicationId],
                    Value = s.FormulaText,
                    Title = s.Title,
                    Id = s.ExpressionId
                }) ?? new List<VariableResponse>());
        }
        catch (ApplicationNotFoundException)
        {
            // A missing application yields 404 with the shared message; this catch must precede
            // the general one, since C# rejects a specific catch placed after catch (Exception).
            return ResponseHelper.ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"], 404);
        }
        catch (Exception ex)
        {
            return ResponseHelper.ErrorResponse(ex.Message);
        }
    }

    /// <summary>
    /// Overrides a variable's value for the current user only; the caller's id comes from the user
    /// service, not from the request.
    /// </summary>
    [ApiTypeDescription(ApiAccessType.Private)]
    [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
    [HttpPost("variable/{id:int}/override")]
    [ProducesResponseType(typeof(VariableOverrideResponse), 200)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 400)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 404)]
    [TraceEventsCollecting]
    public async Task<IActionResult> OverrideUserVariable([FromRoute] int id, [FromBody]VariableOverrideRequest body, CancellationToken cToken)
    {
        // This call and the service call sit outside any try block, so their exceptions reach the
        // pipeline rather than becoming ResponseHelper errors.
        string userId = await _usersService.GetCurrentUserIdAsync();
        var result = await _variablesService.OverrideVariableForUserAsync(id, body.Value, userId, cToken);

        // Statuses map as NotFound to 404, AccessDenied to 403, Success to 200 with the mapped
        // data and the Updated message, and Exception to 500 with the captured message; any other
        // status throws ArgumentOutOfRangeException.
        return result.Status switch
        {
            StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizer["NotFound"].ToString(), 404),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizer["AccessDenied"].ToString(), 403),
            StatusOperation.Success => Ok(Core.Responses.SuccessWithDataResponse.Create(_mapper.Map<VariableOverrideResponse>(result.Result), _localizer["Updated"])),
            StatusOperation.Exception => ResponseHelper.ErrorResponse(result.Exception.Message, 500),
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}

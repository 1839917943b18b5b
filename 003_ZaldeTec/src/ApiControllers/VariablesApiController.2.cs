/*
 * Exposes JSON endpoints under api/v0 for an application's variables: create, update, delete,
 * list, and a per-user override of a variable's value. Each action hands its work to
 * VariablesService and turns the returned operation into an HTTP response through ResponseHelper.
 * Create and update then record that the owning application was modified. When create or update
 * hits a TokenMissingException that asks for a redirect, the client is sent to the token-creation
 * endpoint with a callback back to the same route. The override action has no try/catch and maps
 * the operation status to HTTP codes itself.
 */
using System.Net.Mime;
using AutoMapper;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.ExternalApplicationReference.Handlers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Extensions.Pagination;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.QueryParams;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Dynamics;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Sorting;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Dynamics;
using ZaldeTec.Extensions.QueryParams.Filters;
using ZaldeTec.ViewModels.Filters.Values;
using ZaldeTec.ViewModels.Variable;
using VariableRequest = ZaldeTec.ViewModels.Variable.VariableRequest;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Every action requires a caller authenticated with the Bearer scheme and also carries the
    /// CheckBlockedTokens attribute; request and response bodies are JSON.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [ApiController]
    [Route("api/v0")]
    [Consumes(MediaTypeNames.Application.Json)]
    [Produces(MediaTypeNames.Application.Json)]
    [Tags("Variables API")]
    public sealed class VariablesApiController : ControllerBase
    {
        /// <summary>
        /// All collaborators are injected and set once in the constructor; being readonly, none is
        /// reassigned afterwards.
        /// </summary>
        private readonly IUsersService _usersService;
        private readonly VariablesService _variablesService;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer<VariablesApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        private readonly IApplicationRepository _appRepo;
        private readonly ILogger<VariablesApiController> _logger;
        private readonly IApplicationModifiedInfoService _appModifiedInfoService;

        public VariablesApiController(VariablesService variablesService,
            IMapper mapper,
            IStringLocalizer<VariablesApiController> localizer,
            IStringLocalizer<SharedResource> sharedLocalizer,
            IUsersService usersService,
            IApplicationRepository appRepo,
            ILogger<VariablesApiController> logger,
            IApplicationModifiedInfoService appModifiedInfoService)
        {
            _variablesService = variablesService;
            _mapper = mapper;
            _localizer = localizer;
            _sharedLocalizer = sharedLocalizer;
            _usersService = usersService;
            _appRepo = appRepo;
            _logger = logger;
            _appModifiedInfoService = appModifiedInfoService;
        }

        [HttpPost]
        [Route("variable")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> Create(VariableRequest input)
        {
            try
            {
                var operation = await _variablesService.CreateAsync(input);

                // Modified info is refreshed only when the result is an IOperationResult of
                // ExpressionApplicationReferenceRepositoryModel; any other result is returned
                // unchanged, with the same "Created" message.
                if (operation is IOperationResult<ExpressionApplicationReferenceRepositoryModel> variableOperation)
                {
                    // The application id comes from the request body rather than from the created
                    // record.
                    await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(input.ApplicationId);

                    return ResponseHelper.CreateResponse(variableOperation, _localizer["Created"]);
                }

                return ResponseHelper.CreateResponse(operation, _localizer["Created"]);
            }
            catch (TokenMissingException exception) when (exception.Action == ActionReceiveToken.Redirect)
            {
                // The exception filter matches only the Redirect action, so a
                // TokenMissingException with any other action falls through to the general catch
                // below.
                _logger.LogTrace("Redirect to get TGS for external service.");
                // RedirectPreserveMethod answers 307, so the client repeats the POST with its
                // body. For memory key K the target is
                // /api/v0/create-token-to-external-resource?callbackLink=/api/v0/variable&memoryKey=K.
                return RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/variable&memoryKey={exception.MemoryKey}");
            }
            catch (Exception exception)
            {
                // Any other failure returns the exception's message through
                // ResponseHelper.ErrorResponse, using its default status.
                return ResponseHelper.ErrorResponse(exception.Message);
            }
        }

        [HttpPut]
        [Route("variable/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> Update([FromRoute] int id, VariableRequest input)
        {
            try
            {
                // If UpdateAsync throws, the modified-info step below is skipped. If it returns
                // any result, including a failed one, the application is still marked as modified.
                var result = await _variablesService.UpdateAsync(id, input);

                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(input.ApplicationId);

                return ResponseHelper.CreateResponse(result, _localizer["Updated"]);
            }
            catch (TokenMissingException exception) when (exception.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // The callback keeps the route id; for id 42 it is /api/v0/variable/42, so the
                // retried PUT reaches the same record.
                return RedirectPreserveMethod(
                    $"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/variable/{id}&memoryKey={exception.MemoryKey}");
            }
            catch (Exception exception)
            {
                return ResponseHelper.ErrorResponse(exception.Message);
            }
        }

        [HttpDelete]
        [Route("variable/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Delete([FromRoute] int id)
        {
            try
            {
                // Unlike create and update, delete neither refreshes application modified info nor
                // handles a token redirect. Every exception here becomes a plain error response.
                var variableOperation = await _variablesService.DeleteAsync(id);

                return ResponseHelper.CreateResponse(variableOperation, _localizer["Deleted"]);
            }
            catch (Exception exception) 
            {
                return ResponseHelper.ErrorResponse(exception.Message);
            }
        }

        [HttpGet]
        [Route("variables")]
        [TicketUser]
        [ProducesResponseType(typeof(IEnumerable<VariableResponse>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Get( [FromQuery(Name= "application_id")] Guid applicationId, CancellationToken cToken) 
        {
            try
            {
                // The application is chosen by the Guid in the application_id query parameter.
                var operation = await _variablesService.GetAllAsync(applicationId);

                // A null operation or null Result becomes an empty sequence, so the id lookup
                // below always gets a collection.
                var expressionVariables = operation?.Result ?? [];

                // Internal application ids are translated to external ids in one batched
                // repository call, with the request's cancellation token.
                var externalIdMap = await _appRepo.GetInternalToExternalAppIdMapAsync(expressionVariables.Select(m => m.ApplicationId), true, cToken);

                // The projection is passed as a delegate, so it runs when ResponseHelper invokes
                // it. Each row's internal ApplicationId is swapped for its external id from the
                // map, FormulaText becomes Value and ExpressionId becomes Id.
                return ResponseHelper.CreateResponse(operation, () =>
                    operation?.Result?.Select(s => new VariableResponse
                    {
                        ApplicationId = externalIdMap[s.ApplicationId],
                        Value = s.FormulaText,
                        Title = s.Title,
                        Id = s.ExpressionId
                    }) ?? []
                );
            }
            catch (ApplicationNotFoundException) 
            {
                // A missing application becomes a 404 with the shared localized text. This catch
                // must stay ahead of the general Exception catch, which would otherwise take it.
                return ResponseHelper.ErrorResponse(_sharedLocalizer["ApplicationIsNotFound"].Value, 404);
            }
            catch (Exception exception) 
            {
                return ResponseHelper.ErrorResponse(exception.Message);
            }
        }


        /// <summary>
        /// The int constraint means a non-numeric id segment does not match this route at all.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(VariableOverrideResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [Route("variable/{id:int}/override")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> OverrideUserVariable([FromRoute] int id, [FromBody] VariableOverrideRequest body, CancellationToken cToken) 
        {
            // The override is stored against the id of the calling user.
            var user = await _usersService.GetCurrentUserIdAsync();

            // Only body.Value is passed on. Exceptions from this call or the user lookup are not
            // caught here and leave the action unhandled.
            var operation = await _variablesService.OverrideVariableForUserAsync(id, body.Value, user, cToken);

            // NotFound maps to 404 and AccessDenied to 403, both with localized text. Success maps
            // to 200 with the result mapped to VariableOverrideResponse. Error maps to 500 with
            // the operation's exception message. Any other status throws
            // ArgumentOutOfRangeException out of the action.
            return operation.Status switch
            {
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizer["NotFound"].ToString(), 404),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizer["AccessDenied"].ToString(), 403),
                StatusOperation.Success =>  Ok(SuccessWithDataResponse.Create(_mapper.Map<VariableOverrideResponse>(operation.Result), _localizer["Updated"])),
                StatusOperation.Error => ResponseHelper.ErrorResponse(operation.Exception.Message, 500),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}

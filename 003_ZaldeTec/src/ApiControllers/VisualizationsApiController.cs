/*
 * Exposes JSON HTTP endpoints that create, update, delete, read and list visualizations and attach
 * them to or detach them from applications. Each mutating action first asks the access checker
 * facade for permission and answers 403 if it is refused. Create and Update then map the request
 * body to an entity, and the action calls the visualization service, whose operation result
 * CreateResponse turns into a JSON reply. The two read actions load entities, map them to response
 * models, and add the author name, an ownership flag and the access operations string for the
 * current user. Create and both reads wrap their steps in nested trace scopes. Every action
 * catches any exception and answers 400 with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Middlewares;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Visualization;
using JsonResult = Microsoft.AspNetCore.Mvc.JsonResult;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Every action needs a JWT bearer token and exchanges JSON; the 405 error body is documented once
/// here for all routes.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[BlockIfDisabledJsVisualizations]
[ApiController]
[Microsoft.AspNetCore.Mvc.Route("api/v0/visualization")]
[Consumes("application/json")]
[Produces("application/json")]
[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status405MethodNotAllowed)]
[Tags("Visualizations API")]
public sealed class VisualizationsApiController : ControllerBase
{
    /// <summary>
    /// Does the persistence work and returns operation results that CreateResponse maps to HTTP
    /// replies.
    /// </summary>
    private readonly VisualizationService _visualizationService;
    /// <summary>
    /// Supplies the localized success messages passed to CreateResponse.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Resolves author display names and the current user's id for the read endpoints.
    /// </summary>
    private readonly IUsersService _usersService;
    /// <summary>
    /// Answers permission checks and computes per-entity access operation strings.
    /// </summary>
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    /// <summary>
    /// Opens the named trace scopes used by Create and the two read actions.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public VisualizationsApiController(
        VisualizationService visualizationService,
        IStringLocalizer<SharedResource> localizer,
        IUsersService usersService,
        IAccessCheckerFacade accessCheckerFacade,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _visualizationService = visualizationService;
        _localizer = localizer;
        _usersService = usersService;
        _accessCheckerFacade = accessCheckerFacade;
        _traceLogger = traceLogger;
    }

    /// <summary>
    /// Wraps a message in an ErrorResponse body with the given status; the message is null when the
    /// failed operation carried no exception.
    /// </summary>
    private JsonResult ErrorResponse(string message, int status)
    {
        return new JsonResult(new ErrorResponse(message)) { StatusCode = status };
    }

    /// <summary>
    /// Success body that also reports the id of the created entity; only CreateResponse calls it,
    /// for results typed over the visualization entity.
    /// </summary>
    private JsonResult SuccessResponse(string message, int id)
    {
        return new JsonResult(new SuccessResponse(message, id)) { StatusCode = StatusCodes.Status200OK };
    }

    /// <summary>
    /// Success body with only a message, used for operations whose result carries nothing to
    /// return.
    /// </summary>
    private JsonResult SuccessResponse(string message)
    {
        return new JsonResult(new SuccessResponse(message)) { StatusCode = StatusCodes.Status200OK };
    }

    /// <summary>
    /// Maps an operation result to a JSON reply. NotFound becomes 404, AccessDenied becomes 403,
    /// and every other non-success status becomes 400. On success the runtime result type picks the
    /// body: an entity result yields a message plus its Id, a VisualizationResponse or PagedList
    /// result is serialized as is, and anything else yields only the message.
    /// </summary>
    private JsonResult CreateResponse(IOperationResult operation, string message = "")
    {
        // Arm order matters on success: the entity arm is tested before the response-model arms,
        // and the discard arm catches every other result type.
        return operation.Status switch
        {
            StatusOperation.Success => operation switch
            {
                IOperationResult<Database.Entities.Visualization> visualizationResult => SuccessResponse(message,
                    visualizationResult.Result.Id),
                IOperationResult<VisualizationResponse> result => new JsonResult(result.Result) { StatusCode = StatusCodes.Status200OK },
                IOperationResult<PagedList<VisualizationResponse>> listResult => new JsonResult(listResult.Result) { StatusCode = StatusCodes.Status200OK },
                _ => SuccessResponse(message)
            },
            StatusOperation.NotFound => ErrorResponse(operation.Exception?.Message, StatusCodes.Status404NotFound),
            StatusOperation.AccessDenied => ErrorResponse(operation.Exception?.Message, StatusCodes.Status403Forbidden),
            _ => ErrorResponse(operation.Exception?.Message, StatusCodes.Status400BadRequest)
        };
    }

    /// <summary>
    ///     Создать визуализацию
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [AccessesDescription(ResourceType.Visualization, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> CreateAsync(VisualizationRequest input, CancellationToken cancellationToken)
    {
        // The outer scope is declared with using var, so it closes when the method returns, after
        // the catch block as well.
        using var traceScope = _traceLogger.DeriveTraceEventsLogScope("VisualizationsApiController.CreateAsync");
        try
        {
            // The check runs before any mapping, so a refused caller gets 403 even if the request
            // body would not map.
            using (_traceLogger.DeriveTraceEventsLogScope("Check visualization create access"))
            {
                // Creation has no existing record to check against, so a fresh unpopulated entity
                // stands in as the subject of the create permission check.
                var access = await _accessCheckerFacade.CheckCreateAsync<Database.Entities.Visualization, int>(
                    new Database.Entities.Visualization(),
                    cancellationToken);
                // AccessDenied() carries no exception, so the 403 body's message is null.
                if (!access)
                    return CreateResponse(OperationResult.AccessDenied());
            }

            Database.Entities.Visualization vis;
            using (_traceLogger.DeriveTraceEventsLogScope("Map visualization request"))
            {
                // Mapping can throw on bad input; the catch below turns that into a 400 with the
                // exception's message.
                vis = VisualizationMapper.MapToVisualization(input);
            }

            using (_traceLogger.DeriveTraceEventsLogScope("Create visualization"))
            {
                // A successful result typed over the entity makes CreateResponse return the
                // localized message together with the new Id.
                var result = await _visualizationService.CreateAsync(vis, cancellationToken);
                // The LocalizedString from the indexer converts implicitly to the string
                // parameter.
                return CreateResponse(result, _localizer["Visualization.Created"]);
            }
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is reported as 400 with its message rather
            // than rethrown.
            return ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    ///     Обновить визуализацию
    /// </summary>
    [HttpPut("{id:int}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [AccessesDescription(ResourceType.Visualization, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UpdateAsync([FromRoute] int id, VisualizationRequest input,
        CancellationToken cancellationToken)
    {
        try
        {
            // The permission check is made against the stored record identified by the route id,
            // before the body is mapped.
            var access = await _accessCheckerFacade.CheckAsync<Database.Entities.Visualization, int>(
                id, AllowOperationType.Update, cancellationToken);
            if (!access)
                return CreateResponse(OperationResult.AccessDenied());

            // The mapped entity carries no id of its own here; the route id is passed separately
            // to the service.
            var vis = VisualizationMapper.MapToVisualization(input);
            var result = await _visualizationService.UpdateAsync(id, vis, cancellationToken);
            // A NotFound result from the service becomes 404 through CreateResponse.
            return CreateResponse(result, _localizer["Visualization.Updated"]);
        }
        catch (Exception ex)
        {
            // Same catch-all as Create: any failure, including a mapping error, is returned as
            // 400.
            return ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    ///     Удалить визуализацию
    /// </summary>
    [HttpDelete("{id:int}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [AccessesDescription(ResourceType.Visualization, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DeleteAsync([FromRoute] int id, CancellationToken cancellationToken)
    {
        try
        {
            // Deletion is gated by the Delete permission on the stored record, not by Update.
            var access = await _accessCheckerFacade.CheckAsync<Database.Entities.Visualization, int>(
                id, AllowOperationType.Delete, cancellationToken);
            if (!access)
                return CreateResponse(OperationResult.AccessDenied());

            var result = await _visualizationService.DeleteAsync(id, cancellationToken);
            // On success the reply carries only the localized message.
            return CreateResponse(result, _localizer["Visualization.Deleted"]);
        }
        catch (Exception ex)
        {
            // Exceptions from the access check or the service both end here as 400.
            return ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    ///     Получить визуализацию по идентификатору
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(VisualizationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetAsync([FromRoute] int id, CancellationToken cancellationToken)
    {
        // This action has no AccessesDescription attribute and no up-front permission check; the
        // access string computed below describes what the caller may do.
        using var traceScope = _traceLogger.DeriveTraceEventsLogScope("VisualizationsApiController.GetAsync");
        try
        {
            IOperationResult<Database.Entities.Visualization> visResult;
            using (_traceLogger.DeriveTraceEventsLogScope("Load visualization"))
            {
                // The route template has no int constraint, unlike the other id routes, so a
                // non-numeric id fails model binding instead of route matching.
                visResult = await _visualizationService.GetByIdAsync(id, cancellationToken);
            }

            // Only a successful load is enriched; any other status is passed straight to
            // CreateResponse so NotFound still becomes 404.
            if (visResult.Status == StatusOperation.Success)
            {
                VisualizationResponse vis;
                using (_traceLogger.DeriveTraceEventsLogScope("Map visualization response"))
                {
                    vis = VisualizationMapper.MapToVisualizationResponse(visResult.Result);
                    // The author name is looked up by the entity's OwnerId, one call per request.
                    vis.AuthorName = await _usersService.GetUserName(visResult.Result.OwnerId);
                    // The ownership flag is true when the current user's id equals the owner id
                    // under ordinary string equality.
                    vis.IsOwner = await _usersService.GetCurrentUserIdAsync(cancellationToken) == visResult.Result.OwnerId;
                }

                // Computed from the loaded entity, so the string reflects the stored record rather
                // than the mapped response.
                vis.AccessModifiers = new ResourceModifierViewModel
                {
                    Self = await _accessCheckerFacade
                        .WithTrace("Calculate visualization access modifiers")
                        .GetAccessOperationsStringAsync<Database.Entities.Visualization, int>(
                            visResult.Result, cancellationToken)
                };

                // Wrapped as a success result so CreateResponse can serialize the enriched
                // response model as the body.
                return CreateResponse(OperationResult.Success(vis));
            }

            return CreateResponse(visResult);
        }
        catch (Exception ex)
        {
            return ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    ///     Получить список визуализаций по запросу
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(PagedList<VisualizationResponse>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetAsync(string searchText, 
        int countOnPage, int page, Guid applicationId, CancellationToken cancellationToken)
    {
        // Query parameters bind from the query string; page, countOnPage and applicationId are
        // passed unchanged to the service.
        using var traceScope = _traceLogger.DeriveTraceEventsLogScope("VisualizationsApiController.GetAsyncList");
        try
        {
            PagedList<Database.Entities.Visualization> visualizations;
            using (_traceLogger.DeriveTraceEventsLogScope("Load visualizations page"))
            {
                // The page is loaded once, and its Data is reused for the author lookup, the
                // access computation and the mapping.
                visualizations =
                    await _visualizationService.GetPagedAsync(searchText, applicationId, page, countOnPage,
                        cancellationToken);
            }

            Dictionary<string, string> authors;
            using (_traceLogger.DeriveTraceEventsLogScope("Load visualization authors"))
            {
                // Distinct owner ids keep the lookup to one entry per author; for example, ten
                // visualizations by two owners query two ids.
                authors = await _usersService.GetUserNamesByIdsDictionary(visualizations.Data.Select(x => x.OwnerId)
                    .Distinct(), cancellationToken);
            }

            string currentUserId;
            using (_traceLogger.DeriveTraceEventsLogScope("Load current user for visualizations"))
            {
                // Read once and compared against every row below, instead of once per
                // visualization.
                currentUserId = await _usersService.GetCurrentUserIdAsync(cancellationToken);
            }

            // Access strings are computed from the entities before mapping, since the facade works
            // on entities; the result is keyed by visualization id for the lookup in the loop.
            var accessModifiers = await _accessCheckerFacade
                .WithTrace("Calculate visualizations access modifiers")
                .GetAccessOperationsStringWithIdAsync<Database.Entities.Visualization, int>(
                    visualizations.Data, cancellationToken);

            PagedList<VisualizationResponse> result;
            using (_traceLogger.DeriveTraceEventsLogScope("Map visualizations response"))
            {
                // Mapping preserves the page so the enrichment loop can match each response to its
                // author and access entry by OwnerId and Id.
                result = VisualizationMapper.MapToVisualizationResponseList(visualizations);
            }

            using (_traceLogger.DeriveTraceEventsLogScope("Enrich visualizations response"))
            {
                // Each response model is filled in place, so the list returned below already
                // carries the added fields.
                foreach (var vis in result.Data)
                {
                    // When OwnerId is null the dash is kept and the dictionary is not consulted.
                    var name = "-";
                    if (vis.OwnerId != null)
                        authors.TryGetValue(vis.OwnerId, out name);
                    vis.AuthorName = name;
                    // Ordinal comparison matches ids exactly, with no culture or case folding.
                    vis.IsOwner = string.Equals(currentUserId, vis.OwnerId, StringComparison.Ordinal);
                    // A visualization missing from the access map gets an empty string instead of
                    // null, via the fallback on the next line.
                    accessModifiers.TryGetValue(vis.Id, out var access);
                    vis.AccessModifiers = new ResourceModifierViewModel { Self = access ?? string.Empty };
                }
            }

            // A success result over the paged response list is serialized as is by CreateResponse.
            return CreateResponse(OperationResult.Success(result));
        }
        catch (Exception ex)
        {
            return ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }
    
    /// <summary>
    ///   Добавляет визуализацию к указанному приложению.
    /// </summary>
    [HttpPost("{id:int}/assignment")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> AddApplicationAsync([FromRoute] int id, AssignToApplicationRequest input,
                                                         CancellationToken cancellationToken)
    {
        try
        {
            // Attaching to an application counts as an update of the visualization, so the Update
            // permission is required.
            var access = await _accessCheckerFacade.CheckAsync<Database.Entities.Visualization, int>(
                id, AllowOperationType.Update, cancellationToken);
            if (!access)
                return CreateResponse(OperationResult.AccessDenied());

            // The application comes from the request body while the visualization id comes from
            // the route.
            var result = await _visualizationService.AddApplicationAsync(id, input.ApplicationId, cancellationToken);
            
            // The service result decides the status; a non-success result maps to 404, 403 or 400.
            return CreateResponse(result, _localizer["Visualization.AddApplication"]);
        }
        catch (Exception ex)
        {
            return ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }
    
    /// <summary>
    ///   Удаляет визуализацию из указанного приложения.
    /// </summary>
    [HttpDelete("{id:int}/assignment/{applicationId}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> RemoveApplicationAsync([FromRoute] int id, [FromRoute] Guid applicationId,
                                                         CancellationToken cancellationToken)
    {
        try
        {
            // Detaching also requires Update permission on the visualization, matching the attach
            // endpoint.
            var access = await _accessCheckerFacade.CheckAsync<Database.Entities.Visualization, int>(
                id, AllowOperationType.Update, cancellationToken);
            if (!access)
                return CreateResponse(OperationResult.AccessDenied());

            // Both ids come from the route here; applicationId has no route constraint, so a
            // non-GUID segment fails model binding.
            var result = await _visualizationService.RemoveApplicationAsync(id, applicationId, cancellationToken);
            
            return CreateResponse(result, _localizer["Visualization.RemoveApplication"]);
        }
        catch (Exception ex)
        {
            // Same catch-all as the other actions: any exception becomes 400 with its message.
            return ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }
}

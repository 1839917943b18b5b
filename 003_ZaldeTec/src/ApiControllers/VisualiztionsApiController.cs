/*
 * Exposes a JSON HTTP API for creating, updating, deleting, reading and paging visualization
 * records, and for linking them to or unlinking them from applications identified by a Guid. Each
 * action wraps its work in try/catch, so any thrown exception becomes a 400 error whose body
 * carries the exception message. Create, Update and Delete first ask the access checker facade for
 * permission and stop early when it refuses; the other actions call VisualizationService directly.
 * Results from the service are sent through CreateResponse, which picks the status code and body
 * from the operation status and the result's generic type. Both read actions add author names,
 * ownership flags and access-operation strings to the mapped view models.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Visualization;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// The route prefix and the Bearer authentication requirement apply to every action below;
    /// [ApiController] also makes model-binding failures produce an automatic 400 before an action
    /// body runs.
    /// </summary>
    [ApiController]
    [Route("api/v0/visualization")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status405MethodNotAllowed)]
    [BlockIfDisabledJsVisualizations]
    [CheckBlockedTokens]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Tags("Visualizations API")]
    public sealed class VisualiztionsApiController : ControllerBase
    {
        /// <summary>
        /// All dependencies come from the constructor and are never reassigned, so one controller
        /// instance uses the same collaborators for its whole request.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly VisualizationService _visualizationService;
        private readonly IStringLocalizer<Visualization> _localizer;
        private readonly IUsersService _usersService;
        private readonly IAccessCheckerFacade _accessCheckerFacade;

        public VisualiztionsApiController(
            IMapper mapper,
            VisualizationService visualizationService,
            IStringLocalizer<Visualization> localizer,
            IUsersService usersService,
            IAccessCheckerFacade accessCheckerFacade)
        {
            _mapper = mapper;
            _visualizationService = visualizationService;
            _localizer = localizer;
            _usersService = usersService;
            _accessCheckerFacade = accessCheckerFacade;
        }

        /// <summary>
        /// Builds an ErrorResponse body with an explicit status; the message can be null when a
        /// failed operation carries no exception.
        /// </summary>
        private JsonResult ErrorResponse(string message, int status)
        {
            return new JsonResult(new ErrorResponse(message))
            {
                StatusCode = status
            };
        }

        /// <summary>
        /// Success body that also returns the affected entity's id, always with status 200.
        /// </summary>
        private JsonResult SuccessResponse(string message, int id)
        {
            return new JsonResult(new SuccessResponse(message, id))
            {
                StatusCode = 200
            };
        }

        private JsonResult SuccessResponse(string message)
        {
            return new JsonResult(new SuccessResponse(message))
            {
                StatusCode = 200
            };
        }

        /// <summary>
        /// Chooses the status from operation.Status: NotFound gives 404, NoAccess gives 403, and
        /// every other status, including a Success whose result type matches none of the checks,
        /// falls through to the 400 at the end. The message argument is used only by the
        /// Visualization and ApplicationVisualization success branches.
        /// </summary>
        private JsonResult CreateResponse(IOperationResult operation, string message = "")
        {
            switch (operation.Status)
            {
                case StatusOperation.Success:
                {
                    // A result carrying an entity returns the localized message together with the
                    // entity's Id, so the caller learns the id of a newly created record.
                    if (operation is IOperationResult<Visualization> visualizationSuccess)
                    {
                        return SuccessResponse(message, visualizationSuccess.Result.Id);
                    }

                    // For link results the body holds only the message, with no id.
                    if (operation is IOperationResult<ApplicationVisualization>)
                    {
                        return SuccessResponse(message);
                    }

                    // View-model results are serialized as the body itself, and the message
                    // argument is ignored.
                    if (operation is IOperationResult<VisualizationResponse> visualization)
                    {
                        return new JsonResult(visualization.Result)
                        {
                            StatusCode = 200
                        };
                    }

                    if (operation is IOperationResult<PagedList<VisualizationResponse>> page)
                    {
                        return new JsonResult(page.Result)
                        {
                            StatusCode = 200
                        };
                    }

                    // Leaving the switch here means a successful result of an unrecognized type is
                    // reported as a 400.
                    break;
                }

                case StatusOperation.NotFound:
                {
                    return ErrorResponse(operation.Exception?.Message, 404);
                }

                case StatusOperation.NoAccess:
                {
                    return ErrorResponse(operation.Exception?.Message, 403);
                }
            }

            // Reached for Success with an unhandled type and for any status not listed above; the
            // message comes from the exception if there is one.
            return ErrorResponse(operation.Exception?.Message, 400);
        }

        /// <summary>
        /// Добавляет новую визуализацию
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [AccessesDescription(ResourceType.Visualization, AllowOperationType.Create)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Create(VisualizationRequest input, CancellationToken cancellationToken)
        {
            try
            {
                // This CheckAsync overload takes the operation first and no resource id, because
                // the record does not exist yet.
                var accessCheck = await _accessCheckerFacade.CheckAsync<Visualization, int>(AllowOperationType.Create, null, null, cancellationToken);

                if (!accessCheck)
                {
                    // The refusal goes through CreateResponse, so it gets the same status mapping
                    // as results from the service.
                    return CreateResponse(OperationResult.AccessDenied());
                }

                // Any exception raised while mapping the request is caught below and returned as a
                // 400.
                var visualization = _mapper.Map<Visualization>(input);

                var result = await _visualizationService.CreateAsync(visualization, cancellationToken);

                // The localizer indexer returns a LocalizedString, which converts implicitly to
                // the string parameter.
                return CreateResponse(result, _localizer["Created"]);
            }

            catch (Exception e)
            {
                // Every exception, including cancellation through the token, ends up as a 400
                // carrying its own message.
                return ErrorResponse(e.Message, 400);
            }
        }

        /// <summary>
        /// Изменить визуализацию по id
        /// </summary>
        [HttpPut("{id:int}")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [AccessesDescription(ResourceType.Visualization, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Update([FromRoute] int id, VisualizationRequest input,
            CancellationToken cancellationToken)
        {
            try
            {
                // The route id is passed to the check, so permission is decided for this specific
                // record.
                var accessCheck = await _accessCheckerFacade.CheckAsync<Visualization, int>(id, AllowOperationType.Update, null, cancellationToken);

                if (!accessCheck)
                {
                    return CreateResponse(OperationResult.AccessDenied());
                }

                var visualization = _mapper.Map<Visualization>(input);

                // The id travels separately from the mapped entity, so the service decides which
                // record to change from the route value.
                var result = await _visualizationService.UpdateAsync(id, visualization, cancellationToken);

                return CreateResponse(result, _localizer["Updated"]);
            }
            catch (Exception e)
            {
                return ErrorResponse(e.Message, 400);
            }
        }

        /// <summary>
        /// Удалить визуализацию по id
        /// </summary>
        [HttpDelete("{id:int}")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [AccessesDescription(ResourceType.Visualization, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cancellationToken)
        {
            try
            {
                // Uses the same per-record check as Update, but for the Delete operation.
                var accessCheck = await _accessCheckerFacade.CheckAsync<Visualization, int>(id, AllowOperationType.Delete, null, cancellationToken);

                if (!accessCheck)
                {
                    return CreateResponse(OperationResult.AccessDenied());
                }

                var result = await _visualizationService.DeleteAsync(id, cancellationToken);

                return CreateResponse(result, _localizer["Deleted"]);
            }
            catch (Exception e)
            {
                return ErrorResponse(e.Message, 400);
            }
        }

        /// <summary>
        /// Получить визуализацию по id
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(VisualizationResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cancellationToken)
        {
            // The route template has no int constraint, so a non-numeric id fails binding and gets
            // the automatic 400 instead of reaching this code.
            try
            {
                // No facade check runs before the fetch; the access modifiers set below describe
                // what the caller is allowed to do with the record.
                var result = await _visualizationService.GetByIdAsync(id, cancellationToken);

                if (result.Status == StatusOperation.Success)
                {
                    var visualizationResponse = _mapper.Map<VisualizationResponse>(result.Result);
                    // The author name is looked up separately because the mapped view model only
                    // carries OwnerId.
                    visualizationResponse.AuthorName = await _usersService.GetUserName(result.Result.OwnerId);
                    // IsOwner is true only when the current user's id equals the record's OwnerId.
                    visualizationResponse.IsOwner = (await _usersService.GetCurrentUserIdAsync(cancellationToken)) == result.Result.OwnerId;
                    visualizationResponse.AccessModifiers = new ResourceModifierViewModel
                    {
                        Self = await _accessCheckerFacade.GetAccessOperationsStringAsync(result.Result, null, cancellationToken)
                    };

                    // Wrapping the view model in a Success result selects the
                    // VisualizationResponse branch of CreateResponse, which returns 200.
                    return CreateResponse(OperationResult.Success(visualizationResponse));
                }

                // A failed lookup keeps its own status, so NotFound becomes 404.
                return CreateResponse(result);
            }
            catch (Exception e)
            {
                return ErrorResponse(e.Message, 400);
            }
        }

        /// <summary>
        /// Получить страницу визуализаций
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(PagedList<VisualizationResponse>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Get(string searchText, int countOnPage, int page, Guid applicationId, CancellationToken cancellationToken)
        {
            try
            {
                // GetAll returns a query rather than materialized rows, so the Include, ordering
                // and paging below are composed before anything is fetched.
                var result = _visualizationService.GetAll();

                if (result.Status == StatusOperation.Success)
                {
                    var visualizations = result.Result;

                    // A null list means ToPagedListAsync receives no owner ids.
                    IEnumerable<string> ids = null;

                    // When search text is present, ToPagedListAsync receives the text, the Name
                    // and Description field names, and the ids of users whose names match it.
                    if (!string.IsNullOrEmpty(searchText))
                    {
                        var users = await _usersService.GetUsersLikeNameAsync(searchText, cancellationToken);

                        // The Select is deferred, so the ids are enumerated only when the paging
                        // method reads them.
                        ids = users.Select(x => x.Id);
                    }
                    else
                    {
                        // Without search text, the ordering puts visualizations linked to the
                        // requested application first: for A linked and B not linked, Contains
                        // gives true for A and false for B, and descending order places true
                        // before false, so A comes first.
                        visualizations = visualizations.Include(x => x.Applications)
                            .OrderByDescending(x => x.Applications.Select(y => y.ExternalId).Contains(applicationId));
                    }

                    // Paging runs on the composed query, so any ordering applied above is kept
                    // within each page.
                    var pagedResult = await visualizations.ToPagedListAsync(page, countOnPage, searchText, new[] { "Name", "Description" }, null, ids, cancellationToken);

                    // Owner names are gathered from every distinct owner in the full query, not
                    // just the page, and looked up in a single dictionary call.
                    var usersIdDictionary = await _usersService.GetUserNamesByIdsDictionary(result.Result.Select(x => x.OwnerId).Distinct(), cancellationToken);

                    var userId = await _usersService.GetCurrentUserIdAsync(cancellationToken);

                    // Access strings are computed only for the entities on the current page and
                    // are keyed by visualization id.
                    var resources = await _accessCheckerFacade.GetAccessOperationsStringWithIdAsync(pagedResult.Data, userId, cancellationToken);

                    // Mapping happens after the lookups, and the loop then fills the fields the
                    // mapper does not supply.
                    var pagedResultView = _mapper.Map<PagedList<VisualizationResponse>>(pagedResult);

                    foreach (var resultResponse in pagedResultView.Data)
                    {
                        // An owner missing from the dictionary leaves userName null, which is
                        // shown as "-".
                        usersIdDictionary.TryGetValue(resultResponse.OwnerId, out var userName);
                        resultResponse.AuthorName = userName ?? "-";

                        // The static String.Equals returns false when either side is null, without
                        // throwing.
                        resultResponse.IsOwner = String.Equals(userId, resultResponse.OwnerId);

                        // A record with no access entry gets an empty string rather than null.
                        resources.TryGetValue(resultResponse.Id, out var accessesString);

                        resultResponse.AccessModifiers = new ResourceModifierViewModel
                        {
                            Self = accessesString ?? string.Empty
                        };
                    }

                    // The paged view model matches the PagedList<VisualizationResponse> branch of
                    // CreateResponse and is returned with 200.
                    return CreateResponse(OperationResult.Success(pagedResultView));
                }

                return CreateResponse(result);
            }
            catch (Exception e)
            {
                return ErrorResponse(e.Message, 400);
            }
        }

        /// <summary>
        /// Добавляет информацию о том, что данная визуализация открывается из данного приложения
        /// </summary>
        [HttpPost("{id:int}/assignment")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> AddApplication([FromRoute] int id, AssignToApplicationRequest input, CancellationToken cancellationToken)
        {
            try
            {
                // No facade check runs here, and a null request body makes input.ApplicationId
                // throw, which the catch returns as a 400.
                var result = await _visualizationService.AddApplicationAsync(id, input.ApplicationId, cancellationToken);

                // If the service returns an ApplicationVisualization result, the response carries
                // only the localized message.
                return CreateResponse(result, _localizer["AddApplication"]);
            }

            catch (Exception e)
            {
                return ErrorResponse(e.Message, 400);
            }
        }

        /// <summary>
        /// Удаляет информацию о том, что данная визуализация открывается из данного приложения
        /// </summary>
        [HttpDelete("{id:int}/assignment/{applicationId}")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> RemoveApplication([FromRoute] int id, [FromRoute] Guid applicationId, CancellationToken cancellationToken)
        {
            try
            {
                // The application id is bound from the route as a Guid, so a malformed segment
                // fails binding and gets the automatic 400.
                var result = await _visualizationService.RemoveApplicationAsync(id, applicationId, cancellationToken);

                return CreateResponse(result, _localizer["RemoveApplication"]);
            }

            catch (Exception e)
            {
                return ErrorResponse(e.Message, 400);
            }
        }
    }
}

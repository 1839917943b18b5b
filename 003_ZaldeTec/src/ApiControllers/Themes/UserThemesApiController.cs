/*
 * Exposes bearer-authenticated HTTP endpoints that list, read, create, update and delete themes.
 * Each endpoint hands its work to the user themes service and turns the returned operation result
 * into an HTTP response through ResponseHelper. Reading one theme also asks the access checker
 * facade which operations the caller may perform on it, and attaches that string to the mapped
 * view model. The read and update endpoints wrap each step in named trace scopes from the trace
 * events logger. Create, update and delete pass a localized success message along with the result.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Database.Entities;
using ZaldeTec.Middlewares;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Theme;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Theme.UserPage;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Query;

namespace ZaldeTec.ApiControllers.Themes;

/// <summary>
/// Themes API for users.
/// </summary>
/// <param name="localizer">Translation provider.</param>
/// <param name="mapper">Mapper / Convert entities to models and versa visa.</param>
/// <param name="userThemesService">Interface for access to the data.</param>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Themes API")]
[ApiController]
public sealed class UserThemesApiController(
    IStringLocalizer<UserThemesApiController> localizer,
    IMapper mapper,
    IUserThemesService userThemesService,
    IAccessCheckerFacade accessCheckerFacade,
    ITraceEventsLogger<TraceEventsLog> traceLogger) : ControllerBase
{
    private readonly IStringLocalizer<UserThemesApiController> _localizer = localizer;
    private readonly IUserThemesService _userThemesService = userThemesService;
    private readonly IAccessCheckerFacade _accessCheckerFacade = accessCheckerFacade;
    private readonly IMapper _mapper = mapper;
    /// <summary>
    /// The constructor fails at once if no trace logger is injected, since the read and update
    /// endpoints open scopes on it for every request.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger = traceLogger ??
        throw new ArgumentNullException(nameof(traceLogger));

    /// <summary>
    /// Get all themes with limitation.
    /// </summary>
    /// <param name="cToken">Cancellation token.</param>
    [HttpPost("themes/list")]
    [TicketUser]
    [AccessesDescription(ResourceType.Theme, AllowOperationType.Read)]
    [ProducesResponseType(typeof(PagedList<ThemeViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetAllThemesPaginatorAsync([FromBody] ThemePageRequest themePageRequest,
        CancellationToken cToken)
    {
        // Paging and filtering arrive in the POST body rather than the query string, and the
        // service's paged result is passed through unchanged.
        return ResponseHelper.CreateResponse(await _userThemesService.GetPaginatedThemesAsync(
            themePageRequest, cToken));
    }

    /// <summary>
    /// Get theme by id.
    /// </summary>
    /// <param name="id">The identifier of record <see cref="Theme"/>.</param>
    /// <param name="cToken">Cancellation token.</param>
    [HttpGet("theme/{id}")]
    [TicketUser]
    [ProducesResponseType(typeof(ThemeViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Theme, AllowOperationType.Read)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> GetThemeAsync(int id, CancellationToken cToken = default)
    {
        ZaldeTec.Core.Operations.IOperationResult<Theme> operation;
        // The braceless using covers only the awaited load, so the scope is disposed right after
        // the theme is fetched and times only that call.
        using (_traceLogger.DeriveTraceEventsLogScope("Load theme"))
            operation = await _userThemesService.GetAsync(id, cToken);

        // Every status other than Success skips the access and mapping steps and ends in the 500
        // error response at the end of the method.
        if (operation.Status == ZaldeTec.Core.Operations.StatusOperation.Success)
        {
            // The null-forgiving operator rests on the service setting Result whenever the status
            // is Success.
            Theme theme = operation.Result!;
            string accessModifiersString;

            // The access string is computed for the loaded entity, so this step must come after
            // the load and cannot run when the load fails.
            using (_traceLogger.DeriveTraceEventsLogScope("Load theme access modifiers"))
                accessModifiersString = await _accessCheckerFacade.GetAccessOperationsStringAsync<Theme, int>(theme);

            ThemeViewModel themeViewModel;
            using (_traceLogger.DeriveTraceEventsLogScope("Map theme response"))
            {
                // Mapping runs first so the assignment below sets AccessModifiers last and
                // replaces anything the mapper put there.
                themeViewModel = _mapper.Map<ThemeViewModel>(theme);
                // Self carries the caller's allowed operations on this theme in the form returned
                // by GetAccessOperationsStringAsync.
                themeViewModel.AccessModifiers = new ResourceModifierViewModel
                {
                    Self = accessModifiersString
                };
            }

            // The lambda captures the already built view model, so ResponseHelper gets the payload
            // without a second mapping.
            return ResponseHelper.CreateResponse(operation, () => themeViewModel);
        }

        // The service's message is returned with status code 500 for every failed load, whatever
        // status the operation reports.
        return ResponseHelper.ErrorResponse(operation.ResultMessage, 500);
    }

    /// <summary>
    /// Creature theme.
    /// </summary>
    /// <param name="theme">The record for the new creation.</param>
    /// <param name="cToken">Cancellation token.</param>
    [HttpPost("theme")]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
    [AccessesDescription(ResourceType.Theme, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateThemeAsync(UserThemeRequest theme, CancellationToken cToken = default)
    {
        // The request model is mapped to ThemeDTO before it reaches the service, and the localized
        // text is looked up by the key ThemeWasCreatedSuccessfully.
        return ResponseHelper.CreateResponse(await _userThemesService.CreateAsync(_mapper.Map<ThemeDTO>(theme), cToken),
            _localizer["ThemeWasCreatedSuccessfully"]);
    }

    /// <summary>
    /// Change theme by identifier.
    /// </summary>
    /// <param name="id">The identifier of record <see cref="Theme"/>.</param>
    /// <param name="theme">Position by which relevant data will be looked.</param>
    /// <param name="cToken">Cancellation token.</param>
    [HttpPut("theme/{id}")]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Theme, AllowOperationType.Update)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TraceEventsCollecting]
    public async Task<IActionResult> UpdateThemeAsync(int id, UserThemeRequest theme, CancellationToken cToken = default)
    {
        // This outer scope is named "UserThemesApiController.UpdateThemeAsync" and lasts until the
        // method returns, so the mapping and update scopes below are opened inside it.
        using var _ = _traceLogger.DeriveTraceEventsLogScope(nameof(UserThemesApiController) +
            "." + nameof(UpdateThemeAsync));

        ThemeDTO themeDTO;
        // Mapping gets its own scope so its cost is traced apart from the update call.
        using (_traceLogger.DeriveTraceEventsLogScope("Map theme update request"))
            themeDTO = _mapper.Map<ThemeDTO>(theme);

        ZaldeTec.Core.Operations.IOperationResult<Theme> operation;
        // The route id and the mapped DTO are passed separately, so the id in the URL picks the
        // record that the service updates.
        using (_traceLogger.DeriveTraceEventsLogScope("Update theme"))
            operation = await _userThemesService.UpdateAsync(id, themeDTO, cToken);

        // ResponseHelper receives the whole operation result, so the service's status decides
        // whether the success message or an error is sent.
        return ResponseHelper.CreateResponse(operation, _localizer["ThemeWasEditedSuccessfully"]);
    }

    /// <summary>
    /// Remove theme by identifier.
    /// </summary>
    /// <param name="id">The identifier of record <see cref="Theme"/>.</param>
    /// <param name="cToken">Cancellation token.</param>
    [HttpDelete("theme/{id}")]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ZaldeTec.Core.Responses.ErrorResponse), StatusCodes.Status404NotFound)]
    [AccessesDescription(ResourceType.Theme, AllowOperationType.Delete)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DeleteThemeAsync(int id, CancellationToken cToken = default)
    {
        // Deletion goes only by the route id with no request body, and the localized message is
        // looked up by the key ThemeWasDeletedSuccessfully.
        return ResponseHelper.CreateResponse(await _userThemesService.DeleteAsync(id, cToken),
            _localizer["ThemeWasDeletedSuccessfully"]);
    }
}

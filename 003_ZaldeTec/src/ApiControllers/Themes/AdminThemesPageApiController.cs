/*
 * Handles admin create, update, delete, get-by-id and paged listing of themes over JSON, behind
 * bearer authentication and a blocked-token check. Each action forwards to the injected theme
 * service and hands the returned operation to ResponseHelper.CreateResponse, which builds the HTTP
 * reply. Write actions map the request body to ThemeDTO before the call and pass a localized
 * success message. Read actions pass a lambda that supplies the payload instead.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Theme.AdminPage;

namespace ZaldeTec.ApiControllers.Themes;

/// <summary>
/// API for interacting with admin panel
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0/admin/themes")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Admin themes API")]
[ApiController]
public sealed class AdminThemesPageApiController(
    IAdminPageThemesService themeService,
    IStringLocalizer<UserThemesApiController> localizer,
    IMapper mapper) : ControllerBase
{
    /// <summary>
    /// Constructor-injected dependencies are kept in readonly fields, so every action in a request
    /// uses the same instances.
    /// </summary>
    private readonly IAdminPageThemesService _themeService = themeService;
    private readonly IMapper _mapper = mapper;
    private readonly IStringLocalizer<UserThemesApiController> _localizer = localizer;

    #region Themes

    /// <summary>
    /// Create custom Theme
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> CreateTheme(AdminThemeRequest theme, CancellationToken cToken = default)
    {
        // The body is mapped here, so the service layer only ever receives ThemeDTO and never the
        // API request type.
        var operation = await _themeService.CreateAsync(_mapper.Map<ThemeDTO>(theme), cToken);

        // The message is looked up by key. If the resource has no entry, IStringLocalizer returns
        // the key text itself rather than failing.
        return ResponseHelper.CreateResponse(operation, _localizer["ThemeWasCreatedSuccessfully"]);
    }

    /// <summary>
    /// Update custom Theme
    /// </summary>
    [HttpPut("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UpdateTheme(int id, AdminThemeRequest theme, CancellationToken cToken = default)
    {
        // The theme is selected by the route id, which is passed separately from the mapped body,
        // so any id carried in the body does not choose the record.
        var operation = await _themeService.UpdateAsync(id, _mapper.Map<ThemeDTO>(theme), cToken);

        return ResponseHelper.CreateResponse(operation, _localizer["ThemeWasEditedSuccessfully"]);
    }

    /// <summary>
    /// Delete custom Theme
    /// </summary>
    [HttpDelete("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> DeleteTheme(int id, CancellationToken cToken = default)
    {
        // Delete takes only the route id and has no body to map.
        var operation = await _themeService.DeleteAsync(id, cToken);

        return ResponseHelper.CreateResponse(operation, _localizer["ThemeWasDeletedSuccessfully"]);
    }

    /// <summary>
    /// Get custom Theme by id
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(ThemeAdminResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetTheme(int id, CancellationToken cToken = default)
    {
        // The service returns an operation wrapper, not the theme itself. Status and result are
        // read from it below.
        var operation = await _themeService.GetAsync(id, cToken);

        return ResponseHelper.CreateResponse(operation, () =>
        {
            // Mapping sits inside a lambda rather than running eagerly, so operation.Result is
            // read only if CreateResponse calls the factory.
            return _mapper.Map<ThemeAdminResponse>(operation.Result);
        });
    }

    /// <summary>
    /// Get a list of all themes using pagination
    /// </summary>
    [HttpPost("list")]
    [ProducesResponseType(typeof(PagedList<ThemeAdminResponse>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetAllThemes([FromBody] BasePaginator basePaginator, CancellationToken cToken = default)
    {
        // Paging settings arrive in the JSON body, which is why the listing uses POST rather than
        // GET.
        var operation = await _themeService.GetAllThemesWithPaginationAsync(basePaginator, cToken);

        return ResponseHelper.CreateResponse(operation, () =>
        {
            // The paged result is returned unmapped, so its item type must already match the
            // PagedList<ThemeAdminResponse> shape advertised above.
            return operation.Result;
        });
    }

    #endregion
}

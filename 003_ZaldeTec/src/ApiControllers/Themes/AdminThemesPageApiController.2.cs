/*
 * Provides the admin endpoints to create, edit, delete, read and page themes, each a thin
 * pass-through to IAdminPageThemesService. The write actions map the AdminThemeRequest body to a
 * ThemeDTO with AutoMapper, call the service, and let ResponseHelper.CreateResponse turn the
 * returned operation into a reply that carries a localized message. The read actions instead give
 * CreateResponse a delegate that maps the operation's Result to ThemeAdminResponse. Between
 * requests the controller holds nothing but its three injected collaborators.
 */
using AutoMapper;
using Clickhouse.Dapper.ADO.NullableParameter;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.FeatureManagement.Mvc;
using Npgsql;
using ZaldeTec.ApiControllers;
using ZaldeTec.DatabaseContext.Repositories.Interfaces;
using ZaldeTec.DatabaseService.Repositories.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Theme;
using System.Net;
using System.Web;
using ZaldeTec.DTOs.ThemeDTOs;

namespace ZaldeTec.ApiControllers.Themes
{
 
 

    /// <summary>
    /// Every action sits under api/v0/admin/themes and needs the token authentication scheme. Only
    /// the three write actions also carry [CommunityAccess].
    /// </summary>
    [Authorize(AuthenticationSchemes = ZaldeTec.Models.Config.TokenConfig.AuthenticationSchemeName)]
    [CheckBlockedTokens]
    [ApiController]
    [Route("api/v0/admin/themes")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Admin themes API")]
    public sealed class AdminThemesPageApiController : ControllerBase
    {
        private readonly IAdminPageThemesService _themeService;
        private readonly IMapper _mapper;
        /// <summary>
        /// The localizer is typed to UserThemesApiController, so the success messages come from
        /// that controller's resources, and both controllers look up the same three keys.
        /// </summary>
        private readonly IStringLocalizer<UserThemesApiController> _localizer;

        public AdminThemesPageApiController(IAdminPageThemesService themeService, IStringLocalizer<UserThemesApiController> localizer, IMapper mapper)
        {
            this._themeService = themeService;
            _localizer = localizer;
            _mapper = mapper;
        }

        /// <summary>
        /// Create theme
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateTheme(AdminThemeRequest theme, CancellationToken cToken = default)
        {
            // The request is mapped before the service call, so the service receives the ThemeDTO
            // shape rather than AdminThemeRequest.
            return ResponseHelper.CreateResponse(await _themeService.CreateAsync(_mapper.Map<ZaldeTec.DTOs.ThemeDTOs.ThemeDTO>(theme), cToken),
                _localizer["ThemeWasCreatedSuccessfully"]);
        }

        /// <summary>
        /// Edit theme
        /// </summary>
        [HttpPut("{id}")]
        [ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> UpdateTheme(int id, AdminThemeRequest theme, CancellationToken cToken = default)
        {
            // The theme id comes from the route segment and reaches the service separately from
            // the mapped body.
            return ResponseHelper.CreateResponse(await _themeService.UpdateAsync(id, _mapper.Map<ZaldeTec.DTOs.ThemeDTOs.ThemeDTO>(theme), cToken),
                _localizer["ThemeWasEditedSuccessfully"]);
        }

        /// <summary>
        /// Delete theme
        /// </summary>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteTheme(int id, CancellationToken cToken = default)
        {
            // Only the route id is needed, and no body is read. The reply is built from the
            // service's operation and the localized message.
            return ResponseHelper.CreateResponse(await _themeService.DeleteAsync(id, cToken),
                _localizer["ThemeWasDeletedSuccessfully"]);
        }

        /// <summary>
        /// Get theme
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(ThemeAdminResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetTheme(int id, CancellationToken cToken = default)
        {
            var operation = await _themeService.GetAsync(id, cToken);
            // Mapping is passed as a delegate instead of being done here, which leaves it to
            // ResponseHelper when, or whether, operation.Result becomes a ThemeAdminResponse.
            return ResponseHelper.CreateResponse(operation, () => _mapper.Map<ThemeAdminResponse>(operation.Result));
        }

        /// <summary>
        /// Get all themes for community
        /// </summary>
        [HttpPost("list")]
        [ProducesResponseType(typeof(PagedList<ThemeAdminResponse>), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetAllThemes([FromBody] BasePaginator basePaginator, CancellationToken cToken = default)
        {
            // The paginator arrives in a POST body, and its Pager is dereferenced directly, so the
            // body has to include it. Arguments go in the order search text, page size, page
            // number, so CountOnPage 20 with CurrentPage 3 asks the service for page 3 at twenty
            // themes per page.
            var operation = await _themeService.GetAllThemesWithPaginationAsync(basePaginator.SearchText,
                basePaginator.Pager.CountOnPage, basePaginator.Pager.CurrentPage, cToken);
            // The whole paged result is mapped to PagedList<ThemeAdminResponse> in one AutoMapper
            // call, which is again deferred through a delegate.
            return ResponseHelper.CreateResponse(operation, () => _mapper.Map<PagedList<ThemeAdminResponse>>(operation.Result));
        }
    }
}

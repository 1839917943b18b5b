/*
 * Serves the theme endpoints for ordinary users under api/v0, backed by IUserThemesService. The
 * two read actions fetch themes, ask IAccessCheckerFacade for each theme's access-operations
 * string, and attach that string to the mapped ThemeViewModel as AccessModifiers.Self. The write
 * actions follow the admin controller's pattern: map UserThemeRequest to ThemeDTO, call the
 * service, and reply with a localized message through ResponseHelper.CreateResponse.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.FeatureManagement.Mvc;
using ZaldeTec.ApiControllers;
using ZaldeTec.DatabaseContext.Repositories.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Theme;
using System.Net;

namespace ZaldeTec.ApiControllers.Themes


{
   
    [Authorize(AuthenticationSchemes = ZaldeTec.Models.Config.TokenConfig.AuthenticationSchemeName)]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Themes API")]
    [ApiController]
    public sealed class UserThemesApiController : ControllerBase
    {
        /// <summary>
        /// The admin themes controller also reads its success messages from this localizer's
        /// resources, using the same keys.
        /// </summary>
        private readonly IStringLocalizer<UserThemesApiController> _localizer;
        private readonly IUserThemesService _themesService;
        /// <summary>
        /// Supplies the per-theme access-operations strings that the read actions attach to their
        /// view models.
        /// </summary>
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private IUsersService _usersService;
        private readonly IMapper _mapper;

        public UserThemesApiController(IStringLocalizer<UserThemesApiController> localizer, IMapper mapper,
            IUserThemesService themesService, IAccessCheckerFacade accessCheckerFacade,
            IUsersService usersService)
        {
            _localizer = localizer;
            _mapper = mapper;
            _themesService = themesService;
            _accessCheckerFacade = accessCheckerFacade;
            _usersService = usersService;
        }

        [HttpGet("themes")]
        [TicketUser]
        [ProducesResponseType(typeof(List<ThemeViewModel>), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
        [AccessesDescription(ResourceType.Theme, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetAllThemes(CancellationToken cToken = default)
        {
            var operation = await _themesService.GetAllThemesAsync(cToken);
            // Access checks and mapping happen only on a Success status, and any other status goes
            // straight to the error response below.
            if (operation.Status == Core.Operations.StatusOperation.Success)
            {
                var themes = operation.Result;
                // The facade returns pairs keyed by theme, with the access string as the value.
                // For example, two themes A and B yield two pairs, and each becomes a
                // ThemeViewModel whose AccessModifiers.Self holds that theme's string.
                var themeModifers = await _accessCheckerFacade.GetAccessOperationsStringAsync(themes);
                // The output follows the order of the facade's pairs, which need not match the
                // order of operation.Result.
                var result = themeModifers.Select((themeModifer) =>
                {
                    var theme = _mapper.Map<ThemeViewModel>(themeModifer.Key);
                    // AccessModifiers is replaced with a new object after mapping, so anything
                    // AutoMapper put there is overwritten.
                    theme.AccessModifiers = new ResourceModifierViewModel
                    {
                        Self = themeModifer.Value
                    };
                    return theme;
                }).ToList();
                // ToList builds the list eagerly, so the delegate only returns the finished
                // result.
                return ResponseHelper.CreateResponse(operation, () => result);
            }
            // Non-success results bypass CreateResponse, and the error is built from the service's
            // ResultMessage alone.
            return ResponseHelper.ErrorResponse(operation.ResultMessage);
        }

        [HttpGet("theme/{id}")]
        [TicketUser]
        [ProducesResponseType(typeof(ThemeViewModel), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
        [AccessesDescription(ResourceType.Theme, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetThemeAsync(int id, CancellationToken cToken = default)
        {
            var operation = await _themesService.GetAsync(id, cToken);
            if (operation.Status == Core.Operations.StatusOperation.Success)
            {
                var theme = operation.Result;
                // The single-theme overload of the facade returns just the access string, which
                // goes straight into Self.
                var themeModifer = await
                    _accessCheckerFacade.GetAccessOperationsStringAsync(theme);
                var themeViewModel = _mapper.Map<ThemeViewModel>(theme);
                themeViewModel.AccessModifiers = new ResourceModifierViewModel
                {
                    Self = themeModifer
                };
                return ResponseHelper.CreateResponse(operation, () => themeViewModel);
            }
            return ResponseHelper.ErrorResponse(operation.ResultMessage);
        }

        [HttpPost("theme")]
        [ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
        [AccessesDescription(ResourceType.Theme, AllowOperationType.Create)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateThemeAsync(UserThemeRequest theme, CancellationToken cToken = default)
        {
            // The two read actions carry [TicketUser] and the three write actions do not. Writes
            // map the body to ThemeDTO before the service call, as the admin controller does.
            return ResponseHelper.CreateResponse(await _themesService.CreateAsync(_mapper.Map<ZaldeTec.DTOs.ThemeDTOs.ThemeDTO>(theme), cToken),
                _localizer["ThemeWasCreatedSuccessfully"]);
        }

        [HttpPut("theme/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
        [AccessesDescription(ResourceType.Theme, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> UpdateThemeAsync(int id, UserThemeRequest theme, CancellationToken cToken = default)
        {
            // The theme id is taken from the route and passed to the service separately from the
            // mapped UserThemeRequest body.
            return ResponseHelper.CreateResponse(await _themesService.UpdateAsync(id, _mapper.Map<ZaldeTec.DTOs.ThemeDTOs.ThemeDTO>(theme), cToken),
                _localizer["ThemeWasEditedSuccessfully"]);
        }

        [HttpDelete("theme/{id}")]
        [ProducesResponseType(typeof(SuccessResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
        [AccessesDescription(ResourceType.Theme, AllowOperationType.Delete)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteThemeAsync(int id, CancellationToken cToken = default)
        {
            // Deletion needs only the route id, and no body is read. The reply is built from the
            // service's operation and the localized message.
            return ResponseHelper.CreateResponse(await _themesService.DeleteAsync(id, cToken),
                _localizer["ThemeWasDeletedSuccessfully"]);
        }

    }
}

/*
 * Serves the front end's chat requests by forwarding them to one of several registered GPT service
 * implementations, chosen on each request from the application's GPT settings. SendMessageAsync
 * reads the settings group, takes the selected option's value and finds an injected IGptService
 * whose GptType matches it. It then passes the request and cancellation token on to that service.
 * The result is handed to ResponseHelper for logging and then turned into the HTTP response. A
 * missing selection, an unmatched type and any thrown exception each end in their own error
 * response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using Microsoft.Extensions.Logging;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.GPT;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Чат для GPT
    /// </summary>
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/[action]")]
    [Tags("Chat GPT API")]
    public sealed class ChatGptApiController : ControllerBase
    {
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Every registered implementation is injected, but none is used directly; one is picked
        /// per request by its GptType string.
        /// </summary>
        private readonly IEnumerable<IGptService> _gptServices;
        private readonly IStringLocalizer<ChatGptApiController> _controllerLocalizer;
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        private readonly ILogger<ChatGptApiController> _logger;

        /// <summary>
        /// Конструктор контроллера.
        /// </summary>
        /// <param name="gptServices">Перечень сервисов взаимодействия с сервисами GPT.</param>
        /// <param name="settingsService">Настройки приложения.</param>
        /// <param name="controllerLocalizer">Локализатор для контроллера.</param>
        /// <param name="sharedLocalizer">Общий локализатор.</param>
        /// <param name="logger">Логгер.</param>
        public ChatGptApiController(IEnumerable<IGptService> gptServices, ISettingsService settingsService, IStringLocalizer<ChatGptApiController> controllerLocalizer, IStringLocalizer<SharedResource> sharedLocalizer, ILogger<ChatGptApiController> logger)
        {
            _gptServices = gptServices;
            _settingsService = settingsService;
            _controllerLocalizer = controllerLocalizer;
            _sharedLocalizer = sharedLocalizer;
            _logger = logger;
        }

        /// <summary>
        /// Отправка запроса к выбранному в настройках сервису GPT и получение ответа чата. Метод предназначен для обращения фронта к серверной части gpt чата. 
        /// </summary>
        /// <param name="request">Параметры запроса</param>
        /// <param name="cToken">Токен отмены взаимодействия</param>
        [HttpPost]
        [ActionName("gpt")]
        [ProducesResponseType(typeof(GptResponse), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 404)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 500)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> SendMessageAsync([FromBody] GptRequest request, CancellationToken cToken = default)
        {
            try
            {
                // Settings are read on each call rather than in the constructor, so the selected
                // GPT type is resolved per request.
                var settings = _settingsService.GetSettingsByGroup<GPTSettings>();

                // When no option is selected, GetSelectedOption yields null, and the
                // null-conditional turns that into a null type, which the next check handles.
                var selectedGptType = settings.GPTType.GetSelectedOption()?.Value;

                if (selectedGptType == null)
                {
                    return ResponseHelper.ServerErrorResponse(_controllerLocalizer["GptServiceNotSelected"]);
                }
                // Matching ignores case, so a selected value "Abc" picks a service whose GptType
                // is "ABC". If several implementations share a type name, FirstOrDefault takes the
                // first in enumeration order and the others are never reached.
                var service = _gptServices.FirstOrDefault(s => string.Equals(s.GptType, selectedGptType, StringComparison.OrdinalIgnoreCase));

                if (service == null)
                {
                    // The selected value is wrapped in single quotes and passed as the argument of
                    // the GptServiceNotFound message, so the caller sees which configured type had
                    // no implementation.
                    return ResponseHelper.NotFoundResponse(_controllerLocalizer["GptServiceNotFound", "'" + selectedGptType + "'"]);
                }
                
                var result = await service.SendMessageAsync(request, cToken);

                // The result is passed to ResponseHelper together with the logger and the action
                // name before the response is built, so the outcome is handled for logging whether
                // or not it succeeded.
                ResponseHelper.HandleOperationResult(result, _logger, nameof(SendMessageAsync));

                return ResponseHelper.CreateResponse(result, _sharedLocalizer);
            }
            catch (Exception exception)
            {
                // Any exception from the settings lookup or the GPT service, cancellation of
                // cToken included, is logged here. The caller gets only the generic localized
                // unexpected-error response, not the exception details.
                _logger.LogError(exception, exception.Message);

                return ResponseHelper.UnexpectedExceptionResponse(_sharedLocalizer);
            }
        }
    }
}

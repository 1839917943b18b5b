using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.Infrastructure.Extensions.EnumsExtensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Контроллер (API) для работы с фоновыми задачами.
    /// </summary>
    [ApiController]
    [Produces("application/json")]
    [Consumes("application/json")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/background-processes")]
    [Tags("Background process API")]
    public class BackgroundProcessesApiController : ControllerBase
    {
        private readonly IMapper _mapper;
        private readonly IBackgroundProcessesService _backgroundProcessesService;
        private readonly IStringLocalizer<SharedResource> _localizer;

        /// <summary>
        /// ctor
        /// </summary>
        public BackgroundProcessesApiController(IMapper mapper, IBackgroundProcessesService backgroundProcessesService, IStringLocalizer<SharedResource> localizer)
        {
            _mapper = mapper;
            _backgroundProcessesService = backgroundProcessesService;
            _localizer = localizer;
        }

        /// <summary>
        /// Получить прогресс фоновых процессов по фильтру.
        /// </summary>
        /// <returns>PagedList с фоновыми процессами</returns>
        [HttpPost]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ZaldeTec.Core.Query.PagedList<BackgroundProcessResponse>), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Get([FromBody] BackgroundProcessPageRequest request, CancellationToken cToken)
        {
            // Paging and filtering by the request are left to the service. The controller passes
            // the body through unchanged and maps only what comes back.
            var processesListResult = await _backgroundProcessesService.GetPageByCurrentUserAsync(request, cToken);
            var processes = processesListResult.Result;
            // Mapping is wrapped in a lambda, so no mapping happens unless CreateResponse invokes
            // it.
            return ResponseHelper.CreateResponse(processesListResult, () => processes.Map<IBackgroundProcessDto, BackgroundProcessResponse>(_mapper));
        }

        /// <summary>
        /// Получить все фоновые процессы, по которым не проявлена активность.
        /// Обязательно вызывать этот метод для того, чтобы отмечать какие нотификации увидел пользователь.
        /// </summary>
        /// <returns>Перечень процессов</returns>
        /// <param name="cToken">Токен отмены автоматически инжектится фреймворком из HttpContext.CancellationToken</param>
        [Obsolete("Не должен использоваться, тк поменяли контракт с фронтом. Удалить после ввода отдельного функционала Уведомлений.")]
        [HttpGet("unread")]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(IEnumerable<BackgroundProcessResponse>), 200)]
        public async Task<IActionResult> GetUnread(CancellationToken cToken)
        {
            var getUnreadResult = await _backgroundProcessesService.GetUnreadAsync(cToken);
            var unreadResult = getUnreadResult;
            // This uses the same deferred pattern as Get. The collection is mapped to
            // BackgroundProcessResponse only when the delegate is invoked.
            return ResponseHelper.CreateResponse(unreadResult, () => _mapper.Map<IEnumerable<BackgroundProcessResponse>>(unreadResult.Result));
        }

        /// <summary>
        /// Получить список доступных типов для скачивания.
        /// </summary>
        /// <returns>Список доступных типов для скачивания.</returns>
        [HttpGet("types")]
        [ProducesResponseType(200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<ActionResult> GetTypes()
        {
            // Keys are the numeric enum values and the values are their names, so a member with
            // value 3 becomes key 3 mapped to its name. ToDictionary throws ArgumentException if
            // two members share a value, so every member of BackgroundProcessType needs a distinct
            // number.
            var values = Enum.GetValues(typeof(BackgroundProcessType))
                .Cast<BackgroundProcessType>()
                .ToDictionary(s => (int)s, s => s.ToString());

            // Nothing is awaited, so the result is wrapped in a completed task to keep the
            // Task-returning signature.
            return Task.FromResult<ActionResult>(Ok(values));
        }

        /// <summary>
        /// Получить список доступных статусов.
        /// </summary>
        /// <returns>Список доступных статусов.</returns>
        [HttpGet("statuses")]
        [ProducesResponseType(200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<ActionResult> GetStatuses()
        {
            // Unlike GetTypes, this list is not built from the whole enum but from whatever
            // GetVisibleValues returns.
            var values = BackgroundProcessStatusExtensions.GetVisibleValues();
            return Task.FromResult<ActionResult>(Ok(values));
        }

        /// <summary>
        /// Подробная информация о скачиваемых артефактах.
        /// </summary>
        /// <param name="id">Идентификатор ФП</param>
        [HttpGet("{id}/download")]
        [ProducesResponseType(typeof(DetailsDownloadableArtefactsResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDownloadPath(int id, CancellationToken cancellationToken)
        {
            var artefactsResult = await _backgroundProcessesService.GetDetailsDownloadableArtefactsAsync(id, cancellationToken);
            var artefacts = artefactsResult;

            // The artefacts are mapped and wrapped in DetailsDownloadableArtefactsResponse only
            // when CreateResponse invokes the delegate.
            return ResponseHelper.CreateResponse(artefacts, () => 
                new DetailsDownloadableArtefactsResponse(_mapper.Map<IEnumerable<DetailsDownloadableArtefact>>(artefacts.Result)));
        }

        /// <summary>
        /// Отменить выполнение процесса в статусе queued, running
        /// </summary>
        /// <returns>async Task</returns>
        /// <param name="id">Id процесса</param>
        /// <param name="cToken">Токен отмены автоматически инжектится фреймворком из HttpContext.CancellationToken</param>
        [HttpPut("{id}/cancel")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Cancel(int id, CancellationToken cToken)
        {
            // Nothing here checks that the process is queued or running. That decision is left to
            // CancelAsync.
            var cancelResult = await _backgroundProcessesService.CancelAsync(id, cToken);
            // The localized text is passed only as the success message. The outcome itself comes
            // from cancelResult.
            return ResponseHelper.CreateResponse(cancelResult, _localizer["BackgroundProcess.SuccessfullyCancelled"]);
        }

        /// <summary>
        /// Перезапустить выполнение процесса в статусе failed, cancelled, notCompleted, notCompletedAfterForcedAppShutdown
        /// </summary>
        /// <returns>async Task</returns>
        /// <param name="id">Id процесса</param>
        /// <param name="cToken">Токен отмены автоматически инжектится фреймворком из HttpContext.CancellationToken</param>
        [HttpPut("{id}/restart")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Restart(int id, CancellationToken cToken)
        {
            // As with Cancel, nothing here checks whether the process is in a restartable state.
            // That decision is left to RestartAsync.
            var restartResult = await _backgroundProcessesService.RestartAsync(id, cToken);
            return ResponseHelper.CreateResponse(restartResult, _localizer["BackgroundProcess.SuccessfullyRestarted"]);
        }
    }
}

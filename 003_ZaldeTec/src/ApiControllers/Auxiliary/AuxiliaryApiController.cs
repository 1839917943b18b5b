/*
 * Serves the internal auxiliary endpoints under api/v0. It stores the caller's UI culture in a
 * cookie, returns a flat map of security-related settings, reports this node's cluster status from
 * a file next to the program, and returns the application version. The security settings action
 * checks access through accessService before reading anything, then merges four settings groups
 * from ISettingsService with three raw configuration keys. Version data comes from
 * AuxiliaryApiControllerBase, which the external auxiliary controller also derives from, so both
 * version endpoints draw on one source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Auxiliary.External.GetVersion;

namespace ZaldeTec.ApiControllers.Auxiliary
{
    /// <summary>
    /// The [action] token is replaced by each ActionName, giving paths such as api/v0/set-language,
    /// api/v0/current-is-settings, api/v0/cluster/status and api/v0/version.
    /// </summary>
    [Route("api/v0/[action]")]
    [Produces("application/json")]
    [Consumes("application/json")]
    [Tags("Auxiliary API")]
    [ApiController]
    public sealed class AuxiliaryApiController : AuxiliaryApiControllerBase
    {
        private readonly IAdminAccessRelationshipsService accessService;
        private readonly IConfiguration config;
        private readonly IStringLocalizer<SharedResource> localizer;
        private readonly ISettingsService settings;

        public AuxiliaryApiController(IAdminAccessRelationshipsService accessService, IConfiguration config, IStringLocalizer<SharedResource> localizerShared, 
            ISettingsService settingsService)
        {
            this.accessService = accessService;
            this.config = config;
            this.localizer = localizerShared;
            this.settings = settingsService;
        }

        /// <summary>
        /// Установка языка
        /// </summary>
        /// <param name="culture">Имя культуры</param>
        [HttpPost]
        [ActionName("set-language")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public IActionResult SetLanguage(string culture)
        {
            // The culture name is wrapped in the provider's cookie format under its default cookie
            // name, so CookieRequestCultureProvider reads it on later requests; this request keeps
            // the culture already chosen for it. The cookie expires one year from now, measured in
            // UTC.
            Response.Cookies.Append(CookieRequestCultureProvider.DefaultCookieName, CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture)), new CookieOptions()
            {
                Expires = DateTimeOffset.UtcNow.AddYears(1)
            });
            return Ok();
        }
        
        /// <summary>
        /// Получить текущие настройки безопасности
        /// </summary>
        /// <response code="200">Настройки безопасности успешно получены</response>
        /// <response code="403">Нет доступа к настройкам безопасности</response>
        [Authorize(AuthenticationSchemes = "Bearer")]
        [CheckBlockedTokens]
        [HttpGet]
        [ActionName("current-is-settings")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> GetCurrentIsSettingsAsync()
        {
            // Access is checked before any setting is read, so a caller without read rights on the
            // user security settings page gets no values.
            var isUserSecuritySettingsAvailable =
                await accessService.IsMethodAccessible(AdminPageType.UserSecuritySettings, AllowOperationType.Read);
            if (!isUserSecuritySettingsAvailable)
            {
                // The method returns JsonResult, so the 403 is set on Response directly; the
                // JsonResult has no status code of its own and leaves this one in place.
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(new ErrorResponse(localizer["AccessDenied"]));
            }
            
            // Keys are setting titles, and Dictionary.Add throws on a duplicate key, so two
            // settings with the same Title make the whole request fail instead of one value
            // replacing another.
            var response = new Dictionary<string, string>();
            // Элементы настроек для парольной политики
            foreach (var el in settings.GetSettingsByGroup<PasswordPolicySettings>().GetMetadatas())
                response.Add(el.Title, el.Value);
            // Настройки периода хранения журналов безопасности и журнала аудита
            var securityLogsSettings = settings.GetSettingsByGroup<SecuritylogsSettings>();
            response.Add(securityLogsSettings.SecurityLogsLifetime.Title, securityLogsSettings.SecurityLogsLifetime.Value);
            
            // Настройки для блокировки отдельных пользователей
            var failedAccessSettings = settings.GetSettingsByGroup<FailedAccessSettings>();
            // The group's own title is used as the key for its enabled flag, beside the per-field
            // titles added below.
            response.Add(failedAccessSettings.Title(), failedAccessSettings.Enabled.Value);
            response.Add(failedAccessSettings.FailedAccessCount.Title, failedAccessSettings.FailedAccessCount.Value);
            response.Add(failedAccessSettings.BlockedOnSettings.Title, failedAccessSettings.BlockedOnSettings.Value);
            // The action setting holds options; the selected option's Title is exported, and the
            // value is null when GetSelectedOption returns null.
            response.Add(failedAccessSettings.FailedAccessAction.Title, failedAccessSettings.FailedAccessAction.GetSelectedOption()?.Title);
            // Настройки для токенов доступа
            foreach (var el in settings.GetSettingsByGroup<TokenLifetimeSettings>().GetMetadatas())
                response.Add(el.Title, el.Value);
            // These three values are read from IConfiguration by fixed key; a missing key puts a
            // null value in the map rather than raising an error.
            response.Add("ConnectionStringsEncrypted", config["ConnectionStringsEncrypted"]);
            response.Add("SecurityAuditRecordsFilePath", config["SecurityAuditRecordsFilePath"]);
            response.Add("KeyTabPath", config["KeyTabPath"]);
            
            return new JsonResult(response);
        }

        /// <summary>
        /// Получить статус кластера
        /// </summary>
        /// <response code="200">Узел включён</response>
        /// <response code="503">Узел выключен</response>
        [HttpGet]
        [ActionName("cluster/status")]
        [ProducesResponseType(200)]
        [ProducesResponseType(503)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public IActionResult GetClusterStatusAsync()
        {
            // The file FileClusterConfigsWatcher writes beside the program at start; a missing file
            // makes ReadAllText throw rather than yield 503.
            var activeString = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "clusteredStatus.config"));
            // && binds tighter than ||, so the node counts as enabled when the text parses as a
            // true boolean (case-insensitive, e.g. "True") or as the integer 1; "false", "0", "2"
            // or an empty file all give 503.
            if (bool.TryParse(activeString, out var isActive) && isActive || int.TryParse(activeString, out var status) && status == 1)
                return Ok();
            return StatusCode(503);
        }
        
        /// <summary>
        /// Получить версию приложения
        /// </summary>
        /// <response code="200">Версия приложения</response>
        [HttpGet]
        [ActionName("version")]
        [ProducesResponseType(typeof(AppVersionRecord), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public new IActionResult GetVersion()
        {
            // The base method is hidden with new, so this action carries its own route name and
            // response metadata while reusing the same body.
            return base.GetVersion();
        }
    }
    
    /// <summary>
    /// Shared by both auxiliary controllers: GetVersion returns the internal record, while the
    /// static GetVersionData lets a derived controller build its own response shape from the same
    /// pair.
    /// </summary>
    public abstract class AuxiliaryApiControllerBase : ControllerBase
    {
        /// <summary>
        /// Версия приложения
        /// </summary>
        /// <param name="Version">Версия</param>
        /// <param name="HashCommit">Хэш коммита</param>
        public record AppVersionRecord(string Version, string HashCommit);
        
        /// <summary>
        /// Получить версию приложения
        /// </summary>
        public IActionResult GetVersion()
        {
            var (version, hash) = GetVersionData();
            return Ok(new AppVersionRecord(version, hash));
        }
        
        protected static (string version, string hash) GetVersionData()
        {
            // The version string comes from AppHelper on each call, while the hash is the string
            // literal below, so it changes only when this source changes.
            var version = Infrastructure.Helpers.AppHelper.GetAppVersion();
            var hashCommit = "2af4fd2d63";
            return (version, hashCommit);
        }
    }
}

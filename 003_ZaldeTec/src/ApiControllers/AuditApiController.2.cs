/*
 * Serves four read-only endpoints that return paged audit logs (general, security, event and
 * API-call records) plus a list of security action types, all behind a read permission on the Logs
 * admin page. Each list endpoint checks that permission first, then builds a query newest-first,
 * lets the request add search, filter and ordering, executes it as one page and maps the entities
 * to view models with AutoMapper. Security records go through a second pass that parses the JSON
 * of changed parameters and masks passwords before they leave the server. The action-type list is
 * built once by reflection and shared by all requests.
 */
using ZaldeTec.Database.Models.Enums;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RlsOmitExporting.DataModels;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Audit;
using ZaldeTec.ViewModels.Directory;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Routes combine the fixed prefix with each action's ActionName, so GetAuditRecords answers
    /// POST api/v0/audit-records and GetSecurityAuditRecordTypes answers GET
    /// api/v0/security-audit-records/types.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/[action]")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Audit API")]
    [ApiController]
    public sealed class AuditApiController : ControllerBase
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly IMapper _mapper;
        private readonly UsersService _usersService;

        /// <summary>
        /// All dependencies arrive through constructor injection and are kept for the lifetime of
        /// the controller instance.
        /// </summary>
        public AuditApiController(
            ZaldeTecDatabaseContext db,
            IMapper mapper,
            IStringLocalizer<SharedResource> localizerShared,
            IAdminAccessRelationshipsService accessService,
            UsersService usersService)
        {
            _db = db;
            _mapper = mapper;
            _localizerShared = localizerShared;
            _accessService = accessService;
            _usersService = usersService;
        }

        [HttpPost]
        [ActionName("audit-records")]
        [ProducesResponseType(typeof(Core.Query.PagedList<AuditRecord>), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ApiTypeDescription(Swagger.Attributes.ApiType.ApiAccessType.Private)]
        public async Task<IActionResult> GetAuditRecords([FromBody] AuditRecordPageRequest request)
        {
            // The permission check runs before any database work, so a caller without read access
            // to Logs gets a 403 with a localized message and no query is built.
            if (!await _accessService.IsMethodAccessible(Models.Enums.AdminPageType.Logs, Models.Enums.AllowOperationType.Read))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // The chain only composes an IQueryable; nothing reaches the database until
            // ToPagedListAsync runs it for the requested page. The ActionTime ordering is applied
            // before the request's own ordering.
            var query = _db.AuditRecords
            .OrderByDescending(x => x.ActionTime)
            .ApplySearchFilter(request)
            .ApplyFilter(request)
            .ApplyOrdering(request);

            var result = await query.ToPagedListAsync(request);

            // Converts the entities of the fetched page into AuditViewModel objects.
            var pageResult = result.Map<AuditRecord, AuditViewModel>(_mapper);

            return Ok(pageResult);
        }
        #region RnD esponents. May be usefull in future
        [Obsolete("27.05.25 в рамках баги BI-4880 перестало использоваться за ненадобностью. Удалить позже если свойство AuditViewModel.Page так и останется невостребованным")]
        private async Task<string?> GetResourceNameAsync(string resourceType, string resourceId)
        {
            string? resourceName = resourceType switch
            {
                "Admin section" => resourceId switch
                {
                    "logs" => "Журнал событий",
                    "access-rules" => "Правила администрирования",
                    "applications" => "Приложения",
                    "email-reports" => "Рассылка",
                    "useful-links" => "Полезное",
                    "user-connector" => "Импорт пользователей",
                    "rls-omit" => "RLS и OMIT",
                    "modifiers-audit" => "Аудит доступов",
                    "settings" => "Настройки",
                    "security-rules" => "Правила доступа",
                    "shared" => "Внешние ссылки",
                    "directories" => "Директории",
                    "licenses-base" => "Назначение Base",
                    "licenses-pro" => "Назначение Pro",
                    "license-rules" => "Распределение лицензий",
                    "licenses" => "Лицензирование",
                    "groups" => "Группы",
                    "users" => "Пользователи",
                    _ => null
                },
                "User" => (await _usersService.GetUserByIdAsync(resourceId))?.UserName,

                _ => null
            };

            if (resourceName == null && int.TryParse(resourceId, out var resourceIdInt))
            {
                if (resourceType == "Directory")
                {
                    var directory = await _db.Directories.FindAsync(resourceIdInt);

                    if (directory == null)
                    {
                        return null;
                    }

                    if (directory.DirectoryType == Models.Enums.DirectoryType.Personal)
                    {
                        var owner = await _usersService.GetUserByIdAsync(directory.OwnerId);
                        return $"{_localizerShared["Personal"]} ({owner?.UserName ?? "userName was not found"})";
                    }

                    return directory.Name;
                }

                resourceName = resourceType switch
                {
                    "Application" => (await _db.Applications.FindAsync(resourceIdInt))?.Name,
                    "Dashboard" => (await _db.Dashboards.FindAsync(resourceIdInt))?.Name,
                    "DataSource" => (await _db.DataSources.FindAsync(resourceIdInt))?.Name,
                    "DataSet" => (await _db.DataSets.FindAsync(resourceIdInt))?.Name,
                    "Model" => null,
                    _ => null
                };
            }

            return resourceName;
        }
        #endregion RnD esponents. May be usefull in future

        [HttpPost]
        [ActionName("security-audit-records")]
        [ProducesResponseType(typeof(Core.Query.PagedList<SecurityAuditViewModel>), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ApiTypeDescription(Swagger.Attributes.ApiType.ApiAccessType.Private)]
        public async Task<IActionResult> GetSecurityAuditRecords([FromBody] SecurityAuditRecordPageRequest request)
        {
            // Same Logs read check as the other audit endpoints.
            if (!await _accessService.IsMethodAccessible(Models.Enums.AdminPageType.Logs, Models.Enums.AllowOperationType.Read))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // Search filter is applied before the field filter here, as in the general and
            // API-call endpoints.
            var query = _db.SecurityAuditRecords
            .OrderByDescending(o => o.ActionTime)
            .ApplySearchFilter(request)
            .ApplyFilter(request)
            .ApplyOrdering(request);

            var result = await query.ToPagedListAsync(request);

            // Mapping happens in two stages: AutoMapper produces the view models, then
            // MapParameters rewrites the parameter data of some of them in place.
            var pageResult = result
            .Map<SecurityAuditRecord, SecurityAuditViewModel>(_mapper)
            .Map<SecurityAuditViewModel>(MapParameters);

            return Ok(pageResult);
        }

        [HttpGet]
        [ActionName("security-audit-records/types")]
        [ProducesResponseType(typeof(IList<SecurityAuditRecordType>), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ApiTypeDescription(Swagger.Attributes.ApiType.ApiAccessType.Private)]
        public async Task<IActionResult> GetSecurityAuditRecordTypes()
        {
            if (!await _accessService.IsMethodAccessible(Models.Enums.AdminPageType.Logs, Models.Enums.AllowOperationType.Read))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // The type list is computed on first use after a successful permission check and the
            // same list instance is returned to every later caller.
            return Ok(_cachedSecurityAuditRecordTypes.Value);
        }

        /// <summary>
        /// Lazy with the default mode builds the list once even when requests arrive concurrently.
        /// Each public static field of SecurityLoggableAction must be a constant, since
        /// GetRawConstantValue throws for fields that are not.
        /// </summary>
        private static readonly Lazy<List<SecurityAuditRecordType>> _cachedSecurityAuditRecordTypes = new(() =>
        {
            var list = new List<SecurityAuditRecordType>();

            var characteristics = typeof(SecurityLoggableAction).GetFields(BindingFlags.Public | BindingFlags.Static);

            foreach (var field in characteristics)
            {
                var attr = field.GetCustomAttribute<DescriptionAttribute>(false);
                // The raw constant is unboxed to int, which needs the constants to be stored as
                // int. A field without a Description attribute is listed under its own field name.
                list.Add(new SecurityAuditRecordType((int)field.GetRawConstantValue()!, attr?.Description ?? field.Name));
            }

            return list;
        });

        /// <summary>
        /// Изменяет формат отображения ChangedParameters для аудита доступов к данным
        /// </summary>
        private static IEnumerable<SecurityAuditViewModel> MapParameters(IEnumerable<SecurityAuditViewModel> data)
        {
            // Only records whose ActionId is 33 get their ParametersString parsed; every other
            // record keeps whatever the mapper set. Where is lazy and is evaluated by the foreach
            // below.
            var recordsWithParametersList = data.Where(x => x.ActionId == 33);
            foreach (var record in recordsWithParametersList)
            {
                // A null or empty ParametersString leaves Parameters null; a JSON literal null
                // also yields null from the deserializer.
                record.Parameters = !string.IsNullOrEmpty(record.ParametersString)
                    ? JsonSerializer.Deserialize<List<ChangedParameterRecord>>(record.ParametersString)
                    : null;
                // The empty-list fallback keeps the loop from failing when Parameters is null.
                foreach (var parameter in record.Parameters ?? new List<ChangedParameterRecord>())
                {
                    SecureParameter(parameter);
                }
            }
            // Returns the same sequence it received; the changes are made on the record objects
            // themselves.
            return data;
        }

        // Убираем чувствительную информацию, такую как пароли в строках подключения и в параметрах подключения к dbContext
        private static void SecureParameter(ChangedParameterRecord parameter)
        {
            // Values of connection-string parameters are masked only in the Password part, so the
            // rest of the connection string stays readable.
            if (parameter.ParameterName.Contains("ConnectionStrings"))
            {
                var oldParameter = parameter.OldValue;
                var newParameter = parameter.NewValue;
                // The lookbehind keeps "Password=" itself and the lazy match stops at the first
                // semicolon, quote or end of string; for example "Server=db;Password=abc;User=u"
                // becomes "Server=db;Password=*****;User=u". IgnoreCase also catches "password=".
                var regex = new Regex(@"(?<=Password=).+?(?=(;|'|""|$))", RegexOptions.IgnoreCase);
                // Null values are left null instead of being passed to Replace.
                if (oldParameter is not null)
                {
                    parameter.OldValue = regex.Replace(oldParameter, "*****");
                }
                if (newParameter is not null)
                {
                    parameter.NewValue = regex.Replace(newParameter, "*****");
                }
            }
            // This parameter is masked as a whole, so both values become "*****" even if one of
            // them was null.
            if (parameter.ParameterName.Contains("DataWarehouseReadOnlyUser:password"))
            {
                parameter.NewValue = "*****";
                parameter.OldValue = "*****";
            }
        }

        [HttpPost]
        [ActionName("event-audit-records")]
        [ProducesResponseType(typeof(Core.Query.PagedList<EventAuditViewModel>), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ApiTypeDescription(Swagger.Attributes.ApiType.ApiAccessType.Private)]
        public async Task<IActionResult> GetEventAuditRecords([FromBody] EventAuditRecordPageRequest request)
        {
            // Same Logs read check as the other audit endpoints.
            if (!await _accessService.IsMethodAccessible(Models.Enums.AdminPageType.Logs, Models.Enums.AllowOperationType.Read))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // In this endpoint the field filter is applied before the search filter, unlike the
            // other three list endpoints.
            var query = _db.EventAuditRecords
            .OrderByDescending(o => o.ActionTime)
            .ApplyFilter(request)
            .ApplySearchFilter(request)
            .ApplyOrdering(request);

            var result = await query.ToPagedListAsync(request);

            // Event records need no post-processing, so only the AutoMapper stage is applied.
            var pageResult = result.Map<EventAuditRecord, EventAuditViewModel>(_mapper);

            return Ok(pageResult);
        }

        [HttpPost]
        [ActionName("api-calls-audit-records")]
        [ProducesResponseType(typeof(Core.Query.PagedList<ApiAuditViewModel>), 200)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), 403)]
        [ApiTypeDescription(Swagger.Attributes.ApiType.ApiAccessType.Private)]
        public async Task<IActionResult> GetApiAuditRecords([FromBody] ApiAuditRecordPageRequest request)
        {
            // Same Logs read check as the other audit endpoints.
            if (!await _accessService.IsMethodAccessible(Models.Enums.AdminPageType.Logs, Models.Enums.AllowOperationType.Read))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // Query is composed newest-first and executed only by ToPagedListAsync below.
            var query = _db.ApiAuditRecords
            .OrderByDescending(o => o.ActionTime)
            .ApplySearchFilter(request)
            .ApplyFilter(request)
            .ApplyOrdering(request);

            var result = await query.ToPagedListAsync(request);

            // Converts the page of API-call records into ApiAuditViewModel objects without further
            // changes.
            var pageResult = result.Map<ApiAuditRecord, ApiAuditViewModel>(_mapper);

            return Ok(pageResult);
        }

        private string MapSectionToPage(string section) =>
        section switch
        {
            "Admin section" => "Администрирование",
            "Application" => "Приложения",
            "Dashboard" => "Дашбоарды",
            "DataSet" => "Наборы данных",
            "DataSource" => "Источники данных",
            "Directory" => "Дирестории",
            "Email reports" => "Рассылка",
            "Home page" => "Главная страница",
            "Model" => "Модели",
            "SecurityRule" => "Правила доступа",
            "System" => "Системный",
            "User connector" => "Импорт пользователей",
            _ => "Неопределено",
        };
    }
}

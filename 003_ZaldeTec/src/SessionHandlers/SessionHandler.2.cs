/*
 * Tracks one user's session over a stream of page reports and writes visit records to the audit
 * log. HandleSessionDataAsync is called once per report. It validates the JWT, checks shared-link
 * access, and resolves the user. On the first call it opens or reopens a "System" session record.
 * It then maps the page to a resource type and id, closing the previous resource record and
 * opening or restoring a new one when the resource changes. The instance fields carry this state
 * between calls, and CloseUserEntryAsync closes whatever records are still open at the end.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SessionHandlers.Interfaces;
using ZaldeTec.WebSocketControllers;
using Directory = ZaldeTec.Models.Directory;

namespace ZaldeTec.SessionHandlers;

/// <inheritdoc cref="ISessionHandler" />
public class SessionHandler : ISessionHandler
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IAuditService _auditService;
    private readonly IUsersService _usersService;
    private readonly IOptions<EncryptionSettings> _encryptionSettings;
    private readonly DashboardService _dashboardService;
    private readonly IResourceService _resourceService;
    private readonly ITicketUserProvider _ticketUserProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// Idle limit in minutes, applied with AddMinutes in HandleSessionDataAsync.
    /// </summary>
    private readonly int _inactivityTime;

    /// <summary>
    /// Set to true in the constructor and cleared after the first report that carries a resource
    /// type, so only that report tries RestoreAfterRefreshAsync.
    /// </summary>
    private bool _isFirstResourceRequest;
    /// <summary>
    /// Set to true in the constructor and cleared after PrepareOnFirstEntryAsync runs once for the
    /// first authenticated report.
    /// </summary>
    private bool _isFirstRequest;

    /// <summary>
    /// Set on every call from the token's user name, and read by CloseUserEntryAsync and
    /// LogEntryAsync.
    /// </summary>
    private string? _userId;
    /// <summary>
    /// The audit record still open for the resource the user is on. Null means no resource record
    /// is open.
    /// </summary>
    private Audit? _prevAudit;
    /// <summary>
    /// UTC time of the last report that passed the inactivity check. It stays null until the first
    /// successful call.
    /// </summary>
    private DateTime? _lastActionTime;

    /// <summary>
    /// Инициализация <see cref="SessionHandler" />.
    /// </summary>
    /// <param name="db"><inheritdoc cref="ZaldeTecDatabaseContext" path="/summary"/></param>
    /// <param name="auditService"><inheritdoc cref="IAuditService" path="/summary"/></param>
    /// <param name="usersService"><inheritdoc cref="IUsersService" path="/summary"/></param>
    /// <param name="settingsService"><inheritdoc cref="ISettingsService" path="/summary"/></param>
    /// <param name="encryptionSettings">Настройки шифровки</param>
    /// <param name="dashboardService"><inheritdoc cref="DashboardService" path="/summary"/></param>
    /// <param name="resourceService">Сервис прав ресурса</param>
    /// <param name="ticketUserProvider"><inheritdoc cref="ITicketUserProvider"/></param>
    /// <param name="httpContextAccessor"><inheritdoc cref="IHttpContextAccessor"/></param>
    public SessionHandler(
        ZaldeTecDatabaseContext db,
        IAuditService auditService,
        IUsersService usersService,
        ISettingsService settingsService,
        IOptions<EncryptionSettings> encryptionSettings,
        DashboardService dashboardService,
        IResourceService resourceService,
        ITicketUserProvider ticketUserProvider,
        IHttpContextAccessor httpContextAccessor)
    {
        _db = db;
        _auditService = auditService;
        _usersService = usersService;
        _encryptionSettings = encryptionSettings;
        _dashboardService = dashboardService;
        _resourceService = resourceService;
        _ticketUserProvider = ticketUserProvider;
        _httpContextAccessor = httpContextAccessor;

        // Read once here, so a setting changed later does not affect an existing handler.
        _inactivityTime = settingsService
            .GetSettingsByGroup<TokenLifetimeSettings>()
            .InactivityTime
            .GetValue<int>();

        _isFirstResourceRequest = true;
        _isFirstRequest = true;
    }

    /// <inheritdoc />
    public async Task<IOperationResult> HandleSessionDataAsync(AuditWebSocketController.EntryData entryData)
    {
        // Если пришли данные не те - выходим
        if (entryData == null)
        {
            // The status code can only be set before the response has started. Once it has, the
            // denial is reported only through the returned result.
            if (_httpContextAccessor.HttpContext.Response.HasStarted is false)
                _httpContextAccessor.HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;

            return OperationResult.AccessDenied();
        }

        // Если токена нет - выходим
        if (entryData.Token == null)
        {
            if (_httpContextAccessor.HttpContext.Response.HasStarted is false)
                _httpContextAccessor.HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;

            return OperationResult.AccessDenied();
        }

        // Returns null for any token that fails validation. That null user name then ends in the
        // 403 branch below.
        var claimsPrincipal = ValidateJwtToken(entryData.Token);

        // Если доступ по подстановочному билетику - проверяем доступность общего ресурса
        if (_ticketUserProvider.TryGetUserTicket(out _))
        {
            // With a substitute user ticket, the incoming token is also looked up as the ticket of
            // a shared resource.
            var sharedResource = await _db.SharedResources
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Ticket == entryData.Token);

            // Access is refused when no row matches, when the row is disabled, or when it is date
            // limited and its DateLimit is in the past. A row with IsDateLimited false is never
            // refused for its DateLimit.
            if (sharedResource == null || sharedResource.IsEnabled is false ||
                sharedResource is { IsDateLimited: true, DateLimit: not null } &&
                sharedResource.DateLimit.Value < DateTime.UtcNow)
                return OperationResult.Error(new AccessDeniedException("Shared resource is unavailable"));
        }

        var currentUser = claimsPrincipal?.Identity?.Name;

        // The lookup runs before the null check on currentUser, and both values must be non-null
        // to go on.
        _userId = await _usersService.GetUserIdByName(currentUser);
        if (_userId == null || currentUser == null)
        {
            if (_httpContextAccessor.HttpContext.Response.HasStarted is false)
                _httpContextAccessor.HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;

            return OperationResult.AccessDenied();
        }

        // Если это первый запрос данных от пользователя (после входа в систему),
        // то начинаем отслеживать время сессии и сохраняем в базу 
        if (_isFirstRequest)
        {
            // Runs before any resource bookkeeping, so the session record exists before the first
            // resource visit is logged.
            await PrepareOnFirstEntryAsync(currentUser, _userId);
            _isFirstRequest = false;
        }

        // Если это главная страница
        if (string.Equals(entryData.Page, "/", StringComparison.Ordinal))
            entryData.ResourceType = "Home page";

        // Если страница, связанная с компонентом администратора
        if (entryData.Page?.StartsWith("/admin", StringComparison.OrdinalIgnoreCase) is true)
        {
            // For "/admin/users/12", Page[7..] is "users/12" and the first segment, "users",
            // becomes the id that GetResourceNameAsync maps to a label.
            entryData.ResourceType = "Admin section";
            // Удаляем /admin и ниже в иерархию адресов
            entryData.ResourceId = entryData.Page[7..]
                .Split('/')[0];
        }

        // Если страница, связанная с мета-моделью
        if (entryData.Page?.StartsWith("/data", StringComparison.OrdinalIgnoreCase) is true)
            entryData.ResourceType = entryData.ResourceType switch
            {
                "sets" => "Data Sets",
                "sources" => "Data Connections",
                _ => entryData.ResourceType
            };

        // A report with no resource type closes the open resource record in the else branch.
        if (entryData.ResourceType != null)
        {
            // The previous record is closed only when the type or the id differs, compared
            // case-insensitively. Repeated reports for the same page leave it open. For example,
            // moving from Dashboard 5 to Dashboard 6 closes the record for 5.
            if (_prevAudit is not null &&
                (string.Equals(entryData.ResourceType, _prevAudit.ResourceType, StringComparison.OrdinalIgnoreCase) is
                    false ||
                string.Equals(entryData.ResourceId, _prevAudit.ResourceId, StringComparison.OrdinalIgnoreCase) is false))
            {
                await _auditService.SetExitTimeToAuditRecordAsync(_prevAudit.Id);
                _prevAudit = null;
            }

            // The restore result replaces _prevAudit even when it is null. The null check below
            // then logs a fresh entry.
            if (_isFirstResourceRequest)
            {
                var audit = await RestoreAfterRefreshAsync(_userId, entryData.ResourceType, entryData.ResourceId);
                _prevAudit = audit;
                _isFirstResourceRequest = false;
            }

            // Still null here when there was no previous record, the resource changed, or no
            // recent record could be restored.
            if (_prevAudit is null)
            {
                var audit = await LogEntryAsync(currentUser, entryData.ResourceType, entryData.ResourceId, _userId);
                _prevAudit = audit;
            }
        }
        else if (_prevAudit is not null)
        {
            await _auditService.SetExitTimeToAuditRecordAsync(_prevAudit.Id);
            _prevAudit = null;
        }

        // Если время неактивности(_inactivityTime) превышено,
        // то отказываем в доступе
        if (_lastActionTime.HasValue &&
            _lastActionTime.Value.AddMinutes(_inactivityTime) < DateTime.UtcNow)
            return OperationResult.AccessDenied();

        _lastActionTime = DateTime.UtcNow;
        return OperationResult.Success();
    }

    /// <inheritdoc />
    public async Task CloseUserEntryAsync()
    {
        // The open resource record is closed first, then the user's session entry record.
        if (_prevAudit != null)
            await _auditService.SetExitTimeToAuditRecordAsync(_prevAudit.Id);

        if (_userId != null)
            await _auditService.CloseUserEntryAuditRecord(_userId);
    }

    /// <summary>
    /// Reopens a resource record that was closed within the last 4 seconds, so a page reload
    /// continues the same visit. Example: a record for Dashboard 5 closed at 12:00:03 and a report
    /// at 12:00:05 clears its ExitTime instead of adding a new row. When several match, the one
    /// closed most recently is used.
    /// </summary>
    private async Task<Audit?> RestoreAfterRefreshAsync(
        string userId,
        string resourceType,
        string resourceId)
    {
        // Section and EntityId are the stored resource type and id.
        var previousAuditRecord = await _db.AuditRecords
            .Where(w => w.UserId == userId &&
                        w.Section == resourceType &&
                        w.EntityId == resourceId &&
                        w.ExitTime != null &&
                        w.ExitTime > DateTime.UtcNow.AddSeconds(-4))
            .OrderByDescending(o => o.ExitTime)
            .FirstOrDefaultAsync();

        if (previousAuditRecord != null)
        {
            previousAuditRecord.ExitTime = null;
            _db.Update(previousAuditRecord);
            await _db.SaveChangesAsync();

            return new Audit(previousAuditRecord.Id, resourceType, resourceId);
        }

        return null;
    }

    /// <summary>
    /// Writes a Visit record for the resource and returns its id together with the type and id.
    /// Those are later compared against the next report.
    /// </summary>
    private async Task<Audit?> LogEntryAsync(
        string userName,
        string resourceType,
        string? resourceId,
        string userId)
    {
        var statusOperation = StatusOperation.Success;

        // Only these three types with an id are checked. Every other resource is logged with
        // Success. Enum.Parse is case-sensitive, so it relies on these exact spellings matching
        // ResourceType member names.
        if (resourceId != null && resourceType is "Application" or "Dashboard" or "Directory")
        {
            var resourceTypeEnum = (ResourceType)Enum.Parse(typeof(ResourceType), resourceType);

            // A missing resource is logged as NotFound without any access check. An existing one
            // is logged as Success or AccessDeniedToEntityRead.
            statusOperation = await CheckResourceExistenceAsync(resourceTypeEnum, resourceId)
                ? await GetStatusOperationByResourceAccessAsync(resourceTypeEnum, resourceId, userId)
                : StatusOperation.NotFound;
        }

        // Если дашборд, то обновляем на него визит
        if (statusOperation == StatusOperation.Success
            && string.Equals(resourceType, "Dashboard", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(resourceId, out var dashboardId))
            await _dashboardService.DashboardVisitRecordAsync(dashboardId, _userId);

        var operationName = await GetResourceNameAsync(resourceType, resourceId);

        var result = await _auditService.AddAuditRecordAsync(
            userName,
            LoggableAction.Visit,
            resourceType,
            resourceId,
            operationName,
            status: statusOperation);

        return new Audit(result, resourceType, resourceId);
    }

    /// <summary>
    /// Reports whether a row with the given id exists. Types other than the three listed always
    /// count as missing.
    /// </summary>
    private async Task<bool> CheckResourceExistenceAsync(ResourceType resourceType, string resourceId)
    {
        return resourceType switch
        {
            ResourceType.Application => await CheckExistingAsync(_db.Applications, resourceId),
            ResourceType.Dashboard => await CheckExistingAsync(_db.Dashboards, resourceId),
            ResourceType.Directory => await CheckExistingAsync(_db.Directories, resourceId),
            _ => false,
        };
        
        static Task<bool> CheckExistingAsync<T>(DbSet<T> table, string resourceId)
            where T : class, IEntity<int>
        {
            // The id is compared as text, so "007" does not match the row with Id 7.
            return table.AnyAsync(x => x.Id.ToString() == resourceId);
        }
    }

    /// <summary>
    /// Read access to the resource itself is always required. A dashboard that exists also needs
    /// read access to its application and to that application's directory.
    /// </summary>
    private async Task<StatusOperation> GetStatusOperationByResourceAccessAsync(
        ResourceType resourceType,
        string resourceId,
        string userId)
    {
        var hasAccess = true;

        if (resourceType == ResourceType.Dashboard)
        {
            var dashboard = await _db.Dashboards
                .Include(x => x.Application)
                .FirstOrDefaultAsync(x => x.Id.ToString() == resourceId);
            if (dashboard != null)
            {
                var applicationId = dashboard.ApplicationId;
                var directoryId = dashboard.Application.DirectoryId;

                hasAccess = await _resourceService.IsResourceAccessible(
                                userId,
                                ResourceType.Application,
                                applicationId.ToString(),
                                ZaldeTecOperations.Read) &&
                            await _resourceService.IsResourceAccessible(
                                userId,
                                ResourceType.Directory,
                                directoryId.ToString(),
                                ZaldeTecOperations.Read);
            }
        }

        // The non-short-circuit & still makes the direct access call when the dashboard checks
        // have already failed. The result is true only if every check passed.
        hasAccess = hasAccess & await _resourceService.IsResourceAccessible(
            userId,
            resourceType,
            resourceId,
            ZaldeTecOperations.Read);
        
        return hasAccess
            ? StatusOperation.Success
            : StatusOperation.AccessDeniedToEntityRead;
    }

    /// <summary>
    /// Closes any "System" visit records the user has left open. It then either reopens the one
    /// closed within the last 30 seconds or adds a new "session-start" record.
    /// </summary>
    private async Task PrepareOnFirstEntryAsync(string userName, string userId)
    {
        // This is fetched before the open records are closed. The ExitTime != null filter
        // therefore only picks up records that were already closed.
        var previousUserEntryAuditRecord = await _db.AuditRecords
            .Where(w => w.UserId == userId &&
                        w.Section == "System" &&
                        w.Action == LoggableAction.Visit &&
                        w.ExitTime != null &&
                        w.ExitTime > DateTime.UtcNow.AddSeconds(-30))
            .OrderByDescending(o => o.ExitTime)
            .FirstOrDefaultAsync();

        var openRecords = await _db.AuditRecords
            .Where(w => w.UserId == userId &&
                        w.Section == "System" &&
                        w.Action == LoggableAction.Visit &&
                        w.ExitTime == null)
            .OrderByDescending(o => o.ActionTime)
            .ToArrayAsync();
        // Every stale open session record gets the current time as its exit, and all these changes
        // are saved together at the end.
        foreach (var auditRecord in openRecords)
        {
            auditRecord.ExitTime = DateTime.UtcNow;
            _db.Update(auditRecord);
        }

        if (previousUserEntryAuditRecord != null)
        {
            previousUserEntryAuditRecord.ExitTime = null;
            _db.Update(previousUserEntryAuditRecord);
        }
        else
            await _auditService.AddAuditRecordAsync(
                userName,
                LoggableAction.Visit,
                "System",
                "session-start",
                "Начало сессии",
                status: StatusOperation.Success);

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Checks the signature with the configured key, encoded as UTF-8, and checks the lifetime with
    /// a two-minute clock skew. Audience, issuer and actor are not checked.
    /// </summary>
    private ClaimsPrincipal? ValidateJwtToken(string tokenString)
    {
        var tokenKey = _encryptionSettings.Value.TokenKey;

        var sigKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(tokenKey));
        var validationParameters = new TokenValidationParameters
        {
            ClockSkew = TimeSpan.FromMinutes(2),
            ValidateLifetime = true,
            ValidateAudience = false,
            ValidateIssuer = false,
            ValidateActor = false,
            IssuerSigningKey = sigKey,
            ValidateIssuerSigningKey = true,
        };

        try
        {
            var claimsPrincipal = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler()
                .ValidateToken(tokenString, validationParameters, out _);
            return claimsPrincipal;
        }
        catch
        {
            // Any validation error, including an expired or malformed token, becomes null instead
            // of an exception.
            return null;
        }
    }

    /// <summary>
    /// Builds the display name stored with the audit record. Section types get fixed labels, admin
    /// pages are named by their subsection id, and users are named by their UserName. The remaining
    /// types are looked up by numeric primary key.
    /// </summary>
    private async Task<string?> GetResourceNameAsync(string resourceType, string? resourceId)
    {
        if (string.Equals(resourceType, "Data Sets", StringComparison.OrdinalIgnoreCase))
            return "Наборы данных";

        if (string.Equals(resourceType, "Data Connections", StringComparison.OrdinalIgnoreCase))
            return "Подключения";

        if (string.Equals(resourceType, "Home page", StringComparison.OrdinalIgnoreCase))
            return "Главная";

        // Unknown admin subsections get a null name.
        if (string.Equals(resourceType, "Admin section", StringComparison.OrdinalIgnoreCase))
            return resourceId switch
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
                "geoservers" => "Геосервера",
                "themes" => "Темы",
                "special-api" => "Специальные API",
                _ => null
            };

        if (string.Equals(resourceType, "User", StringComparison.OrdinalIgnoreCase))
            return (await _usersService.GetUserByIdAsync(resourceId)).UserName;

        // A non-numeric id, or a type not listed here, yields a null name. So does an id with no
        // row.
        return int.TryParse(resourceId, out var id)
            ? resourceType switch
            {
                "Application" => (await _db.Applications.FindAsync(id))?.Name,
                "Directory" => await GetDirectoryNameAsync(await _db.Directories.FindAsync(id)),
                "Dashboard" => (await _db.Dashboards.FindAsync(id))?.Name,
                "DataSource" => (await _db.DataSources.FindAsync(id))?.Name,
                "DataSet" => (await _db.DataSets.FindAsync(id))?.Name,
                "Model" => null,
                _ => null
            }
            : null;
    }

    /// <summary>
    /// Аудит сессии
    /// </summary>
    /// <param name="Id">Идентификатор записи аудита</param>
    /// <param name="ResourceType">Тип ресурса</param>
    /// <param name="ResourceId">Идентификатор ресурса</param>
    private sealed record Audit(int Id, string ResourceType, string ResourceId);

    /// <summary>
    /// Получение отображаемого имени директории.
    /// </summary>
    /// <param name="directory">Директория, для которой надо получить имя.</param>
    /// <returns>Имя директории.</returns>
    private async Task<string?> GetDirectoryNameAsync(Directory? directory)
    {
        // A personal directory is named after its owner's display name. If the owner is not found,
        // the label has empty parentheses. A null directory yields null.
        if (directory is { DirectoryType: DirectoryType.Personal })
        {
            var user = await _usersService.GetUserByIdAsync(directory.OwnerId);
            return "Персональная(" + user?.DisplayName + ")";
        }

        return directory?.Name;
    }
}

/*
 * Tracks one user's movement between pages over a WebSocket session and writes audit records for
 * it. Each incoming entry has its JWT validated, is resolved to a user id (through a ticket check
 * or a stored non-blocked token), and on the first call sets up the session-level "System" entry
 * record. The page path is then mapped to a resource type and id. The open resource record is
 * closed when the resource changes, reopened after a quick page refresh, or replaced by a new
 * entry record that carries an existence and access status. Fields keep the user, open record and
 * last action time between calls, so each result depends on earlier calls; CloseUserEntryAsync
 * ends whatever is still open.
 */
using System;
using System.ComponentModel;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.SessionHandlers.Interfaces;
using ZaldeTec.WebSocketControllers;

namespace ZaldeTec.SessionHandlers;

public class SessionHandler(
    ZaldeTecDatabaseContext db,
    IAuditService auditService,
    IUsersService usersService,
    ISettingsService settingsService,
    IOptions<EncryptionSettings> encryptionSettings,
    DashboardService dashboardService,
    IAccessCheckerFacade accessCheckerFacade,
    ISharedResourcesService sharedResourcesService,
    IHttpContextAccessor httpContextAccessor) : ISessionHandler
{
    /// <summary>
    /// Read once at construction and used as minutes by the inactivity check; with a value of 15, a
    /// call arriving more than 15 minutes after the previous accepted one is denied.
    /// </summary>
    private readonly int _inactivityTime = settingsService.GetSettingsByGroup<TokenLifetimeSettings>()
        .InactivityTime.GetValue<int>();

    /// <summary>
    /// Set to false after the first call that carries a resource type, so the refresh-restore
    /// lookup runs at most once per instance.
    /// </summary>
    private bool _isFirstResourceRequest = true;
    /// <summary>
    /// Cleared only after PrepareOnFirstEntryAsync completes, so if that call throws, the next
    /// request runs the session setup again.
    /// </summary>
    private bool _isFirstRequest = true;
    private string? _userId;
    /// <summary>
    /// The resource audit record currently open for this session; null means no record is waiting
    /// for an exit time.
    /// </summary>
    private Audit? _prevAudit;
    private DateTime? _lastActionTime;

    public async Task<IOperationResult> HandleSessionDataAsync(AuditWebSocketController.EntryData entryData)
    {
        // A null entry gets status 400; a missing or invalid token gets 403. All of these go
        // through the local helper, which returns AccessDenied.
        if (entryData == null) return OperationResultStatusCode(400);

        if (entryData.Token == null)
            return OperationResultStatusCode(403);

        // Returns null on any validation failure, including an expired token or a bad signature.
        var principal = ValidateJwtToken(entryData.Token);

        if (principal == null)
            return OperationResultStatusCode(403);

        var userName = principal?.Identity?.Name;

        // Ticket users get the literal name as their user id, so their audit records are keyed by
        // that name instead of a real account id.
        if (userName == "TicketUser")
        {
            var ticketAccesible = await sharedResourcesService.HasAccessibleByTicketAsync(entryData.Token);
            if (!ticketAccesible)
                return OperationResult.Error(new AccessDeniedException("Shared resource is unavailable"));
            _userId = userName;
        }
        else
        {
            // The token must match a stored AccessToken exactly and must not be blocked; otherwise
            // _userId becomes null and the call ends with 403, even if an earlier call succeeded.
            var userToken = await db.EvvivioUserTokens.AsNoTracking().FirstOrDefaultAsync(x => x.AccessToken == entryData.Token && !x.IsBlocked);
            _userId = userToken?.UserId;
        }

        if (_userId == null || userName == null)
            return OperationResultStatusCode(403);

        if (_isFirstRequest)
        {
            await PrepareOnFirstEntryAsync(userName, _userId);
            _isFirstRequest = false;
        }

        #region Подготовка имен ресурсов

        // Only the exact root path counts as the home page; the comparison is ordinal and
        // case-sensitive.
        if (string.Equals(entryData.Page, "/", StringComparison.Ordinal))
        {
            entryData.ResourceType = "Home page";
        }

        if (entryData.Page?.StartsWith("/admin", StringComparison.OrdinalIgnoreCase) == true)
        {
            entryData.ResourceType = "Admin section";
            // Skips the seven characters of "/admin/" and keeps the first segment, so
            // "/admin/users/5" gives ResourceId "users". GetResourceNameAsync later maps that
            // segment to a label.
            entryData.ResourceId = entryData.Page[7..].Split('/')[0];
        }

        if (entryData.Page?.StartsWith("/data", StringComparison.OrdinalIgnoreCase) == true)
        {
            // For data pages the client-sent type "sets" or "sources" is renamed to the display
            // types that GetResourceNameAsync recognises. Any other value passes through
            // unchanged.
            entryData.ResourceType = entryData.ResourceType switch
            {
                "sets" => "Data Sets",
                "sources" => "Data Connections",
                _ => entryData.ResourceType
            };
        }

        if (entryData.ResourceType != null)
        {
            //Завершение записи аудита, если находимся на новом ресурсе
            if (_prevAudit != null && (!string.Equals(entryData.ResourceType, _prevAudit.ResourceType,
                    StringComparison.OrdinalIgnoreCase)
                                       || !string.Equals(entryData.ResourceId, _prevAudit.ResourceId,
                                           StringComparison.OrdinalIgnoreCase)))
            {
                await auditService.SetExitTimeToAuditRecordAsync(_prevAudit.Id);
                _prevAudit = null;
            }

            //Восстановление после рефреша страницы
            if (_isFirstResourceRequest)
            {
                // Runs only for the first resource request. A record closed within the last four
                // seconds for the same user, section and entity is reopened, so a page reload does
                // not split one visit into two records.
                var restoredAudit = await RestoreAfterRefreshAsync(_userId, entryData.ResourceType, entryData.ResourceId);
                _prevAudit = restoredAudit;
                _isFirstResourceRequest = false;
            }

            //Создание новой записи аудита после перехода на новую страницу
            if (_prevAudit == null)
            {
                // Reached either when the resource changed or when nothing was restored; the
                // returned Audit remembers the type and id for the next comparison.
                _prevAudit = await LogEntryAsync(userName, entryData.ResourceType, entryData.ResourceId,
                    _userId);
            }
        }
        else if (_prevAudit != null)
        {
            // A request without a resource type means the user left any tracked resource, so the
            // open record gets its exit time.
            await auditService.SetExitTimeToAuditRecordAsync(_prevAudit.Id);
            _prevAudit = null;
        }

        #endregion

        //Проверка активности
        if (_lastActionTime.HasValue)
        {
            // Checked after the audit work, so a late call still updates the audit records before
            // it is denied. _lastActionTime is left unchanged on denial, so every later call is
            // denied as well.
            var hasInactivityTime = _lastActionTime.Value.AddMinutes(_inactivityTime) < DateTime.UtcNow;

            if (hasInactivityTime)
            {
                return OperationResult.AccessDenied();
            }
        }

        _lastActionTime = DateTime.UtcNow;

        return OperationResult.Success();

        // Sets the status code only while the response has not started. Every status it is given
        // leads to the same AccessDenied result.
        IOperationResult OperationResultStatusCode(int responseStatusCode)
        {
            if (!httpContextAccessor.HttpContext!.Response.HasStarted)
            {
                httpContextAccessor.HttpContext.Response.StatusCode = responseStatusCode;
            }

            return OperationResult.AccessDenied();
        }
    }

    /// <summary>
    /// Ends the open resource record and then the user's session entry record. Fields are not
    /// reset, so calling it twice repeats both updates.
    /// </summary>
    public async Task CloseUserEntryAsync()
    {
        if (_prevAudit != null)
        {
            await auditService.SetExitTimeToAuditRecordAsync(_prevAudit.Id);
        }

        if (_userId != null)
        {
            await auditService.CloseUserEntryAuditRecord(_userId);
        }
    }


    private async Task<Audit?> RestoreAfterRefreshAsync(string userId, string resourceType, string resourceId)
    {
        // The four-second window measures how recently the record was closed. Only closed records
        // qualify, and the latest exit time wins when several match.
        var previousAuditRecord = await db.AuditRecords
            .Where(w => w.UserId == userId
                        && w.Section == resourceType
                        && w.EntityId == resourceId
                        && w.ExitTime != null
                        && w.ExitTime > DateTime.UtcNow.AddSeconds(-4))
            .OrderByDescending(o => o.ExitTime).FirstOrDefaultAsync();


        if (previousAuditRecord != null)
        {
            // Clearing ExitTime reopens the record. The returned Audit keeps its id so a later
            // exit time lands on the same row.
            previousAuditRecord.ExitTime = null;
            db.Update(previousAuditRecord);
            await db.SaveChangesAsync();
            return new(previousAuditRecord.Id, resourceType, resourceId);
        }

        return null;
    }

    private async Task<Audit> LogEntryAsync(string userName, string resourceType, string resourceId, string userId)
    {
        // Проверяем существование такого ресурса.
        var statusOperation = StatusOperation.Success;

        var resourceInnerId = resourceId;

        // Only applications, dashboards and directories are checked for existence and access.
        // Every other type is logged as Success without any lookup.
        if (resourceInnerId != null
            && resourceType is "Application" or nameof(Dashboard) or nameof(Database.Entities.Directory))
        {
            // Relies on the ResourceType enum having members named exactly like these three
            // strings; Enum.Parse throws if one is missing.
            var resourceTypeEnum = Enum.Parse<ResourceType>(resourceType);

            if (resourceType == "Application")
            {
                // Application ids from the page are external ids, so they are translated to the
                // internal Id. When no application matches, the original value is kept, and the
                // existence check then fails.
                var appId = await db.Applications.AsNoTracking()
                    .Where(a => a.ExternalId.ToString() == resourceId)
                    .Select(a => a.Id.ToString()).SingleOrDefaultAsync();

                resourceInnerId = appId ?? resourceInnerId;
            }

            // Проверка существования
            statusOperation = await CheckResourceExistenceAsync(resourceTypeEnum, resourceInnerId)
                // Проверка доступа
                ? await GetStatusOperationByResourceAccessAsync(resourceTypeEnum, resourceInnerId, userId)
                : StatusOperation.NotFound;
        }

        // Увеличение просмотра.
        if (statusOperation == StatusOperation.Success
            && string.Equals(resourceType, nameof(Dashboard), StringComparison.OrdinalIgnoreCase)
            && int.TryParse(resourceId, out int dashboardIdForVisit))
        {
            await dashboardService.DashboardVisitRecordAsync(dashboardIdForVisit, _userId!);
        }

        // The name lookup uses the translated internal id, while the audit record below stores the
        // id the page sent.
        var resourceName = await GetResourceNameAsync(resourceType, resourceInnerId);


        return new
        (
            await auditService.AddAuditRecordAsync(userName, LoggableAction.Entry, resourceType, resourceId, resourceName, null, statusOperation),
            resourceType,
            resourceId
        );
    }

    private async Task<bool> CheckResourceExistenceAsync(ResourceType resourceType, string resourceId)
    {
        // Only the three checked types reach this method; any other value gives false, which the
        // caller records as NotFound.
        return resourceType switch
        {
            ResourceType.Application => await AnyById(db.Applications, resourceId),
            ResourceType.Dashboard => await AnyById(db.Dashboards, resourceId),
            ResourceType.Directory => await AnyById(db.Directories, resourceId),
            _ => false
        };
    }

    /// <summary>
    /// Starts from true and combines every check with AND, so the result is Success only when all
    /// applicable read checks pass.
    /// </summary>
    private async Task<StatusOperation> GetStatusOperationByResourceAccessAsync(ResourceType resourceType, string resourceId, string userId)
    {
        var hasAccess = true;

        // Нужно для корректного сбора аудита у Дашборда. Нельзя показывать название дашборда, если нет доступу к приложению.
        if (resourceType == ResourceType.Dashboard)
        {
            // For a dashboard, read access to its application and to that application's directory
            // is also required, so a dashboard name is not exposed through an inaccessible
            // application.
            var dashboard = await db.Dashboards.Include(x => x.Application).FirstOrDefaultAsync(x => x.Id.ToString() == resourceId);

            if (dashboard != null)
            {
                hasAccess = await accessCheckerFacade.WithUser(userId).CheckAsync<Application, Int32>(dashboard.ApplicationId, AllowOperationType.Read)
                    // Только благодаря этой проверке отдельному пользователю назначенная директория будет доступна.
                    // Иначе будет использоваться проверка в базе директории у владельца.
                    && await accessCheckerFacade.WithUser(userId).CheckAsync<Database.Entities.Directory, Int32>(dashboard.Application.DirectoryId, AllowOperationType.Read);
            }
        }

        // The generic read check on the resource itself applies to every type, dashboards
        // included, with the id parsed as an integer.
        hasAccess &= await accessCheckerFacade.WithUser(userId).CheckAsync(int.Parse(resourceId), resourceType, AllowOperationType.Read);

        return hasAccess
            ? StatusOperation.Success
            : StatusOperation.AccessDenied;
    }

    private async Task PrepareOnFirstEntryAsync(string userName, string userId)
    {
        // Поиск записи аудита о последнем входе пользователя
        var previousUserEntryAuditRecord = await db.AuditRecords
            .Where(w => w.UserId == userId
                        && w.Section == "System"
                        && w.Action == LoggableAction.Entry
                        && w.ExitTime != null
                        && w.ExitTime > DateTime.UtcNow.AddSeconds(-30))
            .OrderByDescending(o => o.ExitTime).FirstOrDefaultAsync();

        // Закрытие всех записей с неустановленным ExitTime за этого пользователя и этот вид работы.
        foreach (var auditRecord in await db.AuditRecords
                     .Where(w => w.UserId == userId
                                 && w.Section == "System"
                                 && w.Action == LoggableAction.Entry
                                 && w.ExitTime == null)
                     .OrderByDescending(o => o.ActionTime).ToArrayAsync())
        {
            auditRecord.ExitTime = DateTime.UtcNow;
            db.Update(auditRecord);
        }

        // Откатываем время выхода из записи.
        if (previousUserEntryAuditRecord != null)
        {
            previousUserEntryAuditRecord.ExitTime = null;
            db.Update(previousUserEntryAuditRecord);
        }

        // Добавляем информацию о входе.
        else
            await auditService.AddAuditRecordAsync(userName, LoggableAction.Entry, "System", "session-start", "Начало сессии", null, StatusOperation.Success);

        // One save commits the closings and the reopening together.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Maps a resource to a display label: fixed labels for the data, home and admin pages, the
    /// user name for users, and a database name lookup for numeric ids. Unknown cases give null.
    /// </summary>
    private async Task<string> GetResourceNameAsync(string resourceType, string resourceId)
    {
        // Определение имя ресурса на странице.
        if (string.Equals(resourceType, "Data Sets", StringComparison.OrdinalIgnoreCase))
        {
            return "Наборы данных";
        }
        if (string.Equals(resourceType, "Data Connections", StringComparison.OrdinalIgnoreCase))
        {
            return "Подключения";
        }
        if (string.Equals(resourceType, "Home page", StringComparison.OrdinalIgnoreCase))
        {
            return "Главная";
        }
        if (string.Equals(resourceType, "Admin section", StringComparison.OrdinalIgnoreCase))
        {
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
        }
        if (string.Equals(resourceType, "User", StringComparison.OrdinalIgnoreCase))
        {
            var user = await usersService.GetUserByIdAsync(resourceId);
            // The results of GetUserByIdAsync and its UserName are taken as non-null with no
            // check.
            return user!.UserName!;
        }
        // Non-numeric ids of other types fall through to null. Numeric ids are looked up by the
        // type name, and personal directories show their owner's display name instead of the
        // directory name.
        if (int.TryParse(resourceId, out int intResourceId))
        {
            return resourceType switch
            {
                nameof(Application) => (await db.Applications.FindAsync(intResourceId))?.Name,
                nameof(Database.Entities.Directory) => (await db.Directories.FindAsync(intResourceId)) switch
                {
                    { DirectoryType: DirectoryType.Personal } d => $"Персональная({(await usersService.GetUserByIdAsync(d.OwnerId))?.DisplayName})",
                    { } d => (string?)d.Name,
                    _ => null,
                },
                nameof(Dashboard) => (await db.Dashboards.FindAsync(intResourceId))?.Name,
                nameof(DataSource) => (await db.DataSources.FindAsync(intResourceId))?.Name,
                nameof(DataSet) => (await db.DataSets.FindAsync(intResourceId))?.Name,
                "Model" => null,
                _ => null
            };
        }
        return null;
    }

    internal static Task<bool> AnyById<T>(DbSet<T> table, string resourceId) where T : class, IEntity<Int32>
    {
        // Compares the key as a string, so any id that is not a decimal integer simply yields
        // false instead of throwing.
        return table.AnyAsync(x => x.Id.ToString() == resourceId);
    }

    private ClaimsPrincipal? ValidateJwtToken(string tokenString)
    {
        var tokenKey = encryptionSettings.Value.TokenKey;
        // The signing key is the UTF-8 bytes of the configured TokenKey. Only the signature and
        // the lifetime, with two minutes of clock skew, are checked; issuer, audience and actor
        // are not.
        var key = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(tokenKey));
        var options = new TokenValidationParameters()
        {
            ClockSkew = TimeSpan.FromMinutes(2),
            ValidateLifetime = true,
            ValidateAudience = false,
            ValidateIssuer = false,
            ValidateActor = false,
            IssuerSigningKey = key,
            ValidateIssuerSigningKey = true
        };


        var handler = new JwtSecurityTokenHandler();

        try
        {
            var User = handler.ValidateToken(tokenString, options, out _);
            return User;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Being a record, Audit compares by value. HandleSessionDataAsync still compares type and id
    /// itself, case-insensitively.
    /// </summary>
    private sealed record Audit(int Id, string ResourceType, string ResourceId);
}

/*
 * Counts a user's failed sign-ins and, once a configured threshold is reached, either deactivates
 * the account or sets a timed lockout, writing a security audit record for the change. The policy
 * is read again on every call from the settings service and parsed into a DTO. Any policy that is
 * missing, disabled or names an unknown action becomes a disabled DTO, so the call returns success
 * without touching the database. The counter increment is saved first. The counter reset and the
 * chosen action are saved afterwards, in a second save.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.UserAuth;

/// <inheritdoc cref="IUserFailedAccessHandler"/>
public sealed class UserFailedAccessHandler : IUserFailedAccessHandler
{
    private readonly ISettingsService _settingsService;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IAuditService _auditService;

    public UserFailedAccessHandler(ISettingsService settingsService, ZaldeTecDatabaseContext dbContext, IAuditService auditService)
    {
        _settingsService = settingsService;
        _db = dbContext;
        _auditService = auditService;
    }

    public async Task<IOperationResult> DoFailedAccessAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Parsing never throws on a bad policy; it falls back to a disabled DTO, so a broken
        // configuration turns this feature off.
        var failedAccessSettings = GetFailedAccessSettings();

        if (!failedAccessSettings.IsEnabled)
        {
            return OperationResult.Success();
        }
        
        // An unknown id returns NotFound before anything is changed.
        var user = await _db.Users.FirstOrDefaultAsync(x => x.Id == userId, cancellationToken);

        if (user is null)
        {
            return OperationResult.NotFound();
        }
        
        // Cancellation after the lookup throws here, before the counter is touched.
        cancellationToken.ThrowIfCancellationRequested();
        
        // This first save persists the increment even when the threshold is not reached, so
        // failures accumulate across calls.
        user.AccessFailedCount++;
        await _db.SaveChangesAsync(cancellationToken);
        
        // Example: with a threshold of 3, the third failure makes the count 3, and 3 >= 3 triggers
        // the action. A threshold of 0 or less triggers on the first failure.
        if (user.AccessFailedCount >= failedAccessSettings.AccessFailedCount)
        {
            // Resetting the counter means that, after the action, counting starts again from zero.
            user.AccessFailedCount = 0;
            switch (failedAccessSettings.Action)
            {
                case UserFailedAccessAction.MakeInactive:
                    user.IsActive = false;
                    await _auditService.AddSecurityAuditRecordAsync(
                        SecurityLoggableAction.UserEdited, 
                        Core.Enums.ImportanceLevel.Warn,
                        "User",
                        user.UserName,
                        user.Id,
                        [
                            new ChangedParameterRecord("IsActive", true.ToString(), false.ToString())
                        ],
                        "Success",
                        "User deactivated. Reason: exceeded failed login attempts.");
                    break;
                
                case UserFailedAccessAction.Block:
                    // The cast relies on the parser always pairing Block with a
                    // FailedAccessActionBlockSettings instance.
                    var blockOnMinutes = ((FailedAccessActionBlockSettings)failedAccessSettings.ActionSettings!).BlockOnMinutes;

                    // The lockout ends that many minutes after the current UTC time; for example,
                    // 15 gives UtcNow plus 15 minutes.
                    var lockoutEnd = DateTime.UtcNow.AddMinutes(blockOnMinutes);
                    user.LockoutEnd = lockoutEnd; 
                    
                    await _auditService.AddSecurityAuditRecordAsync(
                        SecurityLoggableAction.UserTemporarilyBlocked, 
                        Core.Enums.ImportanceLevel.Warn,
                        "User",
                        user.UserName,
                        user.Id,
                        [],
                        "Success",
                        $"User blocked on {blockOnMinutes} min. Reason: exceeded failed login attempts.");
                    break;
                
                default:
                    // Any Action value other than the two handled ones throws, so nothing is saved
                    // for it.
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        // Persists the reset counter and the new IsActive or LockoutEnd value. This runs after the
        // audit call, and when the threshold was not reached it has no pending changes.
        await _db.SaveChangesAsync(cancellationToken);

        return OperationResult.Success();
    }

    /// <summary>
    /// If parsing fails, a fresh DTO is returned instead of the partly filled one, so IsEnabled is
    /// false.
    /// </summary>
    private FailedAccessSettingsDto GetFailedAccessSettings()
    {
        return TryParseFailedAccessSettings(
            _settingsService.GetSettingsByGroup<FailedAccessSettings>(), 
            out var result) ? result : new FailedAccessSettingsDto();
    }

    /// <summary>
    /// Returns true only when the group exists, Enabled is true and the selected option is
    /// "BlockedOn" or "MakeInactive". When it returns false, the caller discards result.
    /// </summary>
    private static bool TryParseFailedAccessSettings(FailedAccessSettings? failedAccessSettings, out FailedAccessSettingsDto result)
    {
        //Не вдалось прочитати налаштування з файлу, 
        // повертемо значення які замовчуються

        result = new FailedAccessSettingsDto();
        if (failedAccessSettings == null)
            return false;

        //Якщо функція вимкнена - поведінка така ж як і файл не прочитався
        if (!failedAccessSettings.Enabled.GetValue<bool>())
            return false;
        

        result.IsEnabled = true;
        
        
        // The threshold is taken directly from the configured count, with no range check.
        result.AccessFailedCount = failedAccessSettings.FailedAccessCount.GetValue<int>();

        // With no selected option the value is null, which falls through to the default case and
        // returns false.
        var action = failedAccessSettings.FailedAccessAction.GetSelectedOption()?.Value; 
        switch (action)
        {
            case "BlockedOn":
                result.Action = UserFailedAccessAction.Block;
                result.ActionSettings = new FailedAccessActionBlockSettings
                {
                    BlockOnMinutes = failedAccessSettings.BlockedOnSettings.GetValue<int>()
                };
                return true;
            
            case "MakeInactive":
                result.Action = UserFailedAccessAction.MakeInactive;
                return true;
            
            default:
                return false;
        }
    }
}

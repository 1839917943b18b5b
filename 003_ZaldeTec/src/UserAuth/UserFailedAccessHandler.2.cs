/*
 * Counts failed sign-ins for a user and, once a configured threshold is reached, either
 * deactivates the account or locks it out for some minutes. DoFailedAccessAsync reads the settings
 * group on every call and converts it into a FailedAccessSettingsDto. A disabled, missing or
 * unrecognised configuration yields an empty DTO, so the call returns success without touching the
 * database. The counter increment and the threshold action are saved by two separate
 * SaveChangesAsync calls on the shared database context.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.UserAuth;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.SerializationTypes;

public sealed class UserFailedAccessHandler : IUserFailedAccessHandler
{
    private readonly ISettingsService _settingsService;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IAuditService _auditService;

    public UserFailedAccessHandler(ISettingsService settingsService,
                                    ZaldeTecDatabaseContext dbContext,
                                    IAuditService auditService)
    {
        _settingsService = settingsService;
        _db = dbContext;
        _auditService = auditService;
    }
    
    public async Task<IOperationResult> DoFailedAccessAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Settings are re-read on each failure, so a changed settings group takes effect on the
        // next failed attempt.
        var failedAccessSettings = GetFailedAccessSettings();
        if (!failedAccessSettings.IsEnabled)
        {
            return OperationResult.Success();
        }
     
        var user = await _db.Users.FirstOrDefaultAsync(x => x.Id == userId, cancellationToken);
        if (user is null)
        {
            return OperationResult.NotFound();
        }
        
        cancellationToken.ThrowIfCancellationRequested();

        // The increment is saved on its own before the threshold check, so the count persists even
        // if the later action step throws.
        user.AccessFailedCount++;
        await _db.SaveChangesAsync(cancellationToken);
        
        // The threshold is int?, and a null threshold makes the lifted comparison false. With a
        // threshold of 3, the first two failures only store 1 and 2, and the third reaches 3 and
        // triggers the action.
        if (user.AccessFailedCount >= failedAccessSettings.AccessFailedCount)
        {
            // The reset gives the user a fresh count after the action. It is persisted only by the
            // second SaveChangesAsync.
            user.AccessFailedCount = 0;
            
            // The audit record, which logs isActive changing from true to false, is written before
            // the switch and is the same for both actions.
            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.PwdChanged, ImportanceLevel.Middle,
                                                            "User", user.UserName, user.Id,
                                                            new()
                                                            {
                                                                new ChangedParameterRecord("isActive", bool.TrueString,
                                                                                            bool.FalseString),
                                                            },
                                                            "Success", "User deactivated", null, null, null);
            
            switch (failedAccessSettings.Action)
            {
                case UserFailedAccessAction.MakeInactive:
                    user.IsActive = false;
                   break;
            
                case UserFailedAccessAction.Block:
                    // The cast relies on the parser pairing Block with
                    // FailedAccessActionBlockSettings. With BlockOnMinutes 15, LockoutEnd becomes
                    // the current UTC time plus 15 minutes.
                    var blockSettings = (FailedAccessActionBlockSettings)failedAccessSettings.ActionSettings;
                    var blockOnMinutes = blockSettings.BlockOnMinutes;
                    var blockOnDate = DateTime.UtcNow.AddMinutes(blockOnMinutes);
                    user.LockoutEnd = blockOnDate;
                    break;
            
                default:
                    // Any other action, including null, throws here, after the reset but before
                    // the second save.
                    throw new ArgumentOutOfRangeException();
            }
            
            await _db.SaveChangesAsync(cancellationToken);
        }
        
        return OperationResult.Success();
    }

    private FailedAccessSettingsDto GetFailedAccessSettings()
    {
        if(TryParseFailedAccessSettings(
            _settingsService.GetSettingsByGroup<FailedAccessSettings>(),
            out var result))
        {
            return result;
        }
        return new FailedAccessSettingsDto();
    }
    /// <summary>
    /// Returns true only when the group exists, Enabled is true and the selected option is
    /// BlockedOn or MakeInactive. On false the caller builds a fresh DTO. A partly filled result,
    /// such as IsEnabled true with an unknown option, is therefore discarded and the feature
    /// behaves as disabled.
    /// </summary>
    private static bool TryParseFailedAccessSettings(FailedAccessSettings failedAccessSettings,
                                                        out FailedAccessSettingsDto result)
    {
        result = new FailedAccessSettingsDto();
        if (failedAccessSettings is null)
        {
            return false;
        }
        var isEnabled = failedAccessSettings.Enabled.GetValue<bool>();
        if (!isEnabled)
        {
            return false;
        }
        
        result.IsEnabled = true;

        var accessFailedCount = failedAccessSettings.FailedAccessCount.GetValue<int>();
        result.AccessFailedCount = accessFailedCount;
        
        var selectedOptionValue = failedAccessSettings.FailedAccessAction.GetSelectedOption()?.Value;
        switch (selectedOptionValue)
        {
            case "BlockedOn":
                result.Action = UserFailedAccessAction.Block;
                result.ActionSettings = new FailedAccessActionBlockSettings
                {
                    BlockOnMinutes = failedAccessSettings.BlockedOnSettings.GetValue<int>(),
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

public sealed class FailedAccessSettingsDto
{
    public bool IsEnabled {get;set;} = false;
    public int? AccessFailedCount {get;set;} = null;
    public UserFailedAccessAction? Action {get;set;} = null;
    public IFailedAccessActionSettings ActionSettings {get;set;} = null;
}
public sealed class FailedAccessActionBlockSettings : IFailedAccessActionSettings
{
    public int BlockOnMinutes { get; set; }
}

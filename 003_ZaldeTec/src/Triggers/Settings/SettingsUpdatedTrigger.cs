/*
 * After a settings row is saved, parses its JSON Value. For the row with Key 7 it copies the
 * InactivityTime and TokenLifeTime entries into TokenLifetimeService. Rows with other keys are
 * deserialized but not used further.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Services;
using EntityFrameworkCore.Triggered;
using System.Text.Json;
using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.Triggers.Settings;

/// <summary>
/// Изменение настроек приложения
/// </summary>
public class SettingsUpdatedTrigger : IAfterSaveTrigger<ZaldeTec.Models.Settings>
{
    private readonly TokenLifetimeService _tokenLifetimeService;

    public SettingsUpdatedTrigger(TokenLifetimeService tokenLifetimeService)
    {
        _tokenLifetimeService =  tokenLifetimeService;
    }
    public Task AfterSave(ITriggerContext<ZaldeTec.Models.Settings> context, CancellationToken cancellationToken)
    {
        var obj = JsonSerializer.Deserialize<ZaldeTec.Core.SerializationTypes.Settings>(context.Entity.Value);
        //Изменение лимитов сессий
        if (context.Entity.Key == 7)
        {
            // If an entry's text is not an integer, the current value in the service stays
            // unchanged. The two entries are parsed independently of each other.
            if (int.TryParse(obj.Setting["InactivityTime"].Value, out var ret))
                _tokenLifetimeService.InactivityTime = ret;

            if (int.TryParse(obj.Setting["TokenLifeTime"].Value, out ret))
                _tokenLifetimeService.TokenLifeTime = ret;
        }
        return Task.CompletedTask;
    }
}

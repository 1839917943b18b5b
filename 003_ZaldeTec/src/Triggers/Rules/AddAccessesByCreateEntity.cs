/*
 * After a resource entity is saved as new, builds the accesses it gets on creation and adds the
 * accesses that the default rules derive from them. It then stores the combined list with one call
 * to SecurityRuleService. Any other change type only logs the elapsed time.
 */
using System.Diagnostics;
using EntityFrameworkCore.Triggered;
using Microsoft.Extensions.Logging;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Triggers.Rules;

/// <summary>
/// Триггер выдачи доступов к объекту (Приложение / Папка)
/// </summary>
public class AddAccessesByCreateEntity : IAfterSaveTrigger<IResource<int, string, string>>
{
    private readonly SecurityRuleService _securityRuleService;
    private readonly ILogger<AddAccessesByCreateEntity> _logger;

    public AddAccessesByCreateEntity(SecurityRuleService securityRuleService, ILogger<AddAccessesByCreateEntity> logger)
    {
        _securityRuleService = securityRuleService;
        _logger = logger;
    }
    public async Task AfterSave(ITriggerContext<IResource<int, string, string>> context, CancellationToken cancellationToken)
    {
        var sw = new Stopwatch();
        sw.Start();
        if (context.ChangeType == ChangeType.Added)
        {
            // Finds the resource-type key whose mapped CLR type equals the entity's runtime type.
            // If no type matches, FirstOrDefault returns a default pair, and its Key is the
            // default value of the key type.
            var res = SecurityRuleService.ResourceTypes.FirstOrDefault(x => x.Value == context.Entity.GetType()).Key;
            var accesses = await _securityRuleService.AddAccessesByCreateEntity(context.Entity, res);
            // Passing NotSave and appending the returned accesses lets the single SaveAccesses
            // call below write both the creation accesses and the rule-derived ones together.
            accesses.AddRange(await _securityRuleService.ApplyDefaultRulesByCreateAccess(accesses, SaveOption.NotSave));
            await _securityRuleService.SaveAccesses(accesses);
        }
        sw.Stop();
        _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс", nameof(AfterSave), sw.ElapsedMilliseconds);
    }
}

/*
 * Before a resource is saved, reacts to moves, renames and deletions. For a modification it
 * compares each tracked property's original value with its current value. A changed DirectoryId
 * runs the directory rule with the entity cast to Application, and a changed Name reruns
 * UpdateRules for the resource type. For a deletion it removes the rules applied to the resource,
 * passing its Id as text.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.Triggered;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;

namespace ZaldeTec.Triggers.Rules;

/// <summary>
/// Триггер обновления доступов при переносе Приложения
/// </summary>
public class AddAccessesByUpdateEntity : IBeforeSaveTrigger<IResource<int, string, string>>
{
    private readonly ZaldeTecDatabaseContext _context;
    private readonly SecurityRuleService _securityRuleService;
    private readonly ILogger<AddAccessesByUpdateEntity> _logger;

    /// <summary>
    /// These are compared with EF Core property metadata names, so they must match the model's
    /// property names exactly.
    /// </summary>
    private static readonly string TriggeringPropertyDirectoryId = "DirectoryId";
    private static readonly string TriggeringPropertyName = "Name";

    public AddAccessesByUpdateEntity(ZaldeTecDatabaseContext context, SecurityRuleService securityRuleService, ILogger<AddAccessesByUpdateEntity> logger)
    {
        _context = context;
        _securityRuleService = securityRuleService;
        _logger = logger;
    }

    public async Task BeforeSave(ITriggerContext<IResource<int, string, string>> context,
        CancellationToken cancellationToken)
    {
        var sw = new Stopwatch();
        sw.Start();
        
        var type = SecurityRuleService.ResourceTypes.FirstOrDefault(x => x.Value == context.Entity.GetType()).Key;

        if (context.ChangeType == ChangeType.Modified)
        {
            var entry = _context.Entry(context.Entity);
            // Set when Name has changed, so the rule update runs once after the loop instead of
            // once per property.
            var run = false;

            foreach (var property in entry.Properties)
            {
                // Properties whose original value is null are skipped, so a property that goes
                // from null to a value triggers neither branch.
                if(property.OriginalValue == null) continue;
                
                if (property.Metadata.Name == TriggeringPropertyDirectoryId && !property.OriginalValue.Equals(property.CurrentValue))
                {
                    await _securityRuleService.AddAccessesByDirectoryRule((Application)context.Entity);
                }
                else if (property.Metadata.Name == TriggeringPropertyName && !property.OriginalValue.Equals(property.CurrentValue))
                {
                    run = true;
                    // Leaving the loop here stops the scan, so properties that come after Name in
                    // entry.Properties are not compared on this save.
                    break;
                }
            }

            if (run)
            {
                await _securityRuleService.UpdateRules(context, type);
            }
        }

        if (context.ChangeType == ChangeType.Deleted)
        {
            await _securityRuleService.UnApplyRulesByDeleteResource(context.Entity.Id.ToString());
        }
        
        sw.Stop();
        _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс", nameof(BeforeSave), sw.ElapsedMilliseconds);
    }
}

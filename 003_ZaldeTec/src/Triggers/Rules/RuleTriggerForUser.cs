/*
 * After a user is saved, collects the accesses that follow from the change and writes them with
 * one SaveAccesses call. A new user gets its creation accesses and the accesses from the default
 * user rules, and the default access rules are then applied to that combined list. A modified user
 * gets its updated accesses plus the access rules derived from them. A deleted user has its rules
 * unapplied directly.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.Triggered;
using Microsoft.Extensions.Logging;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services;

namespace ZaldeTec.Triggers.Rules;

/// <summary>
/// Триггер автоматического назначения доступов
/// </summary>
public class RuleTriggerForUser : IAfterSaveTrigger<ZaldeTecUser>
{
    private readonly SecurityRuleService _securityRuleService;
    private readonly ILogger<RuleTriggerForUser> _logger;
    
    public RuleTriggerForUser(SecurityRuleService securityRuleService, ILogger<RuleTriggerForUser> logger)
    {
        _securityRuleService = securityRuleService;
        _logger = logger;
    }
    
    public async Task AfterSave(ITriggerContext<ZaldeTecUser> context, CancellationToken cancellationToken)
    {
        var sw = new Stopwatch();
        sw.Start();
        
        // Starts empty so that the Count check below skips the save for deletions and for changes
        // that produce no accesses.
        var accesses = new List<AccessRelationship>();
        
        if (context.ChangeType == ChangeType.Added)
        {
            accesses = await _securityRuleService.AddAccessesByCreateUser(context.Entity.Id, saveOption:SaveOption.NotSave);
            accesses.AddRange(await _securityRuleService.ApplyDefaultRulesByCreateUser(context.Entity, saveOption: SaveOption.NotSave));
            // The access rules run over the list built so far, so they see both the creation
            // accesses and the accesses from the user rules. Moving this call above the previous
            // line would leave out the latter.
            accesses.AddRange(await _securityRuleService.ApplyDefaultRulesByCreateAccess(accesses, saveOption: SaveOption.NotSave));
        }

        if (context.ChangeType == ChangeType.Modified)
        {
            accesses = await _securityRuleService.UpdateAccessesByUpdateUser(context.Entity.Id, SaveOption.WithoutTriggers); 
            accesses.AddRange(await _securityRuleService.ApplyDefaultRulesByCreateAccess(accesses, saveOption: SaveOption.NotSave));
        }

        if (context.ChangeType == ChangeType.Deleted)
        {
            await _securityRuleService.UnApplyRulesByDeleteUser(context.Entity);
        }

        if (accesses.Count > 0)
        {
            await _securityRuleService.SaveAccesses(accesses);
        }
        
        sw.Stop();
        _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс", nameof(AfterSave), sw.ElapsedMilliseconds);
    }
}

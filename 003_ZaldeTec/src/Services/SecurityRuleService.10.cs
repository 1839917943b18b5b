/*
 * Resets access relationships to a baseline and rebuilds them from the security rules. Accesses
 * granted by custom rules are bulk-deleted, then every access whose rule is not one of six named
 * defaults. The personal-directory rule is reinitialised, defaults are reapplied to application
 * read accesses and saved, each enabled custom rule is reapplied, and an index rebuild job is
 * triggered.
 */
using ZaldeTec.Database.Models.Enums;
using System.DirectoryServices.AccountManagement;
using Hangfire;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Infrastructure;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public partial class SecurityRuleService : ISecurityRuleService
{
    public async Task<IOperationResult> ResetResAndWsAccessesAndRules()
    {
        List<int> customRulesIds = await _dbContext.SecurityRules
            .Where(x => x.SecurityRuleType == SecurityRuleType.Custom)
            .Select(x => x.Id)
            .ToListAsync();

        // ExecuteDeleteAsync runs in the database without loading rows, so tracked entities in the
        // context are not updated.
        int deleteCustomRules = await _dbContext.AccessRelationships
            .Where(x => customRulesIds.Contains((int)x.SecurityRuleId))
            .ExecuteDeleteAsync();

        _logger.LogInformation(
            $"[ResetRules] Удалено {deleteCustomRules} доступов по правилам: {String.Join("; ", customRulesIds)}");

        List<string> namesDefault = new()
        {
            "CreateApp",
            "CreateSet",
            "CreateSources",
            "Owner",
            "OwnerPublishDuplicate",
            "Visualization"
        };

        List<int> defaultIds = await _dbContext.SecurityRules
            .Where(x => namesDefault.Contains(x.Name))
            .Select(x => x.Id)
            .ToListAsync();

        // The deleted count is discarded; custom-rule rows were already removed, so this clears
        // the remaining non-default accesses.
        _ = await _dbContext.AccessRelationships
            .Where(x => !defaultIds.Contains((int)x.SecurityRuleId))
            .ExecuteDeleteAsync();

        await InitRule_ALL_RIGHTS_TO_APP_IN_PERSONAL_DIRECTORY();

        // Loaded without tracking; NotSave leaves persistence to the single SaveAccesses call
        // below.
        List<AccessRelationship> accesses = await _dbContext.AccessRelationships.AsNoTracking()
            .Where(x => x.AllowOperation == AllowOperationType.Read && x.Resource == ResourceType.Application)
            .ToListAsync();

        await ApplyDefaultRulesByCreateAccessAsync(accesses, SaveOption.NotSave, false);

        await SaveAccesses(accesses);

        // Custom rules are reapplied only after the default baseline is saved.
        SecurityRule[] rules =
            await _dbContext.SecurityRules.Where(x => x.Enable && x.SecurityRuleType == SecurityRuleType.Custom)
                .ToArrayAsync();

        foreach (SecurityRule el in rules)
        {
            await UpdateAccessesByRuleAsync(el);
        }

        _backgroundProcessing.TriggerExistJob("IndexesDatabaseService.RebuildIndexesTable");

        return OperationResult.Success();
    }
}

/*
 * Keeps a user's licence in line with ZaldeTecUser saves. It first reads the user's licence
 * status, and a user who is licensed without a licence rule is left untouched. Otherwise, an
 * insert assigns a licence, and an update that renames the user re-verifies the licence against
 * its rule. A delete hands the user to the licence collector.
 */
using Hangfire.Common;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using System.Diagnostics;
using EntityFrameworkCore.Triggered;

namespace ZaldeTec.Triggers.License;

/// <summary>
/// Runs after a ZaldeTecUser is saved and assigns, rechecks or reclaims the user's licence.
/// </summary>
public class LicenseTriggerForUser : IAfterSaveTrigger<ZaldeTecUser>
{
    private readonly ApplicationIdentityDatabaseContext _context;
    private readonly ILicenseRuleService _licenseRuleService;
    private readonly ILicensesService _licensesService;
    private readonly ILogger<LicenseTriggerForUser> _logger;

    public LicenseTriggerForUser(ApplicationIdentityDatabaseContext context, ILicenseRuleService licenseRuleService, ILicensesService licensesService, ILogger<LicenseTriggerForUser> logger)
    {
        _context = context;
        _licenseRuleService = licenseRuleService;
        _licensesService = licensesService;
        _logger = logger;
    }

    public async Task AfterSave(ITriggerContext<ZaldeTecUser> context, CancellationToken cancellationToken)
    {
        var userId = context.Entity.Id;
        var licStatus = await _licenseRuleService.LicenseStatus(userId);

        // Only the combination of licensed with no rule id returns early, before the stopwatch
        // starts, so nothing is logged in that case. Unlicensed users and rule-based licences
        // carry on.
        if (licStatus.Licensed)
        {
            if(!licStatus.LicenseRuleId.HasValue)
                return;
        }

        var sw = new Stopwatch();
        sw.Start();

        if (context.ChangeType == ChangeType.Insert)
        {
            // A null rule list is passed here, whereas the claim trigger supplies the group-based
            // license rules.
            await _licenseRuleService.AddLicenseToUser(context.Entity.Id, null, SaveOption.WithoutTriggers);
        }

        // For example, a user licensed by rule 7 and renamed from a to b is re-checked against
        // rule 7. An update that keeps the same user name does nothing.
        if (context.ChangeType == ChangeType.Update && context.UnmodifiedEntity.UserName != context.Entity.UserName && licStatus.LicenseRuleId.HasValue)
        {
            await _licenseRuleService.LicenceVerificationByRule(context.Entity.Id, licStatus.LicenseRuleId.Value, SaveOption.WithoutTriggers);
        }

        if (context.ChangeType == ChangeType.Delete)
        {
            await _licensesService.LicenseCollector(new List<string>() {userId}, SaveOption.WithoutTriggers, false);
        }
           
        sw.Stop();
        _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс",
            "AfterSave", sw.ElapsedMilliseconds);
        
    }
}

/*
 * Reacts to saved user claims of type Groups by updating the owning user's licence. It reads the
 * user's licence status and skips users licensed without a rule. After that, an insert offers the
 * enabled license rules that filter on UserGroup, and an update re-verifies the user against their
 * current rule. A delete passes the user to the licence collector.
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
using System.Linq;
using EntityFrameworkCore.Triggered;

namespace ZaldeTec.Triggers.License;

public class LicenseTriggerForUsersClaim : IAfterSaveTrigger<IdentityUserClaim<string>>
{
    private readonly ApplicationIdentityDatabaseContext _context;
    private readonly ZaldeTecDatabaseContext _zaldeTecDatabase;
    private readonly ILicensesService _licensesService;
    private readonly ILicenseRuleService _licenseRuleService;
    private readonly ILogger<LicenseTriggerForUsersClaim> _logger;

    public LicenseTriggerForUsersClaim(ApplicationIdentityDatabaseContext context, ZaldeTecDatabaseContext zaldeTecDatabase, ILicensesService licensesService, ILicenseRuleService licenseRuleService, ILogger<LicenseTriggerForUsersClaim> logger)
    {
        _context = context;
        _zaldeTecDatabase = zaldeTecDatabase;
        _licensesService = licensesService;
        _licenseRuleService = licenseRuleService;
        _logger = logger;
    }

    public async Task AfterSave(ITriggerContext<IdentityUserClaim<string>> context, CancellationToken cancellationToken)
    {
        // Claims of any other type return at once, without timing or logging.
        if (context.Entity.ClaimType != "Groups") return;

        var userId = context.Entity.UserId;
        var licStatus = await _licenseRuleService.LicenseStatus(userId);

        if (licStatus.Licensed)
        {
            // A user licensed with no rule id is skipped, so a Groups claim change does not touch
            // that licence here.
            if (!licStatus.LicenseRuleId.HasValue)
                return;
        }

        var sw = Stopwatch.StartNew();

        if (context.ChangeType == ChangeType.Insert)
        {
            // Enabled rules are filtered in the database. The UserFilter test then runs in memory
            // on the streamed results, keeping only rules with at least one UserGroup attribute
            // entry.
            var rules = await _zaldeTecDatabase.LicenseRules
                .Where(x => x.Enable)
                .AsAsyncEnumerable()
                .Where(x => x.UserFilter.Any(a => a.Attribute == "UserGroup")).ToListAsync(cancellationToken);

            await _licenseRuleService.AddLicenseToUser(context.Entity.UserId, rules, SaveOption.WithoutTriggers);
        }

        if (context.ChangeType == ChangeType.Update)
        {
            if(licStatus.LicenseRuleId.HasValue)
                await _licenseRuleService.LicenceVerificationByRule(userId, licStatus.LicenseRuleId.Value, SaveOption.WithoutTriggers);
        }

        if (context.ChangeType == ChangeType.Delete)
        {
            // Removing a Groups claim sends the claim's user to the collector as a one-item list,
            // the same call the user trigger makes on delete.
            await _licensesService.LicenseCollector(new List<string>() {userId}, SaveOption.WithoutTriggers, false);
        }
           
        sw.Stop();
        _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс",
            "AfterSave", sw.ElapsedMilliseconds);
        
    }
}

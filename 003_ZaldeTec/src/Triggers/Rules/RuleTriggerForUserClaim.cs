/*
 * Reconciles security-rule accesses when a user's Groups claim is saved. On insert, the user gets
 * accesses from every enabled custom rule whose filter uses UserGroup, plus whatever
 * ApplyDefaultRulesByCreateAccess returns for those accesses. On update or delete, each such
 * rule's filter is re-run. A matching user missing an access gets one queued, and a non-matching
 * user holding one has it deleted at once. Queued accesses are written in a single SaveAccesses
 * call at the end.
 */
using ZaldeTec.Database.Models.Enums;
using EntityFrameworkCore.Triggered;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using System.Diagnostics;

namespace ZaldeTec.Triggers.Rules;

public class RuleTriggerForUserClaim : IAfterSaveTrigger<IdentityUserClaim<string>>
{
    private readonly ApplicationIdentityDatabaseContext _context;
    private readonly ZaldeTecDatabaseContext _zaldeTecDatabase;
    private readonly SecurityRuleService _securityRuleService;
    private readonly ILogger<RuleTriggerForUserClaim> _logger;
    private readonly IUsersService _usersService;

    public RuleTriggerForUserClaim(ApplicationIdentityDatabaseContext context, ZaldeTecDatabaseContext zaldeTecDatabase, SecurityRuleService securityRuleService, ILogger<RuleTriggerForUserClaim> logger, IUsersService usersService)
    {
        _context = context;
        _securityRuleService = securityRuleService;
        _logger = logger;
        _usersService = usersService;
        _zaldeTecDatabase = zaldeTecDatabase;
    }
    public async Task AfterSave(ITriggerContext<IdentityUserClaim<string>> context, CancellationToken cancellationToken)
    {
        if (context.Entity.ClaimType != "Groups") return;

        var sw = Stopwatch.StartNew();

        var accesses = new List<AccessRelationship>();

        if (context.ChangeType == ChangeType.Insert)
        {
            var rules = await _zaldeTecDatabase.SecurityRules
                .Where(x => x.Enable == true && x.SecurityRuleType == SecurityRuleType.Custom)
                .AsAsyncEnumerable()
                .Where(x => x.UserFilter.Any(a => a.Attribute == "UserGroup")).ToListAsync(cancellationToken);

            var addAccesses = await _securityRuleService.AddAccessesByCreateUser(context.Entity.UserId, rules, SaveOption.NotSave);
            
            // accesses now refers to the same list as addAccesses, so the default-rule results
            // appended on the next line land in the list that goes to SaveAccesses.
            accesses = addAccesses;
            accesses.AddRange(await _securityRuleService.ApplyDefaultRulesByCreateAccess(accesses, SaveOption.Save));
        }

        if (context.ChangeType == ChangeType.Update || context.ChangeType == ChangeType.Delete)
        {
            var user = context.Entity.UserId;

            var rules = await _zaldeTecDatabase.SecurityRules
                .Where(x => x.Enable == true && x.SecurityRuleType == SecurityRuleType.Custom).ToListAsync(cancellationToken);

            rules = rules.Where(x => x.UserFilter.Any(a => a.Attribute == "UserGroup")).ToList();

            // These are the distinct SecurityRuleIds for which the user already has at least one
            // access.
            var access = await _zaldeTecDatabase.AccessRelationships.Where(x => x.UserId == user)
                .GroupBy(x => x.SecurityRuleId).Select(x => x.Key).ToListAsync(cancellationToken);

            foreach (var rule in rules)
            {
                // Each rule's filter is evaluated once per trigger run, and the result is tested
                // for this user's Id.
                var usersByRule = await _usersService.GetUserIds(rule.UserFilter);

                // For example, if rule 1 matches and the user has no access for it, its accesses
                // are queued. If rule 2 no longer matches but the user holds an access from it,
                // those accesses are deleted now rather than at the final save.
                if (usersByRule.Contains(context.Entity.UserId))
                {
                    if (!access.Contains(rule.Id))
                    {
                        var addAccess = await _securityRuleService.AddAccesses(rule, new HashSet<string>() { context.Entity.UserId}, SaveOption.NotSave);
                        accesses.AddRange(addAccess);
                    }
                    continue;
                }
                
                if (access.Contains(rule.Id))
                {
                    await _securityRuleService.DeleteAccessesByUserIdAndRuleId(rule, context.Entity.UserId);
                }
            }
        }


        // An insert with no matching rules, or an update where nothing was missing, leaves the
        // list empty and skips the save.
        if (accesses.Count > 0)
        {
            await _securityRuleService.SaveAccesses(accesses);
        }

        sw.Stop();
        _logger.LogInformation("Время выполнения запроса {AfterSaveName} - [{SwElapsedMilliseconds}] мс",
            "AfterSave", sw.ElapsedMilliseconds);
    }
}

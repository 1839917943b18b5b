/*
 * Keeps a user's access relationships in step with a change to that user's group membership. Only
 * enabled, user-specified security rules that filter by group name or group id are considered. An
 * addition builds accesses from those rules plus default rules. A modification or deletion
 * re-checks each rule against the user, adding or deleting access per rule. Accumulated accesses
 * are saved once at the end.
 */
using ZaldeTec.Database.Models.Enums;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services
{
    public partial class SecurityRuleService : ISecurityRuleService
    {
        public async Task ApplyChangesUserGroupRelationshipAsync(ChangeType changeType, UserGroupRelationship userGroupRelationship, CancellationToken cancellationToken = default)
        {
            var accesses = new List<AccessRelationship>();
            if (changeType == ChangeType.Added)
            {
                // JsonContains matches a rule when any element of its UserFilter array has that
                // Attribute value, so rules filtering on other attributes are skipped.
                var allUserRule = await _dbContext.SecurityRules.Where(x => x.Enable && x.SecurityRuleType == SecurityRuleType.UserSpecified && (EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Name\"}]") || EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Id\"}]"))).ToListAsync(cancellationToken);
                // NotSave defers writing so these accesses can be combined with the default-rule
                // accesses and persisted by the final save.
                accesses = await AddAccessesByCreateUserAsync(userGroupRelationship.UserId, allUserRule, SaveOption.NotSave);
                accesses.AddRange(await ApplyDefaultRulesByCreateAccessAsync(accesses, SaveOption.Save, false));
            }
            if (changeType == ChangeType.Modified || changeType == ChangeType.Deleted)
            {
                var rules = await _dbContext.SecurityRules.Where(x => x.Enable == true && x.SecurityRuleType == SecurityRuleType.UserSpecified && (EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Name\"}]") || EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Id\"}]"))).ToListAsync(cancellationToken);
                // Distinct ids of rules the user already holds access through, used both to avoid
                // duplicate access and to find access to remove.
                var accessSecurityRules = await _dbContext.AccessRelationships.Where(x => x.UserId == userGroupRelationship.UserId).GroupBy(x => x.SecurityRuleId).Select(x => x.Key).ToListAsync(cancellationToken);
                foreach (var rule in rules)
                {
                    // Whether the user falls under a rule is decided by resolving its filter to
                    // user ids, not from the relationship passed in.
                    var ruleUserIds = await _usersService.GetUserIds(rule.UserFilter, cancellationToken);
                    if (ruleUserIds.Contains(userGroupRelationship.UserId))
                    {
                        if (!accessSecurityRules.Contains(rule.Id))
                            accesses = await AddAccesses(rule, new HashSet<string> { userGroupRelationship.UserId }, SaveOption.NotSave);
                    }
                    else if (accessSecurityRules.Contains(rule.Id))
                        await DeleteAccessesByUserIdAndRuleId(rule, userGroupRelationship.UserId);
                }
            }
            // Nothing is written when no access was produced, for example when a deletion only
            // removed access.
            if (accesses.Count > 0)
                await SaveAccesses(accesses);
        }
    }
}

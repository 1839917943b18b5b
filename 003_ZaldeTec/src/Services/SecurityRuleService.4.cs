/*
 * Turns a security rule into access relationships for applications. The first method collects
 * application read grants, either the one passed in or all stored ones that have a resource id. It
 * groups them by application and asks AddRelationshipsWithCheckDB for relationships per
 * application and user. The second method handles one entity whose application has a directory of
 * type 1. It grants the rule to the owner, then grants it again as a model rule limited to the
 * operations models allow.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Models.Data;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.CloneExtensions;

namespace ZaldeTec.Services;

public partial class SecurityRuleService : ISecurityRuleService
{
    public async Task<List<AccessRelationship>> EnforceSecurityRuleDefault(
        SecurityRule rule, 
        AccessRelationship? access)
    {
        List<AccessRelationship> rels = new List<AccessRelationship>();

        var accesses = new List<AccessRecord>();

        // With a grant passed in, only that grant is considered; otherwise every stored
        // application read grant is loaded without change tracking.
        if (access is not null)
        {
            if (access.Resource == ResourceType.Application &&
                access.AllowOperation == AllowOperationType.Read && access.ResourceId is not null)
            {
                accesses.Add(new AccessRecord(access.ResourceId, access.UserId));
            }

            // A read grant on applications with no resource id stops here, with relationships
            // created for no application.
            if (access.Resource == ResourceType.Application &&
                access.AllowOperation == AllowOperationType.Read && access.ResourceId is null)
            {
                rels.AddRange(await AddRelationshipsWithCheckDB(rule, null, access.UserId, rule.AllowOperations,
                    access?.SecurityRuleId));
                return rels;
            }
        }
        else
        {
            accesses = await _dbContext.AccessRelationships
                .AsNoTracking()
                .Where(x => x.Resource == ResourceType.Application &&
                            x.AllowOperation == AllowOperationType.Read && x.ResourceId != null)
                .Select(y => new AccessRecord(y.ResourceId, y.UserId))
                .ToListAsync();
        }

        // A passed grant for another resource type or operation ends here with an empty list.
        if (accesses.Count == 0) return rels;

        var objDictionary = GetResourceIdToUsersDictionary(accesses);
        // Applications are matched by the text of their id against the dictionary keys.
        var apps = await _dbContext.Applications
                 .Where(x => objDictionary.Keys.Contains(x.Id.ToString()))
                 .Select(y => new { y.Id, Users = objDictionary[y.Id.ToString()] }).ToListAsync();
        var userDone = new HashSet<string>();
            
        foreach (var app in apps)
        foreach (var user in app.Users)
        {
            userDone.Add(user);
            // access?.SecurityRuleId is null when the stored grants were used.
            rels.AddRange(await AddRelationshipsWithCheckDB(
                rule, app.Id, user, rule.AllowOperations, access?.SecurityRuleId));
        }

        return rels;
    }

    public async Task<List<AccessRelationship>> EnforceSecurityRuleDefaultV2(
        SecurityRule rule, IResource<int>? entity)
    {
        var rels = new List<AccessRelationship>();

        // entity must not be null; with no matching application the result is empty.
        var app = await _dbContext.Applications.FirstOrDefaultAsync(x => x.Id == entity!.Id && (int)x.Directory.DirectoryType == 1);
        if (app is null) return rels;

        rels.AddRange(await AddRelationshipsWithCheckDBV2(rule, app.Id, app.OwnerId, rule.AllowOperations));

        // A clone is changed so the caller's rule keeps its resource type.
        var securityRule = (SecurityRule)rule.Clone();
        securityRule.ResourceType = ResourceType.Model;
        var resourceTypeModifier = _resourceService.GetResourceTypeModifiers()[ResourceType.Model];
        // Only operations found both in the rule and in the model modifiers are granted.
        var allowOperations = securityRule.AllowOperations.Intersect(resourceTypeModifier).ToList();
        rels.AddRange(await AddRelationshipsWithCheckDBV2(securityRule, app.Id, app.OwnerId, allowOperations));

        return rels;
    }
}

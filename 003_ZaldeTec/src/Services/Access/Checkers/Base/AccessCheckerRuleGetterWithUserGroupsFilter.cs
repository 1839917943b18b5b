/*
 * Finds which enabled custom security rules base their user conditions on user groups and apply to
 * the current user, for a given operation and set of resource types. The database query keeps
 * enabled custom rules whose UserFilter JSON holds a UserGroup.Name or UserGroup.Id entry. In
 * memory, the rules are narrowed by resource type and operation, cut down to their group
 * conditions, and tested against the current user's info. Default rules are read straight from the
 * database, with no narrowing.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Infrastructure.Extensions;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Access.Checkers.Base;

public class AccessCheckerRuleGetterWithUserGroupsFilter : IAccessCheckerRulesGetter
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;
    private readonly ResourceQueryFilterFactory _resourceQueryFilterFactory;

    public AccessCheckerRuleGetterWithUserGroupsFilter(
        ZaldeTecDatabaseContext dbContext,
        ICachedCurrentScopeUserInfo currentScopeUserInfo,
        ResourceQueryFilterFactory resourceQueryFilterFactory)
    {
        _db = dbContext;
        _currentScopeUserInfo = currentScopeUserInfo;
        _resourceQueryFilterFactory = resourceQueryFilterFactory;
    }

    public Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation,
        ResourceType resourceType)
    {
        // Wraps the single type in a one-element array so both overloads share the same filtering
        // path.
        return GetEnabledCustomRulesAsync(accessOperation, new[] { resourceType });
    }

    public async Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation,
        IEnumerable<ResourceType> resourceTypes)
    {
        var userInfo = await _currentScopeUserInfo.GetInfoAsync();

        // The JSON containment test runs in the database, so rules with no user-group condition
        // are never loaded; AsNoTracking keeps the loaded rules detached from the context.
        var rules = await _db.SecurityRules.AsNoTracking()
            .Where(x => x.SecurityRuleType == SecurityRuleType.Custom 
            && resourceTypes.Contains(x.ResourceType)
            && x.Enable && (
            EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Name\"}]")
            || EF.Functions.JsonContains(x.UserFilter, "[{\"Attribute\": \"UserGroup.Id\"}]")))
            .ToListAsync();

        resourceTypes = resourceTypes.Distinct();

        // Lazy sequence: the resource-type and AllowOperations checks run only when the foreach
        // below enumerates it.
        var suitable = rules.Where(r =>
            resourceTypes.Contains(r.ResourceType)
            && r.AllowOperations.Contains(accessOperation));

        List<SecurityRule> ruleListTemp = new();

        foreach (var rule in suitable)
        {
            // Narrowing is done on a clone, so the loaded rule's own UserFilter list is left as it
            // was.
            var cloned = rule.Clone();

            // Only group conditions are kept; any other user conditions on the rule are dropped
            // before evaluation.
            cloned.UserFilter = rule.UserFilter
                .Where(f => f.Attribute == "UserGroup.Name" || f.Attribute == "UserGroup.Id").ToList();
            // A rule left with no group condition is skipped rather than evaluated with an empty
            // filter.
            if (cloned.UserFilter.Any())
                ruleListTemp.Add(cloned);
        }

        var suitableRulesFor = new List<SecurityRule>();
        var filterContext = new FilterContext(userInfo.UserId);
        foreach (var rule in ruleListTemp)
        {
            try
            {
                var filter = _resourceQueryFilterFactory.CreateFilter<ScopeUserInfo.UserInfo>(rule.UserFilter, filterContext);

                // The user info is wrapped in a one-element queryable so the built filter can be
                // applied; Any is true only if this user satisfies every kept condition.
                var result = new[] { userInfo }.AsQueryable().ApplyFilter(filter).Any();
                if (result)
                {
                    suitableRulesFor.Add(rule);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        return suitableRulesFor.ToArray();
    }

    public async Task<IEnumerable<SecurityRule>> GetEnabledDefaultRulesAsync()
    {
        // Returns all enabled Default rules regardless of operation or resource type; this query
        // is not marked AsNoTracking.
        var rules = await _db.SecurityRules
            .Where(r => r.Enable && r.SecurityRuleType == SecurityRuleType.Default)
            .ToListAsync();

        return rules;
    }
}

/*
 * Resolves the enabled custom security rules that apply to the current user, using a security-rule
 * cache service instead of querying the database. A per-user rule list, keyed by user id, is taken
 * from the cache service. On a miss the callback builds it by testing each cached enabled custom
 * rule's full UserFilter against the user's info. The result is narrowed to the requested resource
 * types and operation only after that, so one per-user list serves every operation and resource
 * type. Default rules come from the cache service unchanged.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Access.Checkers.Base;

public class AccessCheckerRulesGetter : IAccessCheckerRulesGetter
{
    private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;
    private readonly ResourceQueryFilterFactory _resourceQueryFilterFactory;
    private readonly ISecurityRuleCacheService _securityRuleCacheService;

    public AccessCheckerRulesGetter(
        ICachedCurrentScopeUserInfo currentScopeUserInfo,
        ResourceQueryFilterFactory resourceQueryFilterFactory,
        ISecurityRuleCacheService securityRuleCacheService)
    {
        _currentScopeUserInfo = currentScopeUserInfo;
        _resourceQueryFilterFactory = resourceQueryFilterFactory;
        _securityRuleCacheService = securityRuleCacheService;
    }

    public Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation,
        ResourceType resourceType)
    {
        return GetEnabledCustomRulesAsync(accessOperation, new[] { resourceType });
    }

    public async Task<IEnumerable<SecurityRule>> GetEnabledCustomRulesAsync(AllowOperationType accessOperation,
        IEnumerable<ResourceType> resourceTypes)
    {
        var userInfo = await _currentScopeUserInfo.GetInfoAsync();

        // The cache service decides when the callback runs; its result holds every matching rule,
        // not only those for the current request.
        var rulesForUser = await _securityRuleCacheService.GetEnabledCustomCachedRulesByUserAsync(
            userInfo.UserId,
            async () =>
            {
                var rules = await _securityRuleCacheService.GetEnabledCustomCachedRulesAsync();

                // This reassigns the captured outer variable only when the callback runs; the
                // Contains check below gives the same answer with or without Distinct.
                resourceTypes = resourceTypes.Distinct();
                var suitableRulesFor = new List<SecurityRule>();
                var filterContext = new FilterContext(userInfo.UserId);
                foreach (var rule in rules)
                {
                    try
                    {
                        // Unlike the group-only getter, the rule's whole UserFilter is evaluated,
                        // not just its UserGroup conditions.
                        var filter = _resourceQueryFilterFactory.CreateFilter<ScopeUserInfo.UserInfo>(rule.UserFilter, filterContext);

                        // Any is true only if the single wrapped user info passes the rule's
                        // filter.
                        var result = new[] { userInfo }.AsQueryable().ApplyFilter(filter).Any();
                        if (result)
                        {
                            suitableRulesFor.Add(rule);
                        }
                    }
                    catch(Exception ex)
                    {
                        throw;
                    }
                }
                return suitableRulesFor.ToArray();
            });

        // Narrows the per-user list to the requested resource types and to rules whose
        // AllowOperations include the requested operation.
        var ruleFound = rulesForUser.Where(r =>
            resourceTypes.Contains(r.ResourceType)
            && r.AllowOperations.Contains(accessOperation));

        return ruleFound.ToArray();
    }

    public async Task<IEnumerable<SecurityRule>> GetEnabledDefaultRulesAsync()
    {
        var rules = await _securityRuleCacheService.GetEnabledDefaultCachedRulesAsync();

        return rules;
    }
}

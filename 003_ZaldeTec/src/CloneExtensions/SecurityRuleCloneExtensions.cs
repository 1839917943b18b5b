/*
 * Deep-copies security rules and their filters: each filter is cloned through the SecurityFilter
 * overload, and lists and strings get new instances. Unlike the other clone helpers, the rule
 * keeps its Id.
 */
using System.Collections.Generic;
using System.Linq;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.CloneExtensions;

public static class SecurityRuleCloneExtensions
{
    public static SecurityRule Clone(this SecurityRule securityRule)
    {
        var result = new SecurityRule()
        {
            Id = securityRule.Id,
            ResourceType = securityRule.ResourceType,
            UserFilter = securityRule.UserFilter?.Select(f => Clone(f)).ToList(),
            ResourceFilter = securityRule.ResourceFilter?.Select(f => Clone(f)).ToList(),
            AllowOperations = securityRule.AllowOperations == null ? null : new List<AllowOperationType>(securityRule.AllowOperations),
            DateCreated = securityRule.DateCreated,
            DateModified = securityRule.DateModified,
            Description = securityRule.Description == null ? null : new string(securityRule.Description),
            Enable = securityRule.Enable,
            IsDeleted = securityRule.IsDeleted,
            ModifiedBy = securityRule.ModifiedBy == null ? null : new string(securityRule.ModifiedBy),
            Name = securityRule.Name == null ? null : new string(securityRule.Name),
        };

        return result;
    }

    public static SecurityFilter Clone(this SecurityFilter filter)
    {
        var result = new SecurityFilter()
        {
            Attribute = filter.Attribute,
            FilterType = filter.FilterType,
            Values = new List<string>(filter.Values ?? new List<string>()),
            Join = filter.Join,
        };

        return result;
    }
}

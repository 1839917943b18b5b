/*
 * Translates an external rule request into either a RuleRequestModel or a SecurityRule entity.
 * Each external enum value is converted with ToEnum, and each filter goes through the shared
 * ToSecurityFilter helper. Both mappings copy the same data, but the entity form stores IsEnabled
 * as Enable and Modifiers as AllowOperations, and it adds a rule type.
 */
namespace ZaldeTec.ViewModels.Rule.External.PostRule;

using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

internal static class ExternalRuleRequestMapper
{
    internal static RuleRequestModel ToRuleRequestModel(this ExternalRuleRequest request)
    {
        return new RuleRequestModel
        {
            Name = request.Name,
            Description = request.Description,
            IsEnabled = request.IsEnabled,
            ResourceType = request.ResourceType.ToEnum<ResourceType>(),
            UserFilter = request.UserFilter.ConvertAll(ToSecurityFilter),
            ResourceFilter = request.ResourceFilter.ConvertAll(ToSecurityFilter),
            Modifiers = request.Modifiers?.ConvertAll(modifier => modifier.ToEnum<AllowOperationType>())
        };
    }

    /// <summary>
    /// SecurityRuleType is fixed to Custom, so rules built here count as not built in under the
    /// IsSystem filter in SecurityRuleFilter.
    /// </summary>
    internal static SecurityRule ToSecurityRule(this ExternalRuleRequest request)
    {
        return new SecurityRule
        {
            Name = request.Name,
            Description = request.Description,
            ResourceType = request.ResourceType.ToEnum<ResourceType>(),
            ResourceFilter = request.ResourceFilter
                .ConvertAll(ToSecurityFilter),
            AllowOperations = request.Modifiers?
                .ConvertAll(modifier => modifier.ToEnum<AllowOperationType>()),
            UserFilter = request.UserFilter.ConvertAll(ToSecurityFilter),
            Enable = request.IsEnabled,
            SecurityRuleType = SecurityRuleType.Custom
        };
    }

    /// <summary>
    /// Attribute and Values are assigned as they are; a null Join stays null, and any other Join is
    /// converted to FilterJoinType.
    /// </summary>
    private static SecurityFilter ToSecurityFilter(ExternalSecurityFilter filter)
    {
        return new SecurityFilter
        {
            Attribute = filter.Attribute,
            FilterType = filter.FilterType.ToEnum<FilterType>(),
            Values = filter.Values,
            Join = filter.Join?.ToEnum<FilterJoinType>()
        };
    }
}

/*
 * Carries a paged, searchable, sortable and filterable query over admin security rules, and
 * declares which text properties the search text targets.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.Admin;

namespace ZaldeTec.ViewModels.AdminSecurityRules;

public sealed record AdminSecurityRulePageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    AdminSecurityRuleOrdering[]? Sort,
    AdminSecurityRuleFilter? Filters)
    : IFullRequest<AdminSecurityRule, AdminSecurityRuleFilter, AdminSecurityRuleOrdering>
{
    /// <summary>
    /// Only the rule's Name is listed as a search property, so search text is not tested against
    /// any other field.
    /// </summary>
    public IEnumerable<Expression<Func<AdminSecurityRule, string?>>> GetSearchProperties() =>
        this.Props(x => x.Name
        );
};

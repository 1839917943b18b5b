/*
 * Carries the paging, search text, sort and filter inputs for security-rule queries; its search
 * hook offers Name and Description as the string properties for search.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Rule;

public sealed record SecurityRulePageRequest(int? PageNumber, int? PageSize, string? SearchText, SecurityRuleOrdering[]? Sort, SecurityRuleFilter? Filters) : IFullRequest<SecurityRule, SecurityRuleFilter, SecurityRuleOrdering>
{
    public IEnumerable<Expression<Func<SecurityRule, string?>>> GetSearchProperties()
    {
        return this.Props(
            x => x.Name,
            x => x.Description
        );
    }
}
